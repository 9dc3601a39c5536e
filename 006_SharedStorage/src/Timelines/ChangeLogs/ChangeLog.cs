/*
 * Holds the state of one change log: its key, the committed range of change sequence numbers and
 * the sequence it continues from, the highest entity ID seen, the last garbage-collected change, a
 * timestamp and the lock fields. Properties have private setters, and every Set, Add, Lock and
 * Unlock method either returns a copy made by Clone, returns the same instance when nothing would
 * change, or throws. AddChanges checks that new changes extend the committed range with
 * consecutive sequence numbers, then goes through SetCommitedRange and SetEntityId, whose checks
 * keep the range end from moving back and the entity ID from falling.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public class ChangeLog
	{
		public string ChangeLogKey { get; private set; }

		public RandomSequence ContinuesFrom { get; private set; }

		public RandomSequenceRange CommitedRange { get; private set; }

		public int EntityId { get; private set; }

		public RandomSequence LastGarbageCollectedChangeId { get; private set; }

		public RandomSequence Timestamp { get; private set; }

		public DateTime UpdatedUtcTime { get; private set; }

		public string ChangeLogLockKey { get; private set; }

		public DateTime? ChangeLogLockedUtcTime { get; private set; }

		/// <summary>
		/// Private, so instances come only from the static factories, which set properties through
		/// object initializers.
		/// </summary>
		private ChangeLog()
		{
		}

		/// <summary>
		/// Copies all nine properties into a new instance, so each Set method can change the copy
		/// and leave this instance as it was.
		/// </summary>
		private ChangeLog Clone()
		{
			return CreateFromValues(ChangeLogKey, ContinuesFrom, CommitedRange, EntityId,
				LastGarbageCollectedChangeId, Timestamp, UpdatedUtcTime, ChangeLogLockKey, ChangeLogLockedUtcTime);
		}

		/// <summary>
		/// Sets every property exactly as given, with no checks, unlike Create, which sends the
		/// range through SetCommitedRange.
		/// </summary>
		public static ChangeLog CreateFromValues(string changeLogKey, RandomSequence continuesFrom, RandomSequenceRange commitedRange, int entityId,
			RandomSequence lastGarbageCollectedChangeId,
			RandomSequence timestamp, DateTime updatedUtcTime, string changeLogLockKey, DateTime? changeLogLockedUtcTime)
		{
			return new ChangeLog
			{
				ChangeLogKey = changeLogKey,
				ContinuesFrom = continuesFrom,
				CommitedRange = commitedRange,
				EntityId = entityId,
				LastGarbageCollectedChangeId = lastGarbageCollectedChangeId,
				Timestamp = timestamp,
				UpdatedUtcTime = updatedUtcTime,
				ChangeLogLockKey = changeLogLockKey,
				ChangeLogLockedUtcTime = changeLogLockedUtcTime,
			};
		}

		public static ChangeLog Create(string changeLogKey, RandomSequenceRange commitedRange, 
			RandomSequence continuesFrom, RandomSequence timestamp)
		{
			// Starts from a log with no range, so the check against moving the range end back
			// cannot fire here; only the continuesFrom rules apply, and EntityId stays 0.
			return new ChangeLog
			{
				ChangeLogKey = changeLogKey,
				Timestamp = timestamp,
			}.SetCommitedRange(commitedRange, continuesFrom);
		}

		public static ChangeLog CreateEmpty(string changeLogKey)
		{
			return new ChangeLog
			{
				ChangeLogKey = changeLogKey,
			};
		}

		public static ChangeLog CreateFrom(ChangeLog sourceChangeLog, string changeLogKey)
		{
			// Carries over only ContinuesFrom, the range and EntityId under the new key; garbage
			// collection, timestamp and lock fields start as null, and UpdatedUtcTime starts as
			// DateTime.MinValue.
			return CreateFromValues(changeLogKey, sourceChangeLog.ContinuesFrom, sourceChangeLog.CommitedRange, 
				sourceChangeLog.EntityId, null, null, DateTime.MinValue, null, null);
		}

		public ChangeLog SetCommitedRange(RandomSequence from, RandomSequence to, RandomSequence continuesFrom)
		{
			return SetCommitedRange(new RandomSequenceRange(from, to), continuesFrom);
		}

		public ChangeLog SetCommitedRange(RandomSequenceRange newRange, RandomSequence continuesFrom)
		{
			// The new end may equal or pass the old end but not fall below it: with an old To of
			// 8, a new To of 7 throws and 8 or 9 passes. A null old or new range skips this check.
			if(CommitedRange != null && newRange != null && newRange.To.Sequence < CommitedRange.To.Sequence)
				throw new InvalidOperationException(string.Format("Deleting from end of change log is not allowed. Old range: {0}; New range: {1}", CommitedRange, newRange));

			if(newRange == null && continuesFrom != null)
				throw new InvalidOperationException("Continues from should be null when commited range null.");

			// ContinuesFrom must come before the range start: for a range starting at 11,
			// continuesFrom 10 or lower passes and 11 throws.
			if(newRange != null && continuesFrom != null && continuesFrom.Sequence >= newRange.From.Sequence)
				throw new InvalidOperationException(string.Format("Invalid continue from sequence. Should be less than {0}, but is {1}", newRange.From.Sequence, continuesFrom.Sequence));

			var clone = Clone();
			clone.CommitedRange = newRange;
			clone.ContinuesFrom = continuesFrom;
			return clone;
		}

		public ChangeLog SetTimestamp(RandomSequence timestamp)
		{
			var clone = Clone();
			clone.Timestamp = timestamp;
			return clone;
		}

		public ChangeLog SetNextTimestamp()
		{
			// With no timestamp yet, a fresh RandomSequence is created; otherwise the one after
			// the current timestamp is used.
			return SetTimestamp(Timestamp == null ? RandomSequence.CreateNew() : Timestamp.Next());
		}

		public ChangeLog SetEntityId(int entityId)
		{
			// An equal ID returns this instance without cloning, and a lower ID throws, so the
			// stored ID never decreases.
			if(entityId == EntityId)
				return this;

			if(entityId < EntityId)
				throw new InvalidOperationException(string.Format("Invalid entity ID. Should be greater than {0}, but is {1}.", EntityId, entityId));

			var clone = Clone();
			clone.EntityId = entityId;
			return clone;
		}

		public ChangeLog AddChanges(Change[] changes, RandomSequence continuesFrom, int minEntityId)
		{
			if(!changes.Any())
				return this;

			// The first new change must be one past the committed end, else one past
			// continuesFrom, else 1. Example: a range ending at 5 requires the changes to be
			// numbered 6, 7, 8 in that order.
			int sequence;
			if(CommitedRange != null)
				sequence = CommitedRange.To.Sequence + 1;
			else
			if(continuesFrom != null)
				sequence = continuesFrom.Sequence + 1;
			else 
				sequence = 1;

			foreach(var change in changes)
			{
				if(change.ChangeId.Sequence != sequence)
					throw new InvalidOperationException(string.Format("Change to add has invalid sequence. Must be {0}, but is {1}", sequence, change.ChangeId.Sequence));
				sequence++;
			}

			// Takes the largest of minEntityId, the current EntityId and the highest EntityId
			// among Create changes (0 when there are none), so SetEntityId below cannot throw.
			// Example: minEntityId 3, current 7 and creates with 4 and 9 give 9.
			var newEntityId = Math.Max(
				minEntityId,
				Math.Max(changes
					.Where(c => c.ChangeType == ChangeType.Create)
					.Max(c => (int?)c.EntityId).GetValueOrDefault(), EntityId));
			
			// Keeps the existing start when a range exists; otherwise the range starts at the
			// first added change.
			var newRange = new RandomSequenceRange(
				CommitedRange == null ? changes.First().ChangeId : CommitedRange.From,
				changes.Last().ChangeId);

			// The passed continuesFrom replaces the stored one and is checked against the range
			// start in SetCommitedRange.
			var newChangeLog = SetCommitedRange(newRange, continuesFrom)
				.SetEntityId(newEntityId);

			return newChangeLog;
		}

		public ChangeLog SetLastGarbageCollectedChangeId(RandomSequence lastLocalGarbageCollectedChangeId)
		{
			// An equal value, including both being null, returns this instance; a null value
			// clears the marker with no further checks.
			if(object.Equals(lastLocalGarbageCollectedChangeId, LastGarbageCollectedChangeId))
				return this;
				
			var lastChangeId = CommitedRange == null ? null : CommitedRange.To;
			
			if(lastLocalGarbageCollectedChangeId != null)
			{
				// A non-null marker needs a committed range and must not lie past its end: with To
				// at 10, sequence 10 or lower passes and 11 throws.
				if(lastChangeId == null || 
					(!object.Equals(lastLocalGarbageCollectedChangeId, lastChangeId) && 
						lastLocalGarbageCollectedChangeId.Sequence > lastChangeId.Sequence))
				{
					throw new InvalidOperationException("Invalid last garbage collected change ID: '" + lastLocalGarbageCollectedChangeId.Format() + "'. Last change ID is '" + lastChangeId?.Format() + "'.");
				}
			}
				
			var newChangeLog = Clone();
			newChangeLog.LastGarbageCollectedChangeId = lastLocalGarbageCollectedChangeId;
			return newChangeLog;
		}

		public ChangeLog LockChangeLog(string publicChangeLogLockKey)
		{
			if(publicChangeLogLockKey == null)
				throw new ArgumentNullException(nameof(publicChangeLogLockKey));

			// The lock key and lock time are set together here, and UnlockChangeLog clears both
			// together.
			var clone = Clone();
			clone.ChangeLogLockKey = publicChangeLogLockKey;
			clone.ChangeLogLockedUtcTime = Clock.DateTimeUtcNow();
			return clone;
		}

		public ChangeLog UnlockChangeLog()
		{
			var clone = Clone();
			clone.ChangeLogLockKey = null;
			clone.ChangeLogLockedUtcTime = null;
			return clone;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ChangeLog);
		}

		public override int GetHashCode()
		{
			// Mixes in every field that Equals compares, multiplying by 397 between steps, so logs
			// that are equal get equal hashes.
			var hashCode = ((((ChangeLogKey?.GetHashCode() ?? 0) * 397 
				^ (ContinuesFrom?.GetHashCode() ?? 0)) * 397 
				^ (CommitedRange?.GetHashCode() ?? 0)) * 397 
				^ EntityId) * 397;
			hashCode = (hashCode ^ LastGarbageCollectedChangeId?.GetHashCode()).GetValueOrDefault();
			hashCode = (hashCode * 397 ^ (Timestamp?.GetHashCode() ?? 0)) * 397;
			hashCode = (hashCode ^ UpdatedUtcTime.GetHashCode()) * 397;
			hashCode = (hashCode ^ (ChangeLogLockedUtcTime?.GetHashCode() ?? 0)) * 397;
			return hashCode ^ (ChangeLogLockKey?.GetHashCode() ?? 0);
		}

		public override string ToString()
		{
			return $"{ChangeLogKey}, {CommitedRange}, {Timestamp}";
		}

		/// <summary>
		/// Value equality over all nine properties; the sequence and range comparisons go through
		/// object.Equals and so depend on those types' own Equals.
		/// </summary>
		protected bool Equals(ChangeLog other)
		{
			return 
				other != null 
				&& string.Equals(ChangeLogKey, other.ChangeLogKey) 
				&& object.Equals(ContinuesFrom, other.ContinuesFrom)
				&& object.Equals(CommitedRange, other.CommitedRange)
				&& EntityId == other.EntityId
				&& object.Equals(LastGarbageCollectedChangeId, other.LastGarbageCollectedChangeId)
				&& object.Equals(Timestamp, other.Timestamp)
				&& object.Equals(UpdatedUtcTime, other.UpdatedUtcTime)
				&& object.Equals(ChangeLogLockKey, other.ChangeLogLockKey)
				&& object.Equals(ChangeLogLockedUtcTime, other.ChangeLogLockedUtcTime);
		}
	}
}
