using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// What the active-time report needs of an activity; times are local.
    /// </summary>
    public class ActiveTimeActivity
    {
        public string Name { get; set; }
        public int? GroupListId { get; set; }
        public bool? IsActive { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
