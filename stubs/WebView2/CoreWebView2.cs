// Stand-in for the WebView2 runtime, a browser that can't run here: Navigate makes the GET for
// real with HttpClient and raises NavigationCompleted with the answer's status.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly HttpClient _httpClient;
        private CancellationTokenSource? _navigation;

        internal CoreWebView2(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// Starts a GET of uri. A navigation still in flight is cancelled and raises no event.
        /// </summary>
        public void Navigate(string uri)
        {
            var navigation = new CancellationTokenSource();
            Interlocked.Exchange(ref _navigation, navigation)?.Cancel();
            _ = NavigateAsync(uri, navigation.Token);
        }

        internal void CancelNavigation()
        {
            Interlocked.Exchange(ref _navigation, null)?.Cancel();
        }

        private async Task NavigateAsync(string uri, CancellationToken ct)
        {
            var isSuccess = false;
            var httpStatusCode = 0;
            try
            {
                using var response = await _httpClient.GetAsync(uri, ct);
                isSuccess = response.IsSuccessStatusCode;
                httpStatusCode = (int)response.StatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // No HTTP answer: the status stays 0.
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess, httpStatusCode));
        }
    }
}
