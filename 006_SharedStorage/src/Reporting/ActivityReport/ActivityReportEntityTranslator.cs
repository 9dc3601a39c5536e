/*
 * Converts an activity between its stored field values and the report's typed activity row, in
 * both directions. CreateActivity reads the known keys into properties and passes the same keys to
 * GetData to fill Other. CreateActivityValues rebuilds a dictionary from the properties plus
 * Other, leaving out null values.
 */
using Finkit.ManicTime.Shared.Tags.Labels;
using Shared.Storage.Timelines.ChangeLogs;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport
{
    public static class ActivityReportEntityTranslator
    {
        public static ActivityReportActivity CreateActivity
            (RandomSequence changeId, int activityId, EntityValues values)
        {
            // The start and end times come from one interval field rather than two separate keys.
            var activityTimeInterval = values.GetActivityTimeInterval();
            var activity = new ActivityReportActivity
            {
                ActivityId = activityId,
                Name = values.GetValueOrDefault<string>("name"),
                GroupId = values.GetValueOrDefault<int?>("groupId"),
                GroupListId = values.GetValueOrDefault<int?>("groupListId"),
                IsActive = values.GetValueOrDefault<bool?>("isActive"),
                IsBillable = values.GetValueOrDefault<int?>("groupListId") != null
                        ? TagLabels.IsBillable(values.GetValueOrDefault<string>("name")) : (bool?)null,
                StartTime = activityTimeInterval.Start,
                EndTime = activityTimeInterval.End,
                Notes = values.GetValueOrDefault<string>("notes"),
                RelatedActivityId = values.GetValueOrDefault<int?>("relatedActivityId"),
                CurrentChangeId = changeId,
                Other = values.GetData("name", "groupId", "groupListId",
                    "isActive", ActivityTimeInterval.FieldName, "notes", "relatedActivityId")
            };

            return activity;
        }

        public static EntityValues CreateActivityValues(ActivityReportActivity reportActivity)
        {
            var dictionary = new Dictionary<string, object>();
            // Start and end are combined back into the single interval field that CreateActivity
            // split apart.
            var intervalField = ActivityTimeInterval
                .CreateValidOrNull(reportActivity.StartTime, reportActivity.EndTime)
                .CreateFieldValue();

            dictionary.AddIfNotNull("name", reportActivity.Name);
            dictionary.AddIfNotNull("groupId", reportActivity.GroupId);
            dictionary.AddIfNotNull("groupListId", reportActivity.GroupListId);
            dictionary.AddIfNotNull("isActive", reportActivity.IsActive);
            dictionary.AddIfNotNull("notes", reportActivity.Notes);
            dictionary.AddIfNotNull("relatedActivityId", reportActivity.RelatedActivityId);
            // Unlike the other fields, this uses a plain Add, so the interval key is written
            // whatever its value.
            dictionary.Add(intervalField.Key, intervalField.Value);

            // Other entries go into the same dictionary, so a key that matches one already added
            // makes Dictionary.Add throw.
            foreach (var item in reportActivity.Other)
                dictionary.AddIfNotNull(item.Key, item.Value);

            return new EntityValues(dictionary);
        }

        /// <summary>
        /// Skipping nulls keeps unset properties from appearing as keys at all.
        /// </summary>
        private static void AddIfNotNull(this IDictionary<string, object> dictionary, string key, object value)
        {
            if (value != null)
            {
                dictionary.Add(key, value);
            }
        }
    }
}
