/*
 * Runs the migrator only when the parsed UI executable path equals CommandLineArgs.ConfigPath;
 * otherwise it prints a message and returns 1 without starting anything. When the paths match, it
 * registers the installed startup services, executes the startup controller and maps its result to
 * an exit code (0 for Success, 1 for any other result). Stopping is always attempted afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.CommandLineParsing;

namespace ManicTime.Client.Win.Migrator
{
	public class ApplicationController
	{
		readonly StartupServiceController operations;
		readonly CommandLineParserResult commandLineParserResult;

		readonly IStartupServiceRegistry startupServiceRegistry;

		public ApplicationController(
			StartupServiceController startupServiceController,
			CommandLineParserResult commandLineParserResult,
			IStartupServiceRegistry startupServiceRegistry)
		{
			operations = startupServiceController;
			this.commandLineParserResult = commandLineParserResult;
			this.startupServiceRegistry = startupServiceRegistry;
		}


		public async Task<int> RunAsync(CancellationToken cancellationToken)
		{
			// Registration happens only on this branch, so services are in the registry before
			// ExecuteAsync runs.
			if (string.Equals(commandLineParserResult.ExecutableUiFilePath, CommandLineArgs.ConfigPath))
			{
				InstalledStartupServices.RegisterStartupServices(startupServiceRegistry);
			}
			else
			{
				Console.WriteLine("Locking ManicTime UI executable at " + commandLineParserResult.ExecutableUiFilePath);
				return 1;
			}

			try
			{
				if (await operations.ExecuteAsync(cancellationToken).ConfigureAwait(false) ==
				    StartupServiceStartResult.Success)
				{
					return 0;
				}

				return 1;
			}
			finally
			{
				try
				{
					// This runs whether ExecuteAsync returned or threw, with a 10-second stop
					// limit; any stop error is printed and swallowed so it cannot replace the exit
					// code or the original exception.
					await operations.StopAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}
			}
		}
	}
}
