using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class V_DD
    {
        public List<V_DDInfo> GetList(List<QueryCriteria> criteria)
        {
            List<SqlParameter> parms = new List<SqlParameter>();
            DataSet ds = SqlHelper.ExecuteDataset(Db.ConnectionString, CommandType.Text, "select guid from V_DD" + Db.Where(criteria, parms), parms.ToArray());
            List<V_DDInfo> list = new List<V_DDInfo>();
            foreach (DataRow row in ds.Tables[0].Rows)
                list.Add(new V_DDInfo() { Guid = row["guid"].ToString() });
            return list;
        }
    }
}
