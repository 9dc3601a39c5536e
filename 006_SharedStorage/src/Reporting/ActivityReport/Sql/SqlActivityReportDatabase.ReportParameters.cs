/*
 * Builds the SQL parameter lists for report queries: either the tenant's user filter, or a report,
 * hour and activity key.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        private IEnumerable<DbQueryParameter> GetReportParameters()
        {
            // When Tenant or its UserId is null this yields nothing, so callers get an empty
            // sequence. Tenant is read lazily, when the sequence is enumerated.
            if (Tenant?.UserId != null)
            {
                yield return DbQueryParameter.Create("UserId", Tenant.UserId);
            }
        }

        private IEnumerable<DbQueryParameter> GetReportParameters(int reportId, DateTime hour, int activityId, int? queryIndex = null)
        {
            // queryIndex suffixes each name so several keys can share one batch: 2 gives
            // "ReportId2", while null interpolates as empty and gives plain "ReportId".
            yield return DbQueryParameter.Create($"ReportId{queryIndex}", reportId);
            yield return DbQueryParameter.Create($"Hour{queryIndex}", hour);
            yield return DbQueryParameter.Create($"ActivityId{queryIndex}", activityId);
        }
    }
}
