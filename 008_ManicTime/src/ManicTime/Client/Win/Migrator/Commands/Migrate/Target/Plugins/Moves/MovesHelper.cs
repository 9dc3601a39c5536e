using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves;
using System;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.Moves
{
    /// <summary>
    /// Copies the credential and the Moves data out of the stored text data into properties.
    /// </summary>
    public static class MovesHelper
    {
        /// <summary>
        /// Always returns true, whatever the deserialized values are.
        /// </summary>
        public static Boolean MigrateTargetValues(string textData, out Dictionary<string, object> properties)
        {
            MovesTextData data = MovesTextData.DeserializeObject(textData);
            properties = new Dictionary<string, object>
            {
                { "Credential", data.Credential },
                { "MovesData", data.MovesData }
            };
            return true;
        }
    }
}
