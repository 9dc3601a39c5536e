using System.Collections.Concurrent;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The links found on a server's timelines, kept by server, timeline key and link rel so that
    /// later calls can skip looking them up.
    /// </summary>
    public class UrlCache
    {
        private readonly ConcurrentDictionary<(string ServerUrl, string TimelineKey, string Rel), string> _timelineUrls = new ConcurrentDictionary<(string, string, string), string>();

        /// <summary>
        /// Null when no link is kept.
        /// </summary>
        public string GetTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            return _timelineUrls.TryGetValue((serverUrl, timelineKey, rel), out var url) ? url : null;
        }

        public void AddTimelineUrl(string serverUrl, string timelineKey, string rel, string url)
        {
            _timelineUrls[(serverUrl, timelineKey, rel)] = url;
        }

        public void RemoveTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            _timelineUrls.TryRemove((serverUrl, timelineKey, rel), out _);
        }
    }
}
