/*
 * Value key over a tag combination, notes and a time offset, usable in dictionaries and sets
 * because equality and hashing cover all three fields.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Tagging
{
	public class TagActivityToSaveKey
	{
		public string TagCombination { get; }

		public string Notes { get; }

		public TimeSpan Offset { get; }

		public TagActivityToSaveKey(string tagCombination, string notes, TimeSpan offset)
		{
			TagCombination = tagCombination;
			Notes = notes;
			Offset = offset;
		}

		public override bool Equals(object obj) => Equals(obj as TagActivityToSaveKey);

		/// <summary>
		/// Compares strings ordinally; an empty string and null are different keys.
		/// </summary>
		protected bool Equals(TagActivityToSaveKey other)
		{
			return other != null
				   && string.Equals(TagCombination, other.TagCombination)
				   && string.Equals(Notes, other.Notes)
				   && Offset.Equals(other.Offset);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Null strings hash as 0; each further field is mixed in by multiplying by 397 and
				// XORing, and unchecked lets the product wrap.
				var hashCode = TagCombination != null ? TagCombination.GetHashCode() : 0;
				hashCode = (hashCode * 397) ^ (Notes != null ? Notes.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ Offset.GetHashCode();
				return hashCode;
			}
		}
	}
}
