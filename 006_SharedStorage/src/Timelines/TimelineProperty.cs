/*
 * Holds one named timeline property with its value, last-update UTC time and public flag. The
 * constructor validates the name. Create stamps a new property with the time from Clock. SetValue
 * builds a copy rather than changing the instance.
 */
using System.Text.RegularExpressions;

namespace Shared.Storage.Timelines
{
    using System;
    using Finkit.ManicTime.Shared.Helpers;

    using Finkit.ManicTime.Shared;

    public class TimelineProperty
    {
        public string Name { get; }
        public string Value { get; }
        public DateTime UpdatedUtcTime { get; }
        public bool IsPublic { get; }

        public TimelineProperty(string name, string value, DateTime updatedUtcTime, bool isPublic)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            // Names longer than 50 characters are rejected before the pattern check, so a
            // 51-character name fails on length.
            if (name.Length > 50)
            {
                throw new ArgumentException($"Invalid name length: {name.Length}");
            }
            // Only ASCII letters and digits pass, so an empty name or a name with a space or dash
            // throws.
            if (!Regex.IsMatch(name, @"^[a-zA-Z0-9]+$"))
            {
                throw new ArgumentException("Invalid characters in name: " + name);
            }

            Name = name;
            Value = value;
            UpdatedUtcTime = updatedUtcTime;
            IsPublic = isPublic;
        }

        public static TimelineProperty Create(string name, string value, bool isPublic)
        {
            return new TimelineProperty(name, value, Clock.DateTimeUtcNow(), isPublic);
        }

        /// <summary>
        /// The copy keeps the name, the original UpdatedUtcTime and the public flag, and only the
        /// value is replaced.
        /// </summary>
        public TimelineProperty SetValue(string value) => new TimelineProperty(Name, value, UpdatedUtcTime, IsPublic);
    }
}
