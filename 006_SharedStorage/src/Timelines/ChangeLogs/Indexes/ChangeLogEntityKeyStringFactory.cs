/*
 * Builds the canonical string form of an entity key. Strings are upper-cased and single ints or
 * longs are formatted. Typed int or long sequences are joined with commas. An object list is
 * joined only when every element has the same runtime type, int or long. Anything else, including
 * null, throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public static class ChangeLogEntityKeyStringFactory
	{
		public static string CreateKeyString(object value)
		{
			if (value == null) throw new ArgumentNullException();
			if (value is string) return ((string) value).ToUpperInvariant();
			if (value is int || value is long) return value.ToString();
			if (value is IEnumerable<int>) return string.Join(",", (IEnumerable<int>) value);
			if (value is IEnumerable<long>) return string.Join(",", (IEnumerable<long>) value);
			// A list of boxed numbers is not IEnumerable<int>, so element types are checked one by
			// one. For example, {1, 2L} mixes Int32 and Int64 and ends at the exception, and an
			// empty list leaves the type null and also throws.
			var collection = value as IList<object>;
			if (collection != null)
			{
				Type commonElementType = null;
				foreach (var item in collection)
				{
					if (commonElementType == null)
					{
						commonElementType = item.GetType();
					}
					else if (commonElementType != item.GetType())
					{
						commonElementType = null;
						break;
					}
				}

				if (commonElementType == typeof(int)) return string.Join(",", collection.Cast<int>());
				if (commonElementType == typeof(long)) return string.Join(",", collection.Cast<long>());
			}
			throw new ArgumentException("Invalid key type: '" + value.GetType().Name + "'");
		}
	}
}
