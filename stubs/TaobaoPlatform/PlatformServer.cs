// Stand-in for the Taobao open platform and the Taobao web pages the module opens, which this
// machine cannot reach. One small HTTP server on 127.0.0.1; the module's own URLs reach it through
// the proxy setting (system.net/defaultProxy) of the host's App.config. Every answer comes from the
// data file (platform-data.xml) and the request: sign-in, the SIP session binding, the account home
// page, and the signed REST calls (sip_appkey, sip_sign and sip_sessionid checked, a call limit a
// second, sip_status header, rsp / error_rsp answers).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace TaobaoPlatform
{
    public class PlatformServer : IDisposable
    {
        public const string Greeting = "小二在此恭候多时了";
        private readonly HttpListener listener = new HttpListener();
        private readonly XElement data;
        private readonly string appKey;
        private readonly string appSecret;
        /// <summary>Signed-in browsers: cookie value to account nick.</summary>
        private readonly Dictionary<string, string> signedIn = new Dictionary<string, string>();
        /// <summary>Bound SIP sessions: sip_sessionid to account nick.</summary>
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Queue<DateTime> calls = new Queue<DateTime>();
        private readonly object gate = new object();

        /// <summary>REST calls allowed in any one second; past it the call-limit error (code 7) answers.</summary>
        public int CallsPerSecond { get; set; }

        public PlatformServer(string dataFile, int port, string appKey, string appSecret)
        {
            data = XElement.Load(dataFile);
            this.appKey = appKey;
            this.appSecret = appSecret;
            CallsPerSecond = 100;
            // Proxied requests name the Taobao hosts, so the prefix takes any host; Answer serves only
            // this machine (loopback).
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-data.xml");
            int port = args.Length > 1 ? int.Parse(args[1]) : 18180;
            string key = System.Configuration.ConfigurationManager.AppSettings["appkey"];
            string secret = System.Configuration.ConfigurationManager.AppSettings["appsecret"];
            using (PlatformServer server = new PlatformServer(dataFile, port, key, secret))
            {
                server.Start();
                Console.WriteLine("Taobao platform stand-in on http://127.0.0.1:" + port + "/ serving " + dataFile);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                if (!IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                {
                    Html(response, 403, "<html><body>403 Forbidden</body></html>");
                    return;
                }
                string raw = request.RawUrl;
                int q = raw.IndexOf('?');
                NameValueCollection query = Decode(q < 0 ? "" : raw.Substring(q + 1));
                string page = request.Url.Host.ToLowerInvariant() + request.Url.AbsolutePath;
                lock (gate)
                {
                    if (page == "sip.alisoft.com/sip/rest")
                    {
                        byte[] image = null;
                        if (request.HttpMethod == "POST") query = Multipart.Read(request, out image);
                        Rest(query, image, response);
                    }
                    else if (page == "login.taobao.com/member/login.jhtml") SignIn(query, request, response);
                    else if (page == "login.taobao.com/sip/session") BindSession(query, request, response);
                    else if (page == "my.taobao.com/mytaobao/home/my_taobao.jhtml") Home(request, response);
                    else if (page == "trade.taobao.com/trade/detail/trade_item_detail.htm") TradeDetail(query, request, response);
                    else Html(response, 404, "<html><body>404 Not Found</body></html>");
                }
            }
            catch (Exception e)
            {
                Html(response, 500, "<html><body>" + HttpUtility.HtmlEncode(e.Message) + "</body></html>");
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>A query string as the module sends it: values URL-encoded as UTF-8, or as GB2312 where that is what decodes.</summary>
        private static NameValueCollection Decode(string query)
        {
            NameValueCollection values = new NameValueCollection();
            Encoding utf8 = new UTF8Encoding(false, true);
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                byte[] bytes = HttpUtility.UrlDecodeToBytes(eq < 0 ? "" : pair.Substring(eq + 1));
                string value;
                try { value = utf8.GetString(bytes); }
                catch (DecoderFallbackException) { value = Encoding.GetEncoding("GB2312").GetString(bytes); }
                values.Add(name, value);
            }
            return values;
        }

        private static void Html(HttpListenerResponse response, int status, string html)
        {
            html = html.Replace("<html>", "<html><head><meta charset=utf-8></head>");
            Send(response, status, "text/html; charset=utf-8", html);
        }

        private static void Send(HttpListenerResponse response, int status, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static void Redirect(HttpListenerResponse response, string location)
        {
            response.StatusCode = 302;
            response.RedirectLocation = location;
        }

        private string Account(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies["tb_login"];
            string nick;
            return cookie != null && signedIn.TryGetValue(cookie.Value, out nick) ? nick : null;
        }

        private void SignIn(NameValueCollection query, HttpListenerRequest request, HttpListenerResponse response)
        {
            string name = query["TPL_username"];
            XElement account = data.Elements("account").FirstOrDefault(a => (string)a.Attribute("nick") == name && (string)a.Attribute("password") == query["TPL_password"]);
            if (account == null)
            {
                string message = name == null ? "" : "<p class=\"error\">您输入的密码和账户名不匹配</p>";
                Html(response, 200, "<html><body><h1>淘宝网 - 会员登录</h1><form id=\"J_StaticForm\">" + message + "<input name=\"TPL_username\"/><input name=\"TPL_password\" type=\"password\"/></form></body></html>");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            signedIn[token] = name;
            response.Headers.Add("Set-Cookie", "tb_login=" + token + "; domain=.taobao.com; path=/");
            Redirect(response, "http://my.taobao.com/mytaobao/home/my_taobao.jhtml");
        }

        private void Home(HttpListenerRequest request, HttpListenerResponse response)
        {
            string nick = Account(request);
            if (nick == null)
            {
                Redirect(response, "http://login.taobao.com/member/login.jhtml");
                return;
            }
            Html(response, 200, "<html><body><div class=\"greeting\">" + HttpUtility.HtmlEncode(nick) + "，" + Greeting + "</div></body></html>");
        }

        /// <summary>
        /// The trade detail page for its signed-in seller: J_TabView holds the buyer message, the
        /// package, the freight (卖家包邮 when the seller pays it) and, for cash on delivery, the icon and fee.
        /// </summary>
        private void TradeDetail(NameValueCollection query, HttpListenerRequest request, HttpListenerResponse response)
        {
            string nick = Account(request);
            if (nick == null)
            {
                Redirect(response, "http://login.taobao.com/member/login.jhtml");
                return;
            }
            XElement trade;
            try
            {
                trade = Api.Trade(data, query["biz_order_id"], nick);
            }
            catch (ApiException e)
            {
                Html(response, 200, "<html><body><p class=\"error\">" + HttpUtility.HtmlEncode(e.Message) + "</p></body></html>");
                return;
            }
            Func<string, string> text = name => HttpUtility.HtmlEncode((string)trade.Attribute(name) ?? "");
            StringBuilder html = new StringBuilder("<html><body><div id=\"J_TabView\">");
            html.Append("<dl><dt>买家留言：</dt><dd class=\"buyer-msg\">" + text("buyer_message") + "</dd></dl>");
            html.Append("<p>套餐：" + text("package_name") + "；</p>");
            html.Append("<p>运费：<em class=\"post-fee\">" + text("post_fee") + "</em>元" + ((string)trade.Attribute("seller_pays_shipping") == "true" ? "（卖家包邮）" : "") + "</p>");
            if ((string)trade.Attribute("cod") == "true")
                html.Append("<p>货到付款 <img src=\"http://img.taobao.com/tps/cod-icon.png\" />(含服务费:" + text("cod_fee") + ")</p>");
            html.Append("</div></body></html>");
            Html(response, 200, html.ToString());
        }

        /// <summary>The SIP session page: binds sip_sessionid to the account signed in in this browser.</summary>
        private void BindSession(NameValueCollection query, HttpListenerRequest request, HttpListenerResponse response)
        {
            string nick = Account(request);
            string error = CheckSigned(query);
            if (error == null && nick == null) error = "1005: not signed in";
            if (error == null && string.IsNullOrEmpty(query["sip_sessionid"])) error = "1006: missing sip_sessionid";
            if (error != null)
            {
                Html(response, 200, "<html><body>sip_status=" + HttpUtility.HtmlEncode(error) + "</body></html>");
                return;
            }
            sessions[query["sip_sessionid"]] = nick;
            Html(response, 200, "<html><body>sip_status=9999 " + HttpUtility.HtmlEncode(nick) + "</body></html>");
        }

        /// <summary>The app key and the signature of a SIP request: null when both are right, else the error.</summary>
        private string CheckSigned(NameValueCollection query)
        {
            if (query["sip_appkey"] != appKey) return "1001: invalid sip_appkey";
            StringBuilder sb = new StringBuilder(appSecret);
            foreach (string key in query.AllKeys.Where(k => k != "sip_sign").OrderBy(k => k, StringComparer.Ordinal))
                sb.Append(key).Append(query[key]);
            using (MD5 md5 = MD5.Create())
            {
                string sign = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
                if (!string.Equals(sign, query["sip_sign"], StringComparison.OrdinalIgnoreCase)) return "1002: invalid sip_sign";
            }
            return null;
        }

        private void Rest(NameValueCollection query, byte[] image, HttpListenerResponse response)
        {
            DateTime now = DateTime.UtcNow;
            while (calls.Count > 0 && (now - calls.Peek()).TotalSeconds >= 1) calls.Dequeue();
            if (calls.Count >= CallsPerSecond)
            {
                Error(response, "7", "App Call Limited");
                return;
            }
            calls.Enqueue(now);

            string error = CheckSigned(query);
            if (error != null)
            {
                Error(response, error.Substring(0, 4), error.Substring(6));
                return;
            }
            string nick = null;
            string session = query["sip_sessionid"];
            if (session != null && !sessions.TryGetValue(session, out nick))
            {
                Error(response, "1004", "invalid sip_sessionid");
                return;
            }
            XElement answer;
            try
            {
                answer = new Api(data, query, image, nick).Call(query["sip_apiname"]);
            }
            catch (ApiException e)
            {
                // The call went through SIP; the method's own error is the answer.
                answer = ErrorRsp(e.Code, e.Message, e.Args);
            }
            response.Headers.Add("sip_status", "9999");
            Send(response, 200, "text/xml; charset=utf-8", answer.ToString(SaveOptions.DisableFormatting));
        }

        private static XElement ErrorRsp(string code, string msg, params XElement[] args)
        {
            XElement rsp = new XElement("error_rsp", new XElement("code", code), new XElement("msg", msg));
            if (args.Length > 0) rsp.Add(new XElement("args", args));
            return rsp;
        }

        /// <summary>A refusal by SIP itself: its code is the sip_status.</summary>
        private static void Error(HttpListenerResponse response, string code, string msg)
        {
            response.Headers.Add("sip_status", code);
            Send(response, 200, "text/xml; charset=utf-8", ErrorRsp(code, msg).ToString(SaveOptions.DisableFormatting));
        }
    }

    public class ApiException : Exception
    {
        public readonly string Code;
        public readonly XElement[] Args;

        public ApiException(string code, string msg, params XElement[] args) : base(msg)
        {
            Code = code;
            Args = args;
        }
    }
}
