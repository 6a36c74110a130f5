/*
 * Writes lines stamped with local time to the millisecond to the uploader's activity log. LogAsync
 * takes a one-slot semaphore so callers running at the same time append whole lines in turn, and
 * write failures are ignored.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolreVio.GA.Uploader.Services
{
    public class FileLogger : IDisposable
    {
        private readonly string _logPath;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private bool _disposed;

        public FileLogger(string logPath)
        {
            _logPath = logPath;
            SolreVio.GA.Uploader.Helpers.DirectoryHelper.EnsureParentDirectory(logPath);
        }

        public async Task LogAsync(string message)
        {
            await _semaphore.WaitAsync();
            try
            {
                var logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
                await AppendAllTextAsync(_logPath, logLine);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Writes directly with File.AppendAllText, without taking the semaphore, and lets any I/O
        /// exception reach the caller.
        /// </summary>
        public void Log(string message)
        {
            var logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            File.AppendAllText(_logPath, logLine);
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
        /// The flag makes repeated calls harmless; LogAsync throws once the semaphore has been
        /// disposed.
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
