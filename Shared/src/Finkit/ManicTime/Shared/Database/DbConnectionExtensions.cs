using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace Finkit.ManicTime.Shared.Database
{
    /// <summary>
    /// Synchronous helpers for connections given a connection string in the SQL Server Compact
    /// form (Data Source, Password, Mode).
    /// </summary>
    public static class DbConnectionExtensions
    {
        /// <summary>
        /// Opens the connection with Mode set to "Read Only", so nothing can be written through it.
        /// </summary>
        public static void OpenReadonly(this DbConnection connection)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            builder["Mode"] = "Read Only";
            connection.ConnectionString = builder.ConnectionString;
            connection.Open();
        }

        /// <summary>
        /// The first column of the first row as T; no row or a NULL gives default(T) (null for a
        /// nullable T). Parameter names may be given without '@'.
        /// </summary>
        public static T ExecuteScalar<T>(this DbConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    var dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = parameter.Key;
                    dbParameter.Value = parameter.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParameter);
                }

                object value = command.ExecuteScalar();
                if (value == null || value is DBNull)
                    return default(T);
                if (value is T typed)
                    return typed;
                Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }
    }
}
