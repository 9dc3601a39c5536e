/*
 * Holds, for one FreshBooks project on one day, the ids of the time entries the plugin owns, keyed
 * by a single index string of the form yyyy-MM-dd_projectId. CreateIndex builds that string, and
 * GetDate and GetProjectId split it on the underscore to read the two parts back.
 */
using System;
using System.Globalization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public class FreshBooksDailyTimeEntryPerProjectDocument
    {
        private string[] _pluginOwnedTimeEntryIds;
        private string _index;

        public string[] PluginOwnedTimeEntryIds { 
            get => _pluginOwnedTimeEntryIds; 
            set => _pluginOwnedTimeEntryIds = value; 
        }
        public string Index { 
            get => _index; 
            set => _index = value; 
        }
        
        /// <summary>
        /// Parses the part before the first underscore.
        /// </summary>
        public DateTime GetDate()
        {
            var split = Index.Split('_');

            return DateTime.Parse(split[0]);
        }

        /// <summary>
        /// Reads the part after the first underscore; int.Parse throws if that part is not a whole
        /// number.
        /// </summary>
        public int GetProjectId()
        {
            var split = Index.Split('_');

            return int.Parse(split[1]);
        }

        /// <summary>
        /// The date is written with the invariant culture so the key text does not depend on
        /// regional settings; project "42" gives "yyyy-MM-dd_42".
        /// </summary>
        public static string CreateIndex(string projectId, DateTime date) =>
            $"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}_{projectId}";

        public static FreshBooksDailyTimeEntryPerProjectDocument CreateNew(
            string projectId, 
            DateTime date
        ) =>
            new FreshBooksDailyTimeEntryPerProjectDocument
            {
                PluginOwnedTimeEntryIds = new string[0],
                Index = CreateIndex(projectId, date)
            };
    }
}
