// Stand-in for the WebView2 runtime, a browser that can't run here: a controller holds one view.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 coreWebView2)
        {
            CoreWebView2 = coreWebView2;
        }

        public CoreWebView2 CoreWebView2 { get; }

        /// <summary>
        /// Cancels the view's navigation in flight.
        /// </summary>
        public void Close()
        {
            CoreWebView2.CancelNavigation();
        }
    }
}
