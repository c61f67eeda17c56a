using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using NORNETO.Framework.Data;

namespace NORNETO.Products.ERP.BLL
{
    /// <summary>What the BLL classes share: the ERP's connection string and the WHERE of a list query.</summary>
    internal static class Db
    {
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["EC-ERP"].ConnectionString; }
        }

        /// <summary>Equal: field = value; In: field in the comma-separated values; Like: field contains value.</summary>
        public static string Where(List<QueryCriteria> criteria, List<SqlParameter> parms)
        {
            List<string> terms = new List<string>();
            foreach (QueryCriteria c in criteria)
            {
                string name = "@p" + parms.Count;
                switch (c.Comparison)
                {
                    case EnumSqlComparison.In:
                        List<string> names = new List<string>();
                        foreach (string v in (c.Value ?? "").ToString().Split(','))
                        {
                            names.Add("@p" + parms.Count);
                            parms.Add(new SqlParameter("@p" + parms.Count, v.Trim()));
                        }
                        terms.Add("[" + c.FieldName + "] in (" + string.Join(",", names) + ")");
                        break;
                    case EnumSqlComparison.Like:
                        parms.Add(new SqlParameter(name, "%" + c.Value + "%"));
                        terms.Add("[" + c.FieldName + "] like " + name);
                        break;
                    default:
                        parms.Add(new SqlParameter(name, c.Value));
                        terms.Add("[" + c.FieldName + "]=" + name);
                        break;
                }
            }
            return terms.Count == 0 ? "" : " where " + string.Join(" and ", terms);
        }
    }
}
