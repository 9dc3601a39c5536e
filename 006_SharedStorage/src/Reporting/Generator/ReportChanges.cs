/*
 * Sorts ReportChange records into four buckets: create, update, delete and phantom delete. Each
 * bucket is keyed first by entity type name and then by entity id. The constructor stores the four
 * dictionary references as given, so anything that fills them after construction shares them with
 * this object.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.Generator
{
    internal class ReportChanges
    {
        public Dictionary<String, Dictionary<Int32, ReportChange>> CreateByEntityTypeAndId { get; }
        public Dictionary<String, Dictionary<Int32, ReportChange>> UpdateByEntityTypeAndId { get; }
        public Dictionary<String, Dictionary<Int32, ReportChange>> DeleteByEntityTypeAndId { get; }
        public Dictionary<String, Dictionary<Int32, ReportChange>> PhantomDeleteByEntityTypeAndId { get; }

        public ReportChanges(
            Dictionary<String, Dictionary<Int32, ReportChange>> createByEntityTypeAndId,
            Dictionary<String, Dictionary<Int32, ReportChange>> updateByEntityTypeAndId,
            Dictionary<String, Dictionary<Int32, ReportChange>> deleteByEntityTypeAndId,
            Dictionary<String, Dictionary<Int32, ReportChange>> phantomDeleteByEntityTypeAndId
        )
        {
            CreateByEntityTypeAndId = createByEntityTypeAndId;
            UpdateByEntityTypeAndId = updateByEntityTypeAndId;
            DeleteByEntityTypeAndId = deleteByEntityTypeAndId;
            PhantomDeleteByEntityTypeAndId = phantomDeleteByEntityTypeAndId;
        }
    }
}
