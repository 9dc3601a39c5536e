/*
 * Target-format FreshBooks tag source settings that FreshBooksHelper fills from the source
 * settings and serializes with Newtonsoft.Json. Each member is a plain get/set property over a
 * private field, with no checks. Newtonsoft serializes public properties by default, so the
 * property names are the JSON keys. Renaming a property changes the stored JSON.
 */
using System;
using Finkit.ManicTime.Shared.TimeSheet;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks
{
    public class FreshBooksTagSourceSettings
    {
        /// <summary>
        /// Copied from the source settings as the same object, so the migrated settings keep the
        /// same FreshBooks authorization data.
        /// </summary>
        private FreshBooksOAuthCredentials _freshBooksOAuthCredentials;
        private FreshBooksProjectDto[] _projectModelItems;
        /// <summary>
        /// Nullable, and copied from the source settings as is.
        /// </summary>
        private DateTime? _lastWorkUpdateFrom;
        private DateTime? _lastWorkUpdateTo;
        /// <summary>
        /// The four rounding values from here through _roundingOption are copied together from the
        /// source settings.
        /// </summary>
        private bool _enableRounding;
        private bool _neverRoundToZero;
        private int _roundingPrecisionInMinutes;
        private RoundingOption _roundingOption;
        private FreshBooksSyncGroupOption _groupByOption;
        /// <summary>
        /// One entry per project and day, each indexed as yyyy-MM-dd_projectId by
        /// FreshBooksDailyTimeEntryPerProjectDocument.CreateIndex.
        /// </summary>
        private FreshBooksDailyTimeEntryPerProjectDocument[] _documents;

        public FreshBooksOAuthCredentials FreshBooksOAuthCredentials { 
            get => _freshBooksOAuthCredentials; 
            set => _freshBooksOAuthCredentials = value; 
        }

        public FreshBooksProjectDto[] ProjectModelItems { 
            get => _projectModelItems; 
            set => _projectModelItems = value; 
        }

        public DateTime? LastWorkUpdateFrom { 
            get => _lastWorkUpdateFrom; 
            set => _lastWorkUpdateFrom = value; 
        }

        public DateTime? LastWorkUpdateTo { 
            get => _lastWorkUpdateTo; 
            set => _lastWorkUpdateTo = value; 
        }

        public bool EnableRounding { 
            get => _enableRounding; 
            set => _enableRounding = value; 
        }

        public bool NeverRoundToZero { 
            get => _neverRoundToZero; 
            set => _neverRoundToZero = value; 
        }

        public int RoundingPrecisionInMinutes { 
            get => _roundingPrecisionInMinutes; 
            set => _roundingPrecisionInMinutes = value; 
        }

        public RoundingOption RoundingOption { 
            get => _roundingOption; 
            set => _roundingOption = value; 
        }

        public FreshBooksSyncGroupOption GroupByOption { 
            get => _groupByOption; 
            set => _groupByOption = value; 
        }

        public FreshBooksDailyTimeEntryPerProjectDocument[] Documents { 
            get => _documents; 
            set => _documents = value; 
        }
    }
}
