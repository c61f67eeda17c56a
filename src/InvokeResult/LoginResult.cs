/*
 * Login outcome with a session GUID and a user id. False builds a new failed instance on each
 * read, with both left null.
 */
using System;

namespace NORNETO.Products.ERP.TAOBAO.InvokeResult
{
    public class LoginResult : BaseResult
    {
        public String SessionGuid { get; set; }
        public String UserId { get; set; }

        public static LoginResult False
        {
            get
            {
                return new LoginResult() { IsSucceeded = false };
            }
        }
    }
}
