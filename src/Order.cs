/*
 * Imports marketplace trades into ERP orders and flags existing ERP orders, using the Taobao REST
 * API and a scraped trade detail page. taobao_trades_sold_get and taobao_trades_warning_get follow
 * the same path: GetDianPuNick succeeds, doLogin succeeds, one request reads the total, then the
 * trades come in pages of 100. Each call is spaced by a half-second sleep. The import then checks
 * each trade against the database, loads its details through taobao_trade_get and skuget, reads
 * fees from the web page through the inherited CurrentWB browser, and saves the order with
 * p_TB_DD_ADD. The private URL builders put the parameters in a SortedList and sign them with
 * DoSignature before encoding.
 */
using NORNETO.Framework.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using NORNETO.Products.ERP.BLL;
using NORNETO.Products.ERP.Model;
using NORNETO.Products.ERP.Common;
using NORNETO.Framework.WindowsControl;
using System.Web;

namespace NORNETO.Products.ERP.TAOBAO
{
    /// <summary>
    /// Derives from Base and uses its inherited members: user, pwd, gb_guid, nick, CurrentWB,
    /// GetHtml, doLogin and DoSignature.
    /// </summary>
    public class Order:Base
    {
        /// <summary>
        /// A separate Base instance. In this class it is read only for its sqlstr connection
        /// string; the login and session state come from the inherited members instead.
        /// </summary>
        public Base MyBase = new Base();
        /// <summary>
        /// 获取订单
        /// </summary>
        public int taobao_trades_sold_get(string dp_guid, DateTime start, DateTime end,string status, ToolStripStatusLabel statusProcess)
        {
            // Connection string used by every SqlHelper call in the import.
            string str = MyBase.sqlstr;
            string url = null;
            // Counts only trades that p_TB_DD_ADD saves successfully. It stays 0 when the shop
            // lookup, the login or the first response fails.
            int sum = 0;
            // Nothing is fetched unless the shop lookup succeeds and the login below succeeds. The
            // login uses a fresh GUID string as its session value on every call.
            if (GetDianPuNick(dp_guid))
            {
                Guid SessionGuid = Guid.NewGuid();
                string Session = SessionGuid.ToString();
                if (doLogin(Session, user, pwd)) {
                    TB_DianPuInfo m_dp = new TB_DianPu().GetEntity(dp_guid);
                    // Clamps the range to the shop's YWRQ..YWRQ_END period when those are set. If
                    // start is a week before YWRQ, it moves forward to YWRQ; if end is after
                    // YWRQ_END, it moves back to YWRQ_END. A null bound leaves that side
                    // unchanged.
                    start = m_dp.YWRQ != null ? start < m_dp.YWRQ ? (DateTime)m_dp.YWRQ : start : start;
                    end = m_dp.YWRQ_END != null ? end > m_dp.YWRQ_END ? (DateTime)m_dp.YWRQ_END : end : end;
                    // A first request for page 1 with page size 9999, used only to read
                    // totalResults for the paging below.
                    url = taobao_trades_sold_get_url("iid,tid,status,orders,created", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, "1", "9999");
                    XmlDocument xml = new XmlDocument();
                    // Half-second pause before each API call. The same pause comes before every
                    // later request.
                    System.Threading.Thread.Sleep(500);
                    // GetHtml runs outside the try. Only a failure to parse this reply is
                    // absorbed, and it ends the import with sum 0.
                    string cc = GetHtml(url).ToString();
                    try
                    {
                        xml.LoadXml(cc);
                    }
                    catch
                    {
                        xml = null;
                    }
                    if (xml != null)
                    {

                        int count = 1;
                        XmlNode total_results = xml.SelectSingleNode("rsp/totalResults");
                        // A missing totalResults node counts as 0 trades. The text must otherwise
                        // be an integer, or int.Parse throws.
                        int total = total_results != null ? int.Parse(total_results.InnerText) : 0;
                        // Rounds the page count up for pages of 100. For total 250: 250/100 = 2,
                        // and 250 % 100 = 50 > 0, so count = 3. For total 80 or 0, total/100 is 0
                        // and one page is still requested.
                        if (total / 100 == 0)
                        {
                            count = 1;
                        }
                        else
                        {
                            count = total / 100;
                            if (total % 100 > 0)
                            {
                                count = count + 1;
                            }
                        }
                        // Pages are numbered from 1 to count. The page size "100" below must match
                        // the divisor used to compute count.
                        for (int jj = 1; jj < count + 1; jj++)
                        {
                            // Requests more fields than the first call did, including
                            // refund_status, which is passed to the status check.
                            url = taobao_trades_sold_get_url("iid,tid,status,orders,created,refund_status,type", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, jj.ToString(), "100");
                            System.Threading.Thread.Sleep(500);
                            try
                            {
                                xml = new XmlDocument();
                                xml.LoadXml(GetHtml(url).ToString());
                            }
                            catch
                            {
                                // A failed page sets xml to null and is skipped; the next page
                                // loads into a new document.
                                xml = null;
                            }
                            if (xml != null)
                            {
                                XmlNodeList nodeList = xml.SelectNodes("rsp/trade");
                                if (nodeList != null)
                                {
                                    for (int j = 0; j < nodeList.Count; j++)
                                    {
                                        if (statusProcess != null)
                                        {
                                            // Shows the position within the current page only, not
                                            // across all pages. Placeholder {2} takes the user
                                            // value. Application.DoEvents keeps the form
                                            // responsive during this long loop on the UI thread.
                                            statusProcess.Text = string.Format("{2}:正在处理第 {0} / {1} 条订单...", j + 1, nodeList.Count, user);
                                            Application.DoEvents();
                                        }
                                        // Collects the item lines of one trade. It is reset per
                                        // trade, and it is set to null when a SKU lookup fails.
                                        string ypsssz = "";
                                        string lydh = nodeList[j].SelectSingleNode("tid").InnerText;
                                        string created = nodeList[j].SelectSingleNode("created").InnerText;
                                        // A missing refund_status node is sent to the procedure as
                                        // an empty string.
                                        string status_refund = nodeList[j].SelectSingleNode("refund_status") != null ? nodeList[j].SelectSingleNode("refund_status").InnerText.Trim() : "";
                                        SqlParameter[] p = { 
                            new SqlParameter("@lydh", lydh),
                            new SqlParameter("@tbstatus", status_refund)
                                                   };
                                        // p_TB_DD_GETSTATUS decides how the trade is handled. -1
                                        // skips it; -2 with a non-empty seller memo only updates
                                        // the memo; any other value runs the full import. The cast
                                        // requires the procedure to return an integer scalar.
                                        int iRecord = (int)SqlHelper.ExecuteScalar(str, CommandType.StoredProcedure, "p_TB_DD_GETSTATUS", p);

                                        // Trades skipped here or below add nothing to sum.
                                        if (iRecord != -1)
                                        {
                                            System.Threading.Thread.Sleep(500);
                                            // Full trade details. The method returns null when the
                                            // reply cannot be loaded.
                                            XmlDocument doc1 = taobao_trade_get(lydh);
                                            // An answer without the trade (an error) skips it.
                                            if (doc1 != null && doc1.SelectSingleNode("rsp/trade") != null)
                                            {
                                                // buyer_nick falls back to an empty string.
                                                // alipay_no and payment are read without a null
                                                // check, so the trade node must carry them.
                                                string mjzh = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_nick") != null ? doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_nick").InnerText : "";
                                                string zfbjyh = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("alipay_no").InnerText;
                                                string paymoney = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("payment").InnerText;
                                                // A missing pay_time falls back to the local current
                                                // time, in the API's format.
                                                string paydate = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("pay_time") != null ? doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("pay_time").InnerText : System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                                                // Defaults that are kept when the detail page is
                                                // missing a value. Shipping and service fee start at
                                                // "0".
                                                var yc_wlfy = "0";
                                                string yumi = "";
                                                string bz = "";
                                                string hefee = "0";
                                                string yhxydd = "";
                                                bz = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("seller_memo") != null ? doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("seller_memo").InnerText : "";
                                                // The platform can send the text "Null" for an empty
                                                // memo, so it is stripped before the length check
                                                // below.
                                                bz = bz.Replace("Null", "").Trim();
                                                // In this branch the memo update is the only change.
                                                // The trade is not scraped and not counted in sum.
                                                if (iRecord == -2 && bz.Trim().Length > 0)//退款改变，原来备注就有，就不用处理
                                                {
                                                    SqlParameter[] pBz = {
                                                        new SqlParameter("@bz", bz),
                                                        new SqlParameter("@lydh", lydh)
                                                    };
                                                    // Parameterised update of the memo only. The
                                                    // returned scalar is ignored.
                                                    SqlHelper.ExecuteScalar(str, CommandType.Text, "update dd set bz=@bz where lydh=@lydh", pBz);
                                                }
                                                else
                                                {
                                                    // The buyer message is read only on the full-import
                                                    // path.
                                                    yhxydd = doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_message") != null ? doc1.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_message").InnerText : "";
                                                    string mjbz = "";
                                                    // A new browser is opened for each trade and
                                                    // disposed on both branches below. The trade detail
                                                    // page is addressed by the trade id.
                                                    CurrentWB = new TaobaoWebBrowser();
                                                    CurrentWB.CustomerNavigate("http://trade.taobao.com/trade/detail/trade_item_detail.htm?biz_order_id=" + lydh);
                                                    // Runs before the page's document is read on the
                                                    // next lines.
                                                    ApiEngine.BaseEngine.DoEvents(CurrentWB);
                                                    int iSign = 0;
                                                    string wzmc = "";
                                                    // The trade is imported only when the page has an
                                                    // element with id J_TabView. Without it, the browser
                                                    // is disposed and nothing is saved.
                                                    HtmlElement ctlList = CurrentWB.Document.All["J_TabView"];
                                                    if (ctlList != null)
                                                    {
                                                        mjbz = ctlList.InnerText;
                                                        string ctlHtml = ctlList.InnerHtml;
                                                        // The fee values are cut out of the page between
                                                        // marker pairs. The markers come from the system
                                                        // parameter record with this fixed Guid: CS15/CS16
                                                        // for shipping, CS13/CS14 for hefee1, CS11/CS12 for
                                                        // yumi1. That record must be present in
                                                        // GlobalParams.list_sysparams, or the [0] index
                                                        // throws.
                                                        yc_wlfy = ParseHtml.GetContent_wlfy(ctlHtml, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS15, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS16);
                                                        string hefee1 = ParseHtml.GetContent(ctlHtml, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS13, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS14);
                                                        string yumi1 = ParseHtml.GetContent(ctlList.InnerText, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS11, GlobalParams.list_sysparams.Where(c => c.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS12);
                                                        // The cod-icon.png image in the markup sets iSign to
                                                        // 1, which is passed to p_TB_DD_ADD. Otherwise iSign
                                                        // stays 0.
                                                        if (ctlList.InnerHtml.IndexOf("cod-icon.png") > 0)
                                                        {
                                                            iSign = 1;
                                                        }
                                                        // When the page text contains "卖家包邮", the shipping
                                                        // value becomes "0", overriding what was parsed from
                                                        // the markers.
                                                        if (ctlList.InnerHtml.IndexOf("卖家包邮") > 0)
                                                        {
                                                            yc_wlfy = "0";
                                                        }
                                                        // A second service fee, cut from the visible text
                                                        // between the fixed markers "含服务费:" and ")". hefee1
                                                        // and hefee are both saved.
                                                        hefee = ParseHtml.GetContent(ctlList.InnerText, "含服务费:", ")").Trim();
                                                        yhxydd = yhxydd.Replace("Null", "").Trim();
                                                        // Only a value exactly equal to "Null" becomes "0".
                                                        // Any other parsed text is passed on as it is.
                                                        yc_wlfy = yc_wlfy == "Null" ? "0" : yc_wlfy;
                                                        hefee = hefee == "Null" ? "0" : hefee;
                                                        // The page has been read in full, so the browser is
                                                        // released before the order lines are processed.
                                                        // GC.Collect then forces a collection.
                                                        CurrentWB.Dispose();
                                                        GC.Collect();
                                                        // One node per order line of the trade. The lines
                                                        // are read from the API response, not from the page.
                                                        XmlNodeList NodeOrderDetail = doc1.SelectNodes("rsp/trade/orders/order");
                                                        for (int k = 0; k < NodeOrderDetail.Count; k++)
                                                        {
                                                            string spdmc2 = "";
                                                            // wzmc is overwritten on each line, so the value
                                                            // saved is the last line's item_meal_name, including
                                                            // lines that are not collected.
                                                            wzmc = NodeOrderDetail[k].SelectSingleNode("item_meal_name") != null ? NodeOrderDetail[k].SelectSingleNode("item_meal_name").InnerText : "";
                                                            string iid = NodeOrderDetail[k].SelectSingleNode("iid").InnerText;
                                                            string num = NodeOrderDetail[k].SelectSingleNode("num").InnerText;
                                                            string yhcj = NodeOrderDetail[k].SelectSingleNode("price").InnerText;
                                                            string sale = NodeOrderDetail[k].SelectSingleNode("adjust_fee").InnerText;
                                                            string xjbj = NodeOrderDetail[k].SelectSingleNode("total_fee").InnerText;
                                                            string lydh2 = NodeOrderDetail[k].SelectSingleNode("tid").InnerText;
                                                            string 商品状态 = NodeOrderDetail[k].SelectSingleNode("status") != null ? NodeOrderDetail[k].SelectSingleNode("status").InnerText : "";

                                                            // Only lines waiting for the seller to ship go into
                                                            // ypsssz. If no line matches, ypsssz stays "" and
                                                            // the trade is still saved with an empty item list.
                                                            if (商品状态.Trim() == "WAIT_SELLER_SEND_GOODS")
                                                            {
                                                                string sku_id = "";
                                                                if (NodeOrderDetail[k].SelectSingleNode("sku_id") != null)
                                                                {
                                                                    sku_id = NodeOrderDetail[k].SelectSingleNode("sku_id").InnerText;
                                                                    // Each line with a sku_id makes its own pause and
                                                                    // API call.
                                                                    System.Threading.Thread.Sleep(500);
                                                                    XmlDocument skuxml = skuget(sku_id);
                                                                    // If the SKU lookup fails, the trade is not
                                                                    // saved, so a later run imports it whole.
                                                                    if (skuxml == null)
                                                                    {
                                                                        ypsssz = null;
                                                                        break;
                                                                    }
                                                                    // The XmlNodeList indexer returns null when there is
                                                                    // no sku node, so spdmc2 becomes empty instead of
                                                                    // throwing.
                                                                    if (skuxml.SelectNodes("rsp/sku")[0] != null)
                                                                        spdmc2 = skuxml.SelectNodes("rsp/sku")[0].SelectSingleNode("properties").InnerText;
                                                                    else
                                                                        spdmc2 = "";
                                                                }
                                                                else
                                                                    spdmc2 = "";
                                                                // Each collected line adds
                                                                // iid#properties#num#price#adjust_fee#total_fee$.
                                                                // For example, iid 111 with no SKU, 2 items at 5.00,
                                                                // no adjustment and a total of 10.00 adds
                                                                // "111##2#5.00#0.00#10.00$".
                                                                ypsssz = ypsssz + iid + "#" + spdmc2 + "#" + num + "#" + yhcj + "#" + sale + "#" + xjbj + "$";
                                                            }
                                                        }
                                                        // The null check skips saving after a failed SKU
                                                        // lookup. An empty string returned from p_TB_DD_ADD
                                                        // counts as success.
                                                        if (ypsssz != null && new DD().p_TB_DD_ADD(mjzh, lydh, zfbjyh, paymoney, yc_wlfy, yumi, ypsssz, bz, dp_guid, yumi1, hefee1, mjbz, yhxydd, created, paydate, iSign, hefee, wzmc) == "")//新增
                                                        {
                                                            sum = sum + 1;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Page without J_TabView: the browser is released
                                                        // and the trade is left unsaved.
                                                        CurrentWB.Dispose();
                                                    }

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Number of trades saved in this run. Memo-only updates and skipped trades are not
            // included.
            return sum;
        }


        /// <summary>
        /// Marks existing ERP orders with warning text for trades in the given status. Only
        /// "WAIT_BUYER_PAY" and "申请退款" have any effect. The range is not clamped to the shop's
        /// period here. Returns the number of orders newly marked.
        /// </summary>
        public int taobao_trades_warning_get(string dp_guid, DateTime start, DateTime end, string status)
        {
            // Same login and paging as the import, but it only changes existing ERP orders through
            // the DD business object.
            string str = MyBase.sqlstr;
            string url = null;
            int sum = 0;
            if (GetDianPuNick(dp_guid))
            {
                Guid SessionGuid = Guid.NewGuid();
                string Session = SessionGuid.ToString();
                if (doLogin(Session, user, pwd))
                {
                    // buyer_nick is requested because the unpaid branch matches ERP orders by
                    // buyer.
                    url = taobao_trades_sold_get_url("iid,tid,status,orders,created,buyer_nick", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, "1", "9999");
                    XmlDocument xml = new XmlDocument();
                    System.Threading.Thread.Sleep(500);
                    string cc = GetHtml(url).ToString();
                    try
                    {
                        xml.LoadXml(cc);
                    }
                    catch
                    {
                        xml = null;
                    }
                    if (xml != null)
                    {

                        int count = 1;
                        XmlNode total_results = xml.SelectSingleNode("rsp/totalResults");
                        // Same page rounding as the import: 250 trades give 3 pages of 100, and 0
                        // trades still give one page.
                        int total = total_results != null ? int.Parse(total_results.InnerText) : 0;
                        if (total / 100 == 0)
                        {
                            count = 1;
                        }
                        else
                        {
                            count = total / 100;
                            if (total % 100 > 0)
                            {
                                count = count + 1;
                            }
                        }
                        // A single DD instance serves all the lookups and updates on every page.
                        DD bll_dd = new DD();
                        for (int jj = 1; jj < count + 1; jj++)
                        {
                            url = taobao_trades_sold_get_url("iid,tid,status,orders,created,refund_status,type,buyer_nick", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, jj.ToString(), "100");
                            System.Threading.Thread.Sleep(500);
                            try
                            {
                                xml = new XmlDocument();
                                xml.LoadXml(GetHtml(url).ToString());
                            }
                            catch
                            {
                                xml = null;
                            }
                            if (xml != null)
                            {
                                XmlNodeList nodeList = xml.SelectNodes("rsp/trade");
                                if (nodeList != null)
                                {
                                    for (int j = 0; j < nodeList.Count; j++)
                                    {
                                        string lydh = nodeList[j].SelectSingleNode("tid").InnerText;
                                        // buyer_nick is read without a null check, so each trade
                                        // in the reply must carry it.
                                        string mjzh = nodeList[j].SelectSingleNode("buyer_nick").InnerText;
                                        // Unpaid trade: every unreviewed, non-voided ERP order of
                                        // the same shop and buyer is marked. A buyer with several
                                        // unpaid trades hits the same orders again, and the
                                        // Contains check below keeps them from being marked or
                                        // counted twice.
                                        if (status == "WAIT_BUYER_PAY")
                                        {
                                            List<VW_DDListInfo> ddList = new VW_DDList().GetList(
                                              new List<QueryCriteria>() 
                                {
                                    new QueryCriteria(){FieldName="DP_GUID",Comparison=EnumSqlComparison.Equal,Value=dp_guid},
                                    new QueryCriteria(){FieldName="HYMC",Comparison=EnumSqlComparison.Equal,Value=mjzh},
                                    new QueryCriteria(){FieldName="SHENHE",Comparison=EnumSqlComparison.Equal,Value=0},
                                    new QueryCriteria(){FieldName="ZF",Comparison=EnumSqlComparison.Equal,Value=0}
                                   });


                                            if (ddList.Count > 0)
                                            {
                                                foreach (var item in ddList)
                                                {
                                                    var ddInfo = bll_dd.GetEntity(item.Guid);
                                                    // WarningText must be non-null here. The marker is
                                                    // appended only once per order.
                                                    if (!ddInfo.WarningText.Contains("存在未付款订单"))
                                                    {
                                                        // Appends with a leading space and then trims, so an
                                                        // empty WarningText becomes just "存在未付款订单" and
                                                        // existing text stays space-separated.
                                                        ddInfo.WarningText += " 存在未付款订单"; ddInfo.WarningText = ddInfo.WarningText.Trim();
                                                        bll_dd.Update(ddInfo);
                                                        sum = sum + 1;
                                                    }
                                                }
                                            }
                                        }
                                        // Refund request: the ERP orders whose LYDH matches this
                                        // trade id and that are not voided get the refund marker.
                                        // The In comparison is given a single id.
                                        if (status == "申请退款")
                                        {

                                            List<VW_DDListInfo> ddList = new VW_DDList().GetList(
                                         new List<QueryCriteria>() 
                                {
                                    new QueryCriteria(){FieldName="LYDH",Comparison=EnumSqlComparison.In,Value=lydh},
                                     new QueryCriteria(){FieldName="ZF",Comparison=EnumSqlComparison.Equal,Value=0}
                                   });
                                            if (ddList.Count > 0)
                                            {
                                                foreach (var item in ddList)
                                                {                                                    
                                                    var ddInfo = bll_dd.GetEntity(item.Guid);
                                                    // As with the unpaid marker, an order that already
                                                    // has the refund text is neither updated nor
                                                    // counted.
                                                    if (!ddInfo.WarningText.Contains("订单已申请退款"))
                                                    {
                                                        ddInfo.WarningText += " 订单已申请退款"; ddInfo.WarningText = ddInfo.WarningText.Trim();
                                                        bll_dd.Update(ddInfo);
                                                        sum = sum + 1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }


                }
            }
            return sum;
        }

        /// <summary>
        /// 获取订单(传入交易单号)
        /// </summary>
        public XmlDocument taobao_trade_get(string tid)
        {
            // The field list includes orders, seller_memo, buyer_message, pay_time and
            // refund_status, which the import reads from this document.
            string url = taobao_trade_get_url(tid, "buyer_nick,title,type,created,sid,buyer_message,tid,seller_rate,buyer_rate,status,payment,alipay_no,pay_time,end_time,out_sid,modified,buyer_obtain_point_fee,buyer_memo,seller_memo,point_fee,real_point_fee,total_fee,orders,refund_status");
            XmlDocument xml = new XmlDocument();
            // The try covers GetHtml as well, so both a failed request and an unparsable reply
            // come back as null.
            try
            {
                xml.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                xml = null;
            }
            return xml;
        }


        /// <summary>
        /// Builds a signed URL for taobao.trade.fullinfo.get on the REST router. It uses api_key
        /// and session parameter names instead of the sip_ prefixes the other builders use, with
        /// gb_guid as the session key.
        /// </summary>
        private string taobao_trade_fullinfo_get_url(string tid, string fields)
        {
            //淘宝连结参数//http://gw.api.taobao.com/router/rest
            //方法
            string appkey = Base._appkey;
            string method = "taobao.trade.fullinfo.get";
            string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionKey = gb_guid;
            // SortedList keeps the parameters ordered by key, and the signature is computed over
            // that ordered set.
            SortedList param = new SortedList();
            param.Add("fields", fields);
            param.Add("method", method);
            param.Add("api_key", appkey);
            param.Add("session", sessionKey);
            param.Add("timestamp", timeStamp);
            param.Add("tid", tid);
            param.Add("v", "1.0");
            //获得签名
            string sign = DoSignature(param);
            method = HttpUtility.UrlEncode(method);
            timeStamp = HttpUtility.UrlEncode(timeStamp);
            sessionKey = HttpUtility.UrlEncode(sessionKey);
            //布局Url
            string url = "http://gw.api.taobao.com/router/rest?fields=" + fields +
                          "&method=" + method +
                          "&api_key=" + appkey +
                          "&session=" + sessionKey +
                          "&timestamp=" + timeStamp +
                          "&tid=" + tid +
                          "&v=1.0&sign=" + sign;
            return url;

        }

        /// <summary>
        /// Fetches one SKU's properties. Returns null when the response cannot be parsed, and
        /// the trade import then leaves that trade for a later run.
        /// </summary>
        public XmlDocument skuget(string sku_id)
        {
            // Only properties is read from this reply, by the import.
            string url = skuget_url(sku_id, "sku_id,tid,properties,quantity,outer_id");
            XmlDocument xml = new XmlDocument();
            try
            {
                xml.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                xml = null;
            }
            return xml;
        }

        /// <summary>
        /// Builds a signed SIP gateway URL for taobao.item.sku.get. It also sends the shop nick,
        /// and the signature goes in the sip_sign parameter.
        /// </summary>
        private string skuget_url(string sku_id, string fields)
        {
            //淘宝连结参数//http://sip.alisoft.com/sip/rest
            //方法
            string appkey = Base._appkey;
            string sipApiName = "taobao.item.sku.get";
            // Local time in the same text format used for the trade date range.
            string sipTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string gb_guid = Base.gb_guid;
            string nick = Base.nick;

            // Eight parameters are signed in key order, including nick and sku_id.
            SortedList param = new SortedList();
            param.Add("fields", fields);
            param.Add("nick", nick);
            param.Add("sip_apiname", sipApiName);
            param.Add("sip_appkey", appkey);
            param.Add("sip_sessionid", gb_guid);
            param.Add("sip_timestamp", sipTimestamp);
            param.Add("sku_id", sku_id);
            param.Add("v", "1.0");
            //获得签名
            string sign = DoSignature(param);
            // Encoding comes after signing so that DoSignature sees the unencoded timestamp and
            // nick.
            sipApiName = HttpUtility.UrlEncode(sipApiName);
            sipTimestamp = HttpUtility.UrlEncode(sipTimestamp);
            gb_guid = HttpUtility.UrlEncode(gb_guid);
            nick = HttpUtility.UrlEncode(nick);

            //布局Url
            string url = "http://sip.alisoft.com/sip/rest?fields=" + fields +
                          "&nick=" + nick +
                          "&sip_apiname=" + sipApiName +
                          "&sip_appkey=" + appkey +
                          "&sip_sessionid=" + gb_guid +
                          "&sip_timestamp=" + sipTimestamp +
                          "&sku_id=" + sku_id +
                          "&v=1.0&sip_sign=" + sign;
            return url;

        }

        /// <summary>
        /// Builds the signed SIP URL for taobao.trades.sold.get, used for both the total request
        /// and each page. page_no and page_size arrive as strings.
        /// </summary>
        private string taobao_trades_sold_get_url(string fields, string start_created, string end_created, string status, string page_no, string page_size)
        {
            //淘宝连结参数//http://sip.alisoft.com/sip/rest
            //方法
            string appkey = Base._appkey;
            string sipApiName = "taobao.trades.sold.get";
            string sipTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string gb_guid = Base.gb_guid;

            // Eleven parameters are signed in key order, from end_created to v. The URL below
            // lists them in the same order.
            SortedList param = new SortedList();
            param.Add("end_created", end_created);
            param.Add("fields", fields);
            param.Add("page_no", page_no);
            param.Add("page_size", page_size);
            param.Add("sip_apiname", sipApiName);
            param.Add("sip_appkey", appkey);
            param.Add("sip_sessionid", gb_guid);
            param.Add("sip_timestamp", sipTimestamp);
            param.Add("start_created", start_created);
            param.Add("status", status);
            param.Add("v", "1.0");
            //获得签名
            string sign = DoSignature(param);
            // The date bounds, API name, timestamp, session and status are encoded after signing.
            // fields, page_no and page_size go into the URL unencoded.
            start_created = HttpUtility.UrlEncode(start_created);
            end_created = HttpUtility.UrlEncode(end_created);
            sipApiName = HttpUtility.UrlEncode(sipApiName);
            sipTimestamp = HttpUtility.UrlEncode(sipTimestamp);
            gb_guid = HttpUtility.UrlEncode(gb_guid);
            status = HttpUtility.UrlEncode(status);

            //布局Url
            string url = "http://sip.alisoft.com/sip/rest?end_created=" + end_created +
                          "&fields=" + fields +
                          "&page_no=" + page_no +
                          "&page_size=" + page_size +
                          "&sip_apiname=" + sipApiName +
                          "&sip_appkey=" + appkey +
                          "&sip_sessionid=" + gb_guid +
                          "&sip_timestamp=" + sipTimestamp +
                          "&start_created=" + start_created +
                          "&status=" + status +
                          "&v=1.0&sip_sign=" + sign;
            return url;

        }


        /// <summary>
        /// Builds the signed SIP URL for taobao.trade.get, which fetches a single trade by tid with
        /// the given field list.
        /// </summary>
        private string taobao_trade_get_url(string tid, string fields)
        {
            //淘宝连结参数//http://sip.alisoft.com/sip/rest
            //方法
            string appkey = Base._appkey;
            string sipApiName = "taobao.trade.get";
            string sipTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string gb_guid = Base.gb_guid;

            SortedList param = new SortedList();
            param.Add("fields", fields);
            param.Add("sip_apiname", sipApiName);
            param.Add("sip_appkey", appkey);
            param.Add("sip_sessionid", gb_guid);
            param.Add("sip_timestamp", sipTimestamp);
            param.Add("tid", tid);
            param.Add("v", "1.0");
            //获得签名
            string sign = DoSignature(param);
            sipApiName = HttpUtility.UrlEncode(sipApiName);
            sipTimestamp = HttpUtility.UrlEncode(sipTimestamp);
            gb_guid = HttpUtility.UrlEncode(gb_guid);

            //布局Url
            string url = "http://sip.alisoft.com/sip/rest?fields=" + fields +
                          "&sip_apiname=" + sipApiName +
                          "&sip_appkey=" + appkey +
                          "&sip_sessionid=" + gb_guid +
                          "&sip_timestamp=" + sipTimestamp +
                          "&tid=" + tid +
                          "&v=1.0&sip_sign=" + sign;
            return url;
        }

    }
}
