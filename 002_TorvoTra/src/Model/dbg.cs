/*
 * Keeps the client's diagnostics in static state that other code reads. Show appends a timestamped
 * line to debugString under logLock, sets debugChanged and appends the same line to ClientLog.txt.
 * Agent output arrives on the process's event threads and goes to a separate buffer and to
 * AgentLog.txt; it is copied into AgentdebugString only when RefreshAgentDebug is called.
 * UpdateNetworkStats keeps the previous sample's counters and time, so each call turns the
 * difference into KB/s per interface. The tick factors and flags are plain public fields with no
 * locking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace norrefen.Model
{
    /// <summary>
    /// The client's diagnostics: the client log (ClientLog.txt and the buffer the debug window shows),
    /// the agent's output, the network counters and the timer factors of the main window.
    /// </summary>
    public static class dbg
    {
        /// <summary>
        /// Guards debugString and debugChanged. agentLog is locked on itself instead, so client
        /// logging and agent logging never wait on each other.
        /// </summary>
        private static readonly object logLock = new object();
        private static readonly StringBuilder agentLog = new StringBuilder();
        private static Process agentProcess;
        /// <summary>
        /// Byte counters from the previous sample, kept in the same index order as nicArr; both are
        /// null until the first sample.
        /// </summary>
        private static long[] lastSent, lastReceived;
        private static DateTime lastSample;

        public static string debugString = "";
        /// <summary>
        /// Show, ClearDebug and AgentOutput set these flags to true; nothing in this class ever
        /// sets them back to false.
        /// </summary>
        public static bool debugChanged;
        public static string AgentdebugString = "";
        public static bool AgentdebugChanged;

        public static bool POP3Ready;
        public static bool activeReceiving;

        // SystemTimer1 ticks every 3 seconds; these count ticks
        public static int idleHeartBeatFactor = 3;
        /// <summary>
        /// With 3-second ticks, a factor of 3 means every 9 seconds and 1 means every 3 seconds;
        /// the serialization factors mean every 300 seconds when idle (100 ticks) and every 60
        /// seconds when active (20 ticks).
        /// </summary>
        public static int activeHeartBeatFactor = 1;
        public static int idleSerializationFactor = 100;
        public static int activeSerializationFactor = 20;
        public static int POP3UiRefreshFactor = 10;
        public static int OutboxUiRefreshFactor = 10;
        public static int SentUiRefreshFactor = 10;

        // KB/s per network interface, in the order of nicArr
        public static NetworkInterface[] nicArr;
        public static long[] glUpRate = new long[0];
        public static long[] glDownRate = new long[0];
        public static long[] glPeakUpRate = new long[0];
        public static long[] glPeakDownRate = new long[0];

        public static string NorrefenBugReport = "support@norrefen.net";

        /// <summary>
        /// The agent process; its stdout and stderr go to the agent log.
        /// </summary>
        public static Process AgentProcess
        {
            get { return agentProcess; }
            set
            {
                agentProcess = value;
                // This only attaches the handlers; no lines arrive until asynchronous output and
                // error reading has been started on the process.
                if (value != null)
                {
                    value.OutputDataReceived += (s, e) => AgentOutput(e.Data);
                    value.ErrorDataReceived += (s, e) => AgentOutput(e.Data);
                }
            }
        }

        public static void Show(string message)
        {
            Show(message, "");
        }

        public static void Show(string message, string title)
        {
            // Each line has the form "yyyy-MM-dd HH:mm:ss [title] message" followed by a newline,
            // so lines can be joined directly; an empty title gives "[]".
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, title, message, Environment.NewLine);
            lock (logLock)
            {
                debugString += line;
                debugChanged = true;
                try
                {
                    // The folder is created on every call so the append never fails for a missing
                    // folder; any other write error is swallowed, and the line is then kept only
                    // in memory.
                    Directory.CreateDirectory(NorrefenGlobals.NorrefenDataPath());
                    File.AppendAllText(Path.Combine(NorrefenGlobals.NorrefenDataPath(), "ClientLog.txt"), line);
                }
                catch (Exception)
                {
                    // the log must never stop the client
                }
            }
        }

        public static void ShowUser(string message)
        {
            ShowUser(message, "Norrefen");
        }

        public static void ShowUser(string message, string title)
        {
            Show(message, title);
            // The log line is written before MessageBox.Show, which blocks until the user closes
            // the box.
            System.Windows.MessageBox.Show(message, title);
        }

        public static void ClearDebug()
        {
            lock (logLock)
            {
                debugString = "";
                debugChanged = true;
            }
        }

        private static void AgentOutput(string line)
        {
            // The process events pass null when a stream closes, so null is skipped instead of
            // being logged as an empty line.
            if (line == null)
                return;
            lock (agentLog)
            {
                agentLog.AppendLine(line);
                AgentdebugChanged = true;
                try
                {
                    File.AppendAllText(Path.Combine(NorrefenGlobals.NorrefenDataPath(), "AgentLog.txt"), line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void RefreshAgentDebug()
        {
            lock (agentLog)
            {
                AgentdebugString = agentLog.ToString();
            }
        }

        public static void ClearAgentDebug()
        {
            lock (agentLog)
            {
                agentLog.Length = 0;
                AgentdebugString = "";
            }
        }

        /// <summary>
        /// Samples the interfaces' byte counters and updates the current and peak rates.
        /// </summary>
        public static void UpdateNetworkStats()
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                DateTime now = DateTime.Now;
                long[] sent = nics.Select(n => n.GetIPv4Statistics().BytesSent).ToArray();
                long[] received = nics.Select(n => n.GetIPv4Statistics().BytesReceived).ToArray();
                // On the first call, or when the number of interfaces changes, the rate arrays are
                // recreated as zeros and only a baseline is recorded; rates appear from the next
                // call.
                if (nicArr == null || nicArr.Length != nics.Length)
                {
                    glUpRate = new long[nics.Length];
                    glDownRate = new long[nics.Length];
                    glPeakUpRate = new long[nics.Length];
                    glPeakDownRate = new long[nics.Length];
                }
                else
                {
                    // The byte difference is divided by 1024 in whole numbers before being divided
                    // by the elapsed seconds. Example: 2,048,000 more bytes over 2 seconds gives
                    // 2000, then 1000 KB/s. A counter that went down is clamped to 0, and the
                    // elapsed time is kept at 1 ms or more to avoid dividing by zero.
                    double seconds = Math.Max((now - lastSample).TotalSeconds, 0.001);
                    for (int i = 0; i < nics.Length; i++)
                    {
                        glUpRate[i] = (long)(Math.Max(sent[i] - lastSent[i], 0) / 1024 / seconds);
                        glDownRate[i] = (long)(Math.Max(received[i] - lastReceived[i], 0) / 1024 / seconds);
                        glPeakUpRate[i] = Math.Max(glPeakUpRate[i], glUpRate[i]);
                        glPeakDownRate[i] = Math.Max(glPeakDownRate[i], glDownRate[i]);
                    }
                }
                // The baseline changes only after every counter has been read; if a read throws,
                // the old baseline stays for the next call.
                nicArr = nics;
                lastSent = sent;
                lastReceived = received;
                lastSample = now;
            }
            catch (Exception exc)
            {
                Show(exc.Message, "UpdateNetworkStats");
            }
        }

        public static void logSystemInfo()
        {
            Show(string.Format("OS {0}, {1} processors, CLR {2}, machine {3}, 64-bit process {4}",
                Environment.OSVersion, Environment.ProcessorCount, Environment.Version, Environment.MachineName, Environment.Is64BitProcess), "System info");
        }

        public static void logbandwidth()
        {
            if (nicArr == null)
                return;
            for (int i = 0; i < nicArr.Length; i++)
            {
                Show(string.Format("{0}: up {1} KB/s, down {2} KB/s, peak up {3} KB/s, peak down {4} KB/s",
                    nicArr[i].Name, glUpRate[i], glDownRate[i], glPeakUpRate[i], glPeakDownRate[i]), "Bandwidth");
            }
        }

        /// <summary>
        /// Logs the data folders and checks that they can be written; 0 when they can.
        /// </summary>
        public static int logEnvironment()
        {
            try
            {
                // Each folder is created, shown to be writable by writing and deleting probe.tmp,
                // then logged. The first failure ends the loop and returns -1, so later folders go
                // unchecked.
                foreach (string dir in new[] { NorrefenGlobals.NorrefenDataPath(), NorrefenGlobals.ClientPath(), NorrefenGlobals.AgentPath() })
                {
                    Directory.CreateDirectory(dir);
                    string probe = Path.Combine(dir, "probe.tmp");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    Show(dir, "Data folder");
                }
                return 0;
            }
            catch (Exception exc)
            {
                Show(exc.ToString(), "logEnvironment");
                return -1;
            }
        }
    }
}
