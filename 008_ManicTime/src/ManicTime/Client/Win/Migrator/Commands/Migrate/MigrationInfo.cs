/*
 * Holds the lookup tables that a migration fills in as it runs: source server ids to target server
 * id strings, source timeline ids to target timelines, an int-to-string timeline key map, and an
 * optional primary source server id.
 */
using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public class MigrationInfo
    {
        private readonly Dictionary<int, string> sourceServerIdToTargetServerIdMap;
        private int? primarySourceServerId;
        private readonly Dictionary<int, ViewTimeline> sourceTimelineIdToTargetTimelineMap;
        private readonly Dictionary<int, string> timelineKeyMapping = new Dictionary<int, string>();
        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers fill and read the same map in
        /// place.
        /// </summary>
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

        /// <summary>
        /// The address of each old server by its id; server timelines are pointed at it.
        /// </summary>
        public Dictionary<int, string> TimelineKeyMapping
        {
            get { return this.timelineKeyMapping; }
        }

        /// <summary>
        /// Creates the two maps here; the timeline key map is created by its field initializer, so
        /// all three start empty and none is null.
        /// </summary>
        public MigrationInfo()
        {
            this.sourceTimelineIdToTargetTimelineMap = new Dictionary<int, ViewTimeline>();
            this.sourceServerIdToTargetServerIdMap = new Dictionary<int, string>();
        }

        /// <summary>
        /// This is the only way to change the primary id, because the property's setter is private;
        /// passing null clears it.
        /// </summary>
        public void SetPrimaryServer(int? primarySourceServerId)  
        {
            this.PrimarySourceServerId = primarySourceServerId;
        }
    }
}
