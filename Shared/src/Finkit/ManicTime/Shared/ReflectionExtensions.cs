using System;
using System.Linq;
using System.Reflection;

namespace Finkit.ManicTime.Shared
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The assembly's types that could be loaded; an assembly that cannot be read gives none.
        /// </summary>
        public static Type[] GetTypesOrEmpty(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception)
            {
                return new Type[0];
            }
        }

        public static bool ImplementsInterface<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type) && type != typeof(T);
        }
    }
}
