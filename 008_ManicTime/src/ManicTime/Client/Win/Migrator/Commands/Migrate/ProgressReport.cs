/*
 * Combines progress from several weighted tasks into one overall percentage written to the
 * console. Each GetReporter call adds a row, and the returned callback sets that row's share and
 * prints the rounded sum only when it changes.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProgressReport
    {
        private int pctDone;

        private readonly List<ProgressItem> rows = new List<ProgressItem>();

        public Action<long> GetReporter(long totalValue, double totalPct)
        {
            var row = new ProgressItem();
            rows.Add(row);

            return done =>
                {
                    // The done value is clamped to between 0 and totalValue and scaled to the
                    // row's weight. For example, totalValue 200, totalPct 40 and done 50 give
                    // 50*40/200 = 10. A zero total counts as the full weight.
                    row.Fraction = totalValue == 0 ? totalPct : Math.Max(Math.Min(done, totalValue), 0) * totalPct / totalValue;
                    ReportCompleted(Convert.ToInt32(rows.Sum(a => a.Fraction)));
                };
        }

        /// <summary>
        /// Forces 100 whatever the rows hold, and prints it unless 100 was the last value written.
        /// </summary>
        public void ReportCompleted()
        {
            ReportCompleted(100);
        }

        private void ReportCompleted(int pct)
        {
            if (pctDone != pct) 
            {
                pctDone = pct;
                Console.WriteLine(pct.ToString());
            }
        }

        internal class ProgressItem
        {
            public double Fraction { get; set; }
        }
    }
}
