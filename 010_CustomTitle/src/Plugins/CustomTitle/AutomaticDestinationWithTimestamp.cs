/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder: the constructor sets both
 * values once, and the two getters only read them back.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination
        {
            get
            {
                return this.automaticDestination;
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return this.timestamp;
            }
        }

        /// <summary>
        /// Neither argument is checked, so a null destination is stored and returned as is.
        /// </summary>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
