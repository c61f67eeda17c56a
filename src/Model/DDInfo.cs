namespace NORNETO.Products.ERP.Model
{
    /// <summary>A row of dd, the ERP's orders.</summary>
    public class DDInfo
    {
        public string Guid { get; set; }
        public string WarningText { get; set; }
    }
}
