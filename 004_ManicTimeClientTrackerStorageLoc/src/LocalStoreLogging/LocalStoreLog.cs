/*
 * Appends local store log entries to a rolling file asynchronously. Each entry becomes one line
 * holding the entry's type name and its JSON form, built by the application log line formatter.
 * Start and stop entries carry the current application's information. When the configured maximum
 * file size is zero or negative, no file is created and every add call silently does nothing.
 */
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Logging.LogEntries;
using Finkit.ManicTime.Shared.SystemInformation;
using Newtonsoft.Json;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class LocalStoreLog
    {
        readonly AsyncRollingFile _file;

        public LocalStoreLog(string filePath, string tempPath, int maxFileSizeInMb, int maxOldFileCount)
        {
            // A non-positive size disables logging: _file stays null, and AddAsync checks for
            // that.
            if (maxFileSizeInMb > 0)
            {
                _file = new AsyncRollingFile(filePath, 7, maxOldFileCount, maxFileSizeInMb, tempPath, ApplicationLog.WriteError);
            }
        }

        public void AddStartAsync()
        {
            AddAsync(LogEntryType.Info, CreateStart());
        }

        public void AddStopAsync()
        {
            AddAsync(LogEntryType.Info, CreateStop());
        }

        public void AddAsync(LogEntryType level, object entry)
        {
            // Null entries are skipped as well, because entry.GetType() below would otherwise
            // throw.
            if (_file == null || entry == null)
            {
                return;
            }

            // An explicit CRLF ends each entry, so every entry takes exactly one line in the file.
            _file.AppendAsync($"{ApplicationLogLineFormatter.FormatLine(level, null, entry.GetType().Name, JsonConvert.SerializeObject(entry, JsonSettings.Default))}\r\n");
        }

        StopLogEntry CreateStop()
        {
            return new StopLogEntry(SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion.ToString());
        }

        StartLogEntry CreateStart()
        {
            return new StartLogEntry(SystemInfo.Current);
        }
    }
}
