using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal partial class MigrationStartupService : IStartupService
{
	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		MigrationInfo migrationInfo = new MigrationInfo();
		// When no source settings can be read, InitializeAsync only logs a warning and returns,
		// and the later steps still run.
		await InitializeAsync(cancellationToken).ConfigureAwait(false);
		// The steps share one MigrationInfo and run one after another, in this order.
		await ValidateServer(migrationInfo, cancellationToken).ConfigureAwait(false);
		await LoadTimelinesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
		await ValidateViews(migrationInfo, cancellationToken).ConfigureAwait(false);
		await MigrateAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
		// This runs only after every step above has finished without throwing, so a failed or
		// cancelled run is not marked finished.
		MigrationResult.Completed = true;
		return default(StartupServiceStartResult);
	}

	/// <summary>
	/// There is nothing to stop, so this returns an already completed task.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult<bool>(true);
	}

	private async Task InitializeAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task(StringTable.GetString(15422), null))
		{
			SourceDatabaseSettings sourceSettings = sourceDatabaseReader.GetDatabaseSettings(cancellationToken);
			if (sourceSettings == null)
			{
				ApplicationLog.WriteWarning(StringTable.GetString(15407));
				return;
			}

			if (!string.IsNullOrEmpty(sourceSettings.ServerUrl))
			{
				// The URL is copied only when the old client had the server turned on, or had no
				// flag at all while pointing at a server other than the default one.
				if (sourceSettings.ServerEnabled == true
					|| (!sourceSettings.ServerEnabled.HasValue && sourceSettings.ServerUrl != ServerSettings.Default.Url))
				{
					using (IGlobalAppSettingsUpdater updater = await appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
					{
						updater.Set(StringTable.GetString(15428), sourceSettings.ServerUrl);
						await updater.SaveAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}

			// The source setting values are written inside one transaction, so either all of them
			// are committed or none are.
			using (IDatabaseTransaction transaction = await sqlDb.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
			{
				await coreTargetDb.SaveSettingsAsync(transaction, sourceSettings, cancellationToken).ConfigureAwait(false);
				transaction.Commit();
			}
		}
	}

	/// <summary>
	/// Reads the old servers' addresses before the timelines move, so that server timelines can be
	/// pointed at their server.
	/// </summary>
	private Task ValidateServer(MigrationInfo migrationInfo, CancellationToken cancellationToken)
	{
		foreach (var server in sourceDatabaseReader.GetServers(cancellationToken))
		{
			migrationInfo.TimelineKeyMapping[server.ServerId] = server.Url;
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Every old timeline should have its view in the new store; a server timeline whose server
	/// could not be mapped has none, which is logged.
	/// </summary>
	private Task ValidateViews(MigrationInfo migrationInfo, CancellationToken cancellationToken)
	{
		foreach (var sourceTimeline in sourceDatabaseReader.GetTimelines(cancellationToken).Where(t => !migrationInfo.SourceTimelineIdToTargetTimelineMap.ContainsKey(t.TimelineId)))
		{
			ApplicationLog.WriteWarning($"Timeline '{sourceTimeline.DisplayName}' ({sourceTimeline.TimelineId}) has no view in the new store.");
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Orders the timelines by Id.
	/// </summary>
	private static IEnumerable<SourceTimeline> OrderTimelines(IEnumerable<SourceTimeline> timelines)
	{
		return from x in timelines
		orderby x.TimelineId
		select x;
	}
}
