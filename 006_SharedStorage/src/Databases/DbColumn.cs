/*
 * Describes a table column by name and CLR type and also keeps the type with any Nullable wrapper
 * removed. For example, int? gives Type int? and NonNullableType int, while string stays string.
 */
namespace Shared.Storage.Databases
{
    using System;

    public class DbColumn
    {
        public string Name { get; private set; }
        public Type Type { get; private set; }
        public Type NonNullableType { get; private set; }
        
        public static DbColumn Create<T>(string name)
        {
            return Create(name, typeof(T));
        }

        public static DbColumn Create(string name, Type type)
        {
            return new DbColumn {Name = name, Type = type, NonNullableType = Nullable.GetUnderlyingType(type) ?? type};
        }
    }
}
