/*
 * Wraps a string-keyed dictionary of entity field values as a read-only map that enumerates in key
 * order. Changes produce new instances: AddOrReplaceWith merges, GetDiffFrom keeps the entries
 * that differ from another instance, and RemoveNullValues filters, with ValuesEqual deciding when
 * two stored values count as the same. The typed getters turn loosely typed stored values, such as
 * strings holding dates or base64 bytes, into the requested type through ConvertToArray and
 * ConvertToValue.
 */
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public class EntityValues : IReadOnlyDictionary<string, object>
	{
		/// <summary>
		/// Shared by all callers; no member of this class writes to the wrapped dictionary.
		/// </summary>
		public static readonly EntityValues Empty = new EntityValues(new Dictionary<string, object>());

		private readonly IDictionary<string, object> _values;

		/// <summary>
		/// Keeps the given dictionary itself rather than a copy, so later changes the caller makes
		/// to it show through this instance.
		/// </summary>
		public EntityValues(IDictionary<string, object> values)
		{
			_values = values;
		}

		public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
		{
			_values = EnumerableHelper.ToDictionary(values);
		}

		public EntityValues(params KeyValuePair<string, object>[] values)
		{
			_values = EnumerableHelper.ToDictionary(values);
		}

		public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
		{
			return new EntityValues(values.Where(kv => kv.Value != null));
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			// Enumeration is sorted by key, while Keys and Values follow the dictionary's own
			// order.
			return _values.OrderBy(kv => kv.Key).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public int Count => _values.Count;

		public bool ContainsKey(string key)
		{
			return _values.ContainsKey(key);
		}

		public bool TryGetValue(string key, out object value)
		{
			return _values.TryGetValue(key, out value);
		}

		public object this[string key] => _values[key];

		public IEnumerable<string> Keys => _values.Keys;
		public IEnumerable<object> Values => _values.Values;

		public ExpandoObject ToExpando()
		{
			var expando = new ExpandoObject();
			foreach(var kv in _values)
			{
				((IDictionary<string, object>)expando).Add(kv.Key, kv.Value);
			}
			return expando;
		}

		public bool IsEmpty => Count == 0;

		public EntityValues AddOrReplaceWith(EntityValues values)
		{
			// Keeps this instance's entries whose keys the argument lacks, then adds all of the
			// argument's entries, so on a shared key the argument wins. Example: {a:1,b:2} merged
			// with {b:3} gives {a:1,b:3}.
			var result = _values
				.Where(kv => !values._values.ContainsKey(kv.Key))
				.Concat(values._values);
			return new EntityValues(result);
		}

		public EntityValues GetDiffFrom(EntityValues values)
		{
			// The result lists what this instance has that differs from the argument: keys only
			// here keep their value, keys only in the argument map to null, and changed keys take
			// this instance's value. Example: {a:1,b:2} against {b:3,c:4} gives {b:2,c:null,a:1}.
			return new EntityValues(EnumerateDiffFrom(values));
		}

		private IEnumerable<KeyValuePair<string, object>> EnumerateDiffFrom(EntityValues values)
		{
			// The union visits each key once, starting with the argument's keys.
			var keys = values._values.Keys.Union(_values.Keys);
			foreach(var key in keys)
			{
				object value1;
				if(!values._values.TryGetValue(key, out value1))
				{
					yield return new KeyValuePair<string, object>(key, _values[key]);
					continue;
				}

				object value2;
				if(!_values.TryGetValue(key, out value2))
				{
					yield return new KeyValuePair<string, object>(key, null);
					continue;
				}

				if(ValuesEqual(value1, value2))
				{
					continue;
				}

				yield return new KeyValuePair<string, object>(key, _values[key]);
			}
		}

		/// <summary>
		/// Checks identity and Equals first, then compares dictionaries by key and arrays by
		/// position recursively, and otherwise compares JSON text. Example: a boxed int 1 and a
		/// long 1 are not Equals, but both serialize to 1, so they count as equal.
		/// </summary>
		public static bool ValuesEqual(object value1, object value2)
		{
			if(ReferenceEquals(value1, value2) || Equals(value1, value2))
				return true;
			if(ReferenceEquals(value1, null) || ReferenceEquals(value2, null))
				return false;
			
			if(value1 is System.Collections.IDictionary && value2 is System.Collections.IDictionary)
			{
				var dict1 = (System.Collections.IDictionary)value1;
				var dict2 = (System.Collections.IDictionary)value2;
				return dict1.Count == dict2.Count 
					&& dict1.Keys.Cast<object>().All(key => dict2.Contains(key) && ValuesEqual(dict1[key], dict2[key]));
			}
			
			if(value1.GetType().IsArray && value2.GetType().IsArray)
			{
				var array1 = (System.Collections.IList)value1;
				var array2 = (System.Collections.IList)value2;
				return array1.Count == array2.Count
					&& Enumerable.Range(0, array1.Count).All(i => ValuesEqual(array1[i], array2[i]));
			}
			
			return JsonConvert.SerializeObject(value1) == JsonConvert.SerializeObject(value2);
		}
		
		public EntityValues RemoveNullValues()
		{
			return new EntityValues(_values.Where(kv => kv.Value != null));
		}
		
		public override string ToString()
		{
			return JsonConvert.SerializeObject(_values);
		}

		public T GetValue<T>(string fieldName)
		{
			object value;
			// A missing key throws, but a key stored with null is converted like any other value.
			if(!TryGetValue(fieldName, out value))
				throw new KeyNotFoundException("Value for key '" + fieldName + "' does not exist.");

			return ConvertToValue<T>(value);
		}

		public T GetValueOrDefault<T>(string fieldName, T defaultValue = default(T))
		{
			object value;
			// The default is used only for a missing key; a null that is present still goes
			// through ConvertToValue.
			if(!TryGetValue(fieldName, out value))
				return defaultValue;

			return ConvertToValue<T>(value);
		}

		public T[] GetArray<T>(string fieldName)
		{
			object value;
			if(!TryGetValue(fieldName, out value))
				throw new KeyNotFoundException("Value for key '" + fieldName + "' does not exist.");

			return ConvertToArray<T>(value);
		}

		public T[] GetArrayOrDefault<T>(string fieldName, T[] defaultValue = null)
		{
			object value;
			if(!TryGetValue(fieldName, out value))
				return defaultValue;

			return ConvertToArray<T>(value);
		}

		private static T[] ConvertToArray<T>(object value)
		{
			// Null and arrays already of type T[] pass through unchanged; other sequences except
			// strings are converted element by element, and a single value becomes a one-element
			// array, so a stored 5 read as int[] gives [5].
			if(value == null || value is T[])
				return (T[])value;
			
			if(value is System.Collections.IEnumerable && !(value is string))
			{
				return ((System.Collections.IEnumerable)value)
					.Cast<object>()
					.Select(ConvertToValue<T>)
					.ToArray();
			}

			return new [] { ConvertToValue<T>(value) };
		}

		private static T ConvertToValue<T>(object value)
		{
			// Null and values already of type T are cast directly; anything else goes through the
			// conversion below.
			if(value != null && !(value is T))
				return (T)ConvertToValue(value, typeof(T));
			return (T)value;
		}

		private static object ConvertToValue(object value, Type requestedType)
		{
			// Strings get special handling only for byte[] (base64) and for DateTime or
			// DateTimeOffset, nullable or not; other strings fall through to Convert.ChangeType.
			var stringValue = value as string;
			if(stringValue != null)
			{
				if(requestedType == typeof(byte[]))
					return Convert.FromBase64String(stringValue);

				if(requestedType == typeof(DateTime) || requestedType == typeof(DateTime?))
					return SharedDateTimeHelper.ParseJsonDateTime(stringValue);

				if(requestedType == typeof(DateTimeOffset) || requestedType == typeof(DateTimeOffset?))
					return SharedDateTimeHelper.ParseJsonDateTimeOffset(stringValue);
			}

			var underlyingType = requestedType.UnderlyingSystemType;
			// Nullable targets are converted to their underlying type with invariant culture, so a
			// long 5 requested as int? becomes int 5, and "3.5" requested as double always parses
			// with a dot as the decimal separator.
			return Convert.ChangeType(value, Nullable.GetUnderlyingType(underlyingType) ?? underlyingType, CultureInfo.InvariantCulture);
		}
	}
}
