/*
 * Adapts ReportUpdateController to the startup-service lifecycle: starting begins updating and
 * reports success at once, and stopping passes the cancellation token to the controller's
 * asynchronous stop.
 */
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Reporting
{
	public class ReportUpdateService : IStartupService
	{
		private readonly ReportUpdateController _reportUpdateController;

		public ReportUpdateService(ReportUpdateController reportUpdateController)
		{
			_reportUpdateController = reportUpdateController;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_reportUpdateController.StartUpdating();
			return Task.FromResult(StartupServiceStartResult.Successful);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return _reportUpdateController.StopUpdatingAsync(cancellationToken);
		}
	}
}
