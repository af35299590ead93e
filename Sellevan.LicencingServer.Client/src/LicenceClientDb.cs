/*
 * Stores Licence objects in a SQLite table found by reflection over the class's public properties.
 * The constructor creates the table if needed. Query turns QueryOptions into a paged SELECT and
 * rebuilds each row into a new Licence by matching column names to property names. AddAsync
 * inserts every property but Id and then reads back the new row id. UpdateAsync and DeleteAsync
 * find the row by Id. The SqliteBase is owned here and is disposed with this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Sellevan.Core.Data;
using Sellevan.Licencing.Common;

namespace Sellevan.LicencingServer.Client
{
    /// <summary>
    /// Licence rows in a SQLite table named after the class, one column per property.
    /// </summary>
    public class LicenceClientDb : ILicenceClientDb
    {
        /// <summary>
        /// nameof gives the literal "Licence", so the table name follows the class name.
        /// </summary>
        private const string Table = nameof(Licence);
        /// <summary>
        /// Includes Id. Query uses this list, so every property needs a matching column.
        /// </summary>
        private static readonly PropertyInfo[] Columns = typeof(Licence).GetProperties();
        /// <summary>
        /// Id is left out of inserts and updates; SQLite assigns it through AUTOINCREMENT.
        /// </summary>
        private static readonly PropertyInfo[] Values = Columns.Where(p => p.Name != nameof(Licence.Id)).ToArray();

        private readonly SqliteBase _sqlite;

        public LicenceClientDb(SqliteBase sqlite)
        {
            _sqlite = sqlite ?? throw new ArgumentNullException(nameof(sqlite));
            // Column types come from SqliteBase.Map for each property's type.
            var columns = Values.Select(p => p.Name + " " + SqliteBase.Map(p.PropertyType));
            // IF NOT EXISTS keeps an existing table as it is, so a property added later gets no
            // column here.
            _sqlite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS " + Table + " (Id INTEGER PRIMARY KEY AUTOINCREMENT, "
                                    + string.Join(", ", columns) + ")");
        }

        public IEnumerable<Licence> Query(QueryOptions queryOptions)
        {
            // A copy of the option parameters, plus paging values under "__" names, kept apart
            // from the filter's names.
            var parameters = new Dictionary<string, object>(queryOptions.Parameterize())
            {
                ["@__take"] = queryOptions.Take,
                ["@__skip"] = queryOptions.Skip
            };
            // Take and Skip become LIMIT and OFFSET. For example, Take 10 and Skip 20 return the
            // 21st to 30th rows in the given order.
            var sql = "SELECT * FROM " + Table + " WHERE " + queryOptions.WhereClause() + " ORDER BY "
                      + queryOptions.OrderClause() + " LIMIT @__take OFFSET @__skip";
            var licences = new List<Licence>();
            using (var reader = _sqlite.ExecuteQuery(sql, parameters))
            {
                while (reader.Read())
                {
                    var licence = new Licence();
                    foreach (var column in Columns)
                    {
                        var value = reader[column.Name];
                        // A NULL column leaves the property at its default value.
                        if (value is DBNull) continue;
                        // DateTime columns are read with the reader's own date parsing. Other
                        // values are converted to the property type, for example a SQLite INTEGER
                        // read as long becomes an int.
                        column.SetValue(licence, column.PropertyType == typeof(DateTime)
                            ? reader.GetDateTime(reader.GetOrdinal(column.Name))
                            : Convert.ChangeType(value, column.PropertyType));
                    }
                    licences.Add(licence);
                }
            }
            return licences;
        }

        public async Task AddAsync(Licence licence)
        {
            await _sqlite.ExecuteNonQueryAsync("INSERT INTO " + Table + " (" + string.Join(", ", Values.Select(p => p.Name))
                                               + ") VALUES (" + string.Join(", ", Values.Select(p => "@" + p.Name)) + ")",
                Parameters(licence)).ConfigureAwait(false);
            // last_insert_rowid is per connection. It gives this row's id only because the insert
            // ran on the same SqliteBase just before.
            using (var reader = await _sqlite.ExecuteQueryAsync("SELECT last_insert_rowid()").ConfigureAwait(false))
            {
                reader.Read();
                // The new id is written back onto the caller's object.
                licence.Id = reader.GetInt64(0);
            }
        }

        public Task UpdateAsync(Licence licence)
        {
            var parameters = Parameters(licence);
            // Added separately because Values, and so Parameters, leave Id out.
            parameters["@Id"] = licence.Id;
            return _sqlite.ExecuteNonQueryAsync("UPDATE " + Table + " SET "
                                                + string.Join(", ", Values.Select(p => p.Name + " = @" + p.Name))
                                                + " WHERE Id = @Id", parameters);
        }

        public Task DeleteAsync(Licence licence)
        {
            return _sqlite.ExecuteNonQueryAsync("DELETE FROM " + Table + " WHERE Id = @Id",
                new Dictionary<string, object> { ["@Id"] = licence.Id });
        }

        public void Dispose()
        {
            // Disposing this store also disposes the SqliteBase it was given.
            _sqlite.Dispose();
        }

        private static Dictionary<string, object> Parameters(Licence licence)
        {
            // The keys "@Name" match the placeholders that AddAsync and UpdateAsync build from the
            // same Values list.
            return Values.ToDictionary(p => "@" + p.Name, p => p.GetValue(licence));
        }
    }
}
