/*
 * Downloads a shop's profile and its seller categories from the Taobao REST service and writes
 * them to the TB_DianPu and TB_DPSPFL tables. Each public method first calls GetDianPuNick for the
 * shop guid, then builds a signed request URL from nick, fetches it with GetHtml, parses the XML
 * answer and runs parameterised SQL on the connection string from MyBase.sqlstr. Results come back
 * as a two-item string array: "true" with an empty message, or "false" with a message telling a
 * failed sign-in from a failed download. An error on a single XML node is swallowed so the other
 * nodes are still stored.
 */
using System;
using System.Collections.Generic;
using NORNETO.Framework.WindowsControl;
using NORNETO.Framework.Utility;
using NORNETO.Framework.Data;

using System.Windows.Forms;

using System.Security.Cryptography;
using NORNETO.Products.ERP.Model;
using System.Data;
using System.Data.SqlClient;




using System.Xml;

using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections;
using NORNETO.Products.ERP.Common;
using System.Web;
using NORNETO.Products.ERP.TAOBAO.ApiEngine;

namespace NORNETO.Products.ERP.TAOBAO
{
    public class DianPu : Base
    {
        /// <summary>
        /// A separate Base instance, used here only for its sqlstr connection string;
        /// GetDianPuNick, GetHtml, DoSignature and nick are reached through this object itself.
        /// </summary>
        public Base MyBase = new Base();


        public string[] taobao_shop_get(string dp_guid)
        {
            string sqlstr = MyBase.sqlstr;
            // A false result skips the download and returns the sign-in failure message. Any
            // exception thrown by DownDPInfo, such as from a response that is not XML, becomes the
            // download failure message.
            if (GetDianPuNick(dp_guid))
            {                
                try
                {
                    DownDPInfo(sqlstr,dp_guid);
                    return new string[] { "true", "" };
                }
                catch { return new string[] { "false", "下载操作失败" }; }
            }
            return new string[] { "false", "登陆失败" };

        }

        private void DownDPInfo(string sqlconnstr, string dp_guid)
        {
            string url = DownDPInfo_URL();
            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
            // The result is used through ToString; a null result leaves the table untouched.
            object html = GetHtml(url);
            if (html != null)
            {
                // LoadXml throws on a response that is not well-formed XML, and that exception
                // reaches the catch in taobao_shop_get.
                xmldoc.LoadXml(html.ToString());

                XmlNodeList mylist = xmldoc.SelectNodes("rsp/shop");
                if (mylist != null)
                {
                    for (int i = 0; i < mylist.Count; i++)
                    {
                        try
                        {
                            // sid, cid and nick must be present: a missing one throws and the
                            // catch below skips this shop node. The other fields default to an
                            // empty string, and nick is read but not written.
                            string sid = mylist[i].SelectSingleNode("sid").InnerText;
                            string cid = mylist[i].SelectSingleNode("cid").InnerText;
                            string nick = mylist[i].SelectSingleNode("nick").InnerText;
                            string title = mylist[i].SelectSingleNode("title")==null?"":mylist[i].SelectSingleNode("title").InnerText;
                            string desc = mylist[i].SelectSingleNode("desc")==null?"":mylist[i].SelectSingleNode("desc").InnerText;
                            string bulletin = mylist[i].SelectSingleNode("bulletin")==null?"":mylist[i].SelectSingleNode("bulletin").InnerText;
                            string pic_path = mylist[i].SelectSingleNode("pic_path")==null?"":mylist[i].SelectSingleNode("pic_path").InnerText;
                            string create = mylist[i].SelectSingleNode("create")==null?"":mylist[i].SelectSingleNode("create").InnerText;
                            string modified = mylist[i].SelectSingleNode("modified")==null?"":mylist[i].SelectSingleNode("modified").InnerText ;
                            // Only updates an existing row; if TB_DianPu has no row with this guid
                            // nothing is inserted. Every shop node updates the same row, so with
                            // several nodes the last one that succeeds wins.
                            string sqlstr = " if exists (select 1 from TB_DianPu where guid=@guid) " +
                                " begin update TB_DianPu set sid=@sid,cid=@cid,title=@title,[desc]=@desc,bulletin=@bulletin,pic_path=@pic_path" +
                                ",[create]=@create,modified=@modified where guid=@guid  end";
                            SqlParameter[] parms = new SqlParameter[] {
                                new SqlParameter("@guid", dp_guid ?? ""),
                                new SqlParameter("@sid", sid),
                                new SqlParameter("@cid", cid),
                                new SqlParameter("@title", title),
                                new SqlParameter("@desc", desc),
                                new SqlParameter("@bulletin", bulletin),
                                new SqlParameter("@pic_path", pic_path),
                                new SqlParameter("@create", create),
                                new SqlParameter("@modified", modified)
                            };
                            SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.Text, sqlstr, parms);
                        }
                        catch (Exception ex) { ex.Message.ToString(); }

                    }
                }
               
            }
        }

