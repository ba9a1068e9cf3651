/*
 * Runs SQL against one SQLite file next to the entry assembly, opening a fresh connection for each
 * call and closing it afterwards. Statements, scalars and row queries share one pattern: a null
 * parameter list becomes empty, each parameter is attached, then the connection opens and the
 * command runs. Any exception is logged and swallowed, so callers see a null scalar or an empty or
 * partial list instead. Row queries buffer the result in a DataTable and map each row onto a new T
 * by matching column names to properties or public fields.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace TelvoTix.Adapters
{
    /// <summary>
    /// This class is to make an easier to use adapter for sqlite 
    /// </summary>
    public class SqliteAdpater : ISqliteAdpater
    {
        private readonly ILogger<SqliteAdpater> _logger;
        private readonly string _connectionString;

        public SqliteAdpater(ILogger<SqliteAdpater> logger)
        {
            _logger = logger;
            // The path is the entry assembly's folder plus a backslash and the file name, so every
            // instance targets the same database file.
            _connectionString = "Data Source=" + Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\telvotix.db";
        }


        public async Task ExecuteNonQuery(string sql, List<SqliteParameter> parameters = null)
        {
            if (parameters == null)
            {
                parameters = new List<SqliteParameter>();
            }

            SqliteConnection connection = new SqliteConnection(_connectionString);

            try
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;

                foreach (SqliteParameter p in parameters)
                {
                    command.Parameters.Add(p);
                }

                await connection.OpenAsync();
                await command.ExecuteNonQueryAsync();
            } catch (Exception ex)
            {
                _logger.LogError(ex, typeof(SqliteAdpater).Name + ":ExecuteNonQuery");
            }

            // Reached after both success and a caught exception, so the connection is closed
            // either way.
            connection.Close();

        }

        /// <typeparam name="T">string, ect</typeparam>
        public async Task<T> ExecuteScalar<T>(string sql, List<SqliteParameter> parameters = null) where T : class
        {
            object rval = null;

            if (parameters == null)
            {
                parameters = new List<SqliteParameter>();
            }

            SqliteConnection connection = new SqliteConnection(_connectionString);

            try
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;

                foreach (SqliteParameter p in parameters)
                {
                    command.Parameters.Add(p);
                }

                await connection.OpenAsync();
                rval = await command.ExecuteScalarAsync();
            } catch (Exception ex)
            {
                _logger.LogError(ex, typeof(SqliteAdpater).Name + ":ExecuteScalar");
            }


            connection.Close();

            // With no row, or after an error, rval stays null, and Convert.ChangeType turns null
            // into null for the reference type T; CheckIfTableExists relies on this.
            return (T)Convert.ChangeType(rval, typeof(T));
        }

        public async Task<IList<T>> Execute<T>(string sql, List<SqliteParameter> parameters = null) where T : new()
        {
            IList<T> rval = new List<T>();


            if (parameters == null)
            {
                parameters = new List<SqliteParameter>();
            }

            SqliteConnection connection = new SqliteConnection(_connectionString);

            try
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;

                foreach (SqliteParameter p in parameters)
                {
                    command.Parameters.Add(p);
                }

                await connection.OpenAsync();

                SqliteDataReader reader = command.ExecuteReader();

                DataTable dataTable = new DataTable();
                // Load buffers the full result set before any mapping; if mapping then throws,
                // rval keeps the rows already added.
                dataTable.Load(reader);

                foreach (DataRow row in dataTable.AsEnumerable())
                {
                    T o = ToObject<T>(row);
                    if (o != null)
                    {
                        rval.Add(o);
                    }
                }
            } catch (Exception ex)
            {
                _logger.LogError(ex, typeof(SqliteAdpater).Name + ":Execute");
            }


            connection.Close();

            return rval;
        }

        public async Task<bool> CheckIfTableExists(string tableName)
        {
            string checkTableSql = @"SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";
            // The name is bound as a parameter; a null name is sent as DBNull, and comparing with
            // NULL matches no row, so the result is false.
            List<SqliteParameter> parameters = new List<SqliteParameter>
            {
                new SqliteParameter("@tableName", (object)tableName ?? DBNull.Value)
            };
            string tn = await ExecuteScalar<string>(checkTableSql, parameters);
            return tn != null;
        }

        public async Task DropTableByName(string tableName)
        {
            // SQLite cannot bind identifiers as parameters, so the name is quoted by hand:
            // embedded double quotes are doubled, e.g. my"t becomes "my""t", and null becomes an
            // empty name.
            string dropTableSql = @"DROP TABLE IF EXISTS """ + (tableName ?? string.Empty).Replace("\"", "\"\"") + @"""";
            await ExecuteNonQuery(dropTableSql);
        }

        /// <summary>
        /// Resolves a column name to a property, following a dot: for "Address.City" it reads the
        /// Address property's value on target and looks up City on that value; a first segment
        /// matching no property yields null.
        /// </summary>
        private PropertyInfo GetPropertyInfo(object target, string propertyName)
        {
            if (target.GetType().GetProperties().Count(p => p.Name == propertyName.Split('.')[0]) == 0)
            {
                return null;
            }

            if (propertyName.Split('.').Length > 1)
            {
                return GetPropertyInfo(target.GetType().GetProperty(propertyName.Split('.')[0]).GetValue(target, null), propertyName.Split('.')[1]);
            }
            else
            {
                return target.GetType().GetProperty(propertyName);
            }
        }

        /// <summary>
        /// Reads property values along every segment but the last, then sets the last one on the
        /// object reached, so the intermediate objects must be non-null.
        /// </summary>
        private void SetPropertyValue(object target, string propertyName, object value)
        {
            string[] bits = propertyName.Split('.');
            for (int i = 0; i < bits.Length - 1; i++)
                target = target.GetType().GetProperty(bits[i]).GetValue(target, null);
            target.GetType().GetProperty(bits.Last()).SetValue(target, value, null);
        }

        /// <summary>
        /// Converts to the type, or to the type under a nullable; enums are made from their number.
        /// </summary>
        private object ChangeType(object value, Type type)
        {
            // For example an Int64 value 5 for an int? property becomes Int32 5, and 2 for an enum
            // property becomes the member whose value is 2.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
        }

        /// <summary>
        /// DBNull columns are skipped so members keep their defaults, and columns matching neither
        /// a property nor a public field are ignored.
        /// </summary>
        protected T ToObject<T>(DataRow dataRow) where T : new()
        {
            T rval = new T();

            foreach (DataColumn oColumn in dataRow.Table.Columns)
            {
                if (dataRow[oColumn.ColumnName] != DBNull.Value)
                {
                    var prop = GetPropertyInfo(rval, oColumn.ColumnName);
                    if (prop != null)
                    {
                        object propVal;
                        // Ulid properties are recognised by type name and parsed from text; a
                        // value that is empty or not a string gives Ulid.Empty.
                        if (prop.PropertyType.Name.Equals("Ulid"))
                        {
                            string ulid = dataRow[oColumn.ColumnName] as string;
                            propVal = string.IsNullOrEmpty(ulid) ? Ulid.Empty : Ulid.Parse(ulid);
                        }
                        else
                        {
                            propVal = ChangeType(dataRow[oColumn.ColumnName], prop.PropertyType);
                        }
                        SetPropertyValue(rval, oColumn.ColumnName, propVal);
                    }
                    else
                    {
                        // Tried only when no property matches, using the exact column name with no
                        // dot handling.
                        var field = rval.GetType().GetField(oColumn.ColumnName);
                        if (field != null)
                        {
                            field.SetValue(rval, ChangeType(dataRow[oColumn.ColumnName], field.FieldType));
                        }
                    }
                }
            }

            return rval;
        }

    }
}
