using System;
using System.Text;

namespace NORNETO.Products.ERP.Common
{
    public static class CommonMethod
    {
        /// <summary>TB_DianPu.PWD keeps Base64 of the UTF-8 password; this gives the password back.</summary>
        public static string GetShopPwd(string pwd)
        {
            if (string.IsNullOrEmpty(pwd)) return "";
            return Encoding.UTF8.GetString(Convert.FromBase64String(pwd));
        }
    }
}
