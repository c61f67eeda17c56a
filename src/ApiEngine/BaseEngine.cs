/*
 * Keeps the shop that last signed in, shared by the engine classes built on this one, and waits
 * for a browser page to finish loading. The wait runs on the calling thread and pumps its message
 * loop so the browser can keep loading meanwhile.
 */
using System;
using NORNETO.Framework.WindowsControl;
using NORNETO.Products.ERP.TAOBAO.InvokeResult;
using System.Windows.Forms;
using NORNETO.Products.ERP.Model;
using NORNETO.Products.ERP.BLL;
using NORNETO.Products.ERP.Common;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Login;
using NORNETO.Framework.Utility;

namespace NORNETO.Products.ERP.TAOBAO.ApiEngine
{
    public class BaseEngine
    {
        /// <summary>
        /// Static, so one shop is remembered at a time; set by a successful User.Login and compared
        /// by IsLogined.
        /// </summary>
        internal static TB_DianPuInfo LoginShop = null;

        #region 页面执行最小化

        public static void DoEvents(TaobaoWebBrowser web)
        {
            if (web == null || web.IsDisposed) return;
            try
            {
                int time_out = 0;
                DateTime start = DateTime.Now;
                while (web.ReadyState != WebBrowserReadyState.Complete)
                {
                    DateTime end = DateTime.Now;
                    TimeSpan ts = end.Subtract(start);
                    if (ts.TotalSeconds >= 15)
                    {
                        Console.WriteLine("warning...");
                        web.CustomerRefresh();
                        start = DateTime.Now;
                        // The first 15-second timeout only refreshes and keeps waiting; the second
                        // refreshes again and leaves, so an unfinished page is given up after
                        // about 30 seconds.
                        if (time_out++ > 0)
                            break;
                    }
                    System.Threading.Thread.Sleep(120);
                    System.Windows.Forms.Application.DoEvents();
                }
                Console.WriteLine("elapse:-----" + DateTime.Now.Subtract(start).Seconds.ToString());
            }
            catch
            {
            }
        }
        #endregion
    }
}
