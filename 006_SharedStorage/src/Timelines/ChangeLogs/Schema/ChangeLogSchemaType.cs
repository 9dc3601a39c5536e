/*
 * Identifies a schema by name, version and optional base type. Equality and hashing cover all
 * three, so base types are compared recursively down their chain.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	public class ChangeLogSchemaType
	{
		public ChangeLogSchemaType BaseType { get; }
		public string Name { get; }
		public Version Version { get; }

		public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
		{
			BaseType = baseType;
			Name = name;
			Version = version;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ChangeLogSchemaType);
		}

		public override int GetHashCode()
		{
			var hashCode = BaseType?.GetHashCode() ?? 0;
			// Each part is folded in with multiplier 397, and a null part counts as 0, matching
			// the null-tolerant comparisons in Equals.
			hashCode = (hashCode*397) ^ (Name?.GetHashCode() ?? 0);
			hashCode = (hashCode*397) ^ (Version?.GetHashCode() ?? 0);
			return hashCode;
		}

		protected bool Equals(ChangeLogSchemaType other)
		{
			return other != null && 
				Equals(BaseType, other.BaseType) && 
				string.Equals(Name, other.Name) && 
				Equals(Version, other.Version);
		}
	}
}
