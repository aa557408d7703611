/*
 * Writes log messages to an optional file and to a growing DebugString property shown by the UI,
 * and lets app settings switch diagnostic categories on or off. Warn, Debug and Diag all go
 * through AppendLine. AppendLine takes a write lock, formats the line, and appends it to the file
 * named by ToFile. Before the first line it writes a header once through FirstCheck. When asked,
 * it also adds the line to DebugString and calls the UI callback. Diag reads each category's
 * "Diag_" setting on first use and caches the result. The file also defines mouse button values
 * whose drag variants combine as flags, for example left plus right is 3.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.IO;
using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    //==============================================================================================
    /// <summary>
    /// A super basic object that can be instantiated and used as arguments to a call
    /// for log entries.
    /// </summary>
    public class WPFLog : Common.Interfaces.ILog
    {
        /// <summary>
        /// Called after DebugString grows so the UI can refresh. It may be null, in which case only
        /// the string changes.
        /// </summary>
        private Action uiUpdateAction;

        /// <summary>
        /// Makes AppendLine exclusive across threads. The same object is also taken as a Monitor
        /// lock around the file write.
        /// </summary>
        private ReaderWriterLockSlim Lock;

        /// <summary>
        /// Caches category to enabled flag after the first Diag call for that category, and is also
        /// the lock for its own access. Settings changes after that first lookup are not seen by
        /// Diag.
        /// </summary>
        private Dictionary<string, bool> DiagSectionEnables;

        /// <summary>
        /// Stays true until FirstCheck has run once.
        /// </summary>
        private bool FirstLog;
        /// <summary>
        /// Set from ShowAllDiags and decides whether enabled Diag messages also reach DebugString;
        /// Warn and Debug always do.
        /// </summary>
        private bool IsShowDiagsInWindow;

        //------------------------------------------------------------------------------------------
        public string ToFile { get; set; }
        //------------------------------------------------------------------------------------------
        public string DebugString
        {
            get;
            set;
        }
        //------------------------------------------------------------------------------------------
        public WPFLog(Action uiUpdateAction)
        {
            bool showAllDiags = false;
            // A missing setting parses as "false", and text that fails to parse leaves the field
            // at its default of false.
            if (Boolean.TryParse(ConfigurationManager.AppSettings["ShowAllDiags"] ?? "false",
                                out showAllDiags))
                IsShowDiagsInWindow = showAllDiags;

            // When BasicLog is absent, ToFile stays null and no file output happens until ToFile
            // is set.
            string basicLog = System.Configuration.ConfigurationManager.AppSettings["BasicLog"];
            if (basicLog != null)
                ToFile = basicLog;
            FirstLog = true;
            this.uiUpdateAction = uiUpdateAction;
            DebugString = string.Empty;

            Lock = new ReaderWriterLockSlim();

            DiagSectionEnables = new Dictionary<string, bool>();
        }
        //------------------------------------------------------------------------------------------
        public void Warn(string msg, params object[] args)
        {
            AppendLine(true, "WARN: " + msg, args);
        }
        //------------------------------------------------------------------------------------------
        public void Debug(string msg, params object[] args)
        {
            AppendLine(true, msg, args); 
        }
        //------------------------------------------------------------------------------------------
        public void Diag(string category, string msg, params object[] args)
        {
            lock (DiagSectionEnables)
            {
                if (DiagSectionEnables.ContainsKey(category) == false)
                {
                    // reads setting from App.Settings.  If 1 then the category is logged
                    string categoryEnabled =
                        ConfigurationManager.AppSettings["Diag_" + category];
                    // Only the exact text "1" enables a category, so "true" or " 1" leave it off.
                    DiagSectionEnables[category] = (categoryEnabled != null) && (categoryEnabled == "1");
                }

                if (DiagSectionEnables[category] == false)
                    return;
            }

            // The category is prefixed, so Diag("Net", "up {0}", 2) logs "Net: up 2".
            AppendLine(IsShowDiagsInWindow, category + ": " + msg, args);
        }
        //------------------------------------------------------------------------------------------
        protected virtual void AppendLine(bool updateWpfProperty, string msg, params object[] args)
        {
            // The lock is held through formatting, the file write and the UI callback.
            Lock.EnterWriteLock();
            try
            {
                // A msg with braces that don't match args makes string.Format throw. The catch
                // below drops it, so that line is lost.
                string line = BasicLog.Prefix + string.Format(msg, args);

                // Write to file if user has setting file setup
                if (string.IsNullOrWhiteSpace(ToFile) == false)
                {
                    lock (Lock)
                    {
                        // Runs before the first file line so the header comes first in the file.
                        FirstCheck();

                        // Opens the file for each line. The share flags let other processes read,
                        // write, rename or delete the file while it is open.
                        using (FileStream fs = File.Open(ToFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        {
                            StreamWriter sw = new StreamWriter(fs);
                            sw.WriteLine(line);

                            // Closing the writer flushes its buffer into the stream before the
                            // using block ends.
                            sw.Close();
                            fs.Close();
                        }
                    }
                }

                // Update the WPF compoenent
                if (updateWpfProperty)
                {
                    // Each line is appended with a newline; nothing here trims DebugString.
                    DebugString += (line + Environment.NewLine);
                    if (uiUpdateAction != null)
                        uiUpdateAction();
                }
            }
            catch (Exception)
            {}
            finally
            {
                // Releases the lock even when an exception was swallowed above, so later calls are
                // not blocked.
                Lock.ExitWriteLock();
            }
        }
        //---------------------------------------------------------------------------
        private void FirstCheck()
        {
            if (FirstLog)
            {
                // Cleared before writing, so the header is attempted only once even if the append
                // fails.
                FirstLog = false;
                string logStuff = Common.LogExtensions.BeginLog(this);
                try
                {
                    if (ToFile != null)
                        File.AppendAllText(ToFile, logStuff);
                }
                catch {}
            }
        }
        //---------------------------------------------------------------------------
        public bool IsDiagCategoryEnabled(string category)
        {
            // reads setting from App.Settings.  If 1 then the category is logged
            string categoryEnabled =
                ConfigurationManager.AppSettings["Diag_" + category];
            // Unlike Diag, this reads the setting again on every call and caches nothing.
            return (categoryEnabled != null) && (categoryEnabled == "1");
        
        }
    }

    // Mouse Buttons enum
    public enum MouseButtons {LEFT = 1, RIGHT = 2, MIDDLE = 4}

    // Buttons held during a mouse drag, OR-ed together
    [Flags]
    public enum MouseDragButtons {MouseDragLeft = MouseButtons.LEFT, MouseDragRight = MouseButtons.RIGHT, MouseDragCenter = MouseButtons.MIDDLE}
}
