/*
 * Fetches a web page with a GET request and returns its body as text, or an empty string on any
 * failure. The request uses a shared static cookie container, so cookies set by earlier responses
 * are sent again. At most about 100 KB is read. The bytes are decoded as GB2312, and if the text
 * declares a different charset they are decoded again with it.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NORNETO.Products.ERP.BLL;
namespace NORNETO.Products.ERP.TAOBAO
{
    public class HttpServer
    {
        public string GetResponse(string url)
        {
            try
            {
                var resuStr = "";
                string characterSet = string.Empty;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "get";
                request.ContentType = "text/html";
                request.Timeout = 30000;
                request.CookieContainer = Base.myCookieContainer;
                byte[] buffer = new byte[1024];
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream resStream = response.GetResponseStream())
                    {
                        resStream.ReadTimeout = 30000;
                        using (MemoryStream webStream = new MemoryStream())
                        {
                            int read = 1;
                            int totalReadCountBytes = 0;
                            // Reading stops at the end of the stream or once 102400 bytes are
                            // collected. A full last chunk can overshoot by up to 1023 bytes, and
                            // the rest of the page is dropped.
                            while (read > 0 && totalReadCountBytes < 100 * 1024)
                            {
                                read = resStream.Read(buffer, 0, 1024);
                                if (read > 0)
                                {
                                    webStream.Write(buffer, 0, read);
                                    totalReadCountBytes += read;
                                }
                            }
                            resuStr = Encoding.GetEncoding("gb2312").GetString(webStream.ToArray());
                            if (string.IsNullOrEmpty(resuStr))
                            {
                                return resuStr;
                            }
                            // The charset name is what follows charset=, with or without quotes
                            // around it: charset=utf-8, charset="utf-8" or charset='gbk'.
                            Regex webChareSetRe = new Regex("charset=[\"']?(?<charset>[\\w\\-]+)");
                            // Matching on lowercased text turns charset=UTF-8 into utf-8, and the
                            // first match in the page wins.
                            Match webChareSetMatch = webChareSetRe.Match(resuStr.ToLower());
                            characterSet = webChareSetMatch.Groups["charset"].ToString();
                            if (string.IsNullOrEmpty(characterSet) || string.Equals(characterSet.ToLower(), "gb2312"))
                            {
                                return resuStr;
                            }
                            // The same bytes are decoded again. An unknown charset name throws,
                            // which ends in the empty result below.
                            return Encoding.GetEncoding(characterSet).GetString(webStream.ToArray());
                        }
                    }
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
