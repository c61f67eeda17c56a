using System;
using System.Data;
using System.Data.SqlClient;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class TB_DianPu
    {
        /// <summary>The shop with this guid, or null when there is none.</summary>
        public TB_DianPuInfo GetEntity(string guid)
        {
            DataSet ds = SqlHelper.ExecuteDataset(Db.ConnectionString, CommandType.Text,
                "select guid,nick,ZhangHao,PWD,YWRQ,YWRQ_END,CK_GUID,KW_GUID from TB_DianPu where guid=@guid", new SqlParameter("@guid", guid ?? ""));
            if (ds.Tables[0].Rows.Count == 0) return null;
            DataRow row = ds.Tables[0].Rows[0];
            return new TB_DianPuInfo()
            {
                Guid = row["guid"].ToString(),
                nick = row["nick"].ToString(),
                ZhangHao = row["ZhangHao"].ToString(),
                PWD = row["PWD"].ToString(),
                YWRQ = row["YWRQ"] is DBNull ? (DateTime?)null : Convert.ToDateTime(row["YWRQ"]),
                YWRQ_END = row["YWRQ_END"] is DBNull ? (DateTime?)null : Convert.ToDateTime(row["YWRQ_END"]),
                CK_GUID = row["CK_GUID"].ToString(),
                KW_GUID = row["KW_GUID"].ToString()
            };
        }
    }
}
