/*
 * Writes timestamped log lines to the text file named by the "BasicLog" app setting, and writes
 * nothing when that setting is absent. Warn, Debug and Diag first emit a one-time banner through
 * FirstCheck. They then prefix the message with thread and time and hand it to AppendLine. Diag
 * lines pass only for categories whose "Diag_<category>" setting exists and is not "0", and that
 * decision is cached per instance in DiagSections or DiagSkips. All file access takes one static
 * lock, so appends from every instance in the process are serialized.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;

using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    [IOCBinder(typeof(ILog))]
    public class BasicLog : ILog
    {
        public string ToFile { get; set; }
        private HashSet<string> DiagSections;
        private HashSet<string> DiagSkips;
        private static readonly Object Lock = new Object();  

        private bool FirstLog;

        private static ILog defaultLog;

        /// <summary>
        /// DefaultLog
        /// </summary>
        public static ILog Default
        {
            get
            {
                // Created lazily on first access with the parameterless constructor, so
                // configuration is read at that moment.
                if (defaultLog == null)
                {
                    defaultLog = new BasicLog();
                }

                return defaultLog;
            }
        }

        public static string Prefix
        {
            get
            {
                // Unnamed threads show their managed id, giving a prefix shaped like
                // "[Thd#7,HH:mm:ss.fff] " with local time filled in.
                string threadName = Thread.CurrentThread.Name == null ? "Thd#" + Thread.CurrentThread.ManagedThreadId : Thread.CurrentThread.Name;
                return string.Format("[{1},{0:HH:mm:ss.fff}] ", DateTime.Now, threadName);
            }
        }

        [IOCConstructor]
        public BasicLog()
        {
            FirstLog = true;
            var logFile = ConfigurationManager.AppSettings["BasicLog"];

            if (logFile != null)
            {
                ToFile = logFile;
                // The configured path is passed through ReplaceSpecialCharacters before any other
                // use.
                ToFile = this.ReplaceSpecialCharacters(ToFile);

                // Create the directory if needed
                int index = ToFile.LastIndexOf('\\');

                // Everything before the last backslash is the folder; a bare file name gives an
                // empty folder.
                string logPath = index >= 0 ? ToFile.Remove(index) : string.Empty;

                // The folder is only created when the path has at least one backslash-terminated
                // part and ends in .log, .LOG or .Log. Any other name is used as given.
                if (Regex.IsMatch(ToFile, @"^(.*\\)+.*\.(Log|LOG|log)$"))
                {
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }
                }

            }

            DiagSections = new HashSet<string>();
            DiagSkips = new HashSet<string>();



        }

        /// <summary>
        /// Warm messags are visible all the time
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(string msg, params object[] args)
        {
            FirstCheck();

            var line = Prefix + "<WARN>" + string.Format(msg, args);
            AppendLine(line);
        }

        /// <summary>
        /// Debug messages are visible all the time
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Debug(string msg, params object[] args)
        {
            FirstCheck();

            var line = Prefix + "<Log>" + string.Format(msg, args);
            AppendLine(line);
        }

        public void Diag(string category, string msg, params object[] args)
        {
            FirstCheck();

            // DiagSections also serves as the lock for both caches, so each category's setting is
            // read from configuration at most once per instance.
            lock (DiagSections)
            {
                if (DiagSkips.Contains(category))
                {
                    return;
                }

                if (!DiagSections.Contains(category))
                {
                    // A missing setting, or "0", disables the category for the life of this
                    // instance; later changes to the configuration are not seen here.
                    var logLevel = ConfigurationManager.AppSettings["Diag_" + category];

                    if (logLevel != null && logLevel != "0")
                    {
                        DiagSections.Add(category);
                    }
                    else
                    {
                        DiagSkips.Add(category);
                        return;
                    }

                }
            }

            var line = Prefix + "<" + category + ">" + string.Format(msg, args);
            AppendLine(line);
        }

        protected virtual void AppendLine(string line)
        {
            // Without a configured file, every message is dropped.
            if (string.IsNullOrWhiteSpace(ToFile))
            {
                return;
            }

            // The lock is static, so appends from every instance are serialized.
            lock (Lock)
            {
                File.AppendAllText(ToFile, line + Environment.NewLine);
            }
            
        }

        /// <summary>
        /// DeleteLogFile
        /// 
        /// This is only for testing so we can start with a fresh
        /// log file.
        /// </summary>
        public void DeleteLogFile()
        {
            if (System.IO.File.Exists(ToFile))
            {
                lock (Lock)
                {
                    System.IO.File.Delete(ToFile);
                }
            }
        }

        /// <summary>
        /// ReadLogFile
        /// 
        /// This is only for testing so we can read our log file.
        /// </summary>
        public string ReadLogFileText()
        {
            string result = "";
            if (System.IO.File.Exists(ToFile))
            {
                lock (Lock)
                {
                    result = System.IO.File.ReadAllText(ToFile);
                }
            }
            return result;
        }

        private void FirstCheck()
        {
            // Runs only on the first logging call of this instance. FirstLog is cleared before the
            // banner is written, so a failed banner is not retried.
            if (FirstLog)
            {
                FirstLog = false;
                var banner = this.BeginLog();

                if (string.IsNullOrWhiteSpace(ToFile))
                {
                    return;
                }

                // AppendLine takes the same lock again; Monitor allows re-entry on the same
                // thread.
                lock (Lock)
                {
                    try
                    {
                        this.AppendLine(banner);
                    }
                    catch
                    {
                        // Can fail first trys
                    }

                }

            }

        }

        /// <summary>
        /// Unlike Diag, this reads configuration on every call and uses no cache.
        /// </summary>
        public bool IsDiagCategoryEnabled(string category)
        {
            var logLevel = ConfigurationManager.AppSettings["Diag_" + category];

            return (logLevel != null && logLevel != "0");
        }
    }
}
