/*
 * Contract for a SQLite adapter: async statements, scalar and row-to-object queries with optional
 * parameter lists, plus checking for and dropping tables by name.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelvoTix.Adapters
{
    public interface ISqliteAdpater
    {
        Task ExecuteNonQuery(string sql, List<SqliteParameter> parameters = null);
        Task<T> ExecuteScalar<T>(string sql, List<SqliteParameter> parameters = null) where T : class;
        Task<IList<T>> Execute<T>(string sql, List<SqliteParameter> parameters = null) where T : new();
        Task<bool> CheckIfTableExists(string tableName);
        Task DropTableByName(string tableName);
    }
}
