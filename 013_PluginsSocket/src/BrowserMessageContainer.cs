/*
 * Pairs a browser message with the time it was wrapped, so its age can be checked against a limit
 * in minutes.
 */
using System;

namespace Plugins.Socket
{
    public class BrowserMessageContainer
    {
        private readonly DateTime _createdTime;

        public BrowserMessage BrowserMessage { get; set; }

        /// <summary>
        /// An age exactly equal to the limit already counts as invalid.
        /// </summary>
        public bool IsValid =>
            DateTime.Now - _createdTime < TimeSpan.FromMinutes(Constants.OutOfRangeLimitInMinutes);

        public BrowserMessageContainer(BrowserMessage browserMessage)
        {
            BrowserMessage = browserMessage;
            _createdTime = DateTime.Now;
        }
    }
}
