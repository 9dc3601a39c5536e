using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public class MigrationInfo
    {
        private readonly Dictionary<int, string> sourceServerIdToTargetServerIdMap;
        private int? primarySourceServerId;
        private readonly Dictionary<int, ViewTimeline> sourceTimelineIdToTargetTimelineMap;
        public Dictionary<int, string> SourceServerIdToTargetServerIdMap
        {
            get { return this.sourceServerIdToTargetServerIdMap; }
        }

        public int? PrimarySourceServerId
        {
            get { return this.primarySourceServerId; }
            private set { this.primarySourceServerId = value; }
        }

        public Dictionary<int, ViewTimeline> SourceTimelineIdToTargetTimelineMap  
        {
            get { return this.sourceTimelineIdToTargetTimelineMap; }
        }

        public MigrationInfo()
        {
            this.sourceTimelineIdToTargetTimelineMap = new Dictionary<int, ViewTimeline>();
            this.sourceServerIdToTargetServerIdMap = new Dictionary<int, string>();
        }

        /// <summary>
        /// Null is accepted and clears any primary server set before.
        /// </summary>
        public void SetPrimaryServer(int? primarySourceServerId)  
        {
            this.PrimarySourceServerId = primarySourceServerId;
        }
    }
}
