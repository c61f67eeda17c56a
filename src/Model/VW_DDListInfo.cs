namespace NORNETO.Products.ERP.Model
{
    /// <summary>A row of the order list view VW_DDList.</summary>
    public class VW_DDListInfo
    {
        public string Guid { get; set; }
    }
}
