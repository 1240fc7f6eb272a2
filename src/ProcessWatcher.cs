/*
 * Answers from the operating system whether the client process still runs; a process id that
 * does not exist, or a process that has exited, is not running.
 */
using System;
using System.Diagnostics;

namespace NationalInstruments.UDC.Engagement
{
    internal class ProcessWatcher : IProcessWatcher
    {
        public ProcessWatcher(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; }

        public bool IsProcessRunning
        {
            get
            {
                try
                {
                    using (var process = Process.GetProcessById(ProcessId))
                    {
                        return !process.HasExited;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }
    }
}
