// Stand-in for the WebView2 runtime, a browser that can't run here: the environment shares one
// HttpClient among the views it creates.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private readonly HttpClient _httpClient = new();

        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            return Task.FromResult(new CoreWebView2Controller(new CoreWebView2(_httpClient)));
        }
    }
}
