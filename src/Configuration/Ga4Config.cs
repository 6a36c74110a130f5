using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolreVio.GA.Uploader.Configuration
{
    /// <summary>
    /// Upload settings. The collect URL is GA4's own endpoint unless the environment variable
    /// GA4_COLLECT_URL names another one.
    /// </summary>
    public class Ga4Config
    {
        public string CollectUrl { get; set; } =
            Environment.GetEnvironmentVariable("GA4_COLLECT_URL") is { Length: > 0 } collectUrl
                ? collectUrl
                : "https://www.google-analytics.com/g/collect";

        public int UploadIntervalSeconds { get; set; } = 5;

        public int BatchSize { get; set; } = 10;

        /// <summary>
        /// Rows that have failed this many times are no longer fetched.
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        public int WebView2PoolSize { get; set; } = 3;

        /// <summary>
        /// Returns one mutex name per full database path: a hex SHA-256 of the path, which holds
        /// no separator and so is a valid name on Windows and Linux.
        /// </summary>
        public static string ComputeMutexName(string dbPath)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dbPath)));
            return $"SolreVio.GA.Uploader.{Convert.ToHexString(hash)}";
        }
    }
}
