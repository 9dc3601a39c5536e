/*
 * Implements a database lock whose value is JSON holding a process id and name. CreateLock writes
 * the current process's id and a name, taken from the injected provider when it gives one and
 * otherwise from the process itself. IsLockOwnedByMe matches that JSON against the current
 * process. IsLockOwnerAliveAsync checks whether any running process matches it. A match needs the
 * same id and a case-insensitive name match, so a reused id under another name counts as not
 * alive.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json;

namespace Shared.Storage.DatabaseInitialization.Locking
{
	public class ProcessDatabaseLockDto
	{
		public int ProcessId { get; set; }
		public string ProcessName { get; set; }
	}

	public class ProcessDatabaseLockProvider : IDatabaseLockProvider
	{
		private readonly IDatabaseLockCurrentProcessNameProvider _currentProcessNameProvider;

		public ProcessDatabaseLockProvider(IDatabaseLockCurrentProcessNameProvider currentProcessNameProvider = null)
		{
			_currentProcessNameProvider = currentProcessNameProvider;
		}

		public bool IsLockOwnedByMe(string value)
		{
			if (value == null)
			{
				return false;
			}
			using (var currentProcess = Process.GetCurrentProcess())
			{
				var databaseLock = CreateDto(value);
				return LockBelongsToProcess(databaseLock, currentProcess, () => _currentProcessNameProvider?.GetCurrentProcessName());
			}
		}

		public Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (value == null)
			{
				return Task.FromResult(false);
			}

			var databaseLock = CreateDto(value);
			return Task.FromResult(Process.GetProcesses().Any(p =>
			{
				using (p)
				{
					// The provider's name replaces each scanned process's own name, so when a
					// provider returns a name, only the id tells processes apart.
					return LockBelongsToProcess(databaseLock, p, () => _currentProcessNameProvider?.GetCurrentProcessName());
				}
			}));
		}

		public string CreateLock()
		{
			using (var currentProcess = Process.GetCurrentProcess())
			{
				var dto = new ProcessDatabaseLockDto
				{
					ProcessId = currentProcess.Id,
					ProcessName = _currentProcessNameProvider?.GetCurrentProcessName() ?? currentProcess.ProcessName
				};
				return JsonConvert.SerializeObject(dto, JsonSettings.Default);
			}
		}

		/// <summary>
		/// A null lock makes the id comparison false and short-circuits the name check. Reading a
		/// process that has exited can throw; such errors are logged and treated as no match.
		/// </summary>
		private bool LockBelongsToProcess(ProcessDatabaseLockDto databaseLock, Process process, Func<string> getProcessName = null)
		{
			try
			{
				return process.Id == databaseLock?.ProcessId &&
					   string.Equals(getProcessName?.Invoke() ?? process.ProcessName, databaseLock.ProcessName, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}

			return false;
		}

		private ProcessDatabaseLockDto CreateDto(string value)
		{
			// Malformed JSON throws here, and nothing in this class catches it.
			return JsonConvert.DeserializeObject<ProcessDatabaseLockDto>(value);
		}
	}
}
