/*
 * Wraps a SQLite database file behind short-lived connections: each Read or Write call opens a new
 * connection, runs the caller's delegate and disposes the connection. Writes go through a one-slot
 * semaphore, so only one runs at a time, and each runs inside a transaction that commits only if
 * the delegate returns without throwing. InitSchema turns on WAL journaling and creates the report
 * table, so it belongs before any call that uses that table. Dispose waits for a running write,
 * then clears the connection pools.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Resto.Front.Api.ReportMetricsPlugin.Database
{
    internal sealed class DbContext: IDisposable
    {
        public DbContext(string databasePath)
        {
            // ReadWriteCreate creates a missing database file but not a missing folder, so the
            // folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
            var connectionStringBuilder = new SqliteConnectionStringBuilder {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            };
            _connectionString = connectionStringBuilder.ToString();
        }

        public const string OrderReportsTableName = "OrderReports";

        public void InitSchema()
        {
            // WAL mode is stored in the database file itself, so one connection setting it is
            // enough; it lets reads continue while a write is open.
            Read(connection => connection.Execute("PRAGMA journal_mode=WAL;"));
            Write((connection, transaction) => connection.Execute($@"CREATE TABLE IF NOT EXISTS {OrderReportsTableName} (
    OrderId TEXT NOT NULL PRIMARY KEY,
    Report TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
) WITHOUT ROWID;", transaction: transaction));
        }

        public T Read<T>(Func<IDbConnection, T> func)
        {
            using (var connection = CreateConnection())
            {
                return func(connection);
            }
        }

        public T Write<T>(Func<IDbConnection, IDbTransaction, T> func)
        {
            // Queues writers here rather than letting them compete for SQLite's single write lock.
            _writeSemaphore.Wait();
            try
            {
                using (var connection = CreateConnection())
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        var result = func(connection, transaction);
                        transaction.Commit();
                        return result;
                    }
                }
            }
            finally
            {
                _writeSemaphore.Release();
            }
        }

        public void Dispose()
        {
            _writeSemaphore.Wait();
            try
            {
                SqliteConnection.ClearAllPools();
            }
            finally
            {
                _writeSemaphore.Release();
            }
        }

        private IDbConnection CreateConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // The synchronous setting is per connection, so every new connection must set it
            // again.
            connection.Execute("PRAGMA synchronous=FULL;");
            return connection;
        }

        private readonly string _connectionString;
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1, 1);
    }
}
