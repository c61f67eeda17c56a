/*
 * Signs a shop account in through an embedded browser and tests whether that shop is still signed
 * in. Each Login overload passes the shop nick and the escaped password from
 * CommonMethod.GetShopPwd to TopLogin.Login, and on success stores the shop in the shared
 * LoginShop field. The IsLogined methods first need that field to hold the same shop, then load
 * the account home page, wait for it with DoEvents and look for a fixed text. Overloads taking a
 * browser reuse the caller's; the others create and dispose their own.
 */
using System;
using System.Text;
using NORNETO.Products.ERP.TAOBAO.InvokeResult;
using NORNETO.Products.ERP.Common;
using NORNETO.Products.ERP.Model;
using NORNETO.Products.ERP.Login;
using NORNETO.Framework.Data;
using NORNETO.Framework.Utility;
using NORNETO.Framework.WindowsControl;
using NORNETO.Products.ERP.BLL;

namespace NORNETO.Products.ERP.TAOBAO.ApiEngine
{
    public class User : BaseEngine
    {

        public static LoginResult Login(TB_DianPuInfo shopInfo)
        {
            if (shopInfo == null)
            {
                return LoginResult.False;
            }

            TaobaoWebBrowser webBrowser = new TaobaoWebBrowser();
            // Only this overload URL-encodes the nick, using GB2312; the overload taking a browser
            // passes it unchanged.
            string userName = System.Web.HttpUtility.UrlEncode(shopInfo.nick, System.Text.Encoding.GetEncoding("GB2312"));
            string pwd = System.Uri.EscapeDataString(CommonMethod.GetShopPwd(shopInfo.PWD));
            if (TopLogin.Login(webBrowser, userName, pwd))
            {
                LoginShop = shopInfo;
                // SessionGuid is a fresh lowercase GUID on each success and is not stored anywhere
                // here.
                LoginResult ret = new LoginResult() { IsSucceeded = true, SessionGuid = Guid.NewGuid().ToString().ToLower(), UserId = shopInfo.ZhangHao };

                webBrowser.Dispose();
                GC.Collect();
                return ret;
            }

            webBrowser.Dispose();
            GC.Collect();

            return LoginResult.False;
        }

        public static LoginResult Login(string shopGuid)
        {
            // If GetEntity returns null, the overload above returns LoginResult.False without
            // opening a browser.
            TB_DianPuInfo shopInfo = new TB_DianPu().GetEntity(shopGuid); 
            return Login(shopInfo);
        }

        internal static bool IsLogined(TB_DianPuInfo shopInfo)
        {
            // Only the shop remembered by a Login call is checked; any other shop counts as not
            // signed in without loading a page.
            if (LoginShop == null || shopInfo.Guid != LoginShop.Guid)
            {
                return false;
            }

            TaobaoWebBrowser webBrowser = new TaobaoWebBrowser();
            webBrowser.CustomerNavigate("http://my.taobao.com/mytaobao/home/my_taobao.jhtml");
            DoEvents(webBrowser);
            // The check passes only if the account home page body contains this fixed greeting
            // text. Any other page or text, or a page that has not loaded, counts as not signed in.
            bool result = webBrowser.Document != null && webBrowser.Document.Body != null && webBrowser.Document.Body.OuterText.Contains("小二在此恭候多时了");
            webBrowser.Dispose();
            GC.Collect();

            return result;
        }

        public static bool Login(TaobaoWebBrowser webBrowser, TB_DianPuInfo shopInfo)
        {
            if (shopInfo == null)
            {
                return false;
            }

            // Uses the caller's browser when one is given and leaves disposing it to the caller. A
            // null argument creates a browser that is disposed once the sign-in is done.
            TaobaoWebBrowser browser = webBrowser != null ? webBrowser : new TaobaoWebBrowser();
            string userName = shopInfo.nick;
            string pwd = System.Uri.EscapeDataString(CommonMethod.GetShopPwd(shopInfo.PWD));
            bool signedIn = TopLogin.Login(browser, userName, pwd);
            if (webBrowser == null)
            {
                browser.Dispose();
            }
            if (signedIn)
            {
                LoginShop = shopInfo;
                return true;
            }
            return false;
        }

        internal static bool IsLogined(TaobaoWebBrowser webBrowser, TB_DianPuInfo shopInfo)
        {
            // Unlike the overload without a browser, the guids are compared through
            // StringHelper.CustomerEquals.
            if (LoginShop == null || !(StringHelper.CustomerEquals(shopInfo.Guid, LoginShop.Guid)))
            {
                return false;
            }
            // A browser passed in is left on the account home page afterwards and is not disposed.
            TaobaoWebBrowser browser = webBrowser != null ? webBrowser : new TaobaoWebBrowser();
            browser.CustomerNavigate("http://my.taobao.com/mytaobao/home/my_taobao.jhtml");

            DoEvents(browser);
            bool result = browser.Document != null && browser.Document.Body != null && browser.Document.Body.OuterText.Contains("小二在此恭候多时了");
            if (webBrowser == null)
            {
                browser.Dispose();
                GC.Collect();
            }

            return result;
        }
    }
}
