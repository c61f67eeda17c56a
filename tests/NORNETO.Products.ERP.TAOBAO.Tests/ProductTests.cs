/*
 * Uploads, relists, delists and restocks ERP products on the platform server through ShangPin, for
 * a shop that the field initializer recreates for each test. Product stores a SHANGPIN row through
 * CSVInSHANGPIN.insertdata and adds spkcb stock rows in the shop's warehouse and bin. After
 * taobao_item_add, Iid finds the platform id in TB_SHANGPIN, and Skus reads the item back to map
 * each SKU property string to its quantity. Results are checked on the platform and in
 * TB_SHANGPIN, TB_SHANGPIN_SJ and spkcb.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class ProductTests
    {
        private readonly string shop = Platform.FreshShop();

        /// <summary>An ERP product stored by the CSV import, with stock rows (colour vid, size vid, quantity) in the shop's warehouse; its guid.</summary>
        private static string Product(string code, string cid, byte[] image, params string[][] stock)
        {
            // The num passed here is 0, so every quantity in these tests comes from the spkcb rows
            // below.
            Assert.True(new CSVInSHANGPIN().insertdata(code, "衬衫 " + code, cid, "", "new", "浙江", "杭州", "fixed", "128.50", "0", "14",
                "buyer", "10", "15", "25", "false", "false", "false", "false", "纯棉", "20000:3275069", "", image));
            string guid = TestDb.Query("select guid from SHANGPIN where SPDM=@p0", new SqlParameter("@p0", code)).Rows[0][0].ToString();
            // Each stock entry is a colour value, a size value and a quantity. An empty value also
            // leaves its property id empty, so a row with both values empty has no SKU. outer_id
            // joins the code and the values: SJ-201 with 28320 and 28315 gives SJ-201-2832028315.
            foreach (string[] s in stock)
                TestDb.Exec("insert into spkcb (guid, sp_guid, ck_guid, kw_guid, ys, ysz, cm, cmz, outer_id, sl_2) values (newid(), @sp, @ck, @kw, @ys, @ysz, @cm, @cmz, @o, @n)",
                    new SqlParameter("@sp", guid), new SqlParameter("@ck", Platform.Warehouse), new SqlParameter("@kw", Platform.Bin),
                    new SqlParameter("@ys", s[0] == "" ? "" : "1627207"), new SqlParameter("@ysz", s[0]), new SqlParameter("@cm", s[1] == "" ? "" : "20509"),
                    new SqlParameter("@cmz", s[1]), new SqlParameter("@o", code + "-" + s[0] + s[1]), new SqlParameter("@n", int.Parse(s[2])));
            return guid;
        }

        private string Iid(string sp_guid)
        {
            // Rows[0] throws when the upload stored no TB_SHANGPIN row for this product and shop.
            return TestDb.Query("select tb_guid from TB_SHANGPIN where sp_guid=@sp and dp_guid=@dp", new SqlParameter("@sp", sp_guid), new SqlParameter("@dp", shop)).Rows[0][0].ToString();
        }

        private static Dictionary<string, string> Skus(string iid)
        {
            // ToDictionary throws on a repeated properties string, so this helper needs each SKU
            // of the item to be distinct.
            return new ShangPin().taobao_item_get(iid).SelectNodes("rsp/item/sku").Cast<System.Xml.XmlNode>()
                .ToDictionary(n => n.SelectSingleNode("properties").InnerText, n => n.SelectSingleNode("quantity").InnerText);
        }

        [Fact]
        public void taobao_item_add_uploads_the_product_with_picture_and_skus()
        {
            // The two stock rows become two SKUs keyed as 1627207:colour;20509:size, with their
            // sl_2 quantities 4 and 2.
            string sp = Product("SJ-201", "50011123", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 1 }, new[] { "28320", "28315", "4" }, new[] { "28341", "28316", "2" });
            Assert.Equal("", new ShangPin().taobao_item_add(new List<string> { sp }, shop, "1001"));

            string iid = Iid(sp);
            var item = new ShangPin().taobao_item_get(iid).SelectSingleNode("rsp/item");
            Assert.Equal("衬衫 SJ-201", item.SelectSingleNode("title").InnerText);
            Assert.Equal(128.5m, decimal.Parse(item.SelectSingleNode("price").InnerText));
            // The picture bytes go up with the item, and the stored picture path ends with the
            // item id.
            Assert.EndsWith(iid + ".jpg", item.SelectSingleNode("pic_path").InnerText);
            var skus = Skus(iid);
            Assert.Equal("4", skus["1627207:28320;20509:28315"]);
            Assert.Equal("2", skus["1627207:28341;20509:28316"]);
        }

        [Fact]
        public void A_second_upload_updates_the_item_and_a_product_without_skus_has_none()
        {
            string sp = Product("SJ-202", "50011123", null, new[] { "", "", "6" });
            new ShangPin().taobao_item_add(new List<string> { sp }, shop, "");
            string iid = Iid(sp);
            TestDb.Exec("update SHANGPIN set SPDM2='改过的标题' where guid=@g", new SqlParameter("@g", sp));
            // The second upload updates the same item: the id in TB_SHANGPIN stays, the new title
            // shows, and the on-sale list holds the item once.
            Assert.Equal("", new ShangPin().taobao_item_add(new List<string> { sp }, shop, ""));

            Assert.Equal(iid, Iid(sp));
            var doc = new ShangPin().taobao_item_get(iid);
            Assert.Equal("改过的标题", doc.SelectSingleNode("rsp/item/title").InnerText);
            // The single stock row with empty values gives the item no SKUs.
            Assert.Empty(Skus(iid));
            Assert.Equal(1, new ShangPin().taobao_items_list("1", "", "onsale").Count(n => n.SelectSingleNode("iid").InnerText == iid));
        }

        [Fact]
        public void A_rejected_upload_reports_its_title_and_message()
        {
            // The platform refuses category 30. The result holds the title, the platform message
            // in 【】 and a CRLF for the failed product, and nothing goes into TB_SHANGPIN.
            string sp = Product("SJ-203", "30", null, new[] { "", "", "1" });
            string res = new ShangPin().taobao_item_add(new List<string> { sp }, shop, "");
            Assert.Equal("衬衫 SJ-203【Item service unavailable:类目不存在或不是叶子类目】\r\n", res);
            Assert.Equal(0, TestDb.Query("select 1 from TB_SHANGPIN").Rows.Count);
        }

        [Fact]
        public void Listing_and_delisting_change_the_item_and_log_the_result()
        {
            string sp = Product("SJ-204", "50011123", null, new[] { "", "", "3" });
            new ShangPin().taobao_item_add(new List<string> { sp }, shop, "");
            string iid = Iid(sp);

            // Each listing change writes a TB_SHANGPIN_SJ row under the document id, with the
            // operator and XJ or SJ.
            Assert.True(new ShangPin().taobao_item_update_delisting(new List<string> { iid }, shop, "DJ-1", "张三"));
            Assert.Contains(new ShangPin().taobao_items_list("1", "", "instock"), n => n.SelectSingleNode("iid").InnerText == iid);
            // With zero stock the platform refuses the listing. The log records the failure
            // message, yet the method still returns true.
            TestDb.Exec("update spkcb set sl_2=0");
            Assert.True(new ShangPin().taobao_item_update_listing(new List<string> { iid }, shop, "DJ-2", "张三"));
            TestDb.Exec("update spkcb set sl_2=7");
            Assert.True(new ShangPin().taobao_item_update_listing(new List<string> { iid }, shop, "DJ-3", "张三"));
            Assert.Contains(new ShangPin().taobao_items_list("1", "", "onsale"), n => n.SelectSingleNode("iid").InnerText == iid);

            // Sorting by DJ_ID puts DJ-1 to DJ-3 in the order of the three calls.
            var log = TestDb.Query("select DJ_ID, TB_GUID, Res, SHR, SXJ from TB_SHANGPIN_SJ order by DJ_ID").Rows;
            Assert.Equal(3, log.Count);
            Assert.Equal(new object[] { "DJ-1", iid, "【成功】", "张三", "XJ" }, log[0].ItemArray);
            Assert.Equal("【失败】上架数量必须大于0", log[1]["Res"]);
            Assert.Equal("【成功】", log[2]["Res"]);
            Assert.Equal("SJ", log[2]["SXJ"]);
        }

        [Fact]
        public void Downloading_on_sale_and_in_stock_items_stores_them_in_the_ERP()
        {
            // Only two of the platform's three items end up stored; tbsj is 1 for the on-sale item
            // and 0 for the in-stock item.
            new ShangPin().taobao_items_onsale_get(shop, new ToolStripStatusLabel());
            new ShangPin().taobao_items_instock_get(shop, new ToolStripStatusLabel());

            var rows = TestDb.Query("select s.SPDM, s.SPDM2, s.location_city, t.tb_guid, t.tbsj from SHANGPIN s, TB_SHANGPIN t where t.sp_guid=s.guid order by s.SPDM").Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { "SJ-101", "雅戈尔商务长袖衬衫", "杭州", "100001", 1 }, rows[0].ItemArray);
            Assert.Equal(new object[] { "SJ-103", "白色纯棉T恤", "宁波", "100003", 0 }, rows[1].ItemArray);
        }

        [Fact]
        public void Pushing_stock_sets_sku_quantities_or_relists_and_records_what_was_sent()
        {
            string withSkus = Product("SJ-205", "50011123", null, new[] { "28320", "28315", "4" }, new[] { "28341", "28316", "2" });
            string plain = Product("SJ-206", "50011123", null, new[] { "", "", "5" });
            new ShangPin().taobao_item_add(new List<string> { withSkus, plain }, shop, "");
            // Each product gets a tb_dpph row for this shop with zdtbkc set to 1.
            foreach (string sp in new[] { withSkus, plain })
                TestDb.Exec("insert into tb_dpph (guid, sp_guid, dp_guid, zdtbkc) values (newid(), @sp, @dp, 1)", new SqlParameter("@sp", sp), new SqlParameter("@dp", shop));
            // Raises every stock row by 10: 4 becomes 14, 2 becomes 12 and 5 becomes 15.
            TestDb.Exec("update spkcb set sl_2 = sl_2 + 10");

            // The SKU item gets the new quantity of each SKU, and the plain item is listed for
            // sale. Afterwards sl_5 holds the amount sent for each stock row.
            Assert.Equal("", new ShangPin().taobao_item_sku_update(shop, 1));

            var skus = Skus(Iid(withSkus));
            Assert.Equal("14", skus["1627207:28320;20509:28315"]);
            Assert.Equal("12", skus["1627207:28341;20509:28316"]);
            var sent = TestDb.Query("select sl_5 from spkcb where sp_guid=@sp order by sl_5", new SqlParameter("@sp", withSkus)).Rows;
            Assert.Equal(new object[] { 12, 14 }, sent.Cast<System.Data.DataRow>().Select(r => r[0]).ToArray());
            Assert.Equal(15, TestDb.Query("select sl_5 from spkcb where sp_guid=@sp", new SqlParameter("@sp", plain)).Rows[0][0]);
            Assert.Contains(new ShangPin().taobao_items_list("1", "", "onsale"), n => n.SelectSingleNode("iid").InnerText == Iid(plain));
        }

        [Fact]
        public void Browsing_counts_lists_and_reads_the_platforms_items()
        {
            // These browse calls take no shop, so they use the session from this TaoBaoLogin.
            new Base().TaoBaoLogin(shop);
            // An empty keyword and status count all three items; "instock" counts only one.
            Assert.Equal(3, new ShangPin().taobao_items_count("", ""));
            Assert.Equal(1, new ShangPin().taobao_items_count("", "instock"));
            Assert.Equal(new[] { "100001", "100002", "100003" }, new ShangPin().taobao_items_list("1", "", "").Select(n => n.SelectSingleNode("iid").InnerText).ToArray());
            // A keyword narrows both to the items whose title holds it.
            Assert.Equal(1, new ShangPin().taobao_items_count("雅戈尔", ""));
            Assert.Equal(new[] { "100001" }, new ShangPin().taobao_items_list("1", "雅戈尔", "").Select(n => n.SelectSingleNode("iid").InnerText).ToArray());
            var item = new ShangPin().taobao_item_get("100001");
            Assert.Equal("SJ-101", item.SelectSingleNode("rsp/item/outer_id").InnerText);
            Assert.Equal(2, item.SelectNodes("rsp/item/sku").Count);
            // Turns a property string into value names, one per pair, in the order the pairs are
            // given.
            var values = new ShangPin().taobao_items_propvalue_name("50011123", "1627207:28320;20509:28315");
            Assert.Equal(new[] { "白色", "M" }, values.SelectNodes("rsp/prop_value/name").Cast<System.Xml.XmlNode>().Select(n => n.InnerText).ToArray());
        }
    }
}
