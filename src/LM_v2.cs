/*
 * Copies a remote category tree into three SQL tables: categories into LEIBIE, a leaf category's
 * properties into lbsx, and property values into lbsxsxz. DownLoad logs in for a shop and passes a
 * parent category id to DownLM, which walks the tree depth-first, upserting each category node and
 * recursing into those flagged as parents. At each leaf it calls DownSX before DownSXZ, and that
 * order matters because the value upsert only writes rows for a property row that already exists.
 * Every request URL is built from a sorted, signed parameter list and fetched as XML. A response
 * for which MyBase.ISVCount returns false is requested again by recursion, and a failure on one
 * node is swallowed so its siblings still load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Web;
using NORNETO.Framework.Data;

namespace NORNETO.Products.ERP.TAOBAO
{
    //2012.01.06新的淘宝api版本v2
    public class LM_v2 : Base
    {
        //下载的线程组
        public System.Threading.Thread[] downloadThread;
        public int n = 10;

        public string sqlconnstr2;
        /// <summary>
        /// A separate Base instance, not this object itself: login and the database connection
        /// string (sqlstr) are taken from it, while the URL builders read Base._appkey and
        /// Base.gb_guid statically and _timestamp from the inherited members.
        /// </summary>
        public Base MyBase = new Base();
        #region 下载类目
        /// <summary>
        /// parentid is the category whose children are fetched first; everything below it is
        /// downloaded recursively.
        /// </summary>
        public void DownLoad(string dp_guid, string parentid)
        {
            string errmsg = MyBase.TaoBaoLogin(dp_guid);
            // Downloading only happens when the login call returns text with non-space characters;
            // a blank result downloads nothing.
            if (errmsg.Trim().Length > 0)
            {
                DownLM(parentid);
            }
        }

        /// <summary>
        /// Recursion depth follows the depth of the category tree, and every leaf costs two more
        /// requests.
        /// </summary>
        private void DownLM(string p_cid)
        {
            string url = DownLoad_LM_URL(p_cid);
            XmlDocument xmldoc = new XmlDocument();

            // A null response stores nothing and is not retried.
            object htmlobj = GetHtml(url);
            if (htmlobj != null)
            {
                // The retry calls this method again with the same id and has no limit, so a
                // response that keeps failing keeps recursing.
                if (!MyBase.ISVCount(htmlobj))
                {
                    DownLM(p_cid);
                    return;
                }
                // Invalid XML throws outside the per-node try. In a nested call, that exception
                // reaches the parent's per-node catch, so the whole subtree is skipped.
                xmldoc.LoadXml(htmlobj.ToString());
                XmlNodeList itemnode = xmldoc.SelectNodes("rsp/item_cat");
                if (itemnode != null)
                {
                    string cid;
                    string parent_cid;
                    string name;
                    string is_parent;
                    string status;
                    string sort_order;
                    for (int i = 0; i < itemnode.Count; i++)
                    {
                        try
                        {
                            // SelectSingleNode returns null for a missing child, and the
                            // NullReferenceException that follows is caught below, which skips
                            // this node and everything under it.
                            cid = itemnode[i].SelectSingleNode("cid").InnerText;
                            parent_cid = itemnode[i].SelectSingleNode("parent_cid").InnerText;
                            name = itemnode[i].SelectSingleNode("name").InnerText.Trim();
                            is_parent = itemnode[i].SelectSingleNode("is_parent").InnerText;
                            status = itemnode[i].SelectSingleNode("status").InnerText;
                            sort_order = itemnode[i].SelectSingleNode("sort_order").InnerText;
                            // Looks up the parent's guid by parent_cid and stores it as FLB, then
                            // updates the row with this cid or inserts it. A parent that has not
                            // been stored yet leaves @flb NULL, so parents must be written before
                            // their children, which the depth-first order ensures.
                            string sql = "declare @flb uniqueidentifier " +
                                "select @flb=guid from LEIBIE where cid=@parent_cid " +
                                "if exists (select 1 from LEIBIE where cid=@cid)  begin " +
                                "update LEIBIE set FLB=@flb,parent_cid=@parent_cid,name=@name,is_parent=@is_parent,status=@status,sort_order=@sort_order where cid=@cid  end " +
                                "else begin " +
                                "insert into LEIBIE(guid,cid,FLB,name,parent_cid,is_parent,status,sort_order) " +
                                "values (newid(),@cid,@flb,@name,@parent_cid,@is_parent,@status,@sort_order) " +
                                "end";
                            SqlParameter[] parameters = new SqlParameter[]{
                                new SqlParameter("@cid", cid),
                                new SqlParameter("@parent_cid", parent_cid),
                                new SqlParameter("@name", name),
                                new SqlParameter("@is_parent", is_parent),
                                new SqlParameter("@status", status),
                                new SqlParameter("@sort_order", sort_order)};
                            SqlHelper.ExecuteNonQuery(MyBase.sqlstr, CommandType.Text, sql, parameters);
                            // The comparison is exact and case-sensitive, so any text other than
                            // lowercase "true" is handled as a leaf.
                            if (is_parent == "true")
                            {
                                DownLM(cid);
                            }
                            else
                            {
                                // Properties must be stored before values because the value upsert
                                // needs the lbsx row it hangs from.
                                DownSX(cid);
                                DownSXZ(cid);
                            }
                        }
                        catch (Exception e)
                        {
                            // The message is caught and dropped, so failures leave no trace.
                            string errmsg = e.Message;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public, so it can be called for a single category, as DownLoadSXSXZ does; the category
        /// should already be in LEIBIE, since its guid is looked up by cid.
        /// </summary>
        public void DownSX(string cid)
        {
            string url = DownLoad_LMSX_URL(cid);
            XmlDocument xmldoc = new XmlDocument();

            object htmlobj = GetHtml(url);
            if (htmlobj != null)
            {
                if (!MyBase.ISVCount(htmlobj))
                {
                    DownSX(cid);
                    return;
                }
                xmldoc.LoadXml(htmlobj.ToString());
                XmlNodeList itemnode = xmldoc.SelectNodes("rsp/item_prop");
                string pid;
                string name;
                string is_key_prop;
                string is_sale_prop;
                string is_color_prop;
                string is_enum_prop;
                string is_input_prop;
                string child_template;
                string must;
                string multi;
                string parent_pid;
                string parent_vid;
                string status;
                string sort_order;
                for (int i = 0; i < itemnode.Count; i++)
                {
                    try
                    {
                        pid = itemnode[i].SelectSingleNode("pid").InnerText;
                        name = itemnode[i].SelectSingleNode("name").InnerText.Trim();
                        is_key_prop = itemnode[i].SelectSingleNode("is_key_prop").InnerText;
                        is_sale_prop = itemnode[i].SelectSingleNode("is_sale_prop").InnerText;
                        is_color_prop = itemnode[i].SelectSingleNode("is_color_prop").InnerText;
                        is_enum_prop = itemnode[i].SelectSingleNode("is_enum_prop").InnerText;
                        is_input_prop = itemnode[i].SelectSingleNode("is_input_prop").InnerText;
                        // child_template is the only optional child; any other missing child
                        // throws, and that property is skipped.
                        if (itemnode[i].SelectSingleNode("child_template") != null)
                        {
                            child_template = itemnode[i].SelectSingleNode("child_template").InnerText;
                        }
                        must = itemnode[i].SelectSingleNode("must").InnerText;
                        multi = itemnode[i].SelectSingleNode("multi").InnerText;
                        parent_pid = itemnode[i].SelectSingleNode("parent_pid").InnerText;
                        parent_vid = itemnode[i].SelectSingleNode("parent_vid").InnerText;
                        status = itemnode[i].SelectSingleNode("status").InnerText;
                        sort_order = itemnode[i].SelectSingleNode("sort_order").InnerText;
                        // Upserts keyed on the pair (category guid, pid), so the same pid under
                        // two categories gives two separate lbsx rows.
                        string sql = "declare @lbguid uniqueidentifier " +
                            "select @lbguid=guid from leibie where cid=@cid " +
                            "if exists (select 1 from lbsx where lb_guid=@lbguid and pid=@pid) " +
                            "    begin " +
                            "        update lbsx set [name]=@name,is_key_prop=@is_key_prop,is_sale_prop=@is_sale_prop,is_color_prop=@is_color_prop,is_enum_prop=@is_enum_prop,is_input_prop=@is_input_prop,must=@must,multi=@multi,status=@status,sort_order=@sort_order where lb_guid=@lbguid and pid=@pid " +
                            "    end " +
                            "    else " +
                            "    begin " +
                            "        insert into lbsx (guid,lb_guid,pid,[name],is_key_prop,is_sale_prop,is_color_prop,is_enum_prop,is_input_prop,must,multi,status,sort_order) " +
                            "            values (newid(),@lbguid,@pid,@name,@is_key_prop,@is_sale_prop,@is_color_prop,@is_enum_prop,@is_input_prop,@must,@multi,@status,@sort_order) " +
                            "    end";
                        SqlParameter[] parameters = new SqlParameter[]{
                            new SqlParameter("@cid", cid),
                            new SqlParameter("@pid", pid),
                            new SqlParameter("@name", name),
                            new SqlParameter("@is_key_prop", is_key_prop),
                            new SqlParameter("@is_sale_prop", is_sale_prop),
                            new SqlParameter("@is_color_prop", is_color_prop),
                            new SqlParameter("@is_enum_prop", is_enum_prop),
                            new SqlParameter("@is_input_prop", is_input_prop),
                            new SqlParameter("@must", must),
                            new SqlParameter("@multi", multi),
                            new SqlParameter("@status", status),
                            new SqlParameter("@sort_order", sort_order)};
                        SqlHelper.ExecuteNonQuery(MyBase.sqlstr, CommandType.Text, sql, parameters);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes values only under properties that DownSX has already stored for this category.
        /// </summary>
        public void DownSXZ(string cid)
        {
            string url = DownLoad_LMSXZ_URL(cid);
            XmlDocument xmldoc = new XmlDocument();

            object htmlobj = GetHtml(url);
            if (htmlobj != null)
            {
                if (!MyBase.ISVCount(htmlobj))
                {
                    DownSXZ(cid);
                    return;
                }
                xmldoc.LoadXml(htmlobj.ToString());
                XmlNodeList itemnode = xmldoc.SelectNodes("rsp/prop_value");
                string pid;
                string vid;
                string name;
                string status;
                string sort_order;
                for (int i = 0; i < itemnode.Count; i++)
                {
                    try
                    {
                        pid = itemnode[i].SelectSingleNode("pid").InnerText;
                        vid = itemnode[i].SelectSingleNode("vid").InnerText;
                        name = itemnode[i].SelectSingleNode("name").InnerText.Trim();
                        status = itemnode[i].SelectSingleNode("status").InnerText;
                        sort_order = itemnode[i].SelectSingleNode("sort_order").InnerText;
                        // The outer IF makes the whole batch do nothing when no lbsx row matches
                        // (category, pid), so values for unknown properties are silently dropped;
                        // values are keyed on (property guid, vid).
                        string sql = " declare @lbguid uniqueidentifier " +
                            "declare @lbsxguid uniqueidentifier " +
                            "select @lbguid=guid from leibie where cid=@cid " +
                            "if exists (select 1 from lbsx where lb_guid=@lbguid and pid=@pid) " +
                            "    begin " +
                            "        select @lbsxguid=guid from lbsx where lb_guid=@lbguid and pid=@pid " +
                            "        if exists (select 1 from lbsxsxz where lbsx_guid=@lbsxguid and vid=@vid) " +
                            "            begin " +
                            "                update lbsxsxz set [name]=@name,status=@status,sort_order=@sort_order " +
                            "					where lbsx_guid=@lbsxguid and vid=@vid " +
                            "            end " +
                            "        else " +
                            "            begin " +
                            "                insert into lbsxsxz (guid,lbsx_guid,vid,[name],status,sort_order) " +
                            "                values (newid(),@lbsxguid,@vid,@name,@status,@sort_order) " +
                            "            end " +
                            "    end ";
                        SqlParameter[] parameters = new SqlParameter[]{
                            new SqlParameter("@cid", cid),
                            new SqlParameter("@pid", pid),
                            new SqlParameter("@vid", vid),
                            new SqlParameter("@name", name),
                            new SqlParameter("@status", status),
                            new SqlParameter("@sort_order", sort_order)};
                        SqlHelper.ExecuteNonQuery(MyBase.sqlstr, CommandType.Text, sql, parameters);
                    }
                    catch
                    {
                    }
                }
            }
        }
        //获取类目url
        private string DownLoad_LM_URL(string parent_cid)
        {
            // All three URL builders use the same pattern: sign the raw values, then URL-encode a
            // few of them for the query string.
            string signature;
            string appkey = Base._appkey;
            string apiname = "taobao.itemcats.get.v2";
            string fields = "cid,parent_cid,name,is_parent,status,sort_order";
            string timestamp = _timestamp;
            string sessionid = Base.gb_guid;
            // A SortedList orders its keys with the default comparer, so the signature sees these
            // lowercase names in alphabetical order; a parameter added here must also be added to
            // the returned URL.
            SortedList rparams = new SortedList();
            rparams.Add("fields", fields);
            rparams.Add("parent_cid", parent_cid);
            rparams.Add("sip_apiname", apiname);
            rparams.Add("sip_appkey", appkey);
            rparams.Add("sip_format", "xml");
            rparams.Add("sip_sessionid", sessionid);
            rparams.Add("sip_timestamp", timestamp);
            rparams.Add("v", "1.0");

            // The signature is computed before encoding, so it covers the raw values, not the
            // encoded forms sent in the URL.
            signature = DoSignature(rparams);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            // The query string lists the parameters by hand in the same order as the sorted list;
            // fields, parent_cid and appkey go in without encoding.
            return "http://sip.alisoft.com/sip/rest?fields=" + fields + "&parent_cid=" + parent_cid + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_format=xml&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + signature;
        }
        //获取类目属性
        private string DownLoad_LMSX_URL(string cid)
        {
            string signature;
            string appkey = Base._appkey;
            string apiname = "taobao.itemprops.get.v2";
            // Requests the full property field list, which includes child_template and the
            // parent_pid/parent_vid pair that DownSX reads.
            string fields = "pid,name,is_key_prop,is_sale_prop,is_color_prop,is_enum_prop,is_input_prop,child_template,must,multi,parent_pid,parent_vid,status,sort_order";
            string timestamp = _timestamp;
            string sessionid = Base.gb_guid;
            SortedList rparams = new SortedList();
            rparams.Add("cid", cid);
            rparams.Add("fields", fields);
            rparams.Add("sip_apiname", apiname);
            rparams.Add("sip_appkey", appkey);
            rparams.Add("sip_format", "xml");
            rparams.Add("sip_sessionid", sessionid);
            rparams.Add("sip_timestamp", timestamp);
            rparams.Add("v", "1.0");

            signature = DoSignature(rparams);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            return "http://sip.alisoft.com/sip/rest?cid=" + cid + "&fields=" + fields + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_format=xml&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + signature;
        }
        //获取类目属性值
        private string DownLoad_LMSXZ_URL(string cid)
        {
            string signature;
            string appkey = Base._appkey;
            // This call alone carries a datetime parameter, and its API name has no v2 suffix.
            string apiname = "taobao.itempropvalues.get";
            string fields = "pid,vid,name,status,sort_order";
            string datetime = "1970-1-1 00:00:00";
            string timestamp = _timestamp;
            string sessionid = Base.gb_guid;
            SortedList rparams = new SortedList();
            rparams.Add("cid", cid);
            rparams.Add("datetime", datetime);
            rparams.Add("fields", fields);
            rparams.Add("sip_apiname", apiname);
            rparams.Add("sip_appkey", appkey);
            rparams.Add("sip_format", "xml");
            rparams.Add("sip_sessionid", sessionid);
            rparams.Add("sip_timestamp", timestamp);
            rparams.Add("v", "1.0");

            signature = DoSignature(rparams);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            // The fixed datetime value contains a space and colons, so it is encoded; the
            // signature uses the unencoded value.
            datetime = HttpUtility.UrlEncode(datetime);
            return "http://sip.alisoft.com/sip/rest?cid=" + cid + "&datetime=" + datetime + "&fields=" + fields + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_format=xml&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + signature;
        }
        #endregion
        #region 补商品过后的类目的属性和属性值
        //已经进入到某一类目下了
        public void DownLoadSXSXZ(string dp_guid, string cid)
        {
            // Uses the same blank-result login gate as DownLoad, then refreshes one category's
            // properties and then its values, in that order.
            string errmsg = MyBase.TaoBaoLogin(dp_guid);
            if (errmsg.Trim().Length > 0)
            {
                DownSX(cid);
                DownSXZ(cid);
            }
        }
        //获取不常用商品类目属性
        private void DownBZSX(string cid)
        {
            string url = DownLoad_taobao_itemprops_get_URL(cid);
            XmlDocument xmldoc = new XmlDocument();

            object htmlobj = GetHtml(url);
            if (htmlobj != null)
            {
                if (!MyBase.ISVCount(htmlobj))
                {
                    DownSX(cid);
                    return;
                }
                xmldoc.LoadXml(htmlobj.ToString());
            }
        }
        //获取类目属性
        private string DownLoad_taobao_itemprops_get_URL(string cid)
        {
            // Builds the older itemprops request, which sends no fields parameter, so the response
            // carries whatever the service returns by default.
            string signature;
            string appkey = Base._appkey;
            string apiname = "taobao.itemprops.get";
            string timestamp = _timestamp;
            string sessionid = Base.gb_guid;
            SortedList rparams = new SortedList();
            rparams.Add("cid", cid);
            rparams.Add("sip_apiname", apiname);
            rparams.Add("sip_appkey", appkey);
            rparams.Add("sip_format", "xml");
            rparams.Add("sip_sessionid", sessionid);
            rparams.Add("sip_timestamp", timestamp);
            rparams.Add("v", "1.0");

            signature = DoSignature(rparams);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            return "http://sip.alisoft.com/sip/rest?cid=" + cid + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_format=xml&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + signature;
        }
        #endregion
    }
}
