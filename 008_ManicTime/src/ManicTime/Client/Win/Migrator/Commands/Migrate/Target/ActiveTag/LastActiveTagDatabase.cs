/*
 * Writes migrated last-used tag state into a DocumentDatabase as documents. The constructor
 * registers the four stored types with that database, so it must run before any write. Each
 * InsertOrUpdate overload then sends its object straight to CreateAsync. The remaining classes
 * only carry data: stopwatch and pomodoro tags are built from tag/note combinations, and timer
 * durations are a list of string-keyed TimeSpan entries.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    using Shared.Storage.DocumentDb;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class LastActiveTagDatabase
    {
        /// <summary>
        /// The caller's instance is kept, so the Configure calls in the constructor and every
        /// CreateAsync below act on this same database.
        /// </summary>
        private readonly DocumentDatabase documentDatabase;

        public LastActiveTagDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;

            // Each document type is registered here, before any write, so the InsertOrUpdate methods
            // below can store these four types without further setup.
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastActiveTagController>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastStopwatchTag>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastPomodoroTag>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastTimerDurations>());
        }

        public async Task InsertOrUpdate(LastActiveTagController lastActiveTagController, CancellationToken cancellationToken)
        {
            // This creates the document: the migration writes each piece of last-used state once
            // into the new, empty store.
            await this.documentDatabase.CreateAsync(lastActiveTagController, cancellationToken).ConfigureAwait(false);
        }

        public async Task InsertOrUpdate(LastStopwatchTag lastStopwatchTag, CancellationToken cancellationToken)
        {
            // Same path as the overload above; the compile-time parameter type alone picks which
            // registered document type is written.
            await this.documentDatabase.CreateAsync(lastStopwatchTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task InsertOrUpdate(LastPomodoroTag lastPomodoroTag, CancellationToken cancellationToken)
        {
            await this.documentDatabase.CreateAsync(lastPomodoroTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task InsertOrUpdate(LastTimerDurations lastTimerDurations, CancellationToken cancellationToken)
        {
            await this.documentDatabase.CreateAsync(lastTimerDurations, cancellationToken).ConfigureAwait(false);
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    using System;

    /// <summary>
    /// Key and Value stay settable, and nothing rejects a null key, a duplicate key or a negative
    /// TimeSpan.
    /// </summary>
    public class LastDurationKeyValuePair
    {
        public string Key { get; set; }

        public TimeSpan Value { get; set; }

        public LastDurationKeyValuePair(string key, TimeSpan value)
        {
            this.Key = key;
            this.Value = value;
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    using System.Collections.Generic;

    public class LastTimerDurations
    {
        public List<LastDurationKeyValuePair> DurationList { get; set; }

        /// <summary>
        /// The list reference is stored as given, so later changes the caller makes to it show up
        /// here; a null list stays null.
        /// </summary>
        public LastTimerDurations(List<LastDurationKeyValuePair> durationList)
        {
            this.DurationList = durationList;
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    using System;

    public class LastPomodoroTag
    {
        public TagNoteCombination WorkTag { get; set; }
        public TagNoteCombination BreakTag { get; set; }

        /// <summary>
        /// Both references are stored without checks, so either may be null.
        /// </summary>
        public LastPomodoroTag(TagNoteCombination workTag, TagNoteCombination breakTag)
        {
            this.WorkTag = workTag;
            this.BreakTag = breakTag;
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    using System;

    public class LastStopwatchTag : TagNoteCombination
    {
        /// <summary>
        /// Forwards tags and notes to the TagNoteCombination constructor and adds no state of its
        /// own.
        /// </summary>
        public LastStopwatchTag(String[] tags, String notes)
            : base(tags, notes)
        {
        }
    }
}
