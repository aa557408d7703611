/*
 * Pairs a path with the stream FileManager.Open produced for it, so that disposing the handle
 * takes the path out of the manager's OpenFiles list and lets the file be opened again.
 */
using System.ComponentModel.Composition;
using System.IO;
using Common.Interfaces;
using WindowsCommon.Interfaces;

namespace Infrastructure.FileManager
{
    [Export(typeof(IFileHandle))]
    class FileHandle : IFileHandle
    {
        private string _Filename;
        public string Filename { get { return this._Filename; } }

        private Stream _Stream;
        public System.IO.Stream Stream { get { return this._Stream; } }

        private IFileManager FileManager;

        public FileHandle(IFileManager fileManager, Stream stream, string filename)
        {
            this.FileManager = fileManager;
            this._Stream = stream;
            this._Filename = filename;
        }

        public void Dispose()
        {
            // Only the OpenFiles entry goes, and the path stays in RecentFiles.
            this.FileManager.OpenFiles.Remove(this.Filename);
        }
    }
}
