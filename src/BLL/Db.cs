using System.Collections.Generic;
using System.Configuration;
using System.Data;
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

        /// <summary>The guids of the view's rows that meet the criteria.</summary>
        public static List<string> Guids(string view, List<QueryCriteria> criteria)
        {
            List<SqlParameter> parms = new List<SqlParameter>();
            DataSet ds = SqlHelper.ExecuteDataset(ConnectionString, CommandType.Text, "select guid from " + view + Where(criteria, parms), parms.ToArray());
            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => row["guid"].ToString()).ToList();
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
