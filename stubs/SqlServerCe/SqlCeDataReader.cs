// Stand-in for System.Data.SqlServerCe.SqlCeDataReader (SQL Server Compact 4). Reads the rows of
// the SQLite file and hands each value out with the .NET type that SQL Server Compact gives its
// column type (int as Int32, bit as Boolean, datetime as DateTime, uniqueidentifier as Guid,
// nvarchar/ntext as String, image/varbinary as byte[], ...); SQLite itself stores them as
// integers, reals, text and blobs. Computed integer values (COUNT(*), MAX(...)) come as Int32
// when they fit, as in SQL Server Compact.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            _inner = inner;
        }

        public override int Depth
        {
            get { return _inner.Depth; }
        }

        public override int FieldCount
        {
            get { return _inner.FieldCount; }
        }

        public override bool HasRows
        {
            get { return _inner.HasRows; }
        }

        public override bool IsClosed
        {
            get { return _inner.IsClosed; }
        }

        public override int RecordsAffected
        {
            get { return _inner.RecordsAffected; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            return _inner.Read();
        }

        public override bool NextResult()
        {
            return _inner.NextResult();
        }

        public override void Close()
        {
            _inner.Close();
        }

        public override string GetName(int ordinal)
        {
            return _inner.GetName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            return _inner.GetOrdinal(name);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return _inner.GetDataTypeName(ordinal);
        }

        public override Type GetFieldType(int ordinal)
        {
            switch (GetTypeName(ordinal))
            {
                case "int":
                case "integer":
                    return typeof(int);
                case "bigint":
                    return typeof(long);
                case "smallint":
                    return typeof(short);
                case "tinyint":
                    return typeof(byte);
                case "bit":
                    return typeof(bool);
                case "real":
                    return typeof(float);
                case "float":
                case "double":
                    return typeof(double);
                case "numeric":
                case "decimal":
                case "money":
                    return typeof(decimal);
                case "datetime":
                    return typeof(DateTime);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "nvarchar":
                case "nchar":
                case "ntext":
                case "varchar":
                case "text":
                    return typeof(string);
                case "image":
                case "varbinary":
                case "binary":
                case "rowversion":
                case "blob":
                    return typeof(byte[]);
                default:
                    return _inner.GetFieldType(ordinal);
            }
        }

        public override object GetValue(int ordinal)
        {
            if (_inner.IsDBNull(ordinal))
                return DBNull.Value;

            Type type = GetFieldType(ordinal);
            if (type == typeof(int))
            {
                long value = _inner.GetInt64(ordinal);
                return value >= int.MinValue && value <= int.MaxValue ? (object)(int)value : value;
            }
            if (type == typeof(DateTime))
                return _inner.GetDateTime(ordinal);
            if (type == typeof(Guid))
                return _inner.GetGuid(ordinal);
            if (type == typeof(bool))
                return _inner.GetBoolean(ordinal);
            if (type == typeof(string))
                return _inner.GetString(ordinal);
            if (type == typeof(byte[]))
                return (byte[])_inner.GetValue(ordinal);
            return Convert.ChangeType(_inner.GetValue(ordinal), type, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return _inner.IsDBNull(ordinal);
        }

        public override bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal)
        {
            return _inner.GetChar(ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return _inner.GetDateTime(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override Guid GetGuid(int ordinal)
        {
            return _inner.GetGuid(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public override string GetString(int ordinal)
        {
            return _inner.GetString(ordinal);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this, closeReader: false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column's declared type without its size ("nvarchar(100)" gives "nvarchar"), in
        /// lower case; for a computed value, SQLite's storage class.
        /// </summary>
        private string GetTypeName(int ordinal)
        {
            string name = _inner.GetDataTypeName(ordinal) ?? string.Empty;
            int size = name.IndexOf('(');
            return (size >= 0 ? name.Substring(0, size) : name).Trim().ToLowerInvariant();
        }
    }
}
