/*
 * String error codes attached to the validation exceptions thrown when a timeline update breaks a
 * constraint. Each code uses the "TimelineConstraint/" prefix so callers can tell these failures
 * apart.
 */
namespace Shared.Storage.Timelines
{
	public class TimelineConstraintErrorCodes
	{
        public static readonly string MissingEnvironmentId = "TimelineConstraint/MissingEnvironmentId";
        public static readonly string SchemaNotAllowed = "TimelineConstraint/SchemaNotAllowed";
        public static readonly string MaxEnvironmentCountExceeded = "TimelineConstraint/MaxEnvironmentCountExceeded";
        public static readonly string DuplicateTimelineSchema = "TimelineConstraint/DuplicateTimelineSchema";
    }
}
