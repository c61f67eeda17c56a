using System.Collections.Generic;
using System.Configuration;
using System.Data;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.Common
{
    public static class GlobalParams
    {
        private static List<SysParamsInfo> sysparams;

        /// <summary>The rows of SysParams, read from the database on first use.</summary>
        public static List<SysParamsInfo> list_sysparams
        {
            get
            {
                if (sysparams == null)
                {
                    List<SysParamsInfo> list = new List<SysParamsInfo>();
                    DataSet ds = SqlHelper.ExecuteDataset(ConfigurationManager.ConnectionStrings["EC-ERP"].ConnectionString, CommandType.Text,
                        "select guid,CS11,CS12,CS13,CS14,CS15,CS16 from SysParams");
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        list.Add(new SysParamsInfo()
                        {
                            Guid = row["guid"].ToString(),
                            CS11 = row["CS11"].ToString(),
                            CS12 = row["CS12"].ToString(),
                            CS13 = row["CS13"].ToString(),
                            CS14 = row["CS14"].ToString(),
                            CS15 = row["CS15"].ToString(),
                            CS16 = row["CS16"].ToString()
                        });
                    }
                    sysparams = list;
                }
                return sysparams;
            }
        }
    }
}
