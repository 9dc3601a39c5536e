/*
 * Maps a SqlChangeLog to and from a flat record of strings and plain values for SQL storage.
 * CreateFrom writes the wrapped change log's sequence values as formatted strings, plus the
 * content size. CreateChangeLog parses those strings back with RandomSequence.Parse and rebuilds
 * the SqlChangeLog. The two methods must stay in step field by field, because every value
 * round-trips through both.
 */
using System;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
    public class ChangeLogDto
    {
        public string ChangeLogKey { get; set; }

        public string ContinuesFrom { get; set; }

        public RandomSequenceRangeDto CommitedRange { get; set; }

        public int EntityId { get; set; }

        public string LastGarbageCollectedChangeId { get; set; }

        public int ContentSize { get; set; }

        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public string ChangeLogLockKey { get; set; }

        public DateTime? ChangeLogLockedUtcTime { get; set; }

        /// <summary>
        /// Returns null for a null input. ContinuesFrom, LastGarbageCollectedChangeId and Timestamp
        /// become null strings when the change log has no value for them, through the
        /// null-conditional Format calls.
        /// </summary>
        public static ChangeLogDto CreateFrom(SqlChangeLog changeLog)
        {
            if (changeLog == null)
                return null;

            return new ChangeLogDto
            {
                ChangeLogKey = changeLog.ChangeLog.ChangeLogKey,
                ContinuesFrom = changeLog.ChangeLog.ContinuesFrom?.Format(),
                CommitedRange = RandomSequenceRangeDto.CreateFrom(changeLog.ChangeLog.CommitedRange),
                EntityId = changeLog.ChangeLog.EntityId,
                LastGarbageCollectedChangeId = changeLog.ChangeLog.LastGarbageCollectedChangeId?.Format(),
                ContentSize = changeLog.ContentSize,
                Timestamp = changeLog.ChangeLog.Timestamp?.Format(),
                UpdatedUtcTime = changeLog.ChangeLog.UpdatedUtcTime,
                ChangeLogLockKey = changeLog.ChangeLog.ChangeLogLockKey,
                ChangeLogLockedUtcTime = changeLog.ChangeLog.ChangeLogLockedUtcTime,
            };
        }
    }

    public static class ChangeLogDtoExtensions
    {
        /// <summary>
        /// A null record yields null. The argument order here must match the parameter order of
        /// ChangeLog.CreateFromValues. ContentSize is not part of the ChangeLog; it is handed to
        /// the SqlChangeLog wrapper.
        /// </summary>
        public static SqlChangeLog CreateChangeLog(this ChangeLogDto dto)
        {
            if (dto == null)
                return null;

            return new SqlChangeLog(
                ChangeLog.CreateFromValues(
                    dto.ChangeLogKey,
                    RandomSequence.Parse(dto.ContinuesFrom),
                    dto.CommitedRange.CreateRandomSequenceRange(),
                    dto.EntityId,
                    RandomSequence.Parse(dto.LastGarbageCollectedChangeId),
                    RandomSequence.Parse(dto.Timestamp),
                    dto.UpdatedUtcTime,
                    dto.ChangeLogLockKey,
                    dto.ChangeLogLockedUtcTime),
                dto.ContentSize);
        }
    }
}
