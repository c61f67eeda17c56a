/*
 * Drives the download calls against a platform server that Platform.FreshShop restarts for each
 * test with a new database and one shop. DianPu refreshes that shop's TB_DianPu row and its
 * TB_DPSPFL categories. LM_v2 fills LEIBIE with the category tree and lbsx and lbsxsxz with
 * properties and their values. Each test reads the tables back through small queries.
 */
using System.Data.SqlClient;
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class DownloadTests
    {
        private static int Count(string sql, string dp_guid = null)
        {
            return TestDb.Query(sql, new SqlParameter("@dp_guid", dp_guid ?? "")).Rows.Count;
        }

        [Fact]
        public void taobao_shop_get_refreshes_the_shop_row()
        {
            string shop = Platform.FreshShop();
            Assert.Equal(new[] { "true", "" }, new DianPu().taobao_shop_get(shop));

            var row = TestDb.Query("select sid, cid, title, [desc], bulletin, pic_path, [create], modified from TB_DianPu where guid=@dp_guid", new SqlParameter("@dp_guid", shop)).Rows[0];
            Assert.Equal("36810271", row["sid"]);
            Assert.Equal("16", row["cid"]);
            Assert.Equal("杭州衬衫店 男装衬衫专卖", row["title"]);
            Assert.Equal("全场包邮", row["bulletin"]);
            Assert.Equal("2009-03-18 10:20:31", row["create"]);
        }

        [Fact]
        public void A_shop_that_is_not_in_the_database_gives_the_sign_in_failure()
        {
            Platform.FreshShop();
            // A guid that FreshShop never inserted makes both calls return false with the sign-in
            // message instead of throwing.
            Assert.Equal(new[] { "false", "登陆失败" }, new DianPu().taobao_shop_get("0B0E7C58-0000-0000-0000-000000000000"));
            Assert.Equal(new[] { "false", "登陆失败" }, new DianPu().taobao_sellercats_list_get("0B0E7C58-0000-0000-0000-000000000000"));
        }

        [Fact]
        public void taobao_sellercats_list_get_replaces_the_shops_categories()
        {
            string shop = Platform.FreshShop();
            Assert.Equal(new[] { "true", "" }, new DianPu().taobao_sellercats_list_get(shop));
            // Still finding three rows after two calls shows that each call replaces the shop's
            // categories rather than adding to them.
            Assert.Equal(new[] { "true", "" }, new DianPu().taobao_sellercats_list_get(shop));

            var rows = TestDb.Query("select cid, parent_cid, [name], pic_url from TB_DPSPFL where dp_guid=@dp_guid order by cid", new SqlParameter("@dp_guid", shop)).Rows;
            Assert.Equal(3, rows.Count);
            Assert.Equal("长袖衬衫", rows[0]["name"]);
            Assert.Equal("http://img.taobao.com/c/1001.jpg", rows[0]["pic_url"]);
            Assert.Equal("1001", rows[2]["parent_cid"]);

            // An error answer (here the call limit) leaves the stored categories as they are.
            Platform.Server.CallsPerSecond = 0;
            // With CallsPerSecond at zero the call gets the limit error. The limit is restored
            // right away so that the count checks that the earlier categories survived.
            new DianPu().taobao_sellercats_list_get(shop);
            Platform.Server.CallsPerSecond = 100;
            Assert.Equal(3, Count("select 1 from TB_DPSPFL where dp_guid=@dp_guid", shop));
        }

        [Fact]
        public void DownLoad_walks_the_category_tree_once_per_category()
        {
            string shop = Platform.FreshShop();
            new LM_v2().DownLoad(shop, "0");
            // Downloading from "0" a second time still leaves five LEIBIE rows, so categories that
            // are already stored are not added again.
            new LM_v2().DownLoad(shop, "0");

            Assert.Equal(5, Count("select 1 from LEIBIE"));
            // Pairs a child row with its parent row: the child's FLB must hold the parent's guid,
            // and the next check shows the top category keeps a null FLB.
            var shirt = TestDb.Query("select c.FLB, p.guid from LEIBIE c, LEIBIE p where c.cid='50011123' and p.cid='30'").Rows[0];
            Assert.Equal(shirt[1], shirt[0]);
            Assert.Equal(1, Count("select 1 from LEIBIE where cid='30' and FLB is null"));

            Assert.Equal(3, Count("select 1 from lbsx s, LEIBIE c where s.lb_guid=c.guid and c.cid='50011123'"));
            Assert.Equal(1, Count("select 1 from lbsx s, LEIBIE c where s.lb_guid=c.guid and c.cid='162104'"));
            // The value of property 21921, which the category does not have, is dropped.
            Assert.Equal(5, Count("select 1 from lbsxsxz v, lbsx s, LEIBIE c where v.lbsx_guid=s.guid and s.lb_guid=c.guid and c.cid='50011123'"));
            Assert.Equal(0, Count("select 1 from lbsxsxz where vid='42007'"));
        }

        [Fact]
        public void DownLoadSXSXZ_asks_again_after_the_call_limit()
        {
            string shop = Platform.FreshShop();
            // Fills LEIBIE from category 30 first, then empties both property tables so that only
            // DownLoadSXSXZ can refill them.
            new LM_v2().DownLoad(shop, "30");
            TestDb.Exec("delete from lbsxsxz");
            TestDb.Exec("delete from lbsx");
            // At one call per second the platform answers some calls with the limit error. Ending
            // with the same counts as a normal download means the method asked again. The finally
            // block restores the limit even if the call throws.
            Platform.Server.CallsPerSecond = 1;
            try
            {
                new LM_v2().DownLoadSXSXZ(shop, "50011123");
            }
            finally
            {
                Platform.Server.CallsPerSecond = 100;
            }
            Assert.Equal(3, Count("select 1 from lbsx"));
            Assert.Equal(5, Count("select 1 from lbsxsxz"));
        }
    }
}
