using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Sequences
{
    public static class SequenceScripts
    {
        /// <summary>
        /// Loaded once when the class is first used, from an embedded resource.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Sequences.Scripts.V1_0_0_0.sql", null);
    }
}
