using System;
using NORNETO.Framework.WindowsControl;
using NORNETO.Products.ERP.TAOBAO.ApiEngine;

namespace NORNETO.Products.ERP.Login
{
    public static class TopLogin
    {
        /// <summary>
        /// Signs in on the Taobao sign-in page through the given browser. userName and pwd come
        /// URL-encoded and go in the sign-in URL's query; true when the account home page came back.
        /// </summary>
        public static bool Login(TaobaoWebBrowser webBrowser, string userName, string pwd)
        {
            webBrowser.CustomerNavigate("http://login.taobao.com/member/login.jhtml?TPL_username=" + userName + "&TPL_password=" + pwd);
            BaseEngine.DoEvents(webBrowser);
            return webBrowser.Url != null && webBrowser.Url.AbsoluteUri.StartsWith("http://my.taobao.com/mytaobao/home/my_taobao.jhtml");
        }
    }
}
