using System;
using System.Data.Common;

namespace Finkit.ManicTime.Shared.Database
{
    /// <summary>
    /// Reads the rows of one query as value arrays. The wrapper owns the connection it is given
    /// and disposes it with the reader.
    /// </summary>
    public sealed class DataReaderWrapper : IDisposable
    {
        private readonly DbConnection _connection;
        private readonly DbCommand _command;
        private readonly DbDataReader _reader;

        private DataReaderWrapper(DbConnection connection, DbCommand command, DbDataReader reader)
        {
            _connection = connection;
            _command = command;
            _reader = reader;
        }

        /// <summary>
        /// Runs the query on the open connection; the parameters are bound in order as @p0, @p1, ...
        /// </summary>
        public static DataReaderWrapper ForRead(DbConnection connection, string sql, object[] parameters)
        {
            DbCommand command = null;
            try
            {
                command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = parameters[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return new DataReaderWrapper(connection, command, command.ExecuteReader());
            }
            catch
            {
                command?.Dispose();
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Moves to the next row and gives its values (a NULL read as null); false after the last
        /// row.
        /// </summary>
        public bool Read(out object[] values)
        {
            if (!_reader.Read())
            {
                values = null;
                return false;
            }

            values = new object[_reader.FieldCount];
            _reader.GetValues(values);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] is DBNull)
                    values[i] = null;
            }
            return true;
        }

        public void Dispose()
        {
            _reader.Dispose();
            _command.Dispose();
            _connection.Dispose();
        }
    }
}
