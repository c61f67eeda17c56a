// The ERP's part, as its screens do it: a database, a shop, then the module's jobs for that shop.
// Usage: Example.exe <nick> <password>
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows.Forms;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.TAOBAO;
using NORNETO.Products.ERP.TAOBAO.ApiEngine;

internal static class Program
{
    private static readonly string Db = ConfigurationManager.ConnectionStrings["EC-ERP"].ConnectionString;

    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example.exe <nick> <password>");
            return 2;
        }
        string file = Db.Substring(Db.IndexOf('=') + 1).Trim();
        if (!File.Exists(file))
        {
            SqlHelper.ExecuteNonQuery(Db, CommandType.Text, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp.sql")));
            Console.WriteLine("database made: " + Path.GetFullPath(file));
        }

        // The shop as the ERP's shop screen keeps it: the password as Base64 of its UTF-8 bytes.
        string pwd = Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1]));
        object shop = SqlHelper.ExecuteScalar(Db, CommandType.Text, "select guid from TB_DianPu where nick=@nick", new SqlParameter("@nick", args[0]));
        if (shop == null)
        {
            shop = Guid.NewGuid().ToString().ToUpper();
            SqlHelper.ExecuteNonQuery(Db, CommandType.Text, "insert into TB_DianPu (guid, nick, ZhangHao, PWD) values (@guid, @nick, @nick, @pwd)",
                new SqlParameter("@guid", shop), new SqlParameter("@nick", args[0]), new SqlParameter("@pwd", pwd));
        }
        else
        {
            SqlHelper.ExecuteNonQuery(Db, CommandType.Text, "update TB_DianPu set PWD=@pwd where guid=@guid", new SqlParameter("@guid", shop), new SqlParameter("@pwd", pwd));
        }
        string dp_guid = shop.ToString();

        bool signedIn = User.Login(dp_guid).IsSucceeded;
        Console.WriteLine("sign-in: " + (signedIn ? "succeeded" : "failed"));
        if (!signedIn)
        {
            Console.WriteLine("nothing downloaded");
            return 1;
        }

        Console.WriteLine("shop details: " + string.Join(" ", new DianPu().taobao_shop_get(dp_guid)));
        Console.WriteLine("  " + Scalar("select concat(title, ' / ', bulletin) from TB_DianPu where guid=@p", dp_guid));
        Console.WriteLine("seller categories: " + string.Join(" ", new DianPu().taobao_sellercats_list_get(dp_guid)) + ", " + Scalar("select count(*) from TB_DPSPFL where dp_guid=@p", dp_guid) + " stored");
        new LM_v2().DownLoad(dp_guid, "0");
        Console.WriteLine("category tree: " + Scalar("select count(*) from LEIBIE") + " categories, " + Scalar("select count(*) from lbsx") + " properties, "
            + Scalar("select count(*) from lbsxsxz") + " values");

        ToolStripStatusLabel status = new ToolStripStatusLabel();
        string failures = new ShangPin().taobao_items_onsale_get(dp_guid, status);
        Console.WriteLine("products on sale: " + Scalar("select count(*) from TB_SHANGPIN where dp_guid=@p", dp_guid) + " linked" + (failures == "" ? "" : ", not stored: " + failures));

        DateTime start = new DateTime(2011, 1, 1), end = DateTime.Now;
        int orders = new Order().taobao_trades_sold_get(dp_guid, start, end, "WAIT_SELLER_SEND_GOODS", status);
        Console.WriteLine("orders imported: " + orders + " (" + status.Text + ")");
        new Order().taobao_trades_warning_get(dp_guid, start, end, "WAIT_BUYER_PAY");
        new Order().taobao_trades_warning_get(dp_guid, start, end, "申请退款");
        DataTable warned = SqlHelper.ExecuteDataset(Db, CommandType.Text, "select LYDH, WarningText from dd where DP_GUID=@p and WarningText<>''", new SqlParameter("@p", dp_guid)).Tables[0];
        foreach (DataRow row in warned.Rows)
            Console.WriteLine("warning on order " + row[0] + ": " + row[1]);
        return 0;
    }

    private static object Scalar(string sql, string p = "")
    {
        return SqlHelper.ExecuteScalar(Db, CommandType.Text, sql, new SqlParameter("@p", p));
    }
}
