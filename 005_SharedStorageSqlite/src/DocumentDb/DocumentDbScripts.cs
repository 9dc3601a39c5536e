/*
 * Exposes the Document database upgrade SQL as static strings, each read once through
 * ResourceHelper.GetStringResource when the class is first initialized and then reused.
 */
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.DocumentDb
{
    public static class DocumentDbScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_0_0.sql");

        public static readonly string V1_0_2_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_2_0.sql");

        public static readonly string V1_0_4_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_4_0.sql");
    }
}
