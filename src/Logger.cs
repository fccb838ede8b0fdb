/*
 * Keeps a static, append-only log file named mideDor.log in the temp directory. openLog must run
 * first, and messages are dropped until it does and again after closeLog. Each line has rx matches
 * masked, gets a timestamp and is flushed at once. Every I/O failure is swallowed, so logging
 * never throws to callers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace mideDor
{
    class Logger
    {
        /// <summary>
        /// The lazy match masks each whole ConvertTo-SecureString call up to its nearest
        /// "-AsPlainText -Force", so no plain-text argument is written.
        /// </summary>
        private static Regex rx = new Regex(@"(ConvertTo-SecureString .+? -AsPlainText -Force)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        
        private static StreamWriter logWriter;
        
        public static void openLog() {
            // A second call does nothing while the writer is open.
            if (logWriter == null)
            {
                try
                {
                    logWriter = File.AppendText(Path.Combine(Path.GetTempPath(), "mideDor.log"));
                    info("Starting...");
                }
                catch (Exception e) {}
            }
        }
        
        public static void closeLog() {
            try
            {
                if (logWriter != null) {
                    info("...Ending");
                    logWriter.Dispose();
                    // Setting the writer to null stops further writes and lets openLog reopen the
                    // file.
                    logWriter = null;
                }
            }
            catch (Exception e) {}
        }
        
        public static void info(String message) {
            log("INFO ", message);
        }
        
        public static void error(String message)
        {
            log("ERROR", message);
        }
        
        public static void log(String level, String message)
        {
            try
            {
                if (logWriter != null && message != null) {
                    message = rx.Replace(message, "******");
                    // Uses local time, time first and then the long date, followed by the padded
                    // level tag so INFO and ERROR line up.
                    logWriter.WriteLine(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString() + " " + level + ": " + message);
                    logWriter.Flush();
                }
            }
            catch (Exception e) {}
        }
    }
}
