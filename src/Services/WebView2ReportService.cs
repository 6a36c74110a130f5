using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using SolreVio.GA.Uploader.Configuration;

namespace SolreVio.GA.Uploader.Services
{
    /// <summary>
    /// Sends hits to the collect URL through a pool of WebView2 views. Each request takes a free
    /// view, navigates it to the hit and hands the view back when the navigation has completed or
    /// the timeout has passed.
    /// </summary>
    public class WebView2ReportService : IDisposable
    {
        // A console program has no window of its own, so the views live in a message-only window
        // (HWND_MESSAGE).
        private static readonly IntPtr MessageOnlyWindow = new(-3);

        private readonly Ga4Config _config;
        private readonly FileLogger _fileLogger;
        private readonly string _userDataFolder;
        private readonly TimeSpan _requestTimeout;
        private readonly int _poolSize;
        private readonly List<CoreWebView2Controller> _controllers = new();
        private readonly ConcurrentQueue<CoreWebView2Controller> _freeControllers = new();
        // Counts the free views; a request waits here until one is handed back.
        private readonly SemaphoreSlim _poolSemaphore = new(0);
        private bool _disposed;

        public WebView2ReportService(Ga4Config config, FileLogger fileLogger, string userDataFolder, int requestTimeoutSeconds, int poolSize)
        {
            _config = config;
            _fileLogger = fileLogger;
            _userDataFolder = userDataFolder;
            _requestTimeout = TimeSpan.FromSeconds(requestTimeoutSeconds);
            _poolSize = poolSize;
        }

        /// <summary>
        /// Creates one environment on the user data folder and poolSize controllers in it.
        /// </summary>
        public async Task InitializeAsync()
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, _userDataFolder);
            for (var i = 0; i < _poolSize; i++)
            {
                var controller = await environment.CreateCoreWebView2ControllerAsync(MessageOnlyWindow);
                _controllers.Add(controller);
                _freeControllers.Enqueue(controller);
                _poolSemaphore.Release();
            }
            await _fileLogger.LogAsync($"WebView2 pool ready: {_poolSize} views, user data folder {_userDataFolder}");
        }

        /// <summary>
        /// Navigates a free view to COLLECT_URL?payload and returns the navigation's HTTP status,
        /// or 0 when no HTTP answer came within the request timeout.
        /// </summary>
        public async Task<int> SendRequestAsync(int id, string payload, CancellationToken ct)
        {
            await _poolSemaphore.WaitAsync(ct);
            _freeControllers.TryDequeue(out var controller);
            var webView = controller!.CoreWebView2;
            var completed = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => completed.TrySetResult(e);

            webView.NavigationCompleted += OnNavigationCompleted;
            try
            {
                webView.Navigate($"{_config.CollectUrl}?{payload}");
                var result = await completed.Task.WaitAsync(_requestTimeout, ct);
                await _fileLogger.LogAsync($"WebView2 #{id} - Navigation completed (isSuccess={result.IsSuccess}, status={result.HttpStatusCode})");
                return result.HttpStatusCode;
            }
            catch (TimeoutException)
            {
                await _fileLogger.LogAsync($"WebView2 #{id} - No answer within {_requestTimeout.TotalSeconds}s");
                return 0;
            }
            finally
            {
                webView.NavigationCompleted -= OnNavigationCompleted;
                _freeControllers.Enqueue(controller);
                _poolSemaphore.Release();
            }
        }

        /// <summary>
        /// Closes every controller of the pool.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                foreach (var controller in _controllers)
                {
                    controller.Close();
                }
                _poolSemaphore.Dispose();
                _disposed = true;
            }
        }
    }
}
