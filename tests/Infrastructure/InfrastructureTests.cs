/*
 * Tests the settings manager and the file manager, against the XML settings file the test
 * container is configured with and against temporary files. Settings are addressed by dotted group
 * paths, applied as strings, saved, reloaded from disk and mapped onto the plain classes declared
 * here, whose initialisers act as defaults. The file manager test builds the manager over the
 * shared settings. It then checks the open-file list, the recent-file list with its order, filter
 * and cap, and how that list is written back to the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Interfaces;
using CommonServiceLocator;
using Infrastructure.FileManager;
using Infrastructure.SettingsManager;
using Microsoft.Practices.Prism.Events;
using Xunit;

namespace Tests.Infrastructure
{
    public class InfrastructureTests
    {
        /// <summary>
        /// This class is mapped from the "Window" group. Size is created up front, so the object is
        /// never left without one.
        /// </summary>
        public class WindowSettings
        {
            public string Title { get; set; }
            public SizeSettings Size { get; set; } = new SizeSettings();
        }

        public class SizeSettings
        {
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public enum DockSide { Left, Right }

        /// <summary>
        /// PanelSettings covers nullable, boolean, enum, long and nested members. Its initial
        /// values are what a missing group yields, as the last check of the second settings test
        /// shows.
        /// </summary>
        public class PanelSettings
        {
            public string Caption { get; set; } = "Log";
            public int? Rows { get; set; } = 5;
            public bool Docked { get; set; }
            public DockSide Side { get; set; }
            public long Ticks { get; set; }
            public WindowSettings Window { get; set; } = new WindowSettings();
        }

        /// <summary>Runs the UI-thread calls inline, as there is no WPF dispatcher here.</summary>
        private class InlineAsync : IAsyncStub
        {
            /// <summary>
            /// All three methods run the work at once on the calling thread, so the file manager's
            /// effects are visible as soon as a call returns. UpdateLoop ignores its callback.
            /// </summary>
            public void SyncExecute(Action a) { a(); }
            public void AsyncExecute(Action a) { a(); }
            public void Continuation(int sleepMilliseconds, Action continuation) { continuation(); }
            public void UpdateLoop(UpdateLoopDelegate newCallback) { }
        }

        [Fact]
        public void SettingsLoadFromTheConfiguredFileApplyByDottedPathAndSave()
        {
            var settings = TestContainer.DI.One<ISettingsManager>();
            // Values come back as strings, read from the configured test file.
            Assert.Equal("Tuner", settings.GetSetting("Window.Title").Value);
            Assert.Equal("640", settings.GetSetting("Window.Size.Width").Value);
            Assert.Same(settings.GetGroup("Window"), settings.GetGroup("Window.Size").GetParent());
            // Asking for a group that does not exist gives null rather than creating it.
            Assert.Null(settings.GetGroup("Window.Depth"));

            settings.ApplySetting("Window.Size.Width", "800");
            // Applying to a path that does not exist yet creates it, as the reload below finds
            // Depth saved.
            settings.ApplySetting("Window.Size.Depth", "2");
            settings.Save();

            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-test.xml");
            // The saved file must not begin with 0xEF, the first byte of a UTF-8 byte order mark.
            Assert.NotEqual(0xEF, File.ReadAllBytes(file)[0]);
            var reloaded = new SettingsManager(file);
            Assert.Equal("800", reloaded.GetSetting("Window.Size.Width").Value);
            Assert.Equal("2", reloaded.GetSetting("Window.Size.Depth").Value);
            // Height was never applied, so it comes from the file as 480; Width is parsed from the
            // saved "800".
            var window = reloaded.GetSettingObject<WindowSettings>(reloaded.GetSettings(), "Window");
            Assert.Equal("Tuner", window.Title);
            Assert.Equal(800, window.Size.Width);
            Assert.Equal(480, window.Size.Height);

            // Truncated XML makes Load throw, and the settings loaded before must survive
            // unchanged.
            Assert.Throws<SettingsException>(() => reloaded.Load(new MemoryStream(Encoding.UTF8.GetBytes("<Settings><SettingsGroup"))));
            Assert.Equal("800", reloaded.GetSetting("Window.Size.Width").Value);
        }

        [Fact]
        public void SettingsWriteNewGroupsAndObjectsToANewFileAndReadThemBack()
        {
            // A fresh random file name means the manager starts with no settings, and the finally
            // block removes the file afterwards.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                var settings = new SettingsManager(file);
                Assert.Null(settings.GetSetting("Window.Size.Width"));
                settings.ApplySetting("Window.Size.Width", "800");
                Assert.Same(settings.GetGroup("Window"), settings.GetGroup("Window.Size").GetParent());

                // Nulls, an enum and a long beyond the int range must all round-trip through the
                // file.
                var panel = new PanelSettings { Caption = null, Rows = null, Docked = true, Side = DockSide.Right, Ticks = 5000000000 };
                panel.Window.Title = "Output";
                panel.Window.Size.Height = 120;
                settings.GetSettings().ApplyObject("Panel", panel);
                // Applying the same object twice must replace the group rather than duplicate it,
                // leaving one subgroup under Panel.
                settings.GetSettings().ApplyObject("Panel", panel);
                settings.Save();

                var reloaded = new SettingsManager(file);
                Assert.Equal("800", reloaded.GetSetting("Window.Size.Width").Value);
                Assert.Single(reloaded.GetGroup("Panel").GetGroups());
                var read = reloaded.GetSettingObject<PanelSettings>(reloaded.GetSettings(), "Panel");
                Assert.Null(read.Caption);
                Assert.Null(read.Rows);
                Assert.True(read.Docked);
                Assert.Equal(DockSide.Right, read.Side);
                Assert.Equal(5000000000, read.Ticks);
                Assert.Equal("Output", read.Window.Title);
                Assert.Equal(120, read.Window.Size.Height);
                // A missing group gives an object with its initialiser values, here Caption "Log".
                Assert.Equal("Log", reloaded.GetSettingObject<PanelSettings>(reloaded.GetSettings(), "Missing").Caption);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FileManagerOpensFilesAndKeepsTheRecentFilesList()
        {
            var di = TestContainer.DI;
            var settings = di.One<ISettingsManager>();
            var files = new FileManager(settings, di.One<IEventAggregator>(), di.One<IServiceLocator>(), new InlineAsync(), di.New<ILog>());
            // MaxCount and the two recent names come from the shared settings when the manager is
            // built.
            Assert.Equal(3, files.MaxCount);
            Assert.Equal(new[] { "second.txt", "first.txt" }, files.RecentFiles);

            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var a = Path.Combine(dir, "a.txt");
            var b = Path.Combine(dir, "b.log");
            try
            {
                // A failed open leaves both the open list and the recent list as they were.
                Assert.Throws<FileNotFoundException>(() => files.Open(Path.Combine(dir, "missing.txt"), FileMode.Open));
                Assert.Empty(files.OpenFiles);
                Assert.Equal(new[] { "second.txt", "first.txt" }, files.RecentFiles);

                var handle = files.Open(a, FileMode.Create);
                Assert.IsType<NotifyingStream>(handle.Stream);
                handle.Stream.WriteByte(7);
                Assert.Equal(new[] { a }, files.OpenFiles);
                handle.Stream.Close();
                // Disposing the handle removes the file from OpenFiles, and the byte written
                // through the wrapping stream is then on disk.
                handle.Dispose();
                Assert.Empty(files.OpenFiles);
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(a));

                files.Open(b, FileMode.Create).Stream.Close();
                // Opening a had made the list [a, second.txt, first.txt]. Opening b puts b in
                // front and, with a cap of 3, drops first.txt.
                Assert.Equal(new[] { b, a, "second.txt" }, files.RecentFiles);
                files.Open(a, FileMode.Open).Stream.Close();
                // Reopening a moves it to the front without duplicating it.
                Assert.Equal(new[] { a, b, "second.txt" }, files.RecentFiles);

                files.Filter = @"\.txt$";
                // The filter is a regular expression matched against the recent list, keeping its
                // order.
                Assert.Equal(new[] { a, "second.txt" }, files.FilteredFiles);
                files.MaxCount = 2;
                // Lowering the cap to 2 trims the oldest entry, second.txt.
                Assert.Equal(new[] { a, b }, files.RecentFiles);

                files.SaveToSettings();
                Assert.Equal("2", settings.GetSetting("RecentFiles.MaxCount").Value);
                // The file list is written oldest first, the reverse of RecentFiles.
                Assert.Equal(new[] { b, a }, settings.GetGroup("RecentFiles.FileList").GetSettings().Select(s => s.Value));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
