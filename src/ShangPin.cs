/*
 * Moves product data between a local SQL Server database and the REST endpoint at sip.alisoft.com.
 * It uploads or updates items from stored-procedure rows, lists and delists remote items, and
 * downloads on-sale and in-stock items into local tables. It also pushes stock and SKU quantities,
 * and reads counts, item lists, item details and property values. Each request starts the same
 * way: parameters go into a SortedList passed to DoSignature, some values are URL-encoded, and
 * sip_sign is appended before GetHtml sends the query or, for uploads, a multipart form is posted.
 * Upload state passes from taobao_item_add_url to doInsertIntoBabyB through the images and
 * postingData fields, so the builder must run before each post. Replies are XML: rsp/item marks
 * success, and error_rsp/msg carries the error text.
 */
using NORNETO.Framework.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Collections;
using System.Web;
using System.Data.SqlClient;

namespace NORNETO.Products.ERP.TAOBAO
{
    /// <summary>
    /// Derives from Base, and its methods call the inherited GetDianPuNick, doLogin, DoSignature,
    /// GetHtml and sqlstr, plus static values such as Base._appkey, Base.gb_guid, Base.nick,
    /// Base.user and Base.pwd. The images and postingData fields are overwritten for every uploaded
    /// product, so one instance carries the upload state of one product at a time.
    /// </summary>
    public class ShangPin:Base
    {
        /// <summary>
        /// A second Base instance, separate from the Base state this object inherits. Its sqlstr
        /// supplies the connection string for most database calls here, and its ISVCount decides
        /// whether a reply is fetched a second time.
        /// </summary>
        public Base MyBase = new Base();
        /// <summary>
        /// Form fields for the next multipart post. taobao_item_add_url clears and refills it for
        /// each product, and doInsertIntoBabyB writes one text part per entry in the dictionary's
        /// enumeration order.
        /// </summary>
        private Dictionary<string, string> postingData = new Dictionary<string, string>();
        /// <summary>
        /// Image bytes for the product currently being uploaded, taken from the images column by
        /// taobao_item_add_url. When null, the form still carries an image part, but with no data
        /// after its header.
        /// </summary>
        public byte[] images = null;
        /// <summary>
        /// Uploads each local product in sp_guid_list to shop dp_guid and returns the collected
        /// error text, one CRLF-ended line per problem; an empty string means nothing was
        /// collected. Products are skipped with no message when no query string can be built or the
        /// post returns null. Each returned item node is stored through p_TB_SHANGPIN_UPLOAD_SUC
        /// together with the shop and product ids.
        /// </summary>
        public string taobao_item_add(List<string> sp_guid_list, string dp_guid, string seller_cids)
        {
            string res = "";
            string sqlconnstr = MyBase.sqlstr;
            string url = null;

            // When GetDianPuNick returns false, or doLogin (given a fresh GUID, Base.user and
            // Base.pwd) returns false, no product is handled and the empty string is returned.
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    foreach (string sp_guid in sp_guid_list)
                    {
                        // Reset before each product, so a product whose images column is NULL or
                        // whose info lookup returns null never posts the bytes of the product
                        // before it.
                        images = null;
                        // Besides returning the query string, this call sets images and rebuilds
                        // postingData, which the post below reads, so the two calls must stay in
                        // this order. It returns null unless p_TB_SHANGPIN_GetInfo yields exactly
                        // five tables and exactly one row in the first.
                        url = taobao_item_add_url(dp_guid, sp_guid, sqlconnstr, Base.ckguid, Base.kwguid, seller_cids);
                        //商品查询
                        if (url != null)
                        {
                            // Not inside any try, so a WebException, an XML parse error or any
                            // other failure in the post ends the loop and leaves the method
                            // without returning the collected text.
                            XmlDocument doc = doInsertIntoBabyB(url, images);

                            if (doc != null)
                            {

                                //item查询
                                XmlNodeList queryitemnodes = doc.SelectNodes("rsp/item");
                                //更新数据库
                                if (queryitemnodes != null)
                                {
                                    // One or more item nodes mean success. Each node has its own
                                    // try, so a failed read or database write only appends that
                                    // exception's message and CRLF to res, and the remaining nodes
                                    // are still stored.
                                    if (queryitemnodes.Count > 0)
                                    {
                                        for (int i = 0; i < queryitemnodes.Count; i++)
                                        {
                                            try
                                            {
                                                // iid is the remote item id that the procedure
                                                // stores against the local product and shop. A node
                                                // without an iid child throws here and is reported
                                                // through the catch below.
                                                string tbguid = queryitemnodes[i].SelectSingleNode("iid").InnerText;


                                                //执行更新处理
                                                SqlParameter[] prams = {new SqlParameter("@DP_GUID",dp_guid),

                            new SqlParameter("@SP_GUID",sp_guid),
                            new SqlParameter("@tbguid",tbguid),
                                                  
                                                  
                            };
                                                // ExecuteNonQuery is called only for its side
                                                // effect; the affected-row count is not checked.
                                                SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_UPLOAD_SUC", prams);
                                            }
                                            catch (Exception ex)
                                            {
                                                res = res + ex.Message + "\r\n";
                                            }


                                        }

                                    }
                                    else
                                    {
                                        // With no item nodes, the reply is read as an error. The
                                        // title argument echoed in error_rsp and the first error
                                        // message form one line: title T with message M gives T【M】
                                        // followed by CRLF.
                                        string msg = doc.SelectSingleNode("/error_rsp/args/arg[@name='title']").InnerText;
                                        res = res + msg + "【" + doc.SelectNodes("error_rsp/msg")[0].InnerText + "】\r\n";
                                     
                                    }
                                
                                }
                            }
                        }



                    }
                }
            }
            // Only problems appear here; successfully stored items add nothing to res.
            return res;
        }
        /// <summary>
        /// 以表单方式提交商品数据及图片
        /// </summary>
        /// <param name="sip"></param>
        /// <param name="imagedata"></param>
        /// <returns></returns>
        private XmlDocument doInsertIntoBabyB(string sip, byte[] imagedata)
        {
            ASCIIEncoding urlEncoder = new ASCIIEncoding();

            urlEncoder.GetBytes(sip);
            // Sends the fields in postingData, plus one image part built from imagedata, as a
            // multipart/form-data POST to the REST endpoint. It returns the parsed XML reply, or
            // null when the sip_status header is not 9999.
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create("http://sip.alisoft.com/sip/rest");
            // POST is needed because the whole form, including the item description and the image
            // bytes, travels in the request body.
            webrequest.Method = "POST";

            // The body is first assembled in this memory stream, then copied to the request stream
            // in one piece once the closing boundary has been written.
            MemoryStream ms = new MemoryStream();
            // A StreamWriter built over a stream with no encoding argument writes UTF-8 without a
            // byte order mark, which matches the charset=utf-8 header declared on each text part.
            StreamWriter mswrite = new StreamWriter(ms);
            //多个部分之间的分隔符
            string strBoundaryN = "\r\n";
            // A GUID with its dashes removed gives a 32-character hex boundary. It is fresh per
            // request and unlikely to occur inside a field value or the image bytes.
            string strBoundary = Guid.NewGuid().ToString().Replace("-", "");
            // The boundary in the Content-Type header must be exactly the string written between
            // parts below, or the receiver cannot split the form.
            webrequest.ContentType = "multipart/form-data; boundary=" + strBoundary;

            //text part
            foreach (string key in postingData.Keys)
            {
                // Each text part has the boundary line, a Content-Disposition naming the field,
                // two content headers, a blank line, and the raw value followed by CRLF. For key
                // title and value X, that is --boundary, name="title", the headers, an empty line,
                // then X.
                mswrite.Write("--" + strBoundary + strBoundaryN);
                mswrite.Write("Content-Disposition: form-data; name=\"{0}\"{1}", key, strBoundaryN);
                mswrite.Write("Content-Type: text/plain; charset=utf-8" + strBoundaryN);
                mswrite.Write("Content-Transfer-Encoding: 8bit" + strBoundaryN + strBoundaryN);
                mswrite.Write(postingData[key] + strBoundaryN);
            }
            //image part

            //文件内容段的头部模板
            string HeaderTemplate = new StringBuilder().Append("--" + strBoundary + strBoundaryN).Append("Content-Disposition: form-data; name=\"image\"; filename=\"{0}\"{1}").Append("Content-Type: image/gif " + strBoundaryN).Append("Content-Transfer-Encoding: binary" + strBoundaryN + strBoundaryN).ToString();
            // The image header is written even when imagedata is null, so the form always contains
            // an image field. The file name is fixed and the same for every upload.
            mswrite.Write(HeaderTemplate, "shutterstock1.gif", strBoundaryN);
            // Flush moves the buffered header text into ms before the raw bytes go straight into
            // ms. Without it, the image bytes would land ahead of their own header and the part
            // would be malformed.
            mswrite.Flush();
            if (imagedata != null)
            {
                //写入文件数据段
                ms.Write(imagedata, 0, imagedata.Length);
            }
            // CRLF ends the image part. The closing delimiter that follows is the boundary with
            // two dashes before and after it.
            mswrite.Write(strBoundaryN);

            //尾部boundary
            mswrite.Write("--" + strBoundary + "--" + strBoundaryN);
            // Second flush so the closing delimiter is in ms before the buffer is copied out; the
            // writer is not flushed again after this point.
            mswrite.Flush();

            // Opening the request stream starts sending the request. Method, ContentType and any
            // other headers must be set before this call.
            Stream requestStream = webrequest.GetRequestStream();
            // WriteTo copies the whole buffer of ms whatever its current position, so no rewind is
            // needed after the writes above.
            ms.WriteTo(requestStream);
            requestStream.Close();
            //获取响应
            HttpWebResponse http_res = (HttpWebResponse)webrequest.GetResponse();
            // Success is judged by the sip_status response header alone. Only the value 9999 leads
            // to the body being read and parsed; any other value, or a missing header, closes the
            // response and returns null, which the caller treats as a silent skip. GetResponse
            // itself throws WebException for an HTTP error status.
            string sip_status = http_res.Headers.Get("sip_status");
            if (sip_status != null && "9999".Equals(sip_status))
            {
                // The body is decoded as UTF-8, and LoadXml throws XmlException on malformed
                // content. That exception reaches taobao_item_add uncaught.
                StreamReader httpStream = new StreamReader(http_res.GetResponseStream(), Encoding.UTF8);
                string resHtml = httpStream.ReadToEnd();
                http_res.Close();
                XmlDocument doc1 = new XmlDocument();
                doc1.LoadXml(resHtml);
                return doc1;
            }
            else
            {
                http_res.Close();
                return null;
            }
        }


        /// <summary>
        /// 从订货和商品往淘宝上传商品
        /// </summary>
        /// <param name="dp_guid"></param>
        /// <param name="sp_guid"></param>
        /// <returns></returns>
        private string taobao_item_add_url(string dp_guid, string sp_guid, string sqlconnstr, string ckguid, string kwguid, string seller_cids)
        {

            string res = "";

            // Reads everything needed to upload one product from p_TB_SHANGPIN_GetInfo and returns
            // the query string for taobao.item.add, or for taobao.item.update when the product
            // already has a remote id. Table 0 supplies the item fields and images. Tables 1 to 4
            // each supply one value, read from row 0 column 0: SKU properties, prices, quantities
            // and outer ids. It returns null on an unexpected table or row count, and as side
            // effects sets images and rebuilds postingData.
            SqlParameter[] prams = {new SqlParameter("@DP_GUID",dp_guid),
                            new SqlParameter("@CK_GUID",ckguid),
                            new SqlParameter("@KW_GUID",kwguid),
                            new SqlParameter("@SP_GUID",sp_guid)
                  
                  
            };
            DataSet ds = SqlHelper.ExecuteDataset(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_GetInfo", prams);
            // Tables 1 to 4 are read by position further down, so the method only continues when
            // exactly five tables are present; any other count returns null before images or
            // postingData are touched.
            if (ds.Tables.Count != 5)
            {
                return null;
            }
            DataTable dt = ds.Tables[0];
            // Exactly one product row is required. Zero rows, or several rows for the same shop,
            // stock ids and product, return null, leaving images as reset by the caller and
            // postingData from the product before.
            if (dt.Rows.Count == 1)
            {
                // A NULL column leaves images null. Any other value must be binary data, or the
                // cast to byte[] throws InvalidCastException.
                if (dt.Rows[0]["images"] is DBNull)
                {
                    images = null;
                }
                else
                {
                    images = (byte[])dt.Rows[0]["images"];
                }

                bool isbjtbsp = false;
                // A non-blank tb_guid means the product already has a remote item. isbjtbsp then
                // selects taobao.item.update, and res holds the trimmed id, which is later sent as
                // iid; for example, a column value with surrounding spaces is stored without them.
                if (dt.Rows[0]["tb_guid"].ToString().Trim() != "")
                {
                    isbjtbsp = true;
                    res = dt.Rows[0]["tb_guid"].ToString().Trim();
                }
                //商品必需参数
                string approve_status = dt.Rows[0]["approve_status"].ToString();
                string cid = dt.Rows[0]["cid"].ToString();
                // num comes from column KYKC and title from column SPDM2. Every other item field
                // is read from a column with the same name as its API parameter.
                string num = dt.Rows[0]["KYKC"].ToString();
                string price = dt.Rows[0]["price"].ToString();
                string title = dt.Rows[0]["SPDM2"].ToString();
                string desc = dt.Rows[0]["desc"].ToString();
                string location_state = dt.Rows[0]["location_state"].ToString();
                string valid_thru = dt.Rows[0]["valid_thru"].ToString();
                string has_invoice = dt.Rows[0]["has_invoice"].ToString();
                string has_warranty = dt.Rows[0]["has_warranty"].ToString();
                string auto_repost = dt.Rows[0]["auto_repost"].ToString();
                string has_showcase = dt.Rows[0]["has_showcase"].ToString();
                string freight_payer = dt.Rows[0]["freight_payer"].ToString();
                string has_discount = dt.Rows[0]["has_discount"].ToString();
                string type = dt.Rows[0]["type"].ToString();
                string stuff_status = dt.Rows[0]["stuff_status"].ToString();
                string location_city = dt.Rows[0]["location_city"].ToString();
                string props = dt.Rows[0]["props"].ToString();
                string post_fee = dt.Rows[0]["post_fee"].ToString();
                string express_fee = dt.Rows[0]["express_fee"].ToString();
                string ems_fee = dt.Rows[0]["ems_fee"].ToString();
                string list_time = dt.Rows[0]["list_time"].ToString();
                string appkey = Base._appkey;
                string apiname;
                if (!isbjtbsp)
                {
                    apiname = "taobao.item.add";
                }
                else
                {
                    apiname = "taobao.item.update";
                }
               
                // Local time in yyyy-MM-dd HH:mm:ss form. The same string goes raw into the signed
                // list and postingData, and URL-encoded into the query, where the space becomes +
                // and each colon %3a.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string sessionid = Base.gb_guid;
                // Each of tables 1 to 4 must have at least one row, or these reads throw
                // IndexOutOfRangeException. The values are used only when the properties value
                // from table 1 is non-empty.
                string sku_price = ds.Tables[2].Rows[0][0].ToString();
                string sku_properties = ds.Tables[1].Rows[0][0].ToString();
                string sku_quantity = ds.Tables[3].Rows[0][0].ToString();
                string sku_outerid = ds.Tables[4].Rows[0][0].ToString();
                bool isHaveSku = false;
                string strsku = "";
                // An empty SKU properties value means the item is sent without SKU parameters.
                // Otherwise, properties P, prices R, quantities Q and outer ids O give
                // sku_outer_ids=O&sku_prices=R&sku_properties=P&sku_quantities=Q&, spliced into
                // the query right after sip_format=xml&.
                if (sku_properties.Length > 0)
                {
                    isHaveSku = true;
                    strsku = "sku_outer_ids=" + sku_outerid + "&sku_prices=" + sku_price + "&sku_properties=" + sku_properties + "&sku_quantities=" + sku_quantity + "&";
                }
                // SortedList keeps its keys in sorted order and throws ArgumentException on a
                // duplicate key, so each parameter appears once. This set is what DoSignature
                // receives.
                SortedList sl = new SortedList();
                string strtbiid = "";
                // For a new item strtbiid stays empty and the query reads
                // has_warranty=…&location.city=…. For an update it is iid=id&, inserted between
                // those two fields.
                if (isbjtbsp)
                {
                    strtbiid = "iid=" + res + "&";
                }

                sl.Add("approve_status", approve_status);
                sl.Add("auto_repost", auto_repost);
                sl.Add("cid", cid);
                sl.Add("desc", desc);
                sl.Add("ems_fee", ems_fee);
                sl.Add("express_fee", express_fee);
                sl.Add("freight_payer", freight_payer);
                sl.Add("has_invoice", has_invoice);
                sl.Add("has_showcase", has_showcase);
                sl.Add("has_warranty", has_warranty);
                // iid joins the signed set only for an update. This matches the iid entry added to
                // postingData and the strtbiid segment of the query, so all three carry the same
                // fields.
                if (isbjtbsp)
                {
                    sl.Add("iid", res);
                }

                sl.Add("location.city", location_city);
                sl.Add("location.state", location_state);
                sl.Add("num", num);
                sl.Add("post_fee", post_fee);
                sl.Add("price", price);
                sl.Add("props", props);

                // seller_cids is the caller's value, passed in unchanged for every product in the
                // batch.
                sl.Add("seller_cids", seller_cids);
                sl.Add("sip_apiname", apiname);
                sl.Add("sip_appkey", appkey);
                sl.Add("sip_format", "xml");
                sl.Add("sip_sessionid", sessionid);
                sl.Add("sip_timestamp", timestamp);
                // The four SKU entries are signed only when SKU properties exist, which is the
                // same test that builds strsku and fills the SKU entries of postingData.
                if (isHaveSku)
                {
                    sl.Add("sku_outer_ids", sku_outerid);
                    sl.Add("sku_prices", sku_price);
                    sl.Add("sku_properties", sku_properties);
                    sl.Add("sku_quantities", sku_quantity);
                }

                sl.Add("stuff_status", stuff_status);
                sl.Add("title", title);
                sl.Add("type", type);
                sl.Add("v", "1.0");
                sl.Add("valid_thru", valid_thru);
                // sip_sign is computed over the raw values, before any of them are URL-encoded.
                string sign = DoSignature(sl);

                //重新编码上传
                postingData.Clear();
                // postingData was cleared first because Dictionary.Add throws on a key left over
                // from the previous product. It receives the same fields as the signed list, plus
                // sip_sign, with raw values, because the multipart body sends them unencoded.
                postingData.Add("approve_status", approve_status);
                postingData.Add("auto_repost", auto_repost);
                postingData.Add("cid", cid);
                postingData.Add("desc", desc);
                postingData.Add("ems_fee", ems_fee);
                postingData.Add("express_fee", express_fee);
                postingData.Add("freight_payer", freight_payer);
                postingData.Add("has_invoice", has_invoice);
                postingData.Add("has_showcase", has_showcase);
                postingData.Add("has_warranty", has_warranty);
                if (isbjtbsp)
                {
                    postingData.Add("iid", res);
                }
                postingData.Add("location.city", location_city);
                postingData.Add("location.state", location_state);
                postingData.Add("num", num);
                postingData.Add("post_fee", post_fee);
                postingData.Add("price", price);
                postingData.Add("props", props);

                postingData.Add("seller_cids", seller_cids);
                postingData.Add("sip_apiname", apiname);
                postingData.Add("sip_appkey", appkey);
                postingData.Add("sip_format", "xml");
                postingData.Add("sip_sessionid", sessionid);
                postingData.Add("sip_sign", sign);
                postingData.Add("sip_timestamp", timestamp);
                if (isHaveSku)
                {
                    postingData.Add("sku_outer_ids", sku_outerid);
                    postingData.Add("sku_prices", sku_price);
                    postingData.Add("sku_properties", sku_properties);
                    postingData.Add("sku_quantities", sku_quantity);
                }

                postingData.Add("stuff_status", stuff_status);
                postingData.Add("title", title);
                postingData.Add("type", type);
                postingData.Add("v", "1.0");
                postingData.Add("valid_thru", valid_thru);

                //url编码
                approve_status = HttpUtility.UrlEncode(approve_status);
                // URL encoding for the query string. HttpUtility.UrlEncode turns a space into +
                // and reserved or non-ASCII characters into %xx escapes with lowercase hex; for
                // example, a b&c becomes a+b%26c.
                auto_repost = HttpUtility.UrlEncode(auto_repost);
                cid = HttpUtility.UrlEncode(cid);
                desc = HttpUtility.UrlEncode(desc);
                express_fee = HttpUtility.UrlEncode(express_fee);
                ems_fee = HttpUtility.UrlEncode(ems_fee);
                freight_payer = HttpUtility.UrlEncode(freight_payer);
                has_invoice = HttpUtility.UrlEncode(has_invoice);
                has_warranty = HttpUtility.UrlEncode(has_warranty);
                has_showcase = HttpUtility.UrlEncode(has_showcase);
                has_discount = HttpUtility.UrlEncode(has_discount);
                res = HttpUtility.UrlEncode(res);
                location_state = HttpUtility.UrlEncode(location_state);
                location_city = HttpUtility.UrlEncode(location_city);
                num = HttpUtility.UrlEncode(num);

                post_fee = HttpUtility.UrlEncode(post_fee);
                price = HttpUtility.UrlEncode(price);
                props = HttpUtility.UrlEncode(props);
                seller_cids = HttpUtility.UrlEncode(seller_cids);
                apiname = HttpUtility.UrlEncode(apiname);
                timestamp = HttpUtility.UrlEncode(timestamp);
                sessionid = HttpUtility.UrlEncode(sessionid);
                stuff_status = HttpUtility.UrlEncode(stuff_status);
                type = HttpUtility.UrlEncode(type);
                title = HttpUtility.UrlEncode(title);
                valid_thru = HttpUtility.UrlEncode(valid_thru);
                price = HttpUtility.UrlEncode(price);
                sku_properties = HttpUtility.UrlEncode(sku_properties);
                sku_quantity = HttpUtility.UrlEncode(sku_quantity);
                sku_outerid = HttpUtility.UrlEncode(sku_outerid);

                list_time = HttpUtility.UrlEncode(list_time);

                // str1 holds the system parameters ending with sip_sign. str2 starts with & and
                // holds the item fields in key order; appkey is appended exactly as stored.
                string str1 = "sip_appkey=" + appkey + "&sip_apiname=" + apiname + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&sip_sign=" + sign;
                string str2 = "&approve_status=" + approve_status + "&auto_repost=" + auto_repost + "&cid=" + cid + "&desc=" + desc + "&ems_fee=" + ems_fee + "&express_fee=" + express_fee + "&freight_payer=" + freight_payer + "&has_invoice=" + has_invoice + "&has_showcase=" + has_showcase + "&has_warranty=" + has_warranty + "&" + strtbiid + "location.city=" + location_city + "&location.state=" + location_state + "&num=" + num + "&post_fee=" + post_fee + "&price=" + price + "&props=" + props + "&seller_cids=" + seller_cids + "&sip_format=xml&" + strsku + "stuff_status=" + stuff_status + "&title=" + title + "&type=" + type + "&v=1.0&valid_thru=" + valid_thru;


                // The result is a query string only, with no scheme or host. taobao_item_add
                // checks it against null before posting.
                return str1 + str2;
            }
            else
            {
                return null;
            }
     
        }



        /// <summary>
        /// Relists each remote item in sp_guid_list; despite the parameter name, these are remote
        /// item ids. The quantity for each item comes from p_TB_SHANGPIN_SL. Each outcome is
        /// recorded through p_TB_SHANGPIN_SJ with document id spsjd_guid, SHR and the code SJ. The
        /// method returns true when at least one outcome was recorded.
        /// </summary>
        public bool taobao_item_update_listing(List<string> sp_guid_list, string dp_guid, string spsjd_guid, string SHR)
        {
            bool zx = false;
            string sqlconnstr = MyBase.sqlstr;
            string url = null;
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    foreach (string tb_guid in sp_guid_list)
                    {

                        string ResData = "";
                        SqlParameter[] slprams = {new SqlParameter("@dp_guid",dp_guid),
                            new SqlParameter("@TBGUID",tb_guid)
            };
                        // The procedure's scalar must be a boxed int. A null result or any other
                        // type throws InvalidCastException here, outside the try, which ends the
                        // loop and the method.
                        int num = (int)SqlHelper.ExecuteScalar(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_SL", slprams);
                        // The builder always returns a URL, carrying this quantity as num.
                        url = taobao_item_update_listing_url(tb_guid, num);
                        if (url != null)
                        {
                            try
                            {
                                XmlDocument doc = new XmlDocument();
                                // Any failure below, whether in the request, the parse or the
                                // database write, is swallowed by the empty catch. That item then
                                // has no recorded outcome and does not change zx.
                                doc.LoadXml(GetHtml(url).ToString());
                                //查询其他
                                XmlNodeList listinfonodes = doc.SelectNodes("rsp/item");
                                if (listinfonodes != null)
                                {
                                    if (listinfonodes.Count > 0)
                                    {
                                        // An item node gives the marker 【成功】. Otherwise the marker
                                        // is 【失败】 plus the first error message with the text Item
                                        // service unavailable: removed, so Item service
                                        // unavailable: X becomes 【失败】 X, keeping the space.
                                        ResData = "【成功】";
                                    }
                                    else
                                    {
                                        ResData = "【失败】" + doc.SelectNodes("error_rsp/msg")[0].InnerText.Replace("Item service unavailable:", "");

                                    }




                                    SqlParameter[] prams = {new SqlParameter("@DJ_ID",spsjd_guid),
                            new SqlParameter("@TB_GUID",tb_guid),
                            new SqlParameter("@Res",ResData),
new SqlParameter("@SHR",SHR),
 new SqlParameter("@SXJ","SJ"),
                  
                  
            };
                                    // ExecuteScalar is used only for its side effect, and its
                                    // return value is ignored. The code SJ is what distinguishes
                                    // this record from the delisting one.
                                    SqlHelper.ExecuteScalar(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_SJ", prams);

                                    // Once any item reaches this point, zx stays true even if
                                    // every later item fails.
                                    zx = true;


                                }

                            }
                            catch
                            {

                            }
                        }





                    }
                }
            }
            return zx;
        }
        /// <summary>
        /// Builds the GET URL for taobao.item.update.listing from the remote id and a quantity. num
        /// is boxed into the sorted list as an int and written into the query in decimal, so 5
        /// appears as num=5.
        /// </summary>
        private string taobao_item_update_listing_url(string tb_guid, int num)
        {


            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.update.listing";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;

            SortedList sl = new SortedList();
            sl.Add("iid", tb_guid);
            sl.Add("num", num);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);

            apiname = HttpUtility.UrlEncode(apiname);

            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);


            // iid and appkey enter the query as they are; only apiname, timestamp and sessionid
            // are encoded. Parameters appear in key order, with sip_sign last.
            return "http://sip.alisoft.com/sip/rest?iid=" + tb_guid + "&num=" + num + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;
        }

        /// <summary>
        /// Follows the same flow as the listing method, except that there is no quantity lookup.
        /// Each outcome is recorded through p_TB_SHANGPIN_SJ with the code XJ, and the method
        /// returns true when at least one outcome was recorded.
        /// </summary>
        public bool taobao_item_update_delisting(List<string> sp_guid_list, string dp_guid, string spsjd_guid, string SHR)
        {
            bool zx = false;
            string sqlconnstr = MyBase.sqlstr;
            string url = null;
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    foreach (string tb_guid in sp_guid_list)
                    {

                        string ResData = "";
                        // The builder always returns a URL, so each id in the list leads to
                        // exactly one request.
                        url = taobao_item_update_delisting_url(tb_guid);
                        if (url != null)
                        {
                            try
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(GetHtml(url).ToString());
                                //查询其他
                                XmlNodeList listinfonodes = doc.SelectNodes("rsp/item");
                                if (listinfonodes != null)
                                {
                                    if (listinfonodes.Count > 0)
                                    {
                                        ResData = "【成功】";
                                    }
                                    else
                                    {
                                        // The same failure text as in listing: the first error
                                        // message with the Item service unavailable: prefix
                                        // removed, placed after 【失败】.
                                        ResData = "【失败】" + doc.SelectNodes("error_rsp/msg")[0].InnerText.Replace("Item service unavailable:", "");

                                    }


                                    SqlParameter[] prams = {new SqlParameter("@DJ_ID",spsjd_guid),
                            new SqlParameter("@TB_GUID",tb_guid),
                            new SqlParameter("@Res",ResData),
new SqlParameter("@SHR",SHR),
new SqlParameter("@SXJ","XJ"),
                  
                  
            };
                                    SqlHelper.ExecuteScalar(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_SJ", prams);

                                    zx = true;

                                }

                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            return zx;
        }
        /// <summary>
        /// Same as the listing URL builder, but for taobao.item.update.delisting and without num.
        /// Only the remote id and the system parameters are signed and sent.
        /// </summary>
        private string taobao_item_update_delisting_url(string tb_guid)
        {

            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.update.delisting";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;

            SortedList sl = new SortedList();
            sl.Add("iid", tb_guid);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);

            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);


            return "http://sip.alisoft.com/sip/rest?iid=" + tb_guid + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;
        }

        /// <summary>
        /// 从淘宝下载出售中的商品
        /// </summary>
        /// <param name="dp_guid"></param>
        /// <returns></returns>
        public string taobao_items_onsale_get(string dp_guid, ToolStripStatusLabel statusProcess)
        {
            // Downloads every on-sale item. A first request with page_no 1 and page_size 9999 is
            // used only to read totalResults. Pages of 1000 are then fetched, and each page's ids
            // are handed to insertSP with tbsj 1. The return value is the problem text from every
            // insertSP call, joined in page order.
            string url = null;
            string url1 = null;

            string res = "";
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    url = taobao_items_onsale_get_url("1", "9999");

                    XmlDocument doc = new XmlDocument();
                    // A 300 ms pause before the request puts at least that much time between this
                    // call and the one before it.
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());
                    if (doc != null)
                    {
                        //1、分页数量


                        if (!MyBase.ISVCount(doc))
                        {
                            // When MyBase.ISVCount returns false for the first reply, the request
                            // is rebuilt with a fresh timestamp and sent once more. The second
                            // reply is used whatever it holds.
                            url = taobao_items_onsale_get_url("1", "9999");
                            doc.LoadXml(GetHtml(url).ToString());
                        }
                        int pagenum = 1;
                        XmlNode totalresultsnode = doc.SelectSingleNode("rsp/totalResults");
                        // A missing totalResults node counts as zero. A non-numeric value throws
                        // FormatException, which is not caught in this method.
                        int totalresult = totalresultsnode == null ? 0 : int.Parse(totalresultsnode.InnerText);
                        // The page count is totalresult divided by 1000, rounded up, with a
                        // minimum of one. 0 and 999 give 1 page, 1000 gives 1, and 2500 gives 2
                        // plus 1 for the 500 left over, so 3.
                        if (totalresult / 1000 == 0)
                        {
                            pagenum = 1;
                        }
                        else
                        {
                            pagenum = totalresult / 1000;
                            if (totalresult % 1000 > 0)
                            {
                                pagenum = pagenum + 1;
                            }
                        }

                        // Pages run from 1 to pagenum inclusive. Each one has its own 300 ms pause
                        // and its own single ISVCount retry.
                        for (int i = 1; i < pagenum + 1; i++)
                        {
                            url1 = taobao_items_onsale_get_url(i.ToString(), "1000");
                            XmlDocument doc1 = new XmlDocument();
                            Thread.Sleep(300);
                            doc1.LoadXml(GetHtml(url1).ToString());
                            if (!MyBase.ISVCount(doc1))
                            {
                                url1 = taobao_items_onsale_get_url(i.ToString(), "1000");
                                doc1.LoadXml(GetHtml(url1).ToString());
                            }
                            //item查询
                            XmlNodeList queryitemnodes = doc1.SelectNodes("rsp/item");
                            // A new list for each page, so insertSP only sees this page's ids and
                            // its progress label counts within the page.
                            List<string> sp_guid_list = new List<string>();
                            if (queryitemnodes != null)
                            {
                                for (int j = 0; j < queryitemnodes.Count; j++)
                                {
                                    // Each item node must have an iid child, or this line throws
                                    // and ends the whole download.
                                    sp_guid_list.Add(queryitemnodes[j].SelectSingleNode("iid").InnerText);

                                }
                            }

                            // tbsj is 1 here and 0 in the in-stock download;
                            // p_TB_SHANGPIN_DownLoad receives it as @tbsj.
                            res = res + insertSP(dp_guid, sp_guid_list, 1, statusProcess);

                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// 从淘宝下载仓库中的商品
        /// </summary>
        /// <param name="dp_guid"></param>
        /// <returns></returns>
        public string taobao_items_instock_get(string dp_guid, ToolStripStatusLabel statusProcess)
        {
            // Uses the same paging as the on-sale download, but against taobao.items.instock.get,
            // and hands each page to insertSP with tbsj 0. The ISVCount retry on the first reply
            // happens before the page count is read, and the page requests have no pause before
            // them.
            string url = null;
            string url1 = null;

            string res = "";
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    url = taobao_items_instock_get_url("1", "9999");

                    XmlDocument doc = new XmlDocument();

                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());
                    if (!MyBase.ISVCount(doc))
                    {
                        url = taobao_items_instock_get_url("1", "9999");
                        doc.LoadXml(GetHtml(url).ToString());
                    }
                    if (doc != null)
                    {
                        //1、分页数量
                        int pagenum = 1;
                        XmlNode totalresultsnode = doc.SelectSingleNode("rsp/totalResults");
                        int totalresult = totalresultsnode == null ? 0 : int.Parse(totalresultsnode.InnerText);
                        // The same rounded-up division as the on-sale download: 1001 items give 1
                        // full page plus 1 for the remainder, so 2, and 0 items still give 1 page.
                        if (totalresult / 1000 == 0)
                        {
                            pagenum = 1;
                        }
                        else
                        {
                            pagenum = totalresult / 1000;
                            if (totalresult % 1000 > 0)
                            {
                                pagenum = pagenum + 1;
                            }
                        }


                        for (int i = 1; i < pagenum + 1; i++)
                        {
                            url1 = taobao_items_instock_get_url(i.ToString(), "1000");
                            XmlDocument doc1 = new XmlDocument();
                            doc1.LoadXml(GetHtml(url1).ToString());
                            if (!MyBase.ISVCount(doc1))
                            {
                                url1 = taobao_items_instock_get_url(i.ToString(), "1000");
                                doc1.LoadXml(GetHtml(url1).ToString());
                            }
                            //item查询
                            XmlNodeList queryitemnodes = doc1.SelectNodes("rsp/item");
                            List<string> sp_guid_list = new List<string>();
                            if (queryitemnodes != null)
                            {
                                for (int j = 0; j < queryitemnodes.Count; j++)
                                {
                                    sp_guid_list.Add(queryitemnodes[j].SelectSingleNode("iid").InnerText);

                                }
                            }

                            // Each page's problem text is appended directly after the previous
                            // page's, with no separator.
                            res = res + insertSP(dp_guid, sp_guid_list, 0, statusProcess);

                        }
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// 插入淘宝有关商品（淘宝商品，淘宝链接）
        /// </summary>
        /// <param name="dp_guid"></param>
        /// <param name="sp_guid_list"></param>
        /// <param name="tbsj"></param>
        /// <param name="statusProcess"></param>
        /// <returns></returns>
        public string insertSP(string dp_guid, List<string> sp_guid_list, int tbsj, ToolStripStatusLabel statusProcess)
        {
            // Fetches full details for each remote id in sp_guid_list and stores them through
            // p_TB_SHANGPIN_DownLoad, together with shop dp_guid and tbsj, updating statusProcess
            // as it goes. The return value joins problem markers: 【title】 when the procedure
            // returns something other than 1, 【id】 when a step inside the try throws, and a
            // check-the-number message when the reply has no item.
            string sqlconnstr = MyBase.sqlstr;
            string res = "";

            int nowrow = 0;
            string url = null;

            foreach (string s in sp_guid_list)
            {
              

                nowrow = nowrow + 1;
                // Shows position and total, so the third of 40 ids reads 3 / 40. The label is
                // updated before that id's request is sent.
                statusProcess.Text = string.Format("正在处理第 {0} / {1} 个商品...", nowrow, sp_guid_list.Count);

                url = taobao_item_get_url(s);

              
                if (url != null)
                {
                    XmlDocument doc = new XmlDocument();
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());

                    // If ISVCount rejects the reply, the detail request is rebuilt with a fresh
                    // timestamp and sent once more, and that second reply is used.
                    if (!MyBase.ISVCount(doc))
                    {
                        url = taobao_item_get_url(s);
                        doc.LoadXml(GetHtml(url).ToString());
                    }

                    //item查询
                    XmlNodeList queryitemnodes = doc.SelectNodes("rsp/item");
                    //更新数据库
                    if (queryitemnodes != null)
                    {
                        if (queryitemnodes.Count > 0)
                        {
                            try
                            {
                                // outer_id is stored as @huohao. A missing node and the literal
                                // text Null both become empty, and an empty or blank value skips
                                // the item.
                                string itemcode = queryitemnodes[0].SelectSingleNode("outer_id") != null ? queryitemnodes[0].SelectSingleNode("outer_id").InnerText : "";
                                if (itemcode == "Null")
                                {
                                    itemcode = "";
                                }
                                if (itemcode.Trim().Length == 0)
                                {
                                    // continue inside the try moves to the next id and adds
                                    // nothing to res, so items without an outer id leave no trace
                                    // in the result.
                                    continue;
                                }
                                string title = queryitemnodes[0].SelectSingleNode("title") != null ? queryitemnodes[0].SelectSingleNode("title").InnerText : "";
                                // Missing nodes take defaults: type fixed, cid 0, valid_thru 7,
                                // list_time and delist_time a fixed default time, and stuff_status
                                // new. Price and all fees default to 0, every flag to false,
                                // freight_payer to buyer, and approve_status to instock.
                                string type = queryitemnodes[0].SelectSingleNode("type") != null ? queryitemnodes[0].SelectSingleNode("type").InnerText : "fixed";
                                string cid = queryitemnodes[0].SelectSingleNode("cid") != null ? queryitemnodes[0].SelectSingleNode("cid").InnerText : "0";
                                string seller_cids = queryitemnodes[0].SelectSingleNode("seller_cids") != null ? queryitemnodes[0].SelectSingleNode("seller_cids").InnerText : "";
                                string props = queryitemnodes[0].SelectSingleNode("props") != null ? queryitemnodes[0].SelectSingleNode("props").InnerText : "";
                                string desc = queryitemnodes[0].SelectSingleNode("desc") != null ? queryitemnodes[0].SelectSingleNode("desc").InnerText : "";
                                string pic_path = queryitemnodes[0].SelectSingleNode("pic_path") != null ? queryitemnodes[0].SelectSingleNode("pic_path").InnerText : "";
                                string valid_thru = queryitemnodes[0].SelectSingleNode("valid_thru") != null ? queryitemnodes[0].SelectSingleNode("valid_thru").InnerText : "7";
                                string list_time = queryitemnodes[0].SelectSingleNode("list_time") != null ? queryitemnodes[0].SelectSingleNode("list_time").InnerText : "1999-01-01 01:12:00";
                                string delist_time = queryitemnodes[0].SelectSingleNode("delist_time") != null ? queryitemnodes[0].SelectSingleNode("delist_time").InnerText : "1999-01-01 01:12:00";
                                string stuff_status = queryitemnodes[0].SelectSingleNode("stuff_status") != null ? queryitemnodes[0].SelectSingleNode("stuff_status").InnerText : "new";
                                // state and city are read from a location element, which is why
                                // location is one of the fields requested by taobao_item_get_url.
                                string location_state = queryitemnodes[0].SelectSingleNode("location/state") != null ? queryitemnodes[0].SelectSingleNode("location/state").InnerText : "";
                                string location_city = queryitemnodes[0].SelectSingleNode("location/city") != null ? queryitemnodes[0].SelectSingleNode("location/city").InnerText : "";
                                string price = queryitemnodes[0].SelectSingleNode("price") != null ? queryitemnodes[0].SelectSingleNode("price").InnerText : "0";
                                string post_fee = queryitemnodes[0].SelectSingleNode("post_fee") != null ? queryitemnodes[0].SelectSingleNode("post_fee").InnerText : "0";
                                string express_fee = queryitemnodes[0].SelectSingleNode("express_fee") != null ? queryitemnodes[0].SelectSingleNode("express_fee").InnerText : "0";
                                string ems_fee = queryitemnodes[0].SelectSingleNode("ems_fee") != null ? queryitemnodes[0].SelectSingleNode("ems_fee").InnerText : "0";
                                string has_discount = queryitemnodes[0].SelectSingleNode("has_discount") != null ? queryitemnodes[0].SelectSingleNode("has_discount").InnerText : "false";
                                string freight_payer = queryitemnodes[0].SelectSingleNode("freight_payer") != null ? queryitemnodes[0].SelectSingleNode("freight_payer").InnerText : "buyer";
                                string has_invoice = queryitemnodes[0].SelectSingleNode("has_invoice") != null ? queryitemnodes[0].SelectSingleNode("has_invoice").InnerText : "false";
                                string has_warranty = queryitemnodes[0].SelectSingleNode("has_warranty") != null ? queryitemnodes[0].SelectSingleNode("has_warranty").InnerText : "false";
                                string has_showcase = queryitemnodes[0].SelectSingleNode("has_showcase") != null ? queryitemnodes[0].SelectSingleNode("has_showcase").InnerText : "false";
                                string increment = queryitemnodes[0].SelectSingleNode("increment") != null ? queryitemnodes[0].SelectSingleNode("increment").InnerText : "0";
                                string auto_repost = queryitemnodes[0].SelectSingleNode("auto_repost") != null ? queryitemnodes[0].SelectSingleNode("auto_repost").InnerText : "false";
                                string approve_status = queryitemnodes[0].SelectSingleNode("approve_status") != null ? queryitemnodes[0].SelectSingleNode("approve_status").InnerText : "instock";
                                string postage_id = queryitemnodes[0].SelectSingleNode("postage_id") != null ? queryitemnodes[0].SelectSingleNode("postage_id").InnerText : "";
                                string product_id = queryitemnodes[0].SelectSingleNode("product_id") != null ? queryitemnodes[0].SelectSingleNode("product_id").InnerText : "";

                                string property_alias = queryitemnodes[0].SelectSingleNode("property_alias") != null ? queryitemnodes[0].SelectSingleNode("property_alias").InnerText : "";
                                // A non-blank alias gets a trailing semicolon and a blank one
                                // becomes empty: a:b gives a:b;, and spaces alone give an empty
                                // string. props, by contrast, gets a semicolon appended in the
                                // parameter list even when it is empty.
                                property_alias = property_alias.Trim().Length > 0 ? (property_alias + ";") : "";

                                //执行更新处理
                                SqlParameter[] prams = {new SqlParameter("@sp_guid",s),
                            new SqlParameter("@huohao",itemcode),
                            new SqlParameter("@title",title),
                            new SqlParameter("@type",type),
                            new SqlParameter("@cid",cid),
                            new SqlParameter("@seller_cids",seller_cids),
                            new SqlParameter("@props",props+";"),
                            new SqlParameter("@desc",desc),
                            new SqlParameter("@pic_path",pic_path),
                            new SqlParameter("@valid_thru",valid_thru),
                            new SqlParameter("@list_time",list_time),
                            new SqlParameter("@delist_time",delist_time),
                            new SqlParameter("@stuff_status",stuff_status),
                            new SqlParameter("@location_state",location_state),
                            new SqlParameter("@location_city",location_city),
                            new SqlParameter("@price",price),
                            new SqlParameter("@post_fee",post_fee),
                            new SqlParameter("@express_fee",express_fee),
                            new SqlParameter("@ems_fee",ems_fee),
                            new SqlParameter("@has_discount",has_discount),
                            new SqlParameter("@freight_payer",freight_payer),
                            new SqlParameter("@has_invoice",has_invoice),
                            new SqlParameter("@has_warranty",has_warranty),
                            new SqlParameter("@has_showcase",has_showcase),
                            new SqlParameter("@increment",increment),
                            new SqlParameter("@auto_repost",auto_repost),
                            new SqlParameter("@approve_status",approve_status),
                            new SqlParameter("@postage_id",postage_id),
                            new SqlParameter("@product_id",product_id),
                new SqlParameter("@property_alias",property_alias),
                            new SqlParameter("@dp_guid",dp_guid),
                new SqlParameter("@tbsj",tbsj),
                  
                  
            };
                                // The procedure's scalar is compared as text with 1, and any other
                                // value, such as 0, adds 【title】 to res. A null scalar throws on
                                // ToString and is caught below, which adds the id instead.
                                if (SqlHelper.ExecuteScalar(sqlconnstr, CommandType.StoredProcedure, "p_TB_SHANGPIN_DownLoad", prams).ToString() != "1")
                                {
                                    res = res + "【" + title + "】";
                                }



                            }
                            catch
                            {
                                res = res + "【" + s + "】";
                            }
                        }
                        else
                        {
                            // An empty rsp/item list gives a message asking to check this item id.
                            // There is no separator before the next entry, so consecutive misses
                            // run together.
                            res = res + "请检查宝贝编号:" + s;
                        }
                    }
                }
              
            }
            return res;

        }

        /// <summary>
        /// 获取出售中商品列表链接
        /// </summary>
        /// <param name="pageindex"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        private string taobao_items_onsale_get_url(string pageindex, string pagesize)
        {

            // Builds the paged GET URL for taobao.items.onsale.get requesting only the iid field.
            // pageindex and pagesize are strings placed into the query unencoded, so callers pass
            // plain digits such as 1 and 1000.
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.items.onsale.get";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            SortedList sl = new SortedList();
            sl.Add("fields", "iid");
            sl.Add("page_no", pageindex);
            sl.Add("page_size", pagesize);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);

            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);


            return "http://sip.alisoft.com/sip/rest?fields=iid&page_no=" + pageindex + "&page_size=" + pagesize + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

        }

        /// <summary>
        /// 获取仓库中的商品
        /// </summary>
        /// <param name="pageindex"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        private string taobao_items_instock_get_url(string pageindex, string pagesize)
        {

            // The in-stock counterpart of the on-sale page builder. The same fields, paging
            // parameters and encoding are used, so the two downloads parse identical reply shapes.
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.items.instock.get";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            SortedList sl = new SortedList();
            sl.Add("fields", "iid");
            sl.Add("page_no", pageindex);
            sl.Add("page_size", pagesize);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);

            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);

            return "http://sip.alisoft.com/sip/rest?fields=iid&page_no=" + pageindex + "&page_size=" + pagesize + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;


        }



        /// <summary>
        /// 获取商品详情链接
        /// </summary>
        /// <param name="spguid"></param>
        /// <returns></returns>
        private string taobao_item_get_url(string spguid)
        {

            // Builds the detail URL for taobao.item.get for one remote id under Base.nick. The
            // field list must cover every node insertSP reads, including location, outer_id and
            // property_alias.
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.get";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            string fields;
            // Only letters, underscores and commas, so the list is signed and sent exactly as
            // written without encoding.
            fields = "title,type,cid,seller_cids,props,desc,pic_path,valid_thru,list_time,delist_time,stuff_status,location,outer_id,price,post_fee,express_fee,ems_fee,has_discount,freight_payer,has_invoice,has_warranty,has_showcase,increment,auto_repost,approve_status,postage_id,product_id,property_alias,ItemImg";

            SortedList sl = new SortedList();
            sl.Add("fields", fields);
            sl.Add("iid", spguid);
            sl.Add("nick", Base.nick);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            // nick is signed raw and sent URL-encoded, while spguid goes into the query unencoded.
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            return "http://sip.alisoft.com/sip/rest?fields=" + fields + "&iid=" + spguid + "&nick=" + nick + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;




        }



        /// <summary>
        /// Runs taobao_item_sku_update_single for every product of shop dp_guid marked zdtbkc = 1
        /// in tb_dpph, passing bj through. Per-product results are discarded, and the method
        /// returns an empty string whether or not the shop check and login succeed.
        /// </summary>
        public string taobao_item_sku_update(string dp_guid, int bj)
        {
            if (GetDianPuNick(dp_guid))
            {
                //刷新session
                if (this.doLogin(Guid.NewGuid().ToString(), Base.user, Base.pwd))
                {
                    SqlParameter[] dpprams = { new SqlParameter("@dp_guid", dp_guid) };
                    // A parameterised text query on the inherited sqlstr connection; dp_guid is
                    // bound as @dp_guid, never spliced into the SQL text.
                    DataSet SPXX1 = SqlHelper.ExecuteDataset(sqlstr, CommandType.Text, "select sp_guid from tb_dpph where zdtbkc=1 and dp_guid=@dp_guid", dpprams);
                    for (int kk = 0; kk < SPXX1.Tables[0].Rows.Count; kk++)
                    {

                        // The first column of each row is trimmed and used as the local product
                        // id. An exception from one product ends the loop for the rest.
                        taobao_item_sku_update_single(dp_guid, SPXX1.Tables[0].Rows[kk][0].ToString().Trim(), bj);
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Pushes stock for one product. p_TB_SKU_Str_AUTO_UPDATE_SPKC must return at least four
        /// tables: SKU rows in table 0, the remote id at table 1 row 0, two values in table 2 row
        /// 0, and a flag in table 3 row 0. No SKU rows means nothing happens. Flag 0 pushes every
        /// SKU row; otherwise, if the two table 2 values differ, the item is delisted and relisted
        /// with the first value. The result is always an empty string.
        /// </summary>
        public string taobao_item_sku_update_single(string dp_guid, string sp_guid, int bj)
        {
            string sqlconnstr = MyBase.sqlstr;
            string url = null;

            SqlParameter[] prams2 = {new SqlParameter("@DP_GUID",dp_guid),
                 
                            new SqlParameter("@SP_GUID",sp_guid)
                  
                  
            };
            DataSet ds = SqlHelper.ExecuteDataset(sqlconnstr, CommandType.StoredProcedure, "p_TB_SKU_Str_AUTO_UPDATE_SPKC", prams2);

            if (ds.Tables[0].Rows.Count > 0)
            {
                string iid = ds.Tables[1].Rows[0][0].ToString();
                XmlDocument doc = new XmlDocument();

                // The flag is compared as trimmed text, so 0 with surrounding spaces also takes
                // the per-SKU branch.
                if (ds.Tables[3].Rows[0][0].ToString().Trim() == "0")
                {
                    string price = "";
                    string properties = "";
                    string quantity = "";
                    string outer_id = "";
                    for (int m = 0; m < ds.Tables[0].Rows.Count; m++)
                    {
                        price = ds.Tables[0].Rows[m]["price"].ToString();
                        // properties joins column ys and column ysz with a colon, then appends ;
                        // cm:cmz when cmz is not blank. Values A, B, C and D give A:B;C:D; with
                        // cmz blank the result is just A:B.
                        properties = ds.Tables[0].Rows[m]["ys"].ToString().Trim() + ":" + ds.Tables[0].Rows[m]["ysz"].ToString().Trim();
                        if (ds.Tables[0].Rows[m]["cmz"].ToString().Trim().Length > 0)
                        {
                            properties = properties + ";" + ds.Tables[0].Rows[m]["cm"].ToString().Trim() + ":" + ds.Tables[0].Rows[m]["cmz"].ToString().Trim();

                        }

                        quantity = ds.Tables[0].Rows[m]["sl_2"].ToString();
                        // Negative stock is sent as 0, so -3 gives 0 and a padded 7 gives 7. A
                        // non-integer value throws FormatException, which nothing in this method
                        // catches.
                        quantity = int.Parse(quantity.Trim()) < 0 ? "0" : quantity.Trim();


                        //更新宝贝库存
                        url = taobao_item_sku_add_url(iid, properties, quantity, price, outer_id);
                        // A 200 ms pause before each SKU request; outer_id is always empty here.
                        // The reply is parsed but not examined, and a parse or transport failure
                        // throws out of the method.
                        Thread.Sleep(200);
                        doc.LoadXml(GetHtml(url).ToString());
                        //修改本地库存
                        if (bj == 1)
                        {
                            // The pushed quantity, already clamped at zero, is written back to
                            // sl_5 of the spkcb row with this SKU row's guid only when bj is 1.
                            // The IF EXISTS guard turns a missing row into a no-op.
                            SqlParameter[] kcprams = { new SqlParameter("@guid", ds.Tables[0].Rows[m]["guid"].ToString().Trim()), new SqlParameter("@sl_5", quantity) };
                            SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.Text, "if exists (select 1 from spkcb where guid=@guid) begin update spkcb set sl_5=@sl_5 where guid=@guid end ", kcprams);
                        }
                    }
                    
                }
                else if (ds.Tables[2].Rows[0][0].ToString().Trim() != ds.Tables[2].Rows[0][1].ToString().Trim())
                {
                        //下库存后上库存
                        int quantity;
                        // Reached only when the flag is not 0 and the two table 2 values differ as
                        // trimmed text. The first of them must parse as an int.
                        quantity = int.Parse(ds.Tables[2].Rows[0][0].ToString().Trim());
                        // A delisting failure is swallowed, so the relist is still attempted.
                        url = taobao_item_update_delisting_url(iid);
                        try
                        {
                            doc.LoadXml(GetHtml(url).ToString());
                        }
                        catch { }
                        // A quantity of 0 or less leaves the item delisted and the local row
                        // unchanged.
                        if (quantity > 0)
                        {
                            url = taobao_item_update_listing_url(iid, quantity);
                            if (url != null)
                            {
                                try
                                {
                                    // A 500 ms pause separates the delist request from the relist
                                    // request.
                                    Thread.Sleep(500);
                                    doc.LoadXml(GetHtml(url).ToString());
                                    //修改本地库存
                                    SqlParameter[] kcprams = { new SqlParameter("@guid", ds.Tables[0].Rows[0]["guid"].ToString().Trim()), new SqlParameter("@sl_5", quantity) };
                                    // This write-back runs whatever the value of bj and uses the
                                    // guid of the first SKU row. A failure in it, or in the
                                    // relist, is swallowed.
                                    SqlHelper.ExecuteNonQuery(sqlconnstr, CommandType.Text, "if exists (select 1 from spkcb where guid=@guid) begin update spkcb set sl_5=@sl_5 where guid=@guid end ", kcprams);
                                }
                                catch
                                {

                                }
                            }
                        }
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a taobao.item.sku.update URL. Unlike the listing builders, it also URL-encodes
        /// iid and the SKU values after signing, so values such as A:B;C:D travel as escapes.
        /// </summary>
        private string taobao_item_sku_update_url(string iid, string properties, string quantity, string price, string outer_id)
        {

            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.sku.update";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;

            SortedList sl = new SortedList();
            sl.Add("iid", iid);
            sl.Add("outer_id", outer_id);
            sl.Add("price", price);
            sl.Add("properties", properties);
            sl.Add("quantity", quantity);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            iid = HttpUtility.UrlEncode(iid);
            outer_id = HttpUtility.UrlEncode(outer_id);
            price = HttpUtility.UrlEncode(price);
            properties = HttpUtility.UrlEncode(properties);
            quantity = HttpUtility.UrlEncode(quantity);


            return "http://sip.alisoft.com/sip/rest?iid=" + iid + "&outer_id=" + outer_id + "&price=" + price + "&properties=" + properties + "&quantity=" + quantity + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

        }
        /// <summary>
        /// Same parameters, signing and encoding as the update builder, but for
        /// taobao.item.sku.add; the per-SKU stock push above calls this builder.
        /// </summary>
        private string taobao_item_sku_add_url(string iid, string properties, string quantity, string price, string outer_id)
        {

            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.sku.add";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;

            SortedList sl = new SortedList();
            sl.Add("iid", iid);
            sl.Add("outer_id", outer_id);
            sl.Add("price", price);
            sl.Add("properties", properties);
            sl.Add("quantity", quantity);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            iid = HttpUtility.UrlEncode(iid);
            outer_id = HttpUtility.UrlEncode(outer_id);
            price = HttpUtility.UrlEncode(price);
            properties = HttpUtility.UrlEncode(properties);
            quantity = HttpUtility.UrlEncode(quantity);

            return "http://sip.alisoft.com/sip/rest?iid=" + iid + "&outer_id=" + outer_id + "&price=" + price + "&properties=" + properties + "&quantity=" + quantity + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

        }




        /// <summary>
        /// Builds a taobao.item.skus.get URL for the current nick. iid is sent as the iids
        /// parameter, and both it and fields go into the query unencoded.
        /// </summary>
        private string taobao_item_skus_get_url(string iid, string fields)
        {

            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.skus.get";
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            SortedList sl = new SortedList();
            sl.Add("fields", fields);
            sl.Add("iids", iid);
            sl.Add("nick", Base.nick);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);


            return "http://sip.alisoft.com/sip/rest?fields=" + fields + "&iids=" + iid + "&nick=" + nick + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;



        }
        /// <summary>
        /// Counts items under Base.nick that match q. An empty approve_status sums the onsale and
        /// instock counts, costing two requests; otherwise approve_status names the list directly.
        /// </summary>
        public int taobao_items_count(string q, string approve_status)//approve_status为空代表获取所有状态个数
        {
            if (string.IsNullOrEmpty(approve_status))
                return GetCount(q, "onsale") + GetCount(q, "instock");

            return GetCount(q, approve_status);
        }
        private int GetCount(string q, string approve_status)
        {
            XmlDocument doc = new XmlDocument();
            string sign;
            string appkey = Base._appkey;
            // approve_status is spliced into the API name, so onsale gives taobao.items.onsale.get
            // and instock gives taobao.items.instock.get.
            string apiname = "taobao.items." + approve_status + ".get";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            SortedList sl = new SortedList();
            sl.Add("fields", "iid");
            sl.Add("page_no", "1");
            // A page size of 1 keeps the reply small, since only totalResults is read.
            sl.Add("page_size", "1");
            sl.Add("nicks", Base.nick);
            // q joins the list passed to DoSignature only when non-empty. The same test adds it,
            // URL-encoded, to the query, so the signed set and the sent set match.
            if (!string.IsNullOrEmpty(q)) sl.Add("q", q);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            string url = "http://sip.alisoft.com/sip/rest?fields=iid&page_no=1&page_size=1&nicks=" + nick + (string.IsNullOrEmpty(q) ? "" : "&q=" + HttpUtility.UrlEncode(q)) + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;


            // Up to three attempts, each preceded by a 300 ms pause. Any exception, whether
            // transport, parse or a non-numeric total, moves on to the next attempt, and after the
            // third failure the count is 0.
            try
            {
                Thread.Sleep(300);
                doc.LoadXml(GetHtml(url).ToString());

                // A reply without totalResults counts as 0 and is not retried.
                return doc.SelectSingleNode("rsp/totalResults") != null ? int.Parse(doc.SelectSingleNode("rsp/totalResults").InnerText) : 0;
            }
            catch
            {
                try
                {
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());

                    return doc.SelectSingleNode("rsp/totalResults") != null ? int.Parse(doc.SelectSingleNode("rsp/totalResults").InnerText) : 0;
                }
                catch
                {
                    try
                    {
                        Thread.Sleep(300);
                        doc.LoadXml(GetHtml(url).ToString());

                        return doc.SelectSingleNode("rsp/totalResults") != null ? int.Parse(doc.SelectSingleNode("rsp/totalResults").InnerText) : 0;
                    }
                    catch
                    {

                    }

                }
            }

            return 0;



        }
        /// <summary>
        /// Returns one page of items with iid, title and approve_status under Base.nick. With an
        /// empty approve_status, it requests the same page_no from both onsale and instock and
        /// returns the on-sale nodes first, up to 200 nodes in all.
        /// </summary>
        public IEnumerable<XmlNode> taobao_items_list(string page_no, string q, string approve_status)
        {
            if (string.IsNullOrEmpty(approve_status))
            {
                
                IEnumerable<XmlNode> onsale = GetList(page_no, q, "onsale");
                IEnumerable<XmlNode> instock = GetList(page_no, q, "instock");

                // Copying into a List enumerates both sequences right away, so both replies have
                // been read before this method returns.
                List<XmlNode> all = new List<XmlNode>();
                all.AddRange(onsale);
                all.AddRange(instock);
                return all;

            }
            return GetList(page_no, q, approve_status);
        }
        private IEnumerable<XmlNode> GetList(string page_no, string q, string approve_status)
        {
            XmlDocument doc = new XmlDocument();
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.items." + approve_status + ".get";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            string fs = "iid,title,approve_status";
            SortedList sl = new SortedList();
            sl.Add("fields", fs);
            sl.Add("page_no", page_no);
            // A page size of 100 is fixed in both the signed list and the query string, so the two
            // stay identical.
            sl.Add("page_size", "100");
            sl.Add("nicks", Base.nick);
            if (!string.IsNullOrEmpty(q)) sl.Add("q", q);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            string url = "http://sip.alisoft.com/sip/rest?fields=" + fs + "&page_no=" + page_no + "&page_size=100&nicks=" + nick + (string.IsNullOrEmpty(q) ? "" : "&q=" + HttpUtility.UrlEncode(q)) + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

            // Up to three attempts with a 300 ms pause before each. An empty list comes back when
            // all three fail.
            try
            {
                Thread.Sleep(300);
                doc.LoadXml(GetHtml(url).ToString());
                // Cast wraps the XmlNodeList without copying, so nodes are read from doc only when
                // the caller enumerates the sequence.
                return doc.SelectNodes("rsp/item").Cast<XmlNode>();
            }
            catch
            {
                try
                {
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());
                    return doc.SelectNodes("rsp/item").Cast<XmlNode>();
                }
                catch
                {
                    try
                    {
                        Thread.Sleep(300);
                        doc.LoadXml(GetHtml(url).ToString());
                        return doc.SelectNodes("rsp/item").Cast<XmlNode>();
                    }
                    catch
                    {

                    }

                }
            }

            return new List<XmlNode>();
        }
        /// <summary>
        /// Fetches one item's summary and SKU fields for Base.nick, making up to three attempts. If
        /// all three fail, the returned document has no DocumentElement, so callers must check for
        /// that before querying it.
        /// </summary>
        public XmlDocument taobao_item_get(string iid)
        {
            XmlDocument doc = new XmlDocument();
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.item.get";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            // Only letters, underscores, dots and commas, so the field list is signed and sent
            // unencoded.
            string fs = "iid,title,cid,detail_url,pic_path,outer_id,price,sku.sku_id,sku.properties,sku.price,property_alias";
            SortedList sl = new SortedList();
            sl.Add("fields", fs);
            sl.Add("iid", iid);
            sl.Add("nick", Base.nick);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            string url = "http://sip.alisoft.com/sip/rest?fields=" + fs + "&iid=" + iid + "&nick=" + nick + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

            // Failures are swallowed attempt by attempt, with 300 ms before each. Whatever doc
            // last loaded successfully is returned.
            try
            {
                Thread.Sleep(300);
                doc.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                try
                {
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());
                }
                catch
                {
                    try
                    {
                        Thread.Sleep(300);
                        doc.LoadXml(GetHtml(url).ToString());
                    }
                    catch
                    {

                    }

                }
            }

            return doc;
        }

        /// <summary>
        /// Looks up property value records for category cid and the pvs list, making up to three
        /// attempts with 300 ms before each. An empty document comes back when all fail. cid and
        /// pvs are signed raw and placed into the query without encoding.
        /// </summary>
        public XmlDocument taobao_items_propvalue_name(string cid, string pvs)
        {
            XmlDocument doc = new XmlDocument();
            string sign;
            string appkey = Base._appkey;
            string apiname = "taobao.itempropvalues.get";

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sessionid = Base.gb_guid;
            string fs = "cid,pid,prop_name,vid,name,name_alias,status,sort_order";
            SortedList sl = new SortedList();
            sl.Add("fields", fs);
            sl.Add("cid", cid);
            sl.Add("pvs", pvs);
            sl.Add("sip_apiname", apiname);
            sl.Add("sip_appkey", appkey);
            sl.Add("sip_sessionid", sessionid);
            sl.Add("sip_timestamp", timestamp);
            sl.Add("v", "1.0");
            sign = DoSignature(sl);
            string nick = HttpUtility.UrlEncode(Base.nick);
            apiname = HttpUtility.UrlEncode(apiname);
            timestamp = HttpUtility.UrlEncode(timestamp);
            sessionid = HttpUtility.UrlEncode(sessionid);
            string url = "http://sip.alisoft.com/sip/rest?fields=" + fs + "&cid=" + cid + "&pvs=" + pvs + "&sip_apiname=" + apiname + "&sip_appkey=" + appkey + "&sip_sessionid=" + sessionid + "&sip_timestamp=" + timestamp + "&v=1.0&sip_sign=" + sign;

            try
            {
                Thread.Sleep(300);
                doc.LoadXml(GetHtml(url).ToString());
            }
            catch
            {
                try
                {
                    Thread.Sleep(300);
                    doc.LoadXml(GetHtml(url).ToString());
                }
                catch
                {
                    try
                    {
                        Thread.Sleep(300);
                        doc.LoadXml(GetHtml(url).ToString());
                    }
                    catch
                    {

                    }

                }
            }

            return doc;
        }

    }
}
