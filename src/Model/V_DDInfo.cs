namespace NORNETO.Products.ERP.Model
{
    /// <summary>A row of the order view V_DD.</summary>
    public class V_DDInfo
    {
        public string Guid { get; set; }
    }
}
