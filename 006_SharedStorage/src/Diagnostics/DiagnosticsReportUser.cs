/*
 * Copies a server user's id, type, username, name, nullable active status and update time into an
 * immutable diagnostics record.
 */
using System;
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportUser
    {
        public int UserId { get; }

        public string UserType { get; }

        public string Username { get; }

        public string Name { get; }

        public int? ActiveStatus { get; }

        public DateTime UpdatedUtcTime { get; }

        private DiagnosticsReportUser(ServerUser user)
        {
            UserId = user.UserId;
            UserType = user.UserType;
            Username = user.Username;
            Name = user.Name;
            ActiveStatus = user.ActiveStatus;
            UpdatedUtcTime = user.UpdatedUtcTime;
        }

        public static DiagnosticsReportUser Create(ServerUser user)
        {
            // Returns null for a null user, so the Users array keeps null entries in place instead
            // of throwing.
            if (user != null)
                return new DiagnosticsReportUser(user);
            return null;
        }
    }
}
