/*
 * Validates and normalizes one tag activity before it is saved, rejecting null inputs and tag
 * combinations that reduce to an empty key.
 */
using System;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Tagging
{
	public class TagActivityToSave
	{
		public int? ActivityId { get; }

		public string TagCombination { get; }

		public string Notes { get; }

		public ActivityTimeInterval TimeInterval { get; }

		public TagActivityToSave(
			int? activityId,
			string tagCombination,
			string notes,
			ActivityTimeInterval timeInterval)
		{
			if (tagCombination == null)
			{
				throw new ArgumentNullException(nameof(tagCombination));
			}

			if (timeInterval == null)
			{
				throw new ArgumentNullException(nameof(timeInterval));
			}

			// Stores the display key built from the combination's single tags, not the raw input
			// string.
			TagCombination = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).GetDisplayKey();

			// Checked after normalization, so input that is non-null but yields an empty key still
			// fails.
			if (TagCombination == string.Empty)
			{
				throw new ArgumentException($"Invalid tag combination: '{tagCombination}'.", nameof(tagCombination));
			}

			ActivityId = activityId;
			// Empty notes are stored as null, so later code sees one form for "no notes".
			Notes = notes == string.Empty ? null : notes;
			TimeInterval = timeInterval;
		}
	}
}
