/*
 * Copies data from a source database into target stores as part of startup migration, in three
 * stages run one after another: statistics groups, then timesheets, then last-used tag state. Each
 * stage reads from the shared sourceDatabaseReader field, then writes items one at a time to its
 * own target store (statisticsDb, timesheetDb or lastActiveTagDb). Each stage logs a message and
 * runs inside a profiler scope. The cancellation token is passed to every read and write.
 */
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using Shared.Storage.Timesheets;

internal partial class MigrationStartupService : IStartupService
{
	/// <summary>
	/// Stages run in sequence, so an exception or cancellation stops the later stages; this method
	/// does not undo writes already made.
	/// </summary>
	private async Task MigrateDataAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
	{
		await MigrateStatisticGroupsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		await MigrateTimesheetsAsync(migrationInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		await UpdateLastActiveTagAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}

	private async Task MigrateStatisticGroupsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("Migrate statistics"))
		{
			ApplicationLog.WriteInfo("Migrating statistics groups");
			// The whole array is read before any write, and an empty array leaves the loop with
			// nothing to do.
			StatisticsGroupDto[] statisticsGroups = StatisticsMigrator.ReadStatisticsGroups(sourceDatabaseReader, cancellationToken);
			for (int j = 0; j < statisticsGroups.Length; j++)
			{
				StatisticsGroupDto statisticsGroup = statisticsGroups[j];
				// Each write is awaited before the next starts, so groups are stored one at a time
				// in array order.
				await statisticsDb.MigrateAsync(statisticsGroup, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
	}

	private async Task MigrateTimesheetsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
	{
		using (Profiler.Task("Migrate tsh"))
		{
			ApplicationLog.WriteInfo("Migrating timesheets");
			// Of the three stages, only timesheet reading receives migrationInfo.
			Timesheet[] timesheets = TimesheetMapper.ReadTimesheets(sourceDatabaseReader, migrationInfo, cancellationToken);
			for (int j = 0; j < timesheets.Length; j++)
			{
				Timesheet timesheet = timesheets[j];
				await timesheetDb.SaveAsync(timesheet, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
	}

	private async Task UpdateLastActiveTagAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("Update last active tag"))
		{
			ApplicationLog.WriteInfo("Updating last active tag");
			// Each of the four kinds of tag state is mapped on its own; a null result skips only
			// that write, and the remaining kinds are still migrated.
			LastActiveTagController lastActiveTagController = LastTagMapper.MapLastActiveTag(sourceDatabaseReader, cancellationToken);
			if (lastActiveTagController != null)
			{
				await lastActiveTagDb.InsertOrUpdate(lastActiveTagController, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			LastStopwatchTag lastStopwatchTag = LastTagMapper.MapLastStopwatchTag(sourceDatabaseReader, cancellationToken);
			if (lastStopwatchTag != null)
			{
				await lastActiveTagDb.InsertOrUpdate(lastStopwatchTag, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			LastTimerDurations lastTimerDurations = LastTagMapper.MapLastTimerDurations(sourceDatabaseReader, cancellationToken);
			if (lastTimerDurations != null)
			{
				await lastActiveTagDb.InsertOrUpdate(lastTimerDurations, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			LastPomodoroTag lastPomodoroTag = LastTagMapper.MapLastPomodoroTag(sourceDatabaseReader, cancellationToken);
			if (lastPomodoroTag != null)
			{
				await lastActiveTagDb.InsertOrUpdate(lastPomodoroTag, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
	}
}
