using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Finkit.ManicTime.Shared
{
    public static class ResourceHelper
    {
        /// <summary>
        /// The text of an embedded resource, named by its path below the assembly's root with dots
        /// ("DocumentDb.Scripts.V1_0_0_0.sql"). Without an assembly, the calling one is searched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetStringResource(string name, Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetCallingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));
            if (resourceName == null)
                throw new InvalidOperationException($"Resource '{name}' not found in {assembly.GetName().Name}.");
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
