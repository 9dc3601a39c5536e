/*
 * Tracks report-generation errors and finished flags and turns them into progress figures.
 * UpdateReport and UpdateTimelineReport write into the shared ReportingDiagnosticsCache as status
 * events arrive. GetReportProgressAsync loads each generator's reports and the current timelines,
 * then joins them with the cached state into one ReportProgress per generator.
 * WriteTimelineHistoryAsync separately writes the timeline history to a JSON file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.Json;

using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Newtonsoft.Json;


namespace Shared.Storage.Reporting.Diagnostics
{
	public class ReportingDiagnostics
	{
		private readonly CommonReportingQueries _commonReportingQueries;
		private readonly ReportingDiagnosticsCache _reportingDiagnosticsCache;
		private readonly ITimelineService _timelineService;
		private readonly object _syncRoot = new object();

		public ReportingDiagnostics(CommonReportingQueries commonReportingQueries, ReportingDiagnosticsCache reportingDiagnosticsCache, ITimelineService timelineService)
		{
			_commonReportingQueries = commonReportingQueries;
			_reportingDiagnosticsCache = reportingDiagnosticsCache;
			_timelineService = timelineService;
		}

		/// <summary>
		/// All awaits finish before the lock is taken, and the generators' reports are fetched one
		/// after another.
		/// </summary>
		public async Task<ReportProgress[]> GetReportProgressAsync(CancellationToken cancellationToken)
		{
			var reportsByGenerator = new Dictionary<IReportGenerator, Report[]>();
			foreach (var r in _reportingDiagnosticsCache.ReportGenerators)
			{
				reportsByGenerator.Add(r.Key, await r.Key.GetReportsAsync(cancellationToken).ConfigureAwait(false));
			}

			var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			// Duplicate TimelineKey values would make ToDictionary throw.
			var timelineByTimelineKey = timelines.ToDictionary(t => t.TimelineKey);

			var commonTimelines = await _commonReportingQueries.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

			lock (_syncRoot)
			{
				// A null report array from a generator is replaced with an empty one so that its
				// position lookup still builds.
				return reportsByGenerator
					.Select(reportGenerator => CreateReportProgress(reportGenerator.Key, commonTimelines, timelineByTimelineKey, reportGenerator.Value ?? new Report[0]))
					.ToArray();
			}
		}

		/// <summary>
		/// A null error clears the stored report error and any other error replaces it; the
		/// finished flag is overwritten on every call.
		/// </summary>
		public void UpdateReport(string reportName, bool generatorFinished, Exception error)
		{
			if (error == null)
				_reportingDiagnosticsCache.ErrorByReport.TryRemove(reportName, out _);
			else
			{
				_reportingDiagnosticsCache.ErrorByReport.AddOrUpdate(
					reportName,
					_ => error,
					(_, __) => error);
			}

			_reportingDiagnosticsCache.GeneratorFinishedByReport.AddOrUpdate(
				reportName,
				_ => generatorFinished,
				(_, __) => generatorFinished);
		}

		/// <summary>
		/// Same clear-or-replace rule, keyed by report name plus timeline publish key.
		/// </summary>
		public void UpdateTimelineReport(string reportName, string timelinePublishKey, Exception error)
		{
			var key = Tuple.Create(reportName, timelinePublishKey);
			if (error == null)
				_reportingDiagnosticsCache.ErrorByReportAndTimelinePublishKey.TryRemove(key, out _);
			else
			{
				_reportingDiagnosticsCache.ErrorByReportAndTimelinePublishKey.AddOrUpdate(
					key,
					_ => error,
					(_, __) => error);
			}
		}

		/// <summary>
		/// Any failure, cancellation included, is logged and swallowed rather than thrown to the
		/// caller.
		/// </summary>
		public async Task WriteTimelineHistoryAsync(string fileName, CancellationToken cancellationToken)
		{
			try
			{
				var timelineHistoryEntries = await _timelineService.GetTimelineHistoryAsync(cancellationToken).ConfigureAwait(false);

				File.WriteAllText(fileName, JsonConvert.SerializeObject(timelineHistoryEntries, JsonSettings.Default));
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
			}
		}


		private ReportProgress CreateReportProgress(IReportGenerator reportGenerator, CommonReportTimeline[] commonTimelines, Dictionary<string, Timeline> timelineByTimelineKey, Report[] reports)
		{
			// The generator must be a key in the cache's map or this indexer throws.
			var reportName = _reportingDiagnosticsCache.ReportGenerators[reportGenerator];

			// Maps each report's publish key to its subscription sequence, or 0 when it has no
			// position; duplicate publish keys would throw.
			var timelineReportPositionByTimelinePublishKey = reports.ToDictionary(rp => rp.TimelinePublishKey, rp => rp.SubscriptionPosition?.Sequence ?? 0); 

			var generatorFinished = _reportingDiagnosticsCache.GeneratorFinishedByReport.GetValueOrDefault(reportName);
			// Keeps common timelines that have a matching timeline the generator accepts, pairing
			// each with its stored error, last change sequence and report position, which defaults
			// to 0 when the report lacks that key.
			var timelines = commonTimelines
					.Select(t => new
					{
						t,
						Timeline = timelineByTimelineKey.GetValueOrDefault(t.TimelineKey)
					})
					.Where(x => x.Timeline != null && reportGenerator.IsTimelineValid(x.Timeline))
					.Select(x => new TimelineReportProgress(
						x.t,
						_reportingDiagnosticsCache.ErrorByReportAndTimelinePublishKey.GetValueOrDefault(Tuple.Create(reportName, x.t.TimelinePublishKey)),
						generatorFinished,
						x.Timeline.GetLastChangeId()?.Sequence,
						timelineReportPositionByTimelinePublishKey.GetValueOrDefault(x.t.TimelinePublishKey)))
					.ToArray();

			return new ReportProgress(reportName, _reportingDiagnosticsCache.ErrorByReport.GetValueOrDefault(reportName), timelines);
		}
	}
}
