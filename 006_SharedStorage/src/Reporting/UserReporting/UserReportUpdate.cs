/*
 * One change set for a user report: a timestamp, the users to create and the users to update, and
 * the integer ids of the users to delete, all fixed at construction.
 */
namespace Shared.Storage.Reporting.UserReporting
{
    public class UserReportUpdate
    {
        public RandomSequence Timestamp { get; }

        public ReportUser[] CreateUsers { get; }

        public ReportUser[] UpdateUsers { get; }

        public int[] DeleteUsers { get; }

        public UserReportUpdate(RandomSequence timestamp, ReportUser[] createUsers, ReportUser[] updateUsers, int[] deleteUsers)
        {
            Timestamp = timestamp;
            CreateUsers = createUsers;
            UpdateUsers = updateUsers;
            DeleteUsers = deleteUsers;
        }
    }
}
