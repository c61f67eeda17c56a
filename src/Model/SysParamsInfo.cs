namespace NORNETO.Products.ERP.Model
{
    /// <summary>A row of SysParams, the ERP's system parameters; CS11..CS16 hold page markers.</summary>
    public class SysParamsInfo
    {
        public string Guid { get; set; }
        public string CS11 { get; set; }
        public string CS12 { get; set; }
        public string CS13 { get; set; }
        public string CS14 { get; set; }
        public string CS15 { get; set; }
        public string CS16 { get; set; }
    }
}
