/*
 * Finds reports by name among the registry's enabled generators and waits for a report to reach an
 * expected state. Each wait combines an initial fetch through GetReportAsync with the stream of
 * save events, taking each event's after-save report. The two wait overloads differ only in their
 * predicate: one needs an exact subscription position and the other a minimum change sequence.
 * Both fall back to the last matching report the predicate inspected when the wait yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;


namespace Shared.Storage.Reporting
{
    public class ReportService
    {
        /// <summary>
        /// Source of save notifications that both wait overloads listen to for newer versions of a
        /// report.
        /// </summary>
        private readonly IObservable<ReportSaved> _reportSavedObservable;
        private readonly ReportGeneratorRegistry _reportGeneratorRegistry;


        public ReportService( IObservable<ReportSaved> reportSavedObservable,
                              ReportGeneratorRegistry reportGeneratorRegistry )
        {
            _reportSavedObservable = reportSavedObservable;
            _reportGeneratorRegistry = reportGeneratorRegistry;
        }


        public async Task<Report> WaitForReportAsync( string reportName, string timelinePublishKey,
                                                      RandomSequence expectedLastChange, TimeSpan waitTimeout,
                                                      CancellationToken cancellationToken )
        {
            // Set by the predicate, so it remembers the latest report with the right name and
            // publish key even if that report never matched the expected position.
            Report lastReport = null;

            return ( await _reportSavedObservable.WaitForEventAsync( () => GetReportAsync( reportName,
                                                                         timelinePublishKey,
                                                                         cancellationToken ),
                                                                     r =>
                                                                     {
                                                                         // Rejects reports of other names or timelines, and
                                                                         // null results, so they never count as the awaited
                                                                         // report or as the fallback.
                                                                         if ( ( r == null ) ||
                                                                              ( r.ReportName != reportName ) ||
                                                                              ( r.TimelinePublishKey !=
                                                                                timelinePublishKey ) )
                                                                         {
                                                                             return false;
                                                                         }

                                                                         lastReport = r;

                                                                         // Static Equals also treats two null positions as
                                                                         // equal, so a null expected change matches a report
                                                                         // that has no position.
                                                                         return Equals( r.SubscriptionPosition,
                                                                                        expectedLastChange );
                                                                     },
                                                                     e => e.ReportAfterSave, waitTimeout,
                                                                     cancellationToken ).ConfigureAwait( false ) ) ??
                   lastReport;
        }

        public async Task<Report> WaitForReportAsync( string reportName, string timelinePublishKey,
                                                      int minChangeSequence, TimeSpan waitTimeout,
                                                      CancellationToken cancellationToken )
        {
            // Set only when a nonzero minimum is requested; with zero, any matching report
            // satisfies the predicate, so no fallback is needed.
            Report lastReport = null;

            return ( await _reportSavedObservable.WaitForEventAsync( () => GetReportAsync( reportName,
                                                                         timelinePublishKey,
                                                                         cancellationToken ),
                                                                     r =>
                                                                     {
                                                                         if ( ( r == null ) ||
                                                                              ( r.ReportName != reportName ) ||
                                                                              ( r.TimelinePublishKey !=
                                                                                timelinePublishKey ) )
                                                                         {
                                                                             return false;
                                                                         }

                                                                         // Zero means no sequence requirement. With
                                                                         // minChangeSequence 5, a report at sequence 4 keeps
                                                                         // waiting and one at 5 or more ends the wait.
                                                                         if ( minChangeSequence != 0 )
                                                                         {
                                                                             RandomSequence change =
                                                                                 ( lastReport = r )
                                                                                 .SubscriptionPosition;

                                                                             // A report with no subscription position can never
                                                                             // satisfy a nonzero minimum.
                                                                             if ( change == null )
                                                                                 return false;

                                                                             return change.Sequence >=
                                                                                    minChangeSequence;
                                                                         }

                                                                         return true;
                                                                     },
                                                                     e => e.ReportAfterSave, waitTimeout,
                                                                     cancellationToken ).ConfigureAwait( false ) ) ??
                   lastReport;
        }

        public Task<Report> GetReportAsync( string reportName, string timelinePublishKey,
                                            CancellationToken cancellationToken )
        {
            // Throws InvalidOperationException from GetReportGenerator when no enabled generator
            // carries this name.
            return GetReportGenerator( reportName ).GetReportAsync( timelinePublishKey, cancellationToken );
        }

        public async Task<Report[]> GetReportsAsync( CancellationToken cancellationToken )
        {
            List<Report> reports = new List<Report>();

            // Generators are queried one after another in registry order, and an exception from
            // any of them ends the whole call with no partial result.
            foreach ( IReportGenerator rg in _reportGeneratorRegistry.GetEnabledReportGenerators() )
                reports.AddRange( await rg.GetReportsAsync( cancellationToken ).ConfigureAwait( false ) );

            return reports.ToArray();
        }

        private IReportGenerator GetReportGenerator( string reportName )
        {
            // Matches on the stripped name from ReportNames.Get, such as "Activity" rather than
            // "ActivityReport", using ordinal case-sensitive string equality.
            IReportGenerator reportGenerator =
                _reportGeneratorRegistry.GetEnabledReportGenerators().FirstOrDefault( rg => ReportNames.Get( rg ) ==
                    reportName );

            if ( reportGenerator == null )
                throw new InvalidOperationException( $"Report '{reportName}' not found." );

            return reportGenerator;
        }
    }
}
