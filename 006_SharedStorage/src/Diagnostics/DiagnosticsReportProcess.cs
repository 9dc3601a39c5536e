/*
 * Snapshot of a process's start time, handle and thread counts, memory sizes and processor time.
 */
using System;
using System.Diagnostics;
using Finkit.ManicTime.Shared.Logging;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportProcess
    {
        public DateTime StartTime { get; }

        public int HandleCount { get; }

        public int ThreadCount { get; }

        public long WorkingSet { get; }

        public long PrivateMemorySize { get; }

        public long VirtualMemorySize { get; }

        public TimeSpan TotalProcessorTime { get; }

        /// <summary>
        /// All values are read once at construction, so the record does not change as the process
        /// keeps running.
        /// </summary>
        private DiagnosticsReportProcess(Process process)
        {
            StartTime = process.StartTime;
            HandleCount = process.HandleCount;
            ThreadCount = process.Threads.Count;
            WorkingSet = process.WorkingSet64;
            PrivateMemorySize = process.PrivateMemorySize64;
            VirtualMemorySize = process.VirtualMemorySize64;
            TotalProcessorTime = process.TotalProcessorTime;
        }

        public static DiagnosticsReportProcess Create(Process process)
        {
            // Reading Process properties can throw, for instance when the process has exited or
            // access is denied; any such error is logged and the section becomes null instead of
            // failing the whole report.
            try
            {
                return process != null ? new DiagnosticsReportProcess(process) : null;
            }
            catch(Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
