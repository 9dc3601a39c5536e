/*
 * Names a SQL parameter and holds its value and optional CLR type. Any Local or Utc DateTime is
 * relabelled as Unspecified without changing its clock value. Create<T> records the static type,
 * so a null string still carries typeof(string).
 */
namespace Shared.Storage.Databases
{
    using System;

    public class DbQueryParameter
    {
        public string Name { get; private set; }
        public object Value { get; private set; }
        public Type Type { get; private set; }
        
        public DbQueryParameter(string name, object value, Type type = null)
        {
            Name = name;
            Value = value is DateTime && ((DateTime)value).Kind != DateTimeKind.Unspecified ? DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified) : value;
            Type = type;
        }
        
        public static DbQueryParameter Create<T>(string name, T value)
        {
            return new DbQueryParameter(name, value, typeof(T));
        }
    }
}
