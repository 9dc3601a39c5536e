using System;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport
{
    public static class HourConditionBuilder
    {
        /// <summary>
        /// "Hour between from and to" for each pair, joined with "or"; a null bound leaves that side
        /// open. With no bound at all the condition is always true: with addWhere it is left out,
        /// without it "1 = 1" is returned.
        /// </summary>
        public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] hourQueries, bool addWhere)
        {
            var conditions = hourQueries
                .Select(q => string.Join(" and ", new[]
                {
                    q.Item1 == null ? null : "Hour >= @" + q.Item1.Name,
                    q.Item2 == null ? null : "Hour <= @" + q.Item2.Name
                }.Where(c => c != null)))
                .ToArray();

            if (conditions.Any(c => c.Length == 0))
                return addWhere ? "" : "1 = 1";

            var condition = string.Join(" or ", conditions.Select(c => "(" + c + ")"));
            return addWhere ? "where " + condition : condition;
        }
    }
}
