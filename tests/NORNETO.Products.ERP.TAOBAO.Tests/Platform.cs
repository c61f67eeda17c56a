using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using NORNETO.Framework.Data;
using TaobaoPlatform;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    /// <summary>The platform stand-in, started once in this process on the port of the proxy setting; and shops in the ERP.</summary>
    internal static class Platform
    {
        public const string Nick = "杭州衬衫店";
        public const string Password = "shop-pass-1";
        private static PlatformServer server;

        public static PlatformServer Server
        {
            get
            {
                if (server == null)
                {
                    Uri proxy = WebRequest.DefaultWebProxy.GetProxy(new Uri("http://sip.alisoft.com/sip/rest"));
                    server = new PlatformServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-data.xml"), proxy.Port,
                        ConfigurationManager.AppSettings["appkey"], ConfigurationManager.AppSettings["appsecret"]);
                    server.Start();
                }
                return server;
            }
        }

        /// <summary>A fresh database with one shop; its guid.</summary>
        public static string FreshShop(string nick = Nick, string password = Password)
        {
            TestDb.Fresh();
            server = Server;
            string guid = Guid.NewGuid().ToString();
            TestDb.Exec("insert into TB_DianPu (guid, nick, ZhangHao, PWD) values (@guid, @nick, @nick, @pwd)",
                new SqlParameter("@guid", guid), new SqlParameter("@nick", nick), new SqlParameter("@pwd", Convert.ToBase64String(Encoding.UTF8.GetBytes(password))));
            return guid;
        }
    }
}
