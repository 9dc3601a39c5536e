/*
 * Log entry for a batch of timeline commands. The command kind is stored as its enum text, and
 * each command is wrapped with its runtime class name so the serialized output shows which class
 * each entry came from.
 */
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCreated
    {
        public string TimelineCommandType { get; set; }
        public CommandBatchCommand[] Commands { get; set; }

        public CommandBatchCreated(
            TimelineCommandType timelineCommandType,
            IEnumerable<object> commands)
        {
            TimelineCommandType = timelineCommandType.ToString();
            // GetType().Name gives the class name without its namespace. ToArray reads the
            // sequence once, and a null element throws here.
            Commands = commands
                .Select(c => new CommandBatchCommand { CommandType = c.GetType().Name, Command = c })
                .ToArray();
        }
    }
}
