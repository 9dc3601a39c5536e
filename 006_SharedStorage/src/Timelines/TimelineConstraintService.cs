/*
 * Checks a timeline update against two optional limits from global app settings: a cap on distinct
 * non-home environments per owner and a list of allowed schema names. When no check applies, the
 * update method returns an empty disposable without locking. Otherwise it takes an async lock
 * keyed by owner ID, loads all timelines through the caller's delegate, and throws a validation
 * exception on any breach. On success the lock releaser is returned, and the caller must dispose
 * it once the update is stored. The environment cap follows settings changes through a
 * subscription, while the schema list is read only once, at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Services;


namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Validate timeline to confirm with limiting max timeline constraints.
    /// </summary>
    public class TimelineConstraintService
	{
		#region Constructor

		public TimelineConstraintService(GlobalAppSettings appSettings)
		{
            // One snapshot serves both the schema list read and the initial environment-cap read
            // below.
            var appSettingsSnapshot = appSettings.GetSnapshot();
            // Until we add possibility to clear a dirty flag we would have to refresh it at startup.
            _allowedSchemas = appSettingsSnapshot.GetArrayOrNull<string>("timeline.allowedSchemas");

            // The first call is made by hand because the subscription only reports later changes.
            appSettings.Subscribe(OnAppSettingsChanged);
            OnAppSettingsChanged(appSettingsSnapshot);
		}

		#endregion

		public async Task<IDisposable> LockAndAssertUpdateAsync(bool checkMaxTimelineEnvironments, Timeline timelineBeforeUpdate,
            Timeline timelineAfterUpdate, 
            Func<CancellationToken, Task<Timeline[]>> getTimelinesAsync,
            Func<CancellationToken, Task<string>> getHomeEnvironmentIdAsync,
            CancellationToken cancellationToken)
        {
            if (timelineAfterUpdate == null)
            {
                return Disposable.Empty;
            }

            // For a new timeline (before is null), the environment is compared against null, so
            // any non-null environment ID triggers the check.
            var shouldCheckMaxTimelineEnvironments = _maxTimelineEnvironmentsPerUser != null && checkMaxTimelineEnvironments &&
                                                     timelineAfterUpdate.EnvironmentId != timelineBeforeUpdate?.EnvironmentId;

            var shouldCheckSchemas = _allowedSchemas != null &&
                                     timelineAfterUpdate.Schema.Type.Name != timelineBeforeUpdate?.Schema.Type.Name;
            if (!shouldCheckMaxTimelineEnvironments && !shouldCheckSchemas)
            {
                return Disposable.Empty;
            }

            // An environment ID is required only when at least one check will run.
            if (string.IsNullOrEmpty(timelineAfterUpdate.EnvironmentId))
            {
                throw new ArgumentValidationException("Missing timeline environment ID.", TimelineConstraintErrorCodes.MissingEnvironmentId);
            }

            // Matching uses string equality on the array, so schema names must match exactly,
            // including case.
            if (shouldCheckSchemas && !_allowedSchemas.Contains(timelineAfterUpdate.Schema.Type.Name))
            {
                throw new OperationValidationException($"Timeline schema '{timelineAfterUpdate.Schema.Type.Name}' is not allowed.", TimelineConstraintErrorCodes.SchemaNotAllowed);
            }
			
			// Make sure that we don't have multiple environments.
			var releaser = await _asyncLockWithKey.LockAsync(timelineAfterUpdate.OwnerId.ToString(), cancellationToken).ConfigureAwait(false);

			// If loading or a check throws, the catch releases the lock; on success, ownership of
			// the releaser passes to the caller.
			try
			{
				var timelines = await getTimelinesAsync(cancellationToken).ConfigureAwait(false);

				// The timeline being updated is excluded so that its own stored state is not
				// counted against it.
				var otherTimelinesForUser = timelines.Where(t => t.OwnerId == timelineAfterUpdate.OwnerId && t.TimelineKey != timelineAfterUpdate.TimelineKey).ToArray();

                if (shouldCheckMaxTimelineEnvironments)
                {
                    var homeEnvironmentId = await getHomeEnvironmentIdAsync(cancellationToken).ConfigureAwait(false);
                    // These are the distinct environments of the owner's other timelines, not
                    // counting the home environment.
                    var remoteEnvironmentIds = otherTimelinesForUser.Where(t => t.EnvironmentId != homeEnvironmentId).Select(t => t.EnvironmentId).Distinct().ToArray();

                    // Example with a cap of 2: other timelines sit on home H and on A and B, so
                    // the remote set is {A,B} with length 2. Moving to C throws because 2>=2,
                    // while moving to A or H passes.
                    if (timelineAfterUpdate.EnvironmentId != homeEnvironmentId && remoteEnvironmentIds.All(environmentId => environmentId != timelineAfterUpdate.EnvironmentId) &&
                        remoteEnvironmentIds.Length >= _maxTimelineEnvironmentsPerUser)
                    {
                        throw new OperationValidationException($"Max environment count exceeded for user '{timelineAfterUpdate.OwnerId}'.", TimelineConstraintErrorCodes.MaxEnvironmentCountExceeded);
                    }
                }


				if (shouldCheckSchemas)
				{
					// Two timelines of one owner may not share both the environment ID and the
					// schema name.
					if (otherTimelinesForUser.Any(t => t.EnvironmentId == timelineAfterUpdate.EnvironmentId
                        && t.Schema.Type.Name == timelineAfterUpdate.Schema.Type.Name))
					{
						throw new OperationValidationException($"Timeline with schema '{timelineAfterUpdate.Schema.Type.Name}' already exists for device.\nEnvironment: '{timelineAfterUpdate.EnvironmentId}'", TimelineConstraintErrorCodes.DuplicateTimelineSchema);
					}
				}	    

				// The lock stays held until the caller disposes this, so the caller can store the
				// update before another update for the same owner is checked.
				return releaser;
			}
			catch
			{
				releaser.Dispose();
				throw;
			}
		}

        /// <summary>
        /// Logs only when the cap actually changes; a null value removes the environment check.
        /// </summary>
        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            var maxTimelineEnvironmentsPerUser = appSettingsSnapshot.Get<int?>("timeline.maxEnvironmentsPerUser");
            if (maxTimelineEnvironmentsPerUser != _maxTimelineEnvironmentsPerUser)
            {
                _maxTimelineEnvironmentsPerUser = maxTimelineEnvironmentsPerUser;
                ApplicationLog.WriteInfo($"Max environments per user: {_maxTimelineEnvironmentsPerUser}");
            }
        }

        /// <summary>
        /// This field is not readonly because the settings callback replaces it.
        /// </summary>
        private int? _maxTimelineEnvironmentsPerUser;

        /// <summary>
        /// A null value means all schemas are allowed.
        /// </summary>
        private readonly string[] _allowedSchemas;

        /// <summary>
        /// The lock is keyed by the owner ID string, so updates for different owners do not wait on
        /// each other.
        /// </summary>
        private readonly AsyncLockWithKey _asyncLockWithKey = new AsyncLockWithKey(false);
    }
}
