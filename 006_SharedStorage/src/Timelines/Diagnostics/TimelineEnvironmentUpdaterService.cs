/*
 * Keeps the stored system environment for this device current. An update runs at startup and again
 * whenever the "environment.deviceName" setting changes. Each update waits three seconds, and
 * calls arriving during that wait are dropped, so a burst becomes one update. The work runs under
 * an async lock: it reads the device info and, if a timeline environment record exists for its
 * environment id, writes the current system environment. Cancellation ends an update silently, and
 * other failures are logged and retried.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Shared.SystemInformation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Diagnostics
{
	public class TimelineEnvironmentUpdaterService : IStartupService
	{
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly GlobalAppSettings _appSettings;
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private readonly AsyncLock _asyncLock = new AsyncLock();

		private string _environmentDeviceName;
		private IDisposable _appSettingsSubscription;
		/// <summary>
		/// Set while an update is waiting out its delay, so overlapping calls return early.
		/// </summary>
		private bool _isPendingUpdate;

		public TimelineEnvironmentUpdaterService(TimelineEnvironmentDatabase timelineEnvironmentDatabase, IDeviceInfoReader deviceInfoReader, GlobalAppSettings appSettings)
		{
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_deviceInfoReader = deviceInfoReader;
			_appSettings = appSettings;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// The initial value is read first, so a settings notification carrying the same name
			// does not start a second update.
			_environmentDeviceName = _appSettings.GetSnapshot().Get<string>("environment.deviceName");
			_appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
			UpdateTimelineEnvironmentAsync(_cancellationTokenSource.Token);
			return Task.FromResult(StartupServiceStartResult.Succeeded);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_appSettingsSubscription.Dispose();
			_cancellationTokenSource.Cancel();
			return Task.FromResult(true);
		}

		private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
		{
			string environmentDeviceName = snapshot.Get<string>("environment.deviceName");
			if (environmentDeviceName != _environmentDeviceName)
			{
				_environmentDeviceName = environmentDeviceName;
				UpdateTimelineEnvironmentAsync(_cancellationTokenSource.Token);
			}
		}

		/// <summary>
		/// This method is async void, so no exception may escape it, and every exception is caught
		/// below.
		/// </summary>
		private async void UpdateTimelineEnvironmentAsync(CancellationToken cancellationToken)
		{
			try
			{
				if (_isPendingUpdate)
				{
					return;
				}

				_isPendingUpdate = true;
				await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);

				using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
				{
					// The flag is cleared before the work starts, so a settings change during the
					// write schedules one more update.
					_isPendingUpdate = false;

					using (Profiler.NewTask("TimelineEnvironmentUpdaterService.Update"))
					{
						// The device info read is not cancellable, because it gets
						// CancellationToken.None.
						var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).ConfigureAwait(false);

						var currentEnv = await _timelineEnvironmentDatabase.GetAsync(deviceInfo.EnvironmentId, cancellationToken).ConfigureAwait(false);

						// Nothing is written when no record exists for this environment id.
						if (currentEnv != null)
						{
							var systemInfo = SystemInfo.Current;
							var timelineEnv = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);
							await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(timelineEnv, cancellationToken).ConfigureAwait(false);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Ignore.
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
				// The retry goes through the same three-second delay, so a failure that persists
				// repeats roughly every three seconds until cancelled.
				UpdateTimelineEnvironmentAsync(cancellationToken);
			}
		}
	}
}
