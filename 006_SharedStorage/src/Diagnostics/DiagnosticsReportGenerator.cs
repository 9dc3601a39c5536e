/*
 * Gathers the sections of a DiagnosticsReport one after another and passes them to
 * DiagnosticsReport.Create. Each asynchronous source runs through GetSafelyAsync, which gives it
 * at most five seconds and turns any failure into a logged null. A slow or broken source therefore
 * leaves only its own section empty. Reports are collected from each enabled generator in turn
 * inside a single guarded call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Logging;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;
using System.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportGenerator
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly IUserDatabase _userDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly ITimelineService _timelineService;
        private readonly ReportGeneratorRegistry _reportGeneratorRegistry;

        public DiagnosticsReportGenerator(GlobalAppSettings appSettings, IDeviceInfoReader deviceInfoReader,
            IUserDatabase userDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            ITimelineService timelineService, ReportGeneratorRegistry reportGeneratorRegistry)
        {
            _appSettings = appSettings;
            _deviceInfoReader = deviceInfoReader;
            _userDatabase = userDatabase;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineService = timelineService;
            _reportGeneratorRegistry = reportGeneratorRegistry;
        }

        /// <summary>
        /// Steps run in sequence, so the worst case is about five seconds per guarded step; the
        /// process and data location are read directly and are not guarded.
        /// </summary>
        public async Task<DiagnosticsReport> CreateReportAsync(CancellationToken cancellationToken)
        {
            var hostEnvironmentType = HostEnvironment.Type;
            var systemInfo = Finkit.ManicTime.Shared.SystemInformation.SystemInfo.Current;
            var deviceInfo = await GetSafelyAsync(ct => _deviceInfoReader.GetDeviceInfoAsync(ct), cancellationToken)
                .ConfigureAwait(false);
            var process = Process.GetCurrentProcess();
            var dataLocation = _appSettings.GetSnapshot().DataDir();
            var users = await GetSafelyAsync(ct => _userDatabase.GetAllUsersAsync(ct), cancellationToken)
                .ConfigureAwait(false);
            var timelineEnvironments = await GetSafelyAsync(ct => _timelineEnvironmentDatabase.GetAllAsync(ct),
                cancellationToken).ConfigureAwait(false);
            var timelines = await GetSafelyAsync(ct => _timelineService.GetTimelinesAsync(ct), cancellationToken)
                .ConfigureAwait(false);
            var timelineHistory = await GetSafelyAsync(ct => _timelineService.GetTimelineHistoryAsync(ct),
                cancellationToken).ConfigureAwait(false);
            // The outer guard's five seconds cover all generators together, and each generator
            // also gets its own five-second limit linked to that outer token.
            var reports = await GetSafelyAsync<Report[]>(GetReportsAsync, cancellationToken).ConfigureAwait(false);

            return DiagnosticsReport.Create(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation, users,
                timelineEnvironments, timelines, timelineHistory, reports);
        }

        private async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            var reports = new List<Report>();
            foreach (var generator in _reportGeneratorRegistry.GetEnabledReportGenerators())
            {
                // A generator that fails or times out adds nothing while the rest still run; with
                // three generators taking three seconds each, the first finishes, the second's
                // token is cancelled at the five-second mark, and the third starts with an already
                // cancelled token.
                var generatorReports = await GetSafelyAsync(ct => generator.GetReportsAsync(ct), cancellationToken)
                    .ConfigureAwait(false);
                if (generatorReports != null)
                    reports.AddRange(generatorReports);
            }
            return reports.ToArray();
        }

        private async Task<T> GetSafelyAsync<T>(Func<CancellationToken, Task<T>> getAsync,
            CancellationToken cancellationToken)
        {
            // Linking keeps the caller's cancellation in effect while adding a local timeout that
            // is disposed with the source.
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    return await getAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The catch also takes OperationCanceledException, so caller cancellation or a
                    // timeout yields default(T), which is null for reference types, instead of an
                    // exception.
                    ApplicationLog.WriteError(ex);
                    return default(T);
                }
            }
        }
    }
}
