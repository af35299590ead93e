using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Sellevan.Core.Data
{
    /// <summary>
    /// Subclasses own the connection and transaction state. Callers dispose to release it.
    /// </summary>
    public abstract class SqliteBase : IDisposable
    {
        protected string DbPath;

        public abstract void BeginTransaction();
        public abstract void CommitTransaction();
        public abstract void RollbackTransaction();

        public abstract DbDataReader ExecuteQuery(string sql, IDictionary<string, object> parameters = null);
        public abstract Task<DbDataReader> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null);

        public abstract void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null);
        public abstract Task ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null);

        protected SqliteBase(string dbPath)
        {
            DbPath = dbPath;
        }

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Maps a System value to its equivalent SQLite type.
        /// </summary>
        /// <see href="https://www.sqlitetutorial.net/sqlite-data-types/"/>
        /// <param name="value">The value to map to an SQLite data type.</param>
        /// <returns>The type provided mapped to an SQLite data type.</returns>
        /// <exception cref="NotSupportedException">Mapping the provided C# type to an SQLite type is unsupported.</exception>
        public static string Map(object value)
        {
            // Matching is on the runtime type, so boxed values work. A null value falls to the
            // default arm and throws, with an empty type name in the message.
            return value switch
            {
                sbyte or short or int or long or byte or ushort or uint or ulong => "INTEGER",
                float or double => "REAL",
                bool => "BOOLEAN",
                DateTime or DateTimeOffset => "TIMESTAMP",
                string or char[] or char => "TEXT",
                byte[] => "BLOB",
                decimal => "NUMERIC",
                Guid => "TEXT",
                _ => throw new NotSupportedException($"The C# data type '{value?.GetType().FullName}' cannot be mapped to an SQLite data type."),
            };
        }

        /// <summary>
        /// Maps a System type to its equivalent SQLite type.
        /// </summary>
        /// <see href="https://www.sqlitetutorial.net/sqlite-data-types/"/>
        /// <param name="type">The type to map to an SQLite data type.</param>
        /// <returns>The type provided mapped to an SQLite data type.</returns>
        /// <exception cref="NotSupportedException">Mapping the provided C# type to an SQLite type is unsupported.</exception>
        public static string Map(Type type)
        {
            // Null is rejected with the same exception type as unsupported types, so callers need
            // only one catch.
            if (type == null)
            {
                throw new NotSupportedException($"The C# data type 'null' cannot be mapped to an SQLite data type.");
            }

            // Only exact type matches count. A Nullable<int> or an enum type is not matched and
            // throws.
            if (type == typeof(sbyte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
                type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong)) return "INTEGER";
            if (type == typeof(float) || type == typeof(double)) return "REAL";
            if (type == typeof(bool)) return "BOOLEAN";
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return "TIMESTAMP";
            if (type == typeof(string) || type == typeof(char[]) || type == typeof(char)) return "TEXT";
            if (type == typeof(byte[])) return "BLOB";
            if (type == typeof(decimal)) return "NUMERIC";
            if (type == typeof(Guid)) return "TEXT";

            throw new NotSupportedException($"The C# data type '{type.FullName}' cannot be mapped to an SQLite data type.");
        }

        public abstract string SelectJson(string property, string name);

        public void Dispose()
        {
            Dispose(true);
            // Finalization is skipped once resources are released through Dispose(true).
            GC.SuppressFinalize(this);
        }
    }
}
