/*
 * Keeps reporting diagnostics current by subscribing to report status events and turning each one
 * into an update on ReportingDiagnostics. Start subscribes and Stop disposes the subscription. The
 * startup service wrapper calls them when the application starts and stops.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Finkit.ManicTime.Shared.Profiling;
using static Finkit.ManicTime.Shared.Schedulers;
using Finkit.ManicTime.Shared.StartupServices;

using System.Threading;
using System.Threading.Tasks;


namespace Shared.Storage.Reporting.Diagnostics
{
	public class ReportingDiagnosticsWatcher
	{
		private readonly ReportingDiagnostics _reportingDiagnostics;
		private readonly ReportUpdateController _reportUpdateController;
		private IDisposable _reportStatusChangedSubscription;

		public ReportingDiagnosticsWatcher(ReportingDiagnostics reportingDiagnostics, ReportUpdateController reportUpdateController)
		{
			_reportingDiagnostics = reportingDiagnostics;
			_reportUpdateController = reportUpdateController;
		}

		/// <summary>
		/// Started clears the report error and marks the report unfinished. Stopped marks it
		/// finished. GeneratorError stores the exception with finished set to false. ReportError
		/// records a per-timeline error for the event's publish key.
		/// </summary>
		private void OnReportStatusChanged(ReportStatusChanged value)
		{
			using var profile = Profiler.NewTask("OnReportStatusChanged");

			var reportName = ReportNames.Get(value.ReportGenerator);

			switch (value.ChangeType)
			{
				case ReportStatusChangeType.ReportGeneratorStarted:
					_reportingDiagnostics.UpdateReport(reportName, false, null);
					break;

				case ReportStatusChangeType.ReportGeneratorStopped:
					_reportingDiagnostics.UpdateReport(reportName, true, null);
					break;


				case ReportStatusChangeType.ReportGeneratorError:
					_reportingDiagnostics.UpdateReport(reportName, false, value.Exception);
					break;

				case ReportStatusChangeType.ReportError:
					_reportingDiagnostics.UpdateTimelineReport(reportName, value.TimelinePublishKey, value.Exception);
					break;

				default: throw new ArgumentOutOfRangeException();
			}
		}

		public void Start()
		{
			// Events are delivered on the TaskPool scheduler, so the handler runs off the
			// producer's thread.
			_reportStatusChangedSubscription = _reportUpdateController.Observe().ObserveOn(TaskPool).Subscribe(OnReportStatusChanged);
		}

		public void Stop()
		{
			// The null check lets Stop run even if Start was never called.
			_reportStatusChangedSubscription?.Dispose();
		}
	}

	public class ReportingDiagnosticsWatcherService : IStartupService
	{
		private readonly ReportingDiagnosticsWatcher _reportingDiagnosticsWatcher;

		public ReportingDiagnosticsWatcherService(ReportingDiagnosticsWatcher reportingDiagnosticsWatcher)
		{
			_reportingDiagnosticsWatcher = reportingDiagnosticsWatcher;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// Start is synchronous, so the task completes at once with Success.
			_reportingDiagnosticsWatcher.Start();

			return Task.FromResult(StartupServiceStartResult.Success);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_reportingDiagnosticsWatcher.Stop();

			return Task.FromResult(true);
		}
	}
}
