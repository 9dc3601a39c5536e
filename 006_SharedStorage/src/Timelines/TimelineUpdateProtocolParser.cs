/*
 * Converts TimelineUpdateProtocol values to and from their string names. Null maps to null both
 * ways, and string matching is case-sensitive. Any other string or enum value throws
 * ArgumentOutOfRangeException, so Parse(Format(x)) returns x for both handled values.
 */
using System;


namespace Shared.Storage.Timelines
{
    public static class TimelineUpdateProtocolParser
    {
        public static string Format(this TimelineUpdateProtocol? updateProtocol)
        {
            if (updateProtocol == null)
            {
                return null;
            }

            switch (updateProtocol.Value)
            {
                case TimelineUpdateProtocol.Activities:
                    return "Activities";
                case TimelineUpdateProtocol.Changes:
                    return "Changes";
                default:
                    throw new ArgumentOutOfRangeException(nameof(updateProtocol), updateProtocol, null);
            }
        }

        public static TimelineUpdateProtocol? Parse(string updateProtocol)
        {
            switch (updateProtocol)
            {
                case "Activities":
                    return TimelineUpdateProtocol.Activities;
                case "Changes":
                    return TimelineUpdateProtocol.Changes;
                // Listed as its own case so a missing value is accepted rather than falling
                // through to the throwing default.
                case null:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(updateProtocol), updateProtocol, null);
            }
        }
    }
}
