/*
 * Runs the upload worker against a SQLite queue file in a per-test temporary folder. Each test
 * then checks which rows remain, which hits the collect listener got and what the error log holds.
 * RunWorkerAsync wires the services the same way for every test, and the last test calls the queue
 * service alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SolreVio.GA.Uploader.Configuration;
using SolreVio.GA.Uploader.Services;
using Xunit;

namespace SolreVio.GA.Uploader.Tests
{
    /// <summary>
    /// The upload job, with the services joined as Program.cs joins them.
    /// </summary>
    public class BatchUploadWorkerTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("uploader-tests-").FullName;

        private string DbPath => Path.Combine(_folder, "GAData.db");

        private string ErrorLogPath => Path.Combine(_folder, "error.log");

        /// <summary>
        /// At 0 the worker task must end on its own; otherwise StopAsync runs after the delay.
        /// WaitAsync throws TimeoutException after 30 s, so the test fails rather than hangs.
        /// </summary>
        private async Task RunWorkerAsync(string collectUrl, int stopAfterMilliseconds = 0)
        {
            var config = new Ga4Config { CollectUrl = collectUrl, UploadIntervalSeconds = 1 };
            using var telemetryService = new Ga4TelemetryService(DbPath);
            using var errorLogger = new ErrorLogger(ErrorLogPath);
            using var fileLogger = new FileLogger(Path.Combine(_folder, "uploader.log"));
            var webViewService = new WebView2ReportService(config, fileLogger, Path.Combine(_folder, "WebView2Cache"), 30, 3);
            using var worker = new BatchUploadWorker(telemetryService, errorLogger, config, fileLogger, webViewService);
            // The pool semaphore starts at 0 and only InitializeAsync releases it, so the views
            // must exist before any send begins.
            await webViewService.InitializeAsync();
            worker.Start();
            if (stopAfterMilliseconds > 0)
            {
                await Task.Delay(stopAfterMilliseconds);
                await worker.StopAsync();
            }
            await worker.GetWorkerTask()!.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task BatchDeletesSentRefusedAndEmptyRows()
        {
            using var collect = TestQueue.StartCollect(out var collectUrl);
            // The listener answers 204 to the first row and 400 to the second, which lacks v=2 and
            // a tid. The empty third row is never sent, yet all three rows are expected to be
            // deleted, and db_id is appended to each sent hit.
            TestQueue.Add(DbPath, ("v=2&tid=G-TEST&en=page_view", 0), ("v=1&en=page_view", 0), ("", 0));

            await RunWorkerAsync(collectUrl);

            Assert.Empty(TestQueue.Ids(DbPath));
            Assert.Equal(new[] { "v=1&en=page_view&db_id=2", "v=2&tid=G-TEST&en=page_view&db_id=1" }, collect.Hits.Order());
            Assert.Contains("| 2 | 0 | 400 | Client error: 400 | v=1&en=page_view", Assert.Single(File.ReadAllLines(ErrorLogPath)));
        }

        [Fact]
        public async Task UnansweredRowIsRetriedAndDeletedOnThirdFailure()
        {
            TestQueue.Add(DbPath, ("v=2&tid=G-TEST", 0));

            // Nothing listens on that port, so each send ends with status 0. After three failures,
            // the MaxRetries default, the row is expected to be deleted and logged.
            await RunWorkerAsync(TestQueue.ClosedCollectUrl());

            Assert.Empty(TestQueue.Ids(DbPath));
            Assert.Contains("| 1 | 3 | null | Max retries exceeded", Assert.Single(File.ReadAllLines(ErrorLogPath)));
        }

        [Fact]
        public async Task FailedRowWaitsOneIntervalBeforeItsRetry()
        {
            TestQueue.Add(DbPath, ("v=2&tid=G-TEST", 0));

            // Stopping at 500 ms, inside the 1 s interval, leaves the row after its first failure,
            // because its retry comes one interval later.
            await RunWorkerAsync(TestQueue.ClosedCollectUrl(), 500);

            Assert.Single(TestQueue.Ids(DbPath));
        }

        [Fact]
        public async Task StopDuringASendLeavesTheRowQueued()
        {
            // A listener that never accepts keeps the send waiting for an answer.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            TestQueue.Add(DbPath, ("v=2&tid=G-TEST", 2));

            // The row starts at retry count 2, so a stop counted as a failure would reach 3 and be
            // logged as in the retry test; no log is expected.
            await RunWorkerAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/g/collect", 500);

            silent.Stop();
            Assert.Single(TestQueue.Ids(DbPath));
            Assert.False(File.Exists(ErrorLogPath));
        }

        [Fact]
        public async Task PendingTakesOldestRowsBelowMaxRetries()
        {
            TestQueue.Add(DbPath, ("a", 3), ("b", 0), ("c", 2), ("d", 0));
            using var telemetryService = new Ga4TelemetryService(DbPath);

            // Row a is left out because it has 3 retries, the default MaxRetries. Ordered by id
            // with a limit of 2, b and c come back and d does not.
            var items = await telemetryService.GetPendingAsync(2, new Ga4Config().MaxRetries);

            Assert.Equal(new[] { "b", "c" }, items.Select(item => item.Payload));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
