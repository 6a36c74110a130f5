using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SolreVio.GA.Uploader.Models;

namespace SolreVio.GA.Uploader.Services
{
    /// <summary>
    /// The local SQLite queue of GA4 hits. One connection serves all callers, and a semaphore lets
    /// the items of a batch use it one at a time.
    /// </summary>
    public class Ga4TelemetryService : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private bool _disposed;

        /// <summary>
        /// Opens the database file, creating it and the queue table when they are missing. Throws
        /// when the file cannot be opened.
        /// </summary>
        public Ga4TelemetryService(string dbPath)
        {
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
            _connection.Open();
            using var command = _connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS ga4_queue (id INTEGER PRIMARY KEY AUTOINCREMENT, payload TEXT, retry_count INTEGER NOT NULL DEFAULT 0)";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns up to batchSize rows whose retry count is below maxRetries, oldest first. A NULL
        /// payload comes back empty.
        /// </summary>
        public async Task<List<QueueItem>> GetPendingAsync(int batchSize, int maxRetries)
        {
            await _semaphore.WaitAsync();
            try
            {
                using var command = _connection.CreateCommand();
                command.CommandText = "SELECT id, payload, retry_count FROM ga4_queue WHERE retry_count < $maxRetries ORDER BY id LIMIT $batchSize";
                command.Parameters.AddWithValue("$maxRetries", maxRetries);
                command.Parameters.AddWithValue("$batchSize", batchSize);

                var items = new List<QueueItem>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    items.Add(new QueueItem
                    {
                        Id = reader.GetInt32(0),
                        Payload = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        RetryCount = reader.GetInt32(2)
                    });
                }
                return items;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public Task DeleteAsync(int id)
        {
            return ExecuteForIdAsync("DELETE FROM ga4_queue WHERE id = $id", id);
        }

        public Task IncrementRetryAsync(int id)
        {
            return ExecuteForIdAsync("UPDATE ga4_queue SET retry_count = retry_count + 1 WHERE id = $id", id);
        }

        private async Task ExecuteForIdAsync(string sql, int id)
        {
            await _semaphore.WaitAsync();
            try
            {
                using var command = _connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue("$id", id);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _connection.Dispose();
                _semaphore.Dispose();
                _disposed = true;
            }
        }
    }
}
