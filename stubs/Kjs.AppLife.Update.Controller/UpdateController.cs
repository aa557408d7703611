// Stand-in for Kjs.AppLife.Update.Controller (the program's software self-update), which no
// registry serves. It keeps its own plain format. UpdateLocation is a URL or a folder (a relative
// folder is taken from the application folder) holding update.txt, lines of key=value:
//   ApplicationId=<the application's Guid>
//   Version=<the newest version>
//   Package=<file name, beside update.txt, of a zip of the new application files>
// The check compares Version with the host (entry) assembly's version; ApplyUpdate unpacks the
// package into the application folder. Packages carry no signature in this format, so
// PublicKeyToken is kept but not checked.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Kjs.AppLife.Update.Controller
{
    public enum UpdateElevationType
    {
        Default
    }

    public delegate void CheckForUpdateCompletedEventHandler(object sender, CheckForUpdateCompletedEventArgs e);

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly bool result;

        public CheckForUpdateCompletedEventArgs(bool result, Exception error)
            : base(error, false, null)
        {
            this.result = result;
        }

        /// <summary>Whether a newer version is there; throws the check's error instead.</summary>
        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class UpdateController
    {
        private Dictionary<string, string> newerVersion;
        private string downloadedPackage;

        public Guid ApplicationId { get; set; }
        public string PublicKeyToken { get; set; }
        public string UpdateLocation { get; set; }
        /// <summary>The running version is always the host assembly's here.</summary>
        public bool UseHostAssemblyVersion { get; set; }
        public UpdateElevationType ElevationType { get; set; }

        /// <summary>The running version: the host (entry) assembly's.</summary>
        public Version Version
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        /// <summary>Raised through the SynchronizationContext of CheckForUpdateAsync's caller.</summary>
        public event CheckForUpdateCompletedEventHandler CheckForUpdateCompleted;

        public void CheckForUpdateAsync()
        {
            var operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool found = false;
                Exception error = null;
                try
                {
                    var manifest = ReadManifest();
                    if (new Guid(manifest["ApplicationId"]) != ApplicationId)
                        throw new InvalidDataException("The update location holds another application's updates.");
                    found = new Version(manifest["Version"]) > Version;
                    newerVersion = found ? manifest : null;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                operation.PostOperationCompleted(args =>
                {
                    var handler = CheckForUpdateCompleted;
                    if (handler != null)
                        handler(this, (CheckForUpdateCompletedEventArgs)args);
                }, new CheckForUpdateCompletedEventArgs(found, error));
            });
        }

        /// <summary>Fetches the package of the newer version that the check found.</summary>
        public void DownloadUpdate()
        {
            if (newerVersion == null)
                throw new InvalidOperationException("No newer version has been found.");
            var file = Path.Combine(Path.GetTempPath(), ApplicationId + "-" + newerVersion["Version"] + ".zip");
            using (var client = new WebClient())
                client.DownloadFile(Locate(newerVersion["Package"]), file);
            downloadedPackage = file;
        }

        /// <summary>
        /// Unpacks the downloaded package into the application folder; false when nothing was
        /// downloaded. The files in use by the running program are renamed to *.old first, since
        /// Windows lets them be renamed but not overwritten; the new files run from the next start.
        /// </summary>
        public bool ApplyUpdate()
        {
            if (downloadedPackage == null)
                return false;
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            using (var package = ZipFile.OpenRead(downloadedPackage))
            {
                foreach (var entry in package.Entries.Where(entry => entry.Name.Length > 0))
                {
                    var target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                    {
                        File.Delete(target + ".old");
                        File.Move(target, target + ".old");
                    }
                    entry.ExtractToFile(target);
                }
            }
            downloadedPackage = null;
            return true;
        }

        private Dictionary<string, string> ReadManifest()
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(Locate("update.txt"))
                    .Split('\n')
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            }
        }

        private Uri Locate(string file)
        {
            var location = UpdateLocation.TrimEnd('/', '\\') + "/";
            Uri folder;
            if (!Uri.TryCreate(location, UriKind.Absolute, out folder))
                folder = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, location));
            return new Uri(folder, file);
        }
    }
}
