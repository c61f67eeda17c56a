// Stand-in for the ERP maker's framework (NORNETO.Framework.Data): one condition of a list query.
namespace NORNETO.Framework.Data
{
    public enum EnumSqlComparison
    {
        Equal,
        In,
        Like
    }

    public class QueryCriteria
    {
        public string FieldName { get; set; }
        public EnumSqlComparison Comparison { get; set; }
        public object Value { get; set; }
    }
}
