/*
 * Appends timestamped entries to a fixed log file under c:\temp, creating the folder when the
 * class is first used. A write that throws, such as when another process holds the file, is
 * retried up to ten times with a 100 ms pause.
 */
using System;
using System.IO;
using AgentTrayNorrefen.Common;
using AgentTrayNorrefen.Properties;

namespace AgentTrayNorrefen.Infrastructure
{
    public static class Logger
    {
        /// <summary>
        /// The static constructor runs before the first LogMessage call, so the folder exists
        /// before the writer opens the file.
        /// </summary>
        static Logger()
        {
            if (!Directory.Exists(@"c:\temp"))
                Directory.CreateDirectory(@"c:\temp");
        }

        public static void LogMessage(string className, string methodName, LogVerbosity logVerbosity, string message)
        {
            var successfullyAccessedLockedFile = false;
            var retryCounter = 0;
            // The loop ends on a successful write, after ten failed attempts, or at the verbosity
            // break; an entry that fails ten times is dropped without notice.
            while (!successfullyAccessedLockedFile && retryCounter < 10)
            {
                try
                {
                    //Logging is disabled above the verborsity setting
                    if (logVerbosity > Settings.Default.LogVerbostity)
                        break;

                    // Opening in append mode keeps earlier entries instead of overwriting the
                    // file.
                    const bool append = true;
                    using (var file = new StreamWriter(@"c:\temp\scaylagenttray.log", append))
                    {
                        var nowTime = DateTime.Now;
                        file.WriteLine("------------------------------------------------------------------------------");
                        file.WriteLine(string.Format("{0}: Class Name:  {1}", nowTime, className));
                        file.WriteLine(string.Format("{0}: Method Name: {1}", nowTime, methodName));
                        file.WriteLine(string.Format("{0}: Message:     {1}", nowTime, message));
                        // This is set only after all four lines are written, so if any write
                        // throws, the whole entry is retried.
                        successfullyAccessedLockedFile = true;
                    }
                }
                catch (Exception)
                {
                    retryCounter++;
                    // Ten failures wait about one second in total.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
