// Stand-in for the ERP maker's framework (NORNETO.Framework.WindowsControl): the embedded browser
// the module signs in and reads trade pages with. Mono's WebBrowser needs a browser engine; the
// static constructor selects the mono-webkit stand-in (stubs/mono-webkit) before the first browser.
using System;
using System.Windows.Forms;

namespace NORNETO.Framework.WindowsControl
{
    public class TaobaoWebBrowser : WebBrowser
    {
        static TaobaoWebBrowser()
        {
            if (Environment.GetEnvironmentVariable("MONO_BROWSER_ENGINE") == null)
                Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
        }

        public void CustomerNavigate(string url)
        {
            Navigate(url);
        }

        public void CustomerRefresh()
        {
            Refresh();
        }
    }
}
