/*
 * Abstract base for per-type document settings, with a generic factory and a per-property
 * serialization check.
 */
namespace Shared.Storage.DocumentDb
{
    public abstract class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }

        public abstract bool ShouldSerialize(string propertyName);
    }
}
