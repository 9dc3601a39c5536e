/*
 * Immutable holder for one activity read from the source: its id, display name, optional group and
 * group list ids, time span and raw text data.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceActivity
    {
        private readonly int _activityId;
        private readonly string _displayName;
        private readonly int? _groupId;
        private readonly int? _groupListId;
        private readonly DateTimeOffset _startTime;
        private readonly DateTimeOffset _endTime;
        /// <summary>
        /// Kept as a raw string; its format is not checked here.
        /// </summary>
        private readonly string _textData;

        public int ActivityId { get { return _activityId; } }
        public string DisplayName { get { return _displayName; } }
        public int? GroupId { get { return _groupId; } }
        public int? GroupListId { get { return _groupListId; } }
        public DateTimeOffset StartTime { get { return _startTime; } }
        public DateTimeOffset EndTime { get { return _endTime; } }
        public string TextData { get { return _textData; } }

        /// <summary>
        /// Stores the values as given with no checks, so an end time before the start time or a
        /// null name is kept.
        /// </summary>
        public SourceActivity(int activityId, string displayName, int? groupId, int? groupListId,
            DateTimeOffset startTime, DateTimeOffset endTime,
            string textData)
        {
            _activityId = activityId;
            _displayName = displayName;
            _groupId = groupId;
            _groupListId = groupListId;
            _startTime = startTime;
            _endTime = endTime;
            _textData = textData;
        }
    }
}
