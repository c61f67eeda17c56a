/*
 * Runs sign-in end to end. Each test makes a fresh shop with Platform.FreshShop, then signs in
 * with User.Login or Base.TaoBaoLogin. It checks the outcome with User.IsLogined or by calling a
 * signed REST endpoint. A shop created with a wrong password must fail on every login path.
 * ItemCatsUrl builds the signed request that the session test alters to see how bad sessions and
 * signatures are refused.
 */
using System.Collections;
using System.Web;
using NORNETO.Framework.WindowsControl;
using NORNETO.Products.ERP.BLL;
using NORNETO.Products.ERP.TAOBAO.ApiEngine;
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class SignInTests
    {
        [Fact]
        public void Login_by_shop_guid_signs_in()
        {
            // FreshShop returns the shop's guid string, and this overload of User.Login loads the
            // shop itself from that guid.
            string shop = Platform.FreshShop();
            var result = User.Login(shop);
            Assert.True(result.IsSucceeded);
            Assert.Equal(Platform.Nick, result.UserId);
            Assert.False(string.IsNullOrEmpty(result.SessionGuid));
            // IsLogined, given only the entity and no browser, must still see the sign-in made
            // through the guid overload.
            Assert.True(User.IsLogined(new TB_DianPu().GetEntity(shop)));
        }

        [Fact]
        public void Login_through_the_callers_browser_keeps_it_signed_in()
        {
            var shop = new TB_DianPu().GetEntity(Platform.FreshShop());
            using (var browser = new TaobaoWebBrowser())
            {
                // Login signs in inside the caller's browser and must leave it open, so the using
                // block stays the only place that disposes it.
                Assert.True(User.Login(browser, shop));
                Assert.True(User.IsLogined(browser, shop));
                Assert.False(browser.IsDisposed);
            }
        }

        [Fact]
        public void Wrong_password_or_unknown_shop_fails()
        {
            string shop = Platform.FreshShop(Platform.Nick, "wrong-password");
            Assert.False(User.Login(shop).IsSucceeded);
            Assert.False(User.Login(new TB_DianPu().GetEntity(shop)).IsSucceeded);
            // A guid with no matching shop must give a failed result rather than throw.
            Assert.False(User.Login("9A0C6E0B-0000-0000-0000-000000000000").IsSucceeded);
        }

        [Fact]
        public void IsLogined_is_false_for_another_shop()
        {
            string shop = Platform.FreshShop();
            Assert.True(User.Login(shop).IsSucceeded);
            var other = new TB_DianPu().GetEntity(shop);
            // A new guid turns the loaded entity into a different shop with the same nick, so
            // IsLogined has to tell shops apart, not just accounts.
            other.Guid = System.Guid.NewGuid().ToString();
            Assert.False(User.IsLogined(other));
            // A null browser must report not signed in.
            Assert.False(User.IsLogined(null, other));
        }

        private static string ItemCatsUrl(Base b, string session)
        {
            // SortedList keeps the parameters ordered by key when DoSignature reads them.
            SortedList p = new SortedList();
            p.Add("parent_cid", "0");
            p.Add("sip_apiname", "taobao.itemcats.get.v2");
            p.Add("sip_appkey", Base._appkey);
            p.Add("sip_sessionid", session);
            p.Add("sip_timestamp", b._timestamp);
            // The URL repeats the same values by hand. The timestamp is URL-encoded here, but the
            // signature is computed over its raw value.
            return "http://sip.alisoft.com/sip/rest?parent_cid=0&sip_apiname=taobao.itemcats.get.v2&sip_appkey=" + Base._appkey
                + "&sip_sessionid=" + session + "&sip_timestamp=" + HttpUtility.UrlEncode((string)p["sip_timestamp"]) + "&sip_sign=" + b.DoSignature(p);
        }

        [Fact]
        public void The_bound_session_is_accepted_and_other_sessions_or_signatures_are_refused()
        {
            string shop = Platform.FreshShop();
            Base b = new Base();
            string session = b.TaoBaoLogin(shop);
            Assert.NotEqual("", session);
            // TaoBaoLogin also stores the session in the static Base.gb_guid, which every Base
            // instance shares.
            Assert.Equal(session, Base.gb_guid);

            Assert.Contains("<item_cat>", b.GetHtml(ItemCatsUrl(b, session)));
            // A random guid is a session the service never issued, and the test expects code 1004
            // for it.
            Assert.Contains("<code>1004</code>", b.GetHtml(ItemCatsUrl(b, System.Guid.NewGuid().ToString())));
            // Changing parent_cid after signing makes the sent parameters differ from the signed
            // ones, and the test expects code 1002.
            Assert.Contains("<code>1002</code>", b.GetHtml(ItemCatsUrl(b, session).Replace("parent_cid=0", "parent_cid=30")));
        }

        [Fact]
        public void TaoBaoLogin_with_a_wrong_password_gives_no_session()
        {
            string shop = Platform.FreshShop(Platform.Nick, "wrong-password");
            // A failed TaoBaoLogin returns an empty string, not null or an exception.
            Assert.Equal("", new Base().TaoBaoLogin(shop));
        }

        [Fact]
        public void GetResponse_decodes_the_page_in_its_declared_charset()
        {
            var server = Platform.Server;
            string page = new HttpServer().GetResponse("http://login.taobao.com/member/login.jhtml");
            Assert.Contains("淘宝网 - 会员登录", page);
            // A page that doesn't exist yields an empty string rather than an exception.
            Assert.Equal("", new HttpServer().GetResponse("http://www.taobao.com/no-such-page.htm"));
        }

        [Fact]
        public void DoEvents_returns_once_the_page_is_loaded()
        {
            var server = Platform.Server;
            using (var browser = new TaobaoWebBrowser())
            {
                browser.CustomerNavigate("http://login.taobao.com/member/login.jhtml");
                // DoEvents has to block until ReadyState is Complete, or the form lookup below
                // would race the page load.
                BaseEngine.DoEvents(browser);
                Assert.Equal(System.Windows.Forms.WebBrowserReadyState.Complete, browser.ReadyState);
                Assert.NotNull(browser.Document.All["J_StaticForm"]);
            }
        }
    }
}
