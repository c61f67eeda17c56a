/*
 * Imports sold trades for one shop through Order and Order_20, then checks the dd rows (found by
 * trade id in LYDH) and their dd_mx lines. The field initializer calls FreshShop for each test, so
 * every test starts on an empty database and a restarted platform. The tests cover field mapping,
 * a repeat import, trades and pages that fail and are picked up on a later run, clamping to the
 * shop's YWRQ to YWRQ_END period, and the warning pass that writes WarningText.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// This is the import window shared by the tests; a shop period set in TB_DianPu can narrow
        /// it further.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2011, 11, 1), End = new DateTime(2011, 12, 31);
        /// <summary>
        /// Runs once per test, because xUnit makes a new instance for each test. Every call in the
        /// test works on this shop guid.
        /// </summary>
        private readonly string shop = Platform.FreshShop();

        private static System.Data.DataRow Order(string tid)
        {
            // Rows[0] throws if the trade was not imported, which fails the test at that point.
            return TestDb.Query("select * from dd where LYDH=@p0", new SqlParameter("@p0", tid)).Rows[0];
        }

        private static System.Data.DataRowCollection Lines(string tid)
        {
            // Finds the lines through dd_mx.dd_guid pointing at the order that has this LYDH.
            return TestDb.Query("select m.* from dd_mx m, dd d where m.dd_guid=d.guid and d.LYDH=@p0", new SqlParameter("@p0", tid)).Rows;
        }

        [Fact]
        public void taobao_trades_sold_get_imports_the_trades_with_their_page_fields()
        {
            var label = new ToolStripStatusLabel();
            // The return value counts the trades stored. The label passed in receives progress
            // text while the pages are handled.
            Assert.Equal(3, new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", label));
            Assert.Contains("正在处理第", label.Text);

            var t1 = Order("2011120101");
            Assert.Equal("buyer_a", t1["HYMC"]);
            Assert.Equal(12.00m, Convert.ToDecimal(t1["WLFY"]));
            Assert.Equal("情侣套餐", t1["TCMC"]);
            Assert.Equal("请发顺丰", t1["YMLY"]);
            Assert.Equal(0, t1["HDFK"]);
            var lines = Lines("2011120101");
            Assert.Single(lines);
            Assert.Equal("1627207:28320;20509:28315", lines[0]["sku_properties"]);
            Assert.Equal(1, lines[0]["num"]);

            // Unlike the first trade (12.00 and HDFK 0), this one has WLFY 0 and HDFK 1, and it
            // also fills FWF and the memo bz.
            var t2 = Order("2011120502");
            Assert.Equal(0m, Convert.ToDecimal(t2["WLFY"]));
            Assert.Equal(1, t2["HDFK"]);
            Assert.Equal(5.00m, Convert.ToDecimal(t2["FWF"]));
            Assert.Equal("已联系买家", t2["bz"]);
        }

        [Fact]
        public void A_second_import_adds_nothing_and_a_changed_refund_status_only_updates_the_memo()
        {
            new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", new ToolStripStatusLabel());
            // Overwrites every memo, so the next import shows which orders get their memo
            // rewritten.
            TestDb.Exec("update dd set bz='旧备注'");

            // The repeat stores nothing new. Only 2011120502, now in TBZT WAIT_SELLER_AGREE, gets
            // its memo written again; 2011120101 keeps the overwritten text.
            Assert.Equal(0, new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", new ToolStripStatusLabel()));
            Assert.Equal(3, TestDb.Query("select 1 from dd").Rows.Count);
            Assert.Equal("已联系买家", Order("2011120502")["bz"]);
            Assert.Equal("WAIT_SELLER_AGREE", Order("2011120502")["TBZT"]);
            Assert.Equal("旧备注", Order("2011120101")["bz"]);
        }

        [Fact]
        public void A_trade_whose_detail_or_sku_fails_is_left_for_the_next_import()
        {
            // The detail of one trade answers an error and the SKU of another cannot be fetched.
            Platform.Rewrite = url => url.Contains("taobao.trade.get") && url.Contains("tid=2011112804") ? url + "0"
                : url.Contains("sku_id=1000011") ? "http://www.taobao.com/no-such-page.htm" : url;
            // Only one of the three trades is stored. The trade whose detail call errs and the
            // trade whose SKU page fails are both skipped. A null label is accepted.
            Assert.Equal(1, new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", null));
            Assert.Equal(1, TestDb.Query("select 1 from dd").Rows.Count);

            Platform.Rewrite = null;
            // With the rewrite cleared, the two skipped trades import now, and 2011120101 still
            // has a single line, so the retry adds no duplicate.
            Assert.Equal(2, new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", null));
            Assert.Single(Lines("2011120101"));
        }

        [Fact]
        public void A_page_that_fails_skips_only_that_page()
        {
            // 100 more trades in each status, made before the others, fill the first page; it fails.
            Platform.Restart(data =>
            {
                // Adds 200 trades with tids from 2011100000 on: the first 100 wait for shipment
                // and the rest wait for payment. All are created at the start of the window.
                for (int i = 0; i < 200; i++)
                    data.Add(new XElement("trade", new XAttribute("tid", 2011100000 + i), new XAttribute("seller_nick", Platform.Nick), new XAttribute("buyer_nick", "buyer_x"),
                        new XAttribute("status", i < 100 ? "WAIT_SELLER_SEND_GOODS" : "WAIT_BUYER_PAY"), new XAttribute("created", "2011-11-01 00:00:00")));
            });
            // Every first page of 100 fails. The three trades beyond it still import, and the
            // warning pass still finds the unpaid trade 2011121003.
            Platform.Rewrite = url => url.Contains("page_no=1&page_size=100") ? "http://www.taobao.com/no-such-page.htm" : url;
            Assert.Equal(3, new Order_20().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", null));
            new Order_20().taobao_trades_warning_get(shop, Start, End, "WAIT_BUYER_PAY");
            // Order_20's warning text names the unpaid trade itself, where Order writes a fixed
            // sentence.
            Assert.Equal("未付款订单：2011121003", Order("2011120101")["WarningText"]);
        }

        [Fact]
        public void The_range_is_clamped_to_the_shops_period()
        {
            // Narrowing the shop's period leaves one trade, which shows that the window passed in
            // is cut to the shop's period.
            TestDb.Exec("update TB_DianPu set YWRQ='2011-12-01 00:00:00.000', YWRQ_END='2011-12-03 00:00:00.000'");
            Assert.Equal(1, new Order_20().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", null));
            Assert.Equal("2011120101", TestDb.Query("select LYDH from dd").Rows[0][0]);
        }

        [Fact]
        public void Warnings_mark_the_matching_orders_once()
        {
            new Order().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", null);
            // Running both warnings twice checks that each text is written once and not appended.
            // The second call passes a text rather than a status.
            for (int run = 0; run < 2; run++)
            {
                new Order().taobao_trades_warning_get(shop, Start, End, "WAIT_BUYER_PAY");
                new Order().taobao_trades_warning_get(shop, Start, End, "申请退款");
            }
            Assert.Equal("存在未付款订单", Order("2011120101")["WarningText"]);
            Assert.Equal("订单已申请退款", Order("2011120502")["WarningText"]);
            // An order that matches neither warning keeps an empty WarningText.
            Assert.Equal("", Order("2011112804")["WarningText"]);
        }

        [Fact]
        public void taobao_trade_get_and_skuget_return_the_platforms_documents()
        {
            // taobao_trade_get and skuget take no shop, so they rely on the session from this
            // explicit TaoBaoLogin.
            new Base().TaoBaoLogin(shop);
            var trade = new Order().taobao_trade_get("2011120101");
            Assert.Equal("buyer_a", trade.SelectSingleNode("rsp/trade/buyer_nick").InnerText);
            Assert.Equal(2, trade.SelectNodes("rsp/trade/orders/order").Count);
            Assert.Equal("1627207:28320;20509:28316", new Order().skuget("1000012").SelectSingleNode("rsp/sku/properties").InnerText);
            Assert.Equal("410.00", new Order_20().taobao_trade_get("2011120101").SelectSingleNode("rsp/trade/payment").InnerText);
            Assert.Equal("3", new Order_20().skuget("1000012").SelectSingleNode("rsp/sku/quantity").InnerText);
            // A trade the platform does not know comes back as a document holding error_rsp, not
            // as null or an exception.
            Assert.NotNull(new Order().taobao_trade_get("2011120605").SelectSingleNode("error_rsp"));
        }

        [Fact]
        public void Version_2_imports_and_warns_through_its_own_procedure()
        {
            // Order_20 stores the SKU id, the item title and property names on the line, where
            // Order stores the raw property ids.
            Assert.Equal(3, new Order_20().taobao_trades_sold_get(shop, Start, End, "WAIT_SELLER_SEND_GOODS", new ToolStripStatusLabel()));
            var line = Lines("2011120101")[0];
            Assert.Equal("1000011", line["sku_id"]);
            Assert.Equal("雅戈尔商务长袖衬衫", line["title"]);
            Assert.Equal("颜色:白色;尺码:M", line["sku_properties"]);
            var t2 = Order("2011120502");
            Assert.Equal(1, t2["HDFK"]);
            Assert.Equal(0m, Convert.ToDecimal(t2["WLFY"]));

            new Order_20().taobao_trades_warning_get(shop, Start, End, "WAIT_BUYER_PAY");
            // The repeated unpaid call must leave the same single entry in WarningText.
            new Order_20().taobao_trades_warning_get(shop, Start, End, "WAIT_BUYER_PAY");
            new Order_20().taobao_trades_warning_get(shop, Start, End, "申请退款");
            Assert.Equal("未付款订单：2011121003", Order("2011120101")["WarningText"]);
            Assert.Equal("订单已申请退款", Order("2011120502")["WarningText"]);
        }
    }
}
