using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.StartupServices;

namespace Shared.Storage.DatabaseInitialization
{
	/// <summary>
	/// Startup service that prepares the database before others run and releases it on stop.
	/// </summary>
	public class DatabaseInitializationService : IStartupService
	{
		// Fields.
		private readonly DatabaseInitializer _databaseInitializer;

		/// <summary>
		/// Initializes new instance of database initialization service.
		/// </summary>
		/// <param name="databaseInitializer">Database initializer.</param>
		public DatabaseInitializationService(DatabaseInitializer databaseInitializer)
		{
			_databaseInitializer = databaseInitializer;
		}

		/// <summary>
		/// Starts service in in the current execution environment.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// A Windows service retries every 30 seconds, since it can wait for the database longer;
			// an interactive host gives up at the first failed pass.
			var timeout = (HostEnvironment.Type == HostEnvironmentType.WindowsService ? TimeSpan.FromSeconds(30) : (TimeSpan?)null);
			var result = await _databaseInitializer.InitializeAsync(timeout, cancellationToken).ConfigureAwait(false);
			// False from the initializer means the timeout elapsed, reported as Timeout instead of
			// failure.
			return (result ? StartupServiceStartResult.Success : StartupServiceStartResult.Timeout);
		}

		/// <summary>
		/// Stops service in the current execution environment.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		public Task StopAsync(CancellationToken cancellationToken)
		{
			// Null timeout: shutdown waits for uninitialization without limit.
			return _databaseInitializer.UninitializeAsync(null, cancellationToken);
		}
	}
}
