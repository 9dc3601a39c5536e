/*
 * Remembers one document per application window, so a repeated lookup for the same window can skip
 * the jump-list search. A lookup that does not match the cached entry clears the cache and resets
 * the retry count. Each failed jump-list retry also clears the cache and counts up, and more than
 * 20 counts as exceeded.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        internal class CacheEntry : DocumentCache
        {
            public CacheEntry(ApplicationInfo ai, DocumentInfo di, DocumentCacheOption op)
                : base(ai, di, op)
            {
                Handle = ai.MainWindowHwnd;
            }
            
            private IntPtr _hWnd;

            public IntPtr Handle
            {
                get => _hWnd;
                set => _hWnd = value;
            }
            
            /// <summary>
            /// Matches only when a document is held, the window handle is the cached one, and the
            /// base validity check passes.
            /// </summary>
            public bool MatchesApplication(ApplicationInfo ai)
            {
                if (!HasDocument)
                    return false;

                return _hWnd == ai.MainWindowHwnd && base.IsValid(ai);
            }
        }
        
        private CacheEntry _documentCache;

        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _documentCache = new CacheEntry(applicationInfo, documentInfo, DocumentCacheOption.All);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_documentCache == null)
                return null;

            if (_documentCache.MatchesApplication(applicationInfo))
                return _documentCache.Document;

            _documentCache = null;
            _retryCount = 0;
            return null;
        }

        /// <summary>
        /// The 20th increment still returns false and the 21st returns true; with incrementCounter
        /// false the method only reports. The count resets only when GetOrClearFromCache finds a
        /// cached entry that does not match. With nothing cached it returns null and keeps the
        /// count.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _documentCache = null;
                _retryCount += 1;
            }

            return _retryCount > 20;
        }
    }
}
