/*
 * Empties the pending telemetry queue in rounds: a polling loop fetches up to BatchSize items,
 * sends them all at once through the WebView2 service, and waits the upload interval between
 * rounds. Each item's HTTP status decides whether it is deleted, deleted with an error-log entry,
 * or has its retry count raised, and an item is deleted at its third failure. The loop ends itself
 * after a set number of empty polls in a row, or when StopAsync cancels the shared token, which
 * also cancels sends in progress. GetWorkerTask returns null until Start has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolreVio.GA.Uploader.Configuration;
using SolreVio.GA.Uploader.Models;

namespace SolreVio.GA.Uploader.Services
{
    public class BatchUploadWorker : IDisposable
    {
        private readonly Ga4TelemetryService _telemetryService;
        private readonly ErrorLogger _errorLogger;
        private readonly Ga4Config _config;
        private readonly FileLogger _fileLogger;
        private readonly WebView2ReportService _webViewService;
        /// <summary>
        /// One token source cancels both the loop's delays and every send in progress, so StopAsync
        /// reaches both.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private Task? _workerTask;
        /// <summary>
        /// Counts empty polls in a row; any non-empty batch resets it to zero.
        /// </summary>
        private int _idleCycles;
        private readonly int _maxIdleCycles;

        public BatchUploadWorker(
            Ga4TelemetryService telemetryService,
            ErrorLogger errorLogger,
            Ga4Config config,
            FileLogger fileLogger,
            WebView2ReportService webViewService,
            int maxIdleCycles = 2)
        {
            _telemetryService = telemetryService;
            _errorLogger = errorLogger;
            _fileLogger = fileLogger;
            _config = config;
            _webViewService = webViewService;
            _maxIdleCycles = maxIdleCycles;
            _idleCycles = 0;
        }

        public void Start()
        {
            // Keeps the running loop so StopAsync and GetWorkerTask can await it.
            _workerTask = RunWorkerAsync(_cts.Token);
        }

        private async Task RunWorkerAsync(CancellationToken ct)
        {
            await _fileLogger.LogAsync($"BatchUploadWorker started (interval={_config.UploadIntervalSeconds}s, batch={_config.BatchSize}, maxRetries={_config.MaxRetries}, maxIdleCycles={_maxIdleCycles})");

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var items = await _telemetryService.GetPendingAsync(_config.BatchSize, _config.MaxRetries);

                    if (items.Count == 0)
                    {
                        _idleCycles++;
                        await _fileLogger.LogAsync($"No pending items (idle cycle: {_idleCycles}/{_maxIdleCycles})");

                        // With the default of 2: the first empty poll sets the count to 1 and
                        // waits one interval, the second sets it to 2 and the loop ends, so one
                        // interval with no work stops the worker.
                        if (_idleCycles >= _maxIdleCycles)
                        {
                            await _fileLogger.LogAsync($"No pending items for {_maxIdleCycles} cycles, shutting down...");
                            break;
                        }

                        await Task.Delay(_config.UploadIntervalSeconds * 1000, ct);
                        continue;
                    }

                    _idleCycles = 0;
                    await _fileLogger.LogAsync($"Starting batch upload: {items.Count} items");

                    await ProcessBatchAsync(items);
                    // One upload interval after each batch keeps a failed item from being sent
                    // again at once.
                    await Task.Delay(_config.UploadIntervalSeconds * 1000, ct);
                }
                catch (OperationCanceledException)
                {
                    // Thrown by a delay when StopAsync cancels; it ends the loop without logging.
                    break;
                }
                catch (Exception ex)
                {
                    await _fileLogger.LogAsync($"Batch error: {ex.Message}");
                    // A failure of the whole batch is logged with id 0, retry count 0 and no
                    // status, since it belongs to no single item.
                    await _errorLogger.LogAsync(0, 0, null, $"Batch processing error: {ex.Message}", "");
                    // This short pause keeps a repeating failure, such as a locked database, from
                    // spinning the loop. Cancellation ends the pause without an exception, and the
                    // loop condition then ends the loop.
                    await Task.Delay(2000, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
        }

        private async Task ProcessBatchAsync(List<QueueItem> items)
        {
            int successCount = 0;
            int retryCount = 0;
            int errorCount = 0;

            // Every item in the batch is sent at the same time, so the counters are raised with
            // Interlocked; WhenAll finishes only after every item's lambda, so the summary reads
            // the final totals.
            await Task.WhenAll(items.Select(async item =>
            {
                try
                {
                    // An empty payload can't be sent, so the row is deleted and counted as a
                    // success.
                    if (string.IsNullOrEmpty(item.Payload))
                    {
                        await _fileLogger.LogAsync($"WebView2 #{item.Id} - Empty payload (skipping)");
                        await _telemetryService.DeleteAsync(item.Id);
                        Interlocked.Increment(ref successCount);
                        return;
                    }

                    // The row id is added as a db_id parameter, e.g. payload "a=1" with id 42
                    // becomes "a=1&db_id=42".
                    var requestPayload = $"{item.Payload}&db_id={item.Id}";
                    var statusCode = await _webViewService.SendRequestAsync(item.Id, requestPayload, _cts.Token);

                    // Status 1–399 deletes the row; 400–499 logs an error and deletes it with no
                    // retry; anything else, including 0 or less and 500 or more, goes to the retry
                    // path. E.g. 404 is deleted, while 503 and 0 are retried.
                    if (statusCode > 0 && statusCode < 400)
                    {
                        await _fileLogger.LogAsync($"WebView2 #{item.Id} - Success (status={statusCode}, deleted)");
                        Interlocked.Increment(ref successCount);
                        await _telemetryService.DeleteAsync(item.Id);
                    }
                    else if (statusCode >= 400 && statusCode < 500)
                    {
                        await _fileLogger.LogAsync($"WebView2 #{item.Id} - Client Error {statusCode} (deleted + logged)");
                        Interlocked.Increment(ref errorCount);
                        await _errorLogger.LogAsync(item.Id, item.RetryCount, statusCode, $"Client error: {statusCode}", item.Payload);
                        await _telemetryService.DeleteAsync(item.Id);
                    }
                    else
                    {
                        await _fileLogger.LogAsync($"WebView2 #{item.Id} - Server/Network Error {statusCode} (retrying, count={item.RetryCount + 1})");
                        Interlocked.Increment(ref retryCount);
                        await HandleRetryAsync(item);
                    }
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    // StopAsync cancelled the send: the item stays queued as it was.
                }
                catch (Exception ex)
                {
                    await _fileLogger.LogAsync($"WebView2 #{item.Id} - Exception: {ex.Message} (retrying)");
                    Interlocked.Increment(ref retryCount);
                    await HandleRetryAsync(item);
                }
            }));

            await _fileLogger.LogAsync($"Batch complete: {successCount} success, {retryCount} retry, {errorCount} error");
        }

        /// <summary>
        /// item.RetryCount is the count held before this failure. At 2 this failure is the third,
        /// so the item is logged with count 3 and deleted; otherwise the stored count goes up by
        /// one, e.g. 0 becomes 1 and 1 becomes 2.
        /// </summary>
        private async Task HandleRetryAsync(QueueItem item)
        {
            if (item.RetryCount == 2)
            {
                await _errorLogger.LogAsync(item.Id, 3, null, "Max retries exceeded (3rd failure)", item.Payload);
                await _telemetryService.DeleteAsync(item.Id);
                await _fileLogger.LogAsync($"WebView2 #{item.Id} - Deleted after 3rd failure");
            }
            else
            {
                await _telemetryService.IncrementRetryAsync(item.Id);
                await _fileLogger.LogAsync($"WebView2 #{item.Id} - Retry count incremented to {item.RetryCount + 1}");
            }
        }

        /// <summary>
        /// Cancelling ends the loop's current delay and cancels sends in progress; the method then
        /// waits for the loop. Before Start there is no task, and it returns at once.
        /// </summary>
        public async Task StopAsync()
        {
            _cts.Cancel();
            if (_workerTask != null)
            {
                await _workerTask;
            }
        }

        /// <summary>
        /// Also disposes the WebView2 service that was passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            _cts.Dispose();
            _webViewService.Dispose();
        }

        /// <summary>
        /// Null until Start has run.
        /// </summary>
        public Task? GetWorkerTask()
        {
            return _workerTask;
        }
    }
}
