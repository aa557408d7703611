/*
 * Exercises the logging and settings services. It covers BasicLog's file output and category
 * filter, and the settings store's precedence of app.config over saved values. It also runs WPFLog
 * under concurrent new categories and EnumerationExtension on a nullable enum.
 */
using System;
using System.Linq;
using System.Threading;
using Common;
using Common.Interfaces;
using WindowsCommon;
using Xunit;

namespace Tests.Common
{
    public class LogAndSettingsTests
    {
        [Fact]
        public void BasicLogWritesWarningsAndOnlyTheDiagCategoriesTurnedOn()
        {
            var log = (BasicLog)TestContainer.DI.New<ILog>();
            Assert.Equal("basiclog-test.log", log.ToFile);
            // The file is deleted first so earlier runs leave nothing behind in the text read
            // back.
            log.DeleteLogFile();
            log.Warn("warned {0}", 1);
            log.Diag("Tests.On", "shown {0}", 2);
            log.Diag("Tests.Zero", "hidden {0}", 3);
            // Tests.Zero and Tests.Missing are not turned on, so neither line is written while the
            // Tests.On line is.
            log.Diag("Tests.Missing", "hidden {0}", 4);
            // LogAlias writes under the same category with (Alias) before the message.
            new LogAlias(log, "Alias").Diag("Tests.On", "aliased");
            // Braces in exception messages and in the summary text come out as written, not read
            // as format placeholders; inner exceptions are numbered.
            log.ExceptionReport(new Exception("bad {json}", new Exception("inner {")), "warn {x}");

            var text = log.ReadLogFileText();
            Assert.Contains("New log started", text);
            Assert.Contains("<WARN>warned 1", text);
            Assert.Contains("<Tests.On>shown 2", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("<Tests.On>(Alias) aliased", text);
            Assert.Contains("<WARN>warn {x}", text);
            Assert.Contains("<Common.Exception>bad {json}", text);
            Assert.Contains("Inner exception #1: inner {", text);
            Assert.True(log.IsDiagCategoryEnabled("Tests.On"));
            Assert.False(log.IsDiagCategoryEnabled("Tests.Zero"));
        }

        [Fact]
        public void SettingsReadTheAppConfigThenTheSavedValues()
        {
            var settings = TestContainer.DI.One<IApplicationSettingsWriter>();
            Assert.Equal("app.config value", settings.GetSetting("FromAppConfig"));
            settings.SaveSetting("FromAppConfig", "hidden by app.config");
            // The app.config value still wins after a save under the same key.
            Assert.Equal("app.config value", settings.GetSetting("FromAppConfig"));

            settings.SaveSetting("SavedBar", "a|b=c");
            settings.SaveSetting("Saved", "1");
            settings.SaveSetting("Saved", "2");
            // A second save replaces the first, values containing | and = come back unchanged, and
            // Save, a prefix of Saved, finds nothing and gives null.
            Assert.Equal("2", settings.GetSetting("Saved"));
            Assert.Equal("a|b=c", settings.GetSetting("SavedBar"));
            Assert.Null(settings.GetSetting("Save"));
        }

        [Fact]
        public void WpfLogTakesNewDiagCategoriesFromSeveralThreadsAtOnce()
        {
            var log = new WPFLog(null);
            Exception failure = null;
            // Four threads each log 10000 new categories; any exception is kept in failure, and
            // the test waits up to 60 seconds for each thread.
            var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 10000; i++)
                        log.Diag("Tests.Thread" + t + "." + i, "line {0}", i);
                }
                catch (Exception ex) { failure = ex; }
            }) { IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());
            Assert.True(threads.All(t => t.Join(60000)));
            Assert.Null(failure);
        }

        [Fact]
        public void EnumerationExtensionListsTheMembersOfANullableEnum()
        {
            // Called as XAML would, through the markup extension's ProvideValue (System.Xaml,
            // which the tests do not reference).
            dynamic extension = new EnumerationExtension(typeof(MouseButtons?));
            var members = (EnumerationExtension.EnumerationMember[])extension.ProvideValue(null);
            // The nullable type is unwrapped to MouseButtons; each Description is the member name
            // and each Value is the member itself.
            Assert.Equal(new[] { "LEFT", "RIGHT", "MIDDLE" }, members.Select(m => m.Description));
            Assert.Equal(MouseButtons.RIGHT, members[1].Value);
        }
    }
}
