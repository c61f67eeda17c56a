using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class VW_DDList
    {
        public List<VW_DDListInfo> GetList(List<QueryCriteria> criteria)
        {
            List<SqlParameter> parms = new List<SqlParameter>();
            DataSet ds = SqlHelper.ExecuteDataset(Db.ConnectionString, CommandType.Text, "select guid from VW_DDList" + Db.Where(criteria, parms), parms.ToArray());
            List<VW_DDListInfo> list = new List<VW_DDListInfo>();
            foreach (DataRow row in ds.Tables[0].Rows)
                list.Add(new VW_DDListInfo() { Guid = row["guid"].ToString() });
            return list;
        }
    }
}
