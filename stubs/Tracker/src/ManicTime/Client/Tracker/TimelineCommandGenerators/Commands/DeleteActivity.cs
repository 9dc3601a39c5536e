// Stand-in for the client's tracker: an activity taken back. This stand-in never takes one back.
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class DeleteActivity
    {
        public Guid ActivityKey { get; set; }
    }
}
