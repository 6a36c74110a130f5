/*
 * Appends one pipe-separated line per failure to the error log: UTC round-trip timestamp, item id,
 * retry count, HTTP status or the text null, message and payload. A one-slot semaphore makes
 * LogAsync callers take turns, so lines from items in the same batch don't interleave. Each write
 * opens and closes the file, and write failures are ignored.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolreVio.GA.Uploader.Services
{
    public class ErrorLogger : IDisposable
    {
        private readonly string _logPath;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private bool _disposed;

        public ErrorLogger(string logPath)
        {
            _logPath = logPath;
            SolreVio.GA.Uploader.Helpers.DirectoryHelper.EnsureParentDirectory(logPath);
        }

        public async Task LogAsync(int id, int retryCount, int? httpStatus, string errorMessage, string payload)
        {
            await _semaphore.WaitAsync();
            try
            {
                var timestamp = DateTime.UtcNow.ToString("O");
                var httpStatusStr = httpStatus.HasValue ? httpStatus.Value.ToString() : "null";
                // E.g. id 42, retry 1 and status 404 give "timestamp | 42 | 1 | 404 | Client
                // error: 404 | a=1".
                var logLine = $"{timestamp} | {id} | {retryCount} | {httpStatusStr} | {errorMessage} | {payload}{Environment.NewLine}";

                await AppendAllTextAsync(_logPath, logLine);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private async Task AppendAllTextAsync(string path, string contents)
        {
            try
            {
                using var writer = new StreamWriter(path, append: true, encoding: System.Text.Encoding.UTF8);
                await writer.WriteAsync(contents);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the semaphore is disposed; LogAsync must not be called afterwards, because
        /// WaitAsync on a disposed semaphore throws.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _semaphore.Dispose();
                _disposed = true;
            }
        }
    }
}
