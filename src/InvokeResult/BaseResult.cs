/*
 * Holds one settable success flag for an invocation result.
 */
namespace NORNETO.Products.ERP.TAOBAO.InvokeResult
{
    public class BaseResult
    {
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        public bool IsSucceeded { get; set; }
    }
}
