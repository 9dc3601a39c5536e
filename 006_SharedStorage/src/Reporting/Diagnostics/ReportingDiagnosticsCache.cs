/*
 * Holds the reporting diagnostic state shared by its writers and readers: errors per report,
 * errors per report and timeline publish key, generator finished flags, and a map from enabled
 * generators to their report names. The collections are exposed directly and mutated by callers.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;


namespace Shared.Storage.Reporting.Diagnostics
{
	public class ReportingDiagnosticsCache
	{
		private readonly ConcurrentDictionary<string, Exception> _errorByReport = new ConcurrentDictionary<string, Exception>();
		
		private readonly ConcurrentDictionary<string, bool> _generatorFinishedByReport = new ConcurrentDictionary<string, bool>();
		private readonly ConcurrentDictionary<Tuple<string, string>, Exception> _errorByReportAndTimelinePublishKey = new ConcurrentDictionary<Tuple<string, string>, Exception>();
		private readonly Lazy<ConcurrentDictionary<IReportGenerator, string>> _reportGeneratorsWithNames;
		
		public ConcurrentDictionary<string, bool> GeneratorFinishedByReport => _generatorFinishedByReport;
		public ConcurrentDictionary<IReportGenerator, string> ReportGenerators => _reportGeneratorsWithNames.Value;
		
		public ConcurrentDictionary<string, Exception> ErrorByReport => _errorByReport;
		public ConcurrentDictionary<Tuple<string, string>, Exception> ErrorByReportAndTimelinePublishKey => _errorByReportAndTimelinePublishKey;

		public ReportingDiagnosticsCache(ReportGeneratorRegistry reportGeneratorRegistry)
		{
			// The map is built on first access to ReportGenerators, so the registry is queried
			// once and later changes to it aren't seen.
			_reportGeneratorsWithNames = new Lazy<ConcurrentDictionary<IReportGenerator, string>>(() => new ConcurrentDictionary<IReportGenerator, string>(
				reportGeneratorRegistry
					.GetEnabledReportGenerators()
					.ToDictionary(x => x, ReportNames.Get)));
		}


		/// <summary>
		/// Resets the state but keeps the generator map.
		/// </summary>
		public void Clear()
		{
			_errorByReport.Clear();
			_errorByReportAndTimelinePublishKey.Clear();
			_generatorFinishedByReport.Clear();
		}
	}
}