        private string DownDPInfo_URL()
        {
            string sign;
            string appKey = Base._appkey;
            string ApiName = "taobao.shop.get";
            string _fieldList = "sid,cid,nick,title,desc,bulletin,pic_path,create,modified";
            // Local time in a fixed pattern; when encoded below, the space becomes "+" and each
            // colon "%3a".
            string _timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The same names and values go into this SortedList for DoSignature and into the query
            // below, with sip_sign appended last and not in the list; keep both in step when
            // adding or changing a parameter. The list holds the raw values, while the URL carries
            // the URL-encoded nick, API name and timestamp.
            System.Collections.SortedList _namevaluelist = new System.Collections.SortedList();
            _namevaluelist.Add("fields", _fieldList);
            _namevaluelist.Add("nick", nick);
            _namevaluelist.Add("sip_apiname", ApiName);
            _namevaluelist.Add("sip_appkey", appKey);
            _namevaluelist.Add("sip_format", "xml");
            _namevaluelist.Add("sip_timestamp", _timeStamp);
            _namevaluelist.Add("v", "1.0");
            sign = DoSignature(_namevaluelist);
            // HttpUtility.UrlEncode uses UTF-8 here, unlike the GB2312 encoding of the nick in
            // User.Login.
            string _tmpnick = HttpUtility.UrlEncode(nick);
            ApiName = HttpUtility.UrlEncode(ApiName);
            _timeStamp = HttpUtility.UrlEncode(_timeStamp);
            // fields is sent unencoded; its value holds only letters, underscores and commas.
            return  @"http://sip.alisoft.com/sip/rest?"
                           + "fields=" + _fieldList
                           + "&nick=" + _tmpnick
                           + "&sip_apiname=" + ApiName
                           + "&sip_appkey=" + appKey
                           + "&sip_format=xml"
                           + "&sip_timestamp=" + _timeStamp
                           + "&v=1.0"
                           + "&sip_sign=" + sign;
        }

        /// <summary>
        /// 获取商品类目
        /// </summary>
        public string[] taobao_sellercats_list_get(string dp_guid)
        {
              // Same gate and result array as taobao_shop_get, here for the seller category list.
              string sqlstr =MyBase.sqlstr;
              if (GetDianPuNick(dp_guid))
              {
                  try
                {
                   DownDPSPFLInfo(sqlstr, dp_guid);
                  return new string[] { "true", "" };
                }
                catch { return new string[] { "false", "下载操作失败" }; }
        }
                return new string[] { "false", "登陆失败" };
        }

        private void DownDPSPFLInfo(string sqlconnstr, string dp_guid)
        {
            string url = DownDPSPFL_URL();
            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
            object html = GetHtml(url);
            // If the response is null, or has no seller_cat nodes (an error answer has none), the
            // delete is skipped and the stored categories stay.
            if (html != null)
            {
                xmldoc.LoadXml(html.ToString());
                XmlNodeList mylist = xmldoc.SelectNodes("rsp/seller_cat");
                if (mylist.Count > 0)
                {
                    string cid;
                    string parent_cid;
                    string name;
                    string pict_url;
                    string sort_order;

                    // All stored categories of this shop are removed before any new one is
                    // inserted, so afterwards the table holds only the nodes whose insert
                    // succeeds.
                    string sql = " delete from TB_DPSPFL where dp_guid=@dp_guid ";
                    SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.Text, sql, new SqlParameter("@dp_guid", dp_guid ?? ""));

                    for (int i = 0; i < mylist.Count; i++)
                    {
                        try
                        {
                            // cid, parent_cid and name are required; a node missing one throws and
                            // is skipped, while pict_url and sort_order default to empty.
                            cid = mylist[i].SelectSingleNode("cid").InnerText;
                            parent_cid = mylist[i].SelectSingleNode("parent_cid").InnerText;
                            name = mylist[i].SelectSingleNode("name").InnerText;
                            pict_url = mylist[i].SelectSingleNode("pict_url") ==null?"":mylist[i].SelectSingleNode("pict_url").InnerText;
                            sort_order = mylist[i].SelectSingleNode("sort_order") == null ? "" : mylist[i].SelectSingleNode("sort_order").InnerText;
                          

                            // Each category gets a new row guid from newid(); the service's
                            // pict_url goes into the pic_url column and sort_order is passed as
                            // text.
                            sql = "insert into TB_DPSPFL (guid,dp_guid,cid,parent_cid,[name],pic_url,sort_order) values (newid(),@dp_guid" +
                                ",@cid,@parent_cid,@name,@pic_url,@sort_order) ";
                            SqlParameter[] parms = new SqlParameter[] {
                                new SqlParameter("@dp_guid", dp_guid ?? ""),
                                new SqlParameter("@cid", cid),
                                new SqlParameter("@parent_cid", parent_cid),
                                new SqlParameter("@name", name),
                                new SqlParameter("@pic_url", pict_url),
                                new SqlParameter("@sort_order", sort_order)
                            };
                            SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.Text, sql, parms);
                        }
                        catch (Exception ex) { ex.Message.ToString(); }

                    }
                }

            }
        }

        /// <summary>
        /// Same signing scheme as DownDPInfo_URL but without a fields parameter; the list and the
        /// query again carry the same parameters.
        /// </summary>
        private string DownDPSPFL_URL()
        {
            string sign;
            string appKey = Base._appkey;
            string ApiName = "taobao.sellercats.list.get";
            string _timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.Collections.SortedList _namevaluelist = new System.Collections.SortedList();
            _namevaluelist.Add("nick", nick);
            _namevaluelist.Add("sip_apiname", ApiName);
            _namevaluelist.Add("sip_appkey", appKey);
            _namevaluelist.Add("sip_format", "xml");
            _namevaluelist.Add("sip_timestamp", _timeStamp);
            _namevaluelist.Add("v", "1.0");
            sign = DoSignature(_namevaluelist);
            string _tmpnick = HttpUtility.UrlEncode(nick);
            ApiName = HttpUtility.UrlEncode(ApiName);
            _timeStamp = HttpUtility.UrlEncode(_timeStamp);
            return @"http://sip.alisoft.com/sip/rest?"
                           + "nick=" + _tmpnick
                           + "&sip_apiname=" + ApiName
                           + "&sip_appkey=" + appKey
                           + "&sip_format=xml"
                           + "&sip_timestamp=" + _timeStamp
                           + "&v=1.0"
                           + "&sip_sign=" + sign;
        }


     
    }
}
