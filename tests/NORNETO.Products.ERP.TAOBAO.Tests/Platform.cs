using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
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
        private static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-data.xml");

        /// <summary>A test's rule for the module's REST calls: the address each call goes to instead (null: none changes).</summary>
        public static Func<string, string> Rewrite;

        static Platform()
        {
            WebRequest.RegisterPrefix("http://sip.alisoft.com/", new Rewriting());
        }

        private class Rewriting : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateDefault(Rewrite == null ? uri : new Uri(Rewrite(uri.AbsoluteUri)));
            }
        }

        public static PlatformServer Server
        {
            get
            {
                if (server == null)
                    server = Start(DataFile);
                return server;
            }
        }

        private static PlatformServer Start(string dataFile)
        {
            Uri proxy = WebRequest.DefaultWebProxy.GetProxy(new Uri("http://sip.alisoft.com/sip/rest"));
            PlatformServer started = new PlatformServer(dataFile, proxy.Port, ConfigurationManager.AppSettings["appkey"], ConfigurationManager.AppSettings["appsecret"]);
            started.Start();
            return started;
        }

        /// <summary>Starts the platform again on its data file as the test changes it.</summary>
        public static void Restart(Action<XElement> change)
        {
            XElement data = XElement.Load(DataFile);
            change(data);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "changed-platform-data.xml");
            data.Save(file);
            Server.Dispose();
            server = Start(file);
        }

        public const string Warehouse = "5C1E0A4B-7D21-4C3F-9E55-0A9D3C2B1F01";
        public const string Bin = "5C1E0A4B-7D21-4C3F-9E55-0A9D3C2B1F02";

        /// <summary>A fresh database with one shop (in the warehouse and bin above), the platform as its data file has it; the shop's guid.</summary>
        public static string FreshShop(string nick = Nick, string password = Password)
        {
            TestDb.Fresh();
            Rewrite = null;
            if (server != null) server.Dispose();
            server = null;
            server = Server;
            string guid = Guid.NewGuid().ToString();
            TestDb.Exec("insert into TB_DianPu (guid, nick, ZhangHao, PWD, CK_GUID, KW_GUID) values (@guid, @nick, @nick, @pwd, @ck, @kw)",
                new SqlParameter("@ck", Warehouse), new SqlParameter("@kw", Bin),
                new SqlParameter("@guid", guid), new SqlParameter("@nick", nick), new SqlParameter("@pwd", Convert.ToBase64String(Encoding.UTF8.GetBytes(password))));
            return guid;
        }
    }
}
