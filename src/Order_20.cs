/*
 * Pulls sold trades for one shop from a REST trade API over a date range, page by page, and stores
 * the new ones in the local order database; a second entry point adds warning text to existing
 * local orders for unpaid or refund-requested trades. Both public entry points first pass
 * GetDianPuNick and doLogin, then ask for a rough total with page size 9999 before fetching pages
 * of 100. Each request URL comes from a private *_url helper that puts the parameters in a
 * SortedList, signs them with DoSignature and URL-encodes some values for the query string, with
 * the session id read from gb_guid. For each new trade the importer loads detail XML, scrapes
 * fees, messages and a package name from the trade's web page in a browser control, builds a
 * '#'/'$' delimited item string and hands everything to a save call. Requests are spaced with 500
 * ms sleeps, and both entry points return how many orders they saved or updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORNETO.Products.ERP.Common;
using NORNETO.Products.ERP.Model;
using System.Web;
using System.Xml;
using System.Windows.Forms;
using System.Collections;
using NORNETO.Products.ERP.BLL;
using NORNETO.Framework.WindowsControl;
using System.Threading;
using NORNETO.Framework.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Data;

namespace NORNETO.Products.ERP.TAOBAO
{
    /// <summary>
    /// Calls to doLogin, GetHtml, DoSignature, GetDianPuNick and fields such as gb_guid, _appkey,
    /// user, pwd and CurrentWB resolve against Base, which this class extends.
    /// </summary>
    public class Order_20 : Base
    {
        /// <summary>
        /// A second Base instance, read here only for sqlstr, the connection string handed to
        /// SqlHelper.
        /// </summary>
        public Base MyBase = new Base();
        /// <summary>
        /// Imports trades with the given status created between start and end for shop dp_guid, and
        /// returns how many p_TB_DD_ADD_20 reported as saved. Returns 0 without any request if the
        /// shop lookup or the login fails. statusProcess may be null; when it is set, it shows
        /// per-trade progress.
        /// </summary>
        public int taobao_trades_sold_get(string dp_guid, DateTime start, DateTime end, string status, ToolStripStatusLabel statusProcess)
        {
            string sqlstr = MyBase.sqlstr;
            string Url = null;
            int result = 0;
            if (GetDianPuNick(dp_guid))
            {
                Guid guid = Guid.NewGuid();
                // Each call logs in with a newly generated Guid together with the inherited user
                // and pwd; nothing is fetched unless this returns true.
                if (doLogin(guid.ToString(), user, pwd))
                {
                    #region
                    TB_DianPuInfo dianpu = new TB_DianPu().GetEntity(dp_guid);

                    // The requested window is narrowed to the shop's YWRQ..YWRQ_END bounds: a
                    // start earlier than YWRQ moves up to YWRQ, an end later than YWRQ_END moves
                    // back to it, and a null bound leaves that side unchanged.
                    start = dianpu.YWRQ != null && start < dianpu.YWRQ ? dianpu.YWRQ.Value : start;
                    end = dianpu.YWRQ_END != null && end > dianpu.YWRQ_END ? dianpu.YWRQ_END.Value : end;

                    // This first request asks for a single page of up to 9999 trades with few
                    // fields, only so that rsp/totalResults can be read from it.
                    Url = taobao_trades_sold_get_url("iid,tid,status,orders,created", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, "1", "9999");//获取粗略总数
                    XmlDocument doc = new XmlDocument();
                    Thread.Sleep(500);
                    string html = GetHtml(Url).ToString();
                    // If the response is not valid XML, doc becomes null, no page is fetched and
                    // the method returns 0.
                    try { doc.LoadXml(html); } catch (Exception ex) { doc = null; }
                    if (doc != null)
                    {
                        #region
                        int pageNumb = 1;
                        XmlNode totalResults = doc.SelectSingleNode("rsp/totalResults");
                        // int.Parse sits outside the per-trade try, so a non-numeric total throws
                        // to the caller; a missing node counts as 0.
                        int totalResults_int = totalResults != null ? int.Parse(totalResults.InnerText) : 0;
                        // Page count is total/100 rounded up: 250 gives 2 remainder 50, so 3
                        // pages; 200 gives exactly 2; 0 gives 0 and the loop below does not run.
                        pageNumb = totalResults_int % 100 == 0 ? totalResults_int / 100 : totalResults_int / 100 + 1;

                        for (int page = 1; page < pageNumb + 1; page++)
                        {
                            // Pages are 1-based and use page size 100, matching the divisor above;
                            // this request adds refund_status and type to the fields.
                            Url = taobao_trades_sold_get_url("iid,tid,status,orders,created,refund_status,type", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, page.ToString(), "100");//获取精确总数
                            Thread.Sleep(500);
                            // A failed parse sets doc to null and skips that page; the next page
                            // loads into a new document.
                            try { doc = new XmlDocument(); doc.LoadXml(GetHtml(Url).ToString()); } catch (Exception ex) { doc = null; }
                            if (doc != null)
                            {
                                // Each rsp/trade node is one trade summary; a page without trades
                                // gives an empty list and the loop ends at once.
                                XmlNodeList ns = doc.SelectNodes("rsp/trade");
                                if (ns != null)
                                {
                                    for (int j = 0; j < ns.Count; j++)
                                    {
                                        //解析订单编号
                                        try
                                        {
                                            if (statusProcess != null)
                                            {
                                                // The label shows the user, the 1-based index within
                                                // the current page and that page's trade count;
                                                // Application.DoEvents lets it repaint while this
                                                // loop holds the UI thread.
                                                statusProcess.Text = string.Format("{2}:正在处理第 {0} / {1} 条订单...", j + 1, ns.Count, Base.user);
                                                Application.DoEvents();
                                            }

                                            string Orders = "";
                                            // tid and created are required, so a trade lacking
                                            // either throws and the catch below skips it;
                                            // refund_status is optional and becomes "" when
                                            // absent.
                                            string tbnum = ns[j].SelectSingleNode("tid").InnerText;
                                            string Created = ns[j].SelectSingleNode("created").InnerText;
                                            string tbstatus = ns[j].SelectSingleNode("refund_status") != null ? ns[j].SelectSingleNode("refund_status").InnerText.Trim() : "";
                                            #region 判断是否 更新同一个订单

                                            SqlParameter[] parameter = new SqlParameter[] { new SqlParameter("@lydh", tbnum), 
                                                                new SqlParameter("@tbstatus", tbstatus)
                                                           };

                                            // The procedure receives the trade id and refund
                                            // status and returns an int that picks the path: -1
                                            // skips the trade, -2 with a non-empty seller memo
                                            // only refreshes that memo further down, and any other
                                            // value, including -2 with an empty memo, goes on to a
                                            // full import. The (int) cast throws if the scalar is
                                            // not a boxed int, which also skips the trade.
                                            int tbddres = (int)SqlHelper.ExecuteScalar(sqlstr, CommandType.StoredProcedure, "p_TB_DD_GETSTATUS", parameter);

                                            if (tbddres == -1)
                                            {
                                                continue;//订单已经存在 并且符合条件考虑是否更新
                                            }

                                            #endregion

                                            Thread.Sleep(500);
                                            // If taobao_trade_get returns null, the next line
                                            // throws and the catch skips this trade without
                                            // counting it.
                                            XmlDocument docdetail = taobao_trade_get(tbnum);//获取订单详情

                                            // buyer_nick and pay_time are optional here, while
                                            // alipay_no and payment must exist or the trade is
                                            // skipped through the catch.
                                            string tbnick = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_nick") != null ? docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_nick").InnerText : "";
                                            string alipay = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("alipay_no").InnerText;
                                            string zfje2 = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("payment").InnerText;
                                            // With no pay_time, the local current time is used, in
                                            // the API's "yyyy-MM-dd HH:mm:ss".
                                            string payment_date = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("pay_time") != null ? docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("pay_time").InnerText : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                            string tbmsg2 = "";
                                            string wlfy2 = "0";
                                            string memo3 = "";
                                            string cod2 = "0";
                                            string taobao_memo_buyer2 = "";

                                            memo3 = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("seller_memo") != null ? docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("seller_memo").InnerText : "";

                                            // Occurrences of the text "Null" are removed before
                                            // the length test, so a memo made only of that text
                                            // counts as empty.
                                            memo3 = memo3.Replace("Null", "").Trim();
                                            // On this path every local row whose lydh equals the
                                            // trade id gets bz overwritten with the memo, and the
                                            // trade is not added to result.
                                            if (tbddres == -2 && memo3.Trim().Length > 0)//订单已经存在更新订单备注
                                            {
                                                SqlParameter[] memoParameter = new SqlParameter[] { new SqlParameter("@bz", memo3), 
                                                                new SqlParameter("@lydh", tbnum)
                                                           };
                                                SqlHelper.ExecuteScalar(sqlstr, CommandType.Text, @"update dd set bz=@bz where lydh=@lydh", memoParameter);
                                                continue;
                                            }

                                            taobao_memo_buyer2 = docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_message") != null ? docdetail.SelectNodes("rsp/trade")[0].SelectSingleNode("buyer_message").InnerText : "";

                                            // memo1 ends up holding the whole visible text of the
                                            // detail tab.
                                            string memo1 = "";
                                            // The buyer's message, fees, package name and COD flag
                                            // come from the order web page, not from the API. The
                                            // browser must finish loading first, which is what
                                            // BaseEngine.DoEvents waits for.
                                            CurrentWB = new TaobaoWebBrowser();
                                            // CurrentWB is replaced for every trade and disposed
                                            // on both the skip path and the normal path below.
                                            CurrentWB.CustomerNavigate("http://trade.taobao.com/trade/detail/trade_item_detail.htm?biz_order_id=" + tbnum);
                                            ApiEngine.BaseEngine.DoEvents(CurrentWB);

                                            int pay_type = 0;
                                            string item_meal_name = "";
                                            string item_meal_name_page = "";

                                            // Without the J_TabView element, the trade is skipped
                                            // and not saved, and the browser is disposed.
                                            HtmlElement detailDiv = CurrentWB.Document.All["J_TabView"];//详细
                                            if (detailDiv != null)
                                            {
                                                memo1 = detailDiv.InnerText;
                                                string content = detailDiv.InnerHtml;
                                                // The four scraped values use begin/end markers from
                                                // the one system parameter row with this Guid:
                                                // CS15/CS16 bound wlfy2 in the HTML, CS13/CS14 bound
                                                // tbmsg2 in the HTML, and CS11/CS12 bound
                                                // item_meal_name_page in the plain text. If no row
                                                // has that Guid, [0] throws and the trade is
                                                // skipped.
                                                wlfy2 = ParseHtml.GetContent_wlfy(content, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS15, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS16);
                                                tbmsg2 = ParseHtml.GetContent(content, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS13, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS14);

                                                item_meal_name_page = ParseHtml.GetContent(detailDiv.InnerText, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS11, GlobalParams.list_sysparams.Where(o => o.Guid.ToUpper() == "6E7611EE-D096-4F88-A9DA-D7115E52F136").ToList()[0].CS12);

                                                // pay_type is 1 when cod-icon.png occurs in the HTML
                                                // past position 0, otherwise 0, and is passed to the
                                                // save call unchanged.
                                                pay_type = detailDiv.InnerHtml.IndexOf("cod-icon.png") > 0 ? 1 : 0;

                                                //解析物流
                                                if (detailDiv.InnerHtml.IndexOf("卖家包邮") > 0)
                                                {//免 邮
                                                    // The free-postage marker in the HTML overrides
                                                    // whatever fee was parsed with "0".
                                                    wlfy2 = "0";
                                                }
                                                // cod2 is the trimmed plain text between the
                                                // service-fee label and the next ")".
                                                cod2 = ParseHtml.GetContent(detailDiv.InnerText, "含服务费:", ")").Trim();
                                            }
                                            else
                                            {
                                                CurrentWB.Dispose();
                                                continue;
                                            }

                                            taobao_memo_buyer2 = taobao_memo_buyer2.Replace("Null", "").Trim();

                                            // A literal "Null" for either fee is replaced by "0",
                                            // the same default they held before scraping.
                                            wlfy2 = wlfy2 != "Null" ? wlfy2 : "0";
                                            cod2 = cod2 != "Null" ? cod2 : "0";
                                            CurrentWB.Dispose();
                                            GC.Collect();

                                            // Each rsp/trade/orders/order node is one line item of
                                            // the trade.
                                            XmlNodeList orderNodes = docdetail.SelectNodes("rsp/trade/orders/order");//获取子交易
                                            for (int i = 0; i < orderNodes.Count; i++)
                                            {
                                                #region
                                                // item_meal_name is overwritten on every line, so
                                                // the value passed to the save call is the last line
                                                // item's, or "" when there are no lines.
                                                item_meal_name = orderNodes[i].SelectSingleNode("item_meal_name") != null ? orderNodes[i].SelectSingleNode("item_meal_name").InnerText : "";//产品类型

                                                // iid, num, price, adjust_fee, total_fee and tid are
                                                // read for every line and throw if missing, even for
                                                // lines the status check below leaves out.
                                                string productguid2 = orderNodes[i].SelectSingleNode("iid").InnerText;
                                                string num2 = orderNodes[i].SelectSingleNode("num").InnerText;
                                                string price2 = orderNodes[i].SelectSingleNode("price").InnerText;//实际成交价
                                                string price_adjust = orderNodes[i].SelectSingleNode("adjust_fee").InnerText;//调整价格
                                                string price_total = orderNodes[i].SelectSingleNode("total_fee").InnerText;//商品总价格
                                                string lydh = orderNodes[i].SelectSingleNode("tid").InnerText;
                                                string xiaoshoustate2 = orderNodes[i].SelectSingleNode("status") != null ? orderNodes[i].SelectSingleNode("status").InnerText : "";
                                                // Only lines whose status is WAIT_SELLER_SEND_GOODS
                                                // are added to Orders; the others are read and
                                                // dropped.
                                                if (xiaoshoustate2.Trim() == "WAIT_SELLER_SEND_GOODS")
                                                {
                                                    //检查淘宝编码
                                                    string ttaobaoguid2 = orderNodes[i].SelectSingleNode("sku_id") != null ? orderNodes[i].SelectSingleNode("sku_id").InnerText : string.Empty;
                                                    string taobaotitle2 = orderNodes[i].SelectSingleNode("title").InnerText;

                                                    string skuproperty2 = orderNodes[i].SelectSingleNode("sku_properties_name") != null ? orderNodes[i].SelectSingleNode("sku_properties_name").InnerText : string.Empty;
                                                    // Each kept line appends
                                                    // iid#sku_id#num#price#adjust_fee#total_fee#title#sku_properties_name
                                                    // followed by "$", so two kept lines give two such
                                                    // segments back to back, and a missing sku_id or
                                                    // properties leaves an empty field between two "#".
                                                    // If no line is kept, Orders stays "" and the save
                                                    // call still runs.
                                                    Orders = Orders + productguid2 + "#" + ttaobaoguid2 + "#" + num2 + "#" + price2 + "#" + price_adjust + "#" + price_total + "#" + taobaotitle2 + "#" + skuproperty2 + "$";

                                                }
                                                #endregion
                                            }
                                            #region 判断是否存在
                                            // An empty return string from p_TB_DD_ADD_20 is the
                                            // only case that counts a trade in result.
                                            if (new DD().p_TB_DD_ADD_20(tbnick, tbnum, alipay, zfje2, wlfy2, "", Orders, memo3, dp_guid, item_meal_name_page, tbmsg2, memo1, taobao_memo_buyer2, Created, payment_date, pay_type, cod2, item_meal_name) == "") result++;
                                            #endregion
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }//遍历订单
                                }
                            }
                        }//遍历页数
                        #endregion
                    }
                    #endregion
                }
            } 
            // result counts only trades saved through p_TB_DD_ADD_20; memo refreshes and skipped
            // trades are not included.
            return result;
        }

        /// <summary>
        /// Builds the signed query for taobao.trades.sold.get. All eleven parameters go into the
        /// SortedList unencoded and are signed by DoSignature; only the dates, API name, timestamp,
        /// session id and status are URL-encoded for the query string, while fields, page numbers
        /// and app key go in as given. sip_sign is appended last and is not in the signed list.
        /// </summary>
        private string taobao_trades_sold_get_url(string fields, string start_created, string end_created, string status, string page_no, string page_size)
        {
            string sign;
            string appkey = _appkey;
            string apiName = "taobao.trades.sold.get";
            string timestamp, sessionid;
            // The timestamp is local time in the same format as the date range, taken when the URL
            // is built.
            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SortedList list = new SortedList();
            sessionid = gb_guid;

            list.Add("end_created", end_created);
            list.Add("fields", fields);
            list.Add("page_no", page_no);
            list.Add("page_size", page_size);
            list.Add("sip_apiname", apiName);
            list.Add("sip_appkey", appkey);
            list.Add("sip_sessionid", sessionid);
            list.Add("sip_timestamp", timestamp);
            list.Add("start_created", start_created);
            list.Add("status", status);
            list.Add("v", "1.0");


            sign = DoSignature(list);

            // Encoding happens after signing, so the signature covers the raw values and the query
            // carries their encoded form.
            start_created = HttpUtility.UrlEncode(start_created);
            end_created = HttpUtility.UrlEncode(end_created);
            apiName = HttpUtility.UrlEncode(apiName);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            status = HttpUtility.UrlEncode(status);

            string url = "http://sip.alisoft.com/sip/rest?end_created=" + end_created + "&fields=" + fields + "&page_no=" + page_no
                 + "&page_size=" + page_size + "&sip_apiname=" + apiName + "&sip_appkey=" + appkey
                 + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&start_created=" + start_created + "&status="
                 + status + "&v=1.0&sip_sign=" + sign;
            return url;
        }

        /// <summary>
        /// 获取交易实物商品详情
        /// </summary> 
        /// <param name="tid"></param>
        /// <returns></returns>
        public XmlDocument taobao_trade_get(string tid)
        {
            // Sends a fixed field list for one tid; if GetHtml throws or returns text that isn't
            // XML, the method returns null, and callers have to check for that.
            string url = taobao_trade_get_url(tid, "buyer_nick,title,type,created,sid,buyer_message,tid,seller_rate,buyer_rate,status,payment,alipay_no,pay_time,end_time,out_sid,modified,buyer_obtain_point_fee,buyer_memo,seller_memo,point_fee,real_point_fee,total_fee,orders,refund_status");
            XmlDocument result = new XmlDocument();
            try
            {
                result.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Same signing pattern as the sold-trades URL with seven parameters; tid and fields go
        /// into the query without URL encoding.
        /// </summary>
        private string taobao_trade_get_url(string tid, string fields)
        {
            string sign;
            string appkey = _appkey;
            string apiName = "taobao.trade.get";
            string timestamp, sessionid;
            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SortedList list = new SortedList();
            sessionid = gb_guid;
            list.Add("fields", fields);
            list.Add("sip_apiname", apiName);
            list.Add("sip_appkey", appkey);
            list.Add("sip_sessionid", sessionid);
            list.Add("sip_timestamp", timestamp);
            list.Add("tid", tid);
            list.Add("v", "1.0");
            sign = DoSignature(list);

            apiName = HttpUtility.UrlEncode(apiName);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);

            string url = "http://sip.alisoft.com/sip/rest?fields=" + fields + "&sip_apiname=" + apiName + "&sip_appkey=" + appkey
                 + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&tid=" + tid + "&v=1.0&sip_sign=" + sign;
            return url;
        }

        /// <summary>
        /// 获取商品的详细信息
        /// </summary>
        /// <param name="sku_id"></param>
        /// <returns></returns>
        public XmlDocument skuget(string sku_id)
        {
            // Fetches one SKU record for sku_id and returns null when the request or the XML parse
            // fails.
            string url = skuget_url(sku_id, "sku_id,tid,properties,quantity,outer_id");
            XmlDocument result = new XmlDocument();
            try
            {
                result.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                result = null;
            }
            return result;
        }

        private string skuget_url(string sku_id, string fields)
        {
            string sign;
            string appkey = _appkey;
            string apiName = "taobao.item.sku.get";
            string timestamp, sessionid;
            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The seller nick is the static Base.nick; it is signed raw and sent URL-encoded as
            // nick1, while sku_id and fields are sent as given.
            string nick = Base.nick;
            SortedList list = new SortedList();
            sessionid = gb_guid;
            list.Add("fields", fields);
            list.Add("nick", nick);
            list.Add("sip_apiname", apiName);
            list.Add("sip_appkey", appkey);
            list.Add("sip_sessionid", sessionid);
            list.Add("sip_timestamp", timestamp);
            list.Add("sku_id", sku_id);
            list.Add("v", "1.0");
            sign = DoSignature(list);
            string nick1 = HttpUtility.UrlEncode(nick);
            apiName = HttpUtility.UrlEncode(apiName);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);

            string url = "http://sip.alisoft.com/sip/rest?fields=" + fields + "&nick=" + nick1 + "&sip_apiname=" + apiName + "&sip_appkey=" + appkey
                 + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&sku_id=" + sku_id + "&v=1.0&sip_sign=" + sign;

            return url;
        }

        /// <summary>
        /// 获取交易的详细信息-fullinfo
        /// </summary> 
        /// <param name="tid"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        private string taobao_trade_fullinfo_get_url(string tid, string fields)
        {
            // Uses the other gateway's parameter names (method, api_key, session, timestamp, sign)
            // in place of the sip_ names, but signs the sorted list with the same DoSignature.
            string sign;
            string appkey = _appkey;
            string apiName = "taobao.trade.fullinfo.get";
            string timestamp, sessionid;
            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SortedList list = new SortedList();
            sessionid = gb_guid;
            list.Add("fields", fields);
            list.Add("method", apiName);
            list.Add("api_key", appkey);
            list.Add("session", sessionid);
            list.Add("timestamp", timestamp);
            list.Add("tid", tid);
            list.Add("v", "1.0");
            sign = DoSignature(list);

            apiName = HttpUtility.UrlEncode(apiName);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            string url = "http://gw.api.taobao.com/router/rest?fields=" + fields + "&method=" + apiName + "&api_key=" + appkey
                 + "&session=" + sessionid + "&timestamp=" + timestamp + "&tid=" + tid + "&v=1.0&sign=" + sign;
            return url;
        }

        /// <summary>
        /// 获取订单是否退款、待付款
        /// </summary>
        /// <param name="dp_guid"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public int taobao_trades_warning_get(string dp_guid, DateTime start, DateTime end, string status)
        {
            // Unlike the importer, the window here is not clamped to the shop's YWRQ bounds, and
            // an exception while handling a trade reaches the caller. Only the statuses
            // WAIT_BUYER_PAY and 申请退款 change anything; with any other status, pages are fetched
            // and nothing is updated.
            string sqlstr = MyBase.sqlstr;
            string Url = null;
            int result = 0;

            if (GetDianPuNick(dp_guid))
            {
                Guid guid = Guid.NewGuid();
                if (doLogin(guid.ToString(), user, pwd))
                {
                    Url = taobao_trades_sold_get_url("iid,tid,status,orders,created,buyer_nick", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, "1", "9999");//获取粗略总数
                    XmlDocument doc = new XmlDocument();
                    Thread.Sleep(500);
                    string html = GetHtml(Url).ToString();
                    try { doc.LoadXml(html); } catch (Exception ex) { doc = null; }
                    if (doc != null)
                    {
                        #region
                        int pageNumb = 1;
                        XmlNode totalResults = doc.SelectSingleNode("rsp/totalResults");
                        int totalResults_int = totalResults != null ? int.Parse(totalResults.InnerText) : 0;
                        // Page count differs from the importer for small totals: 0 to 99 trades
                        // give 1 page, 100 gives 1, and 250 gives 2 plus 1 for the remainder, so
                        // 3.
                        if (totalResults_int / 100 == 0)
                        {
                            pageNumb = 1;
                        }
                        else
                        {
                            pageNumb = totalResults_int / 100;
                            if (totalResults_int % 100 > 0)
                            {
                                pageNumb += 1;
                            }
                        }

                        // One DD instance loads and updates every matching order across all pages.
                        DD ddobj = new DD();
                        for (int page = 1; page < pageNumb + 1; page++)
                        {
                            Url = taobao_trades_sold_get_url("iid,tid,status,orders,created,refund_status,type,buyer_nick", start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), status, page.ToString(), "100");//获取精确总数
                            Thread.Sleep(500);
                            try { doc = new XmlDocument(); doc.LoadXml(GetHtml(Url).ToString()); } catch (Exception ex) { doc = null; }
                            if (doc != null)
                            {
                                XmlNodeList ns = doc.SelectNodes("rsp/trade");
                                if (ns != null)
                                {
                                    for (int j = 0; j < ns.Count; j++)
                                    {
                                        #region 解析交易单号

                                        string tbnum = ns[j].SelectSingleNode("tid").InnerText;
                                        // buyer_nick must be present, since both field lists here
                                        // request it for the lookup below.
                                        string buyer_nick = ns[j].SelectSingleNode("buyer_nick").InnerText;
                                        #region 查找付款订单数目
                                        // Local orders of this shop whose HYMC equals the buyer
                                        // nick, with SHENHE 0 and ZF 0, each get the note once;
                                        // matching is by buyer, not by trade id, so one unpaid
                                        // trade tags all of that buyer's matching orders.
                                        if (status == "WAIT_BUYER_PAY")
                                        {
                                            V_DD vdd = new V_DD();

                                            List<V_DDInfo> _list = vdd.GetList(new List<QueryCriteria>()
                                            {
                                                new QueryCriteria{ FieldName ="DP_GUID", Comparison = EnumSqlComparison.Equal, Value = dp_guid}, 
                                                new QueryCriteria{ FieldName ="HYMC", Comparison = EnumSqlComparison.Equal, Value = buyer_nick }, 
                                                new QueryCriteria{ FieldName ="SHENHE", Comparison = EnumSqlComparison.Equal, Value = 0 }, 
                                                new QueryCriteria{ FieldName ="ZF", Comparison = EnumSqlComparison.Equal, Value = 0 }, 
                                            });

                                            if (_list.Count > 0)
                                            {
                                                foreach (var item in _list)
                                                {
                                                    //等待付款
                                                    DDInfo _ent = ddobj.GetEntity(item.Guid);
                                                    string warningmsg = String.Format("未付款订单：{0}", tbnum);
                                                    // The Contains test keeps the note from being added
                                                    // twice across runs: an empty WarningText becomes "
                                                    // note", which trims to "note", and a later run
                                                    // finds it and neither updates nor counts the order.
                                                    if (!_ent.WarningText.Contains(warningmsg))
                                                    {
                                                        _ent.WarningText += " " + warningmsg;
                                                        _ent.WarningText = _ent.WarningText.Trim();
                                                        ddobj.Update(_ent);
                                                        result++;
                                                    }
                                                }
                                            }
                                        }
                                        #endregion
                                        #region 查找退款订单数目
                                        // Local orders whose LYDH matches the trade id through a
                                        // Like comparison, with ZF 0, get the fixed refund note
                                        // once each, checked the same way as above.
                                        if (status == "申请退款")
                                        {
                                            V_DD vdd = new V_DD();

                                            List<V_DDInfo> _list = vdd.GetList(new List<QueryCriteria>()
                                            {
                                                new QueryCriteria{ FieldName ="LYDH", Comparison = EnumSqlComparison.Like, Value = tbnum }, 
                                                new QueryCriteria{ FieldName ="ZF", Comparison = EnumSqlComparison.Equal, Value = 0 }, 
                                            });

                                            if (_list.Count > 0)
                                            {
                                                foreach (var item in _list)
                                                {
                                                    //退款订单
                                                    DDInfo _ent = ddobj.GetEntity(item.Guid);
                                                    if (!_ent.WarningText.Contains("订单已申请退款"))
                                                    {
                                                        _ent.WarningText += " " + "订单已申请退款";
                                                        _ent.WarningText = _ent.WarningText.Trim();
                                                        ddobj.Update(_ent);
                                                        result++;
                                                    }
                                                }
                                            }
                                        }
                                        #endregion
                                        #endregion
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                }
            }
            // result is the number of DD.Update calls made across both cases.
            return result;
        }
    }
}
