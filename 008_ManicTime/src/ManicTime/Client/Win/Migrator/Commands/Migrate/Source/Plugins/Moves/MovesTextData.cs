using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves
{
    /// <summary>
    /// Plugin data where both members are kept as strings.
    /// </summary>
    [Serializable]
    public class MovesTextData
    {
        public string Credential { get; set; }
        public string MovesData { get; set; }
    }
}
