/*
 * Declares a file manager's contract: lists of open and recent file paths, a filter string with
 * its matching paths, a settable limit, opening a file by path and mode, and saving state to
 * settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;

using System.Collections.ObjectModel;
using Common.Interfaces;
using Common;

namespace WindowsCommon.Interfaces
{
    //===============================================================================================
    public interface IFileManager
    {
        int Count { get; }
        ObservableCollection<string> OpenFiles { get; }
        ObservableCollection<string> RecentFiles { get; }

        string Filter { get; set; }
        ObservableCollection<string> FilteredFiles { get; }

        int MaxCount { get; set; }

        IFileHandle Open(string item, FileMode mode);
        void SaveToSettings();
    }
}
