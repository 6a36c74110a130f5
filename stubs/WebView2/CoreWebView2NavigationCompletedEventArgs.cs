// Stand-in for the WebView2 runtime, a browser that can't run here: the outcome of one navigation.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }

        /// <summary>
        /// The answer's HTTP status, 0 when no answer came.
        /// </summary>
        public int HttpStatusCode { get; }
    }
}
