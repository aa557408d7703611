/*
 * Exposes the recent-file list from an IFileManager as display strings, shortening long paths to
 * the path's root, an ellipsis and the path's tail. The constructor copies the manager's list once
 * into OriginalFiles. Each later change to MaxFileLength rebuilds the shown collection in place,
 * so bindings to Files get clear and add notifications rather than a new collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;

using System.Windows;

using WindowsCommon;
using WindowsCommon.Interfaces;

namespace Infrastructure.ViewModels{
    [Export]
    public class RecentFilesViewModel : PrismBurnViewModel
    {
        #region Private Members

        private readonly IFileManager RecentFilesManager;
        private int maxLength;
        private ObservableCollection<String> TruncatedFiles;
        private Queue<String> OriginalFiles;
        #endregion

        #region Property Handling

        public int MaxFileLength
        {
            get { return maxLength; }
            // Setting this to 0 turns truncation off. Every set rebuilds all entries, even when
            // the value is unchanged.
            set
            {
                maxLength = value;
                UpdateTruncatedFiles();
            }
        }

       public ObservableCollection<String> Files
       {
           get { return TruncatedFiles; }
       } 

        #endregion

        #region Command Handling

        public RelayCommand Command
        {
            get { return new RelayCommand(_=> { MessageBox.Show("RecentFilesCommand"); } ); }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Initializes a new instance of the RecentFilesViewModel class.
        /// </summary>
        [ImportingConstructor]
        public RecentFilesViewModel(IFileManager filesManager)     
        {
            RecentFilesManager = filesManager;
            OriginalFiles = new Queue<string>(filesManager.RecentFiles);
            TruncatedFiles = new ObservableCollection<string>();

            UpdateTruncatedFiles();
        }



 
        #endregion

        #region Support Code

        private void UpdateTruncatedFiles()
        {
            //Clear files
            TruncatedFiles.Clear();

            //Convert files
            foreach (var file in OriginalFiles)
            {
               TruncatedFiles.Add(Truncate(file));
            }
        }

        private string Truncate(string file)
        {
            // While no limit is set (the default is 0), every entry shows in full. This includes
            // the initial build done in the constructor.
            if (MaxFileLength == 0)
                return file;

            //If no changes are needed just return the file
            if (file.Length <= MaxFileLength)
                return file;

            var sb = new StringBuilder();

            var head = Directory.GetDirectoryRoot(file);
            sb.Append(head + "...");

            // This takes just enough of the tail for root, ellipsis and tail to total
            // MaxFileLength. For a 30-character path under C:\ with a limit of 20, the prefix is 6
            // characters, so the tail starts at 30-20+6=16 and keeps 14 characters, giving 20.
            // Math.Min keeps a prefix longer than the limit from overrunning the string, leaving
            // only the root and ellipsis.
            var traillingPosition = file.Length - MaxFileLength + sb.Length;
            var trailling = file.Substring(Math.Min(traillingPosition, file.Length));

            sb.Append(trailling);

            return sb.ToString();
        }

        #endregion

    }
}
