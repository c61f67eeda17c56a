using System;
using System.Data;
using System.Data.SqlClient;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class DD
    {
        public DDInfo GetEntity(string guid)
        {
            DataSet ds = SqlHelper.ExecuteDataset(Db.ConnectionString, CommandType.Text, "select guid,WarningText from dd where guid=@guid", new SqlParameter("@guid", guid ?? ""));
            if (ds.Tables[0].Rows.Count == 0) return null;
            DataRow row = ds.Tables[0].Rows[0];
            return new DDInfo() { Guid = row["guid"].ToString(), WarningText = row["WarningText"].ToString() };
        }

        public int Update(DDInfo info)
        {
            return SqlHelper.ExecuteNonQuery(Db.ConnectionString, CommandType.Text, "update dd set WarningText=@WarningText where guid=@guid",
                new SqlParameter("@WarningText", info.WarningText ?? ""), new SqlParameter("@guid", info.Guid));
        }

        /// <summary>Stores a trade as an order through p_TB_DD_ADD; "" when it was stored, else the reason.</summary>
        public string p_TB_DD_ADD(string mjzh, string lydh, string zfbjyh, string paymoney, string yc_wlfy, string yumi, string ypsssz, string bz, string dp_guid,
            string yumi1, string hefee1, string mjbz, string yhxydd, string status_taobao, string paydate, int iSign, string hefee, string wzmc)
        {
            return Add("p_TB_DD_ADD", new SqlParameter("@mjzh", mjzh), new SqlParameter("@lydh", lydh), new SqlParameter("@zfbjyh", zfbjyh),
                new SqlParameter("@paymoney", paymoney), new SqlParameter("@yc_wlfy", yc_wlfy), new SqlParameter("@yumi", yumi), new SqlParameter("@ypsssz", ypsssz),
                new SqlParameter("@bz", bz), new SqlParameter("@dp_guid", dp_guid), new SqlParameter("@yumi1", yumi1), new SqlParameter("@hefee1", hefee1),
                new SqlParameter("@mjbz", mjbz), new SqlParameter("@yhxydd", yhxydd), new SqlParameter("@status_taobao", status_taobao),
                new SqlParameter("@paydate", paydate), new SqlParameter("@iSign", iSign), new SqlParameter("@hefee", hefee), new SqlParameter("@wzmc", wzmc));
        }

        /// <summary>Stores a trade as an order through p_TB_DD_ADD_20; "" when it was stored, else the reason.</summary>
        public string p_TB_DD_ADD_20(string tbnick, string tbnum, string alipay, string zfje, string wlfy, string yumi, string orders, string memo3, string dp_guid,
            string item_meal_name_page, string tbmsg, string memo1, string memo_buyer, string created, string payment_date, int pay_type, string cod, string item_meal_name)
        {
            return Add("p_TB_DD_ADD_20", new SqlParameter("@tbnick", tbnick), new SqlParameter("@tbnum", tbnum), new SqlParameter("@alipay", alipay),
                new SqlParameter("@zfje", zfje), new SqlParameter("@wlfy", wlfy), new SqlParameter("@yumi", yumi), new SqlParameter("@orders", orders),
                new SqlParameter("@memo3", memo3), new SqlParameter("@dp_guid", dp_guid), new SqlParameter("@item_meal_name_page", item_meal_name_page),
                new SqlParameter("@tbmsg", tbmsg), new SqlParameter("@memo1", memo1), new SqlParameter("@memo_buyer", memo_buyer), new SqlParameter("@created", created),
                new SqlParameter("@payment_date", payment_date), new SqlParameter("@pay_type", pay_type), new SqlParameter("@cod", cod),
                new SqlParameter("@item_meal_name", item_meal_name));
        }

        private string Add(string procedure, params SqlParameter[] parms)
        {
            try
            {
                object msg = SqlHelper.ExecuteScalar(Db.ConnectionString, CommandType.StoredProcedure, procedure, parms);
                return msg == null || msg is DBNull ? "" : msg.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
