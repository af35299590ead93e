/*
 * Hands out database connections over one file path and runs SQL on them. SqliteInstanceCreator
 * keeps only the path, and each CreateInstance call opens a new SqliteInstance with its own
 * connection. An instance keeps one current transaction field, and every command built by Command
 * is enlisted in it, so statements run between BeginTransaction and CommitTransaction or
 * RollbackTransaction share that transaction. Query methods hand back open readers for the caller
 * to dispose. Non-query methods dispose their command themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Sellevan.Core.Data.Sqlite.Mono
{
    /// <summary>
    /// Creates SQLite instances over one database file.
    /// </summary>
    public class SqliteInstanceCreator : ISqliteInstanceFactory
    {
        /// <summary>
        /// Passed unchanged to every instance this creator makes.
        /// </summary>
        private readonly string _dbPath;

        public SqliteInstanceCreator(string dbPath)
        {
            _dbPath = dbPath;
        }

        public SqliteBase CreateInstance()
        {
            // Each call opens a separate connection, so instances share neither a connection nor a
            // transaction.
            return new SqliteInstance(_dbPath);
        }
    }

    /// <summary>
    /// One open connection to the database file, with at most one transaction at a time.
    /// </summary>
    public class SqliteInstance : SqliteBase
    {
        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public SqliteInstance(string dbPath) : base(dbPath)
        {
            // The builder turns the path into a Data Source connection string and quotes it where
            // needed.
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
            // Opened in the constructor, so a bad path fails when the instance is created, not at
            // its first query.
            _connection.Open();
        }

        public override void BeginTransaction()
        {
            // Replaces the field; only commands created after this call pick up the new
            // transaction, through Command.
            _transaction = _connection.BeginTransaction();
        }

        public override void CommitTransaction()
        {
            _transaction?.Commit();
            // Cleared so that later commands run outside any transaction; with no transaction
            // open, the null-conditional call makes commit a no-op.
            _transaction = null;
        }

        public override void RollbackTransaction()
        {
            _transaction?.Rollback();
            _transaction = null;
        }

        public override DbDataReader ExecuteQuery(string sql, IDictionary<string, object> parameters = null)
        {
            // The reader stays open on the connection; the caller must dispose it before the
            // results are gone.
            return Command(sql, parameters).ExecuteReader();
        }

        public override async Task<DbDataReader> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            return await Command(sql, parameters).ExecuteReaderAsync().ConfigureAwait(false);
        }

        public override void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null)
        {
            using (var command = Command(sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        public override async Task ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            using (var command = Command(sql, parameters))
            {
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        public override string SelectJson(string property, string name)
        {
            // For example, SelectJson("Data", "name") gives json_extract(Data, '$.name').
            return string.Format("json_extract({0}, '$.{1}')", property, name);
        }

        protected override void Dispose(bool disposing)
        {
            // On the finalizer path (disposing false), no managed object is touched.
            if (!disposing) return;
            _transaction?.Dispose();
            _connection.Dispose();
        }

        private SqliteCommand Command(string sql, IDictionary<string, object> parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            // When no transaction is open this is null, and the command runs in autocommit mode.
            command.Transaction = _transaction;
            // A null dictionary is treated as no parameters.
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                // A null value is sent as DBNull, so the parameter binds as SQL NULL.
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }
}
