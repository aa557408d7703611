/*
 * Tracks which files the application has open and keeps a most-recent-first list of recently used
 * paths in the settings store between sessions. Open updates both lists, opens the file and
 * returns a handle whose stream is a NotifyingStream wrapping the FileStream. Disposing that
 * handle takes the path out of OpenFiles. MaxCount caps RecentFiles, SaveToSettings writes both
 * out, and the importing constructor reads them back. FilteredFiles gives a view of RecentFiles
 * narrowed by the regular expression set through Filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Common;
using Common.Interfaces;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using WindowsCommon.Interfaces;

namespace Infrastructure.FileManager
{
    /// <summary>
    /// The shared creation policy gives every importer the same instance, and so the same lists.
    /// </summary>
    [Export(typeof(IFileManager)), PartCreationPolicy(CreationPolicy.Shared)]
    public class FileManager : IFileManager
    {
        private const string settingMaxCount = "RecentFiles.MaxCount";
        private const string settingGroup = "RecentFiles.FileList";

        #region MEF Imports
        private ISettingsManager SettingsManager;
        private IEventAggregator Eventor;
        private IServiceLocator ServiceLocator;
        private IAsyncStub Async;
        private ILog Logger { get; set; }
        /// <summary>
        /// Maps each stream that Open hands out to the path it was opened from.
        /// </summary>
        private Dictionary<Stream, string> StreamDictionary { get; set; }
        #endregion

        #region IFileManager Implementation
        private Regex regex;
        private int _MaxCount;
        /// <summary>
        /// Raising the value leaves the list alone; lowering it from 10 to 3 while 5 paths are
        /// listed removes indexes 4 and 3.
        /// </summary>
        public int MaxCount
        {
            get { return _MaxCount; }
            set
            {
                // The oldest entries, at the end of the list, are dropped first.
                if (value < _MaxCount && (RecentFiles.Count > value))
                    while (RecentFiles.Count > value)
                        RecentFiles.RemoveAt(RecentFiles.Count - 1);
                _MaxCount = value;
            }
        }

        public int Count { get { return RecentFiles.Count; } }

        private ObservableCollection<string> _OpenFiles;
        public ObservableCollection<string> OpenFiles { get { return _OpenFiles; } }

        private ObservableCollection<string> _RecentFiles;
        public ObservableCollection<string> RecentFiles { get { return _RecentFiles; } }

        public ObservableCollection<string> FilteredFiles
        {
            get
            {
                // Builds a new collection on each read, so a returned collection does not follow
                // later changes. Without a Filter the pattern matches any non-empty path.
                return new ObservableCollection<string>(RecentFiles.Where(f => this.regex.IsMatch(f)));
            }
        }

        private ObservableCollection<string> _FilteredFiles;
        private string filter;
        /// <summary>A regular expression that FilteredFiles' paths match.</summary>
        public string Filter
        {
            get { return filter; }
            // An invalid pattern makes the Regex constructor throw after filter is assigned, so
            // regex keeps the previous pattern.
            set { filter = value; regex = new Regex(string.IsNullOrEmpty(value) ? "." : value); }
        }

        /// <summary>
        /// Chains to the parameterless constructor so the collections exist before LoadFromSettings
        /// fills RecentFiles.
        /// </summary>
        [ImportingConstructor]
        public FileManager(ISettingsManager manager, IEventAggregator eventAggregator, IServiceLocator serviceLocator, IAsyncStub async, ILog log) : this()
        {
            this.Logger = log;

            this.SettingsManager = manager;
            this.Eventor = eventAggregator;
            this.ServiceLocator = serviceLocator;
            this.Async = async;

            LoadFromSettings();
        }

        /// <summary>
        /// Leaves the imported services unset, and SaveToSettings returns without writing when the
        /// settings manager is missing.
        /// </summary>
        public FileManager()
        {
            this.Logger = Common.NullLog.Default;

            this.regex = new Regex(".");

            StreamDictionary = new Dictionary<Stream, string>();
            this._FilteredFiles = new ObservableCollection<string>();
            this._RecentFiles = new ObservableCollection<string>();
            this._OpenFiles = new ObservableCollection<string>();
        }

        /// <summary>
        /// Returns null, after telling the user, when the file is already open.
        /// </summary>
        public IFileHandle Open(string filepath, FileMode mode)
        {
            bool alreadyOpen = false;
            // alreadyOpen is read after this call, so the lambda has to have finished by the time
            // SyncExecute returns.
            Async.SyncExecute(() =>
            {
                // A new path goes to the front, and a listed path that isn't open moves there, so
                // opening c with [a, b, c] gives [c, a, b]; a path that is already open stops
                // here.
                if (!RecentFiles.Contains(filepath))
                    RecentFiles.Insert(0, filepath);
                else if (!OpenFiles.Contains(filepath))
                {
                    RecentFiles.Move(RecentFiles.IndexOf(filepath), 0);
                }
                else
                {
                    ShowAlreadyOpen();
                    alreadyOpen = true;
                    return;
                }
                OpenFiles.Add(filepath);
                // Trimming comes after the insert, so the oldest entry falls off once the cap is
                // passed.
                while (RecentFiles.Count > MaxCount)
                    RecentFiles.RemoveAt(RecentFiles.Count - 1);
            });
            if (alreadyOpen)
                return null;

            FileStream stream;
            try
            {
                stream = System.IO.File.Open(filepath, mode);
            }
            catch
            {
                // No file was opened, so the path is neither open nor recent.
                Async.SyncExecute(() =>
                {
                    OpenFiles.Remove(filepath);
                    RecentFiles.Remove(filepath);
                });
                // Rethrows the original exception with its stack trace after the lists are rolled
                // back.
                throw;
            }
            // NotifyingStream is exported non-shared, so each call gets its own wrapper for this
            // FileStream.
            NotifyingStream notifyingStream = ServiceLocator.GetInstance<NotifyingStream>();
            notifyingStream.Stream = stream;
            this.StreamDictionary.Add(notifyingStream, filepath);

            // The path stays in OpenFiles, and a second Open of it returns null, until this handle
            // is disposed.
            return new FileHandle(this, notifyingStream, filepath);
        }

        /// <summary>
        /// Kept apart from Open's lambda so that Open runs where WPF is missing (the tests, under
        /// Mono), as long as no file is opened twice.
        /// </summary>
        private static void ShowAlreadyOpen()
        {
            MessageBox.Show("That file is already open.");
        }
        #endregion

        public void SaveToSettings()
        {
            if (this.SettingsManager == null)
                return;
            SettingsManager.ApplySetting(settingMaxCount, MaxCount.ToString());
            ISettingsGroup group = SettingsManager.GetGroup(settingGroup);
            // Clearing first drops numbered entries left over from a longer list.
            group.ClearSettings();
            int i = 1;
            // Entries are saved oldest first: for [c, b, a], a is saved as "1" and c as "3".
            foreach (var file in RecentFiles.Reverse())
            {
                group.ApplySetting(i.ToString(), file);
                i++;
            }
        }

        private void LoadFromSettings()
        {
            // Unless both settings are present, nothing is loaded and MaxCount keeps its current
            // value.
            var maxCountSetting = SettingsManager.GetSetting(settingMaxCount);
            if (maxCountSetting == null)
                return;
            var group = SettingsManager.GetGroup(settingGroup);
            if (group == null)
                return;
            // A stored count that isn't an integer makes int.Parse throw, which fails
            // construction.
            this.MaxCount = int.Parse(maxCountSetting.Value);
            // Appending the settings in reverse puts the last one returned at index 0.
            foreach (var s in group.GetSettings().Reverse())
                RecentFiles.Add(s.Value);
        }
    }
}
