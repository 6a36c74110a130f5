using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ga4Collect;
using Microsoft.Data.Sqlite;
using SolreVio.GA.Uploader.Services;

namespace SolreVio.GA.Uploader.Tests
{
    /// <summary>
    /// Queues and reads rows of a test database, and finds loopback ports for the collect URL.
    /// </summary>
    internal static class TestQueue
    {
        public static void Add(string dbPath, params (string Payload, int RetryCount)[] rows)
        {
            // The service creates the queue table, as it does when the program starts.
            new Ga4TelemetryService(dbPath).Dispose();
            using var connection = Open(dbPath);
            foreach (var (payload, retryCount) in rows)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO ga4_queue (payload, retry_count) VALUES ($payload, $retryCount)";
                command.Parameters.AddWithValue("$payload", payload);
                command.Parameters.AddWithValue("$retryCount", retryCount);
                command.ExecuteNonQuery();
            }
        }

        public static List<long> Ids(string dbPath)
        {
            using var connection = Open(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id FROM ga4_queue";
            using var reader = command.ExecuteReader();
            var ids = new List<long>();
            while (reader.Read())
            {
                ids.Add(reader.GetInt64(0));
            }
            return ids;
        }

        /// <summary>
        /// A collect URL on a loopback port that nothing listens on.
        /// </summary>
        public static string ClosedCollectUrl()
        {
            return $"http://127.0.0.1:{FreePort()}/g/collect";
        }

        /// <summary>
        /// Starts the collect stand-in on a free loopback port.
        /// </summary>
        public static Ga4CollectListener StartCollect(out string collectUrl)
        {
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            collectUrl = $"{prefix}g/collect";
            var listener = new Ga4CollectListener(prefix);
            listener.Start();
            return listener;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static SqliteConnection Open(string dbPath)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }
    }
}
