/*
 * Checks the static file logger: text and exception logging into a file per day, the zero-day
 * switch, and removal of old files. The logger settings live in static LoggerParameters, so
 * parallel runs are disabled for the whole assembly. Each test sets its own company name, which
 * gives it a private folder under the user's application data that Dispose deletes.
 */
using System;
using System.IO;
using ESprawozdania.Integration;
using ESprawozdania.Wspolne.Klasy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [Collection(TestFolders.Name)]
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// A fresh name per instance keeps each test's log folder apart from every other test's
        /// folder.
        /// </summary>
        private readonly string firma = "LoggerTests" + Guid.NewGuid().ToString("N");
        private string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), firma, "App", "Logi");
        /// <summary>
        /// Today's log file, named after the current date in the logger's folder.
        /// </summary>
        private string Plik => Path.Combine(Folder, DateTime.Now.ToString("dd.MM.yyyy") + ".log");

        public LoggerTests()
        {
            LoggerParameters.NazwaFirmy = firma;
            LoggerParameters.NazwaAplikacji = "App";
            LoggerParameters.IleDniZachowacLogi = 30;
        }

        public void Dispose()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), firma);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void TextIsLoggedWithItsTimeAndTheFolderIsCreated()
        {
            // The first write finds no folder: it creates it and writes the text there.
            Logger.Loguj("pierwszy");
            Logger.Loguj("drugi");
            var linie = File.ReadAllLines(Plik);
            Assert.Equal(2, linie.Length);
            // Each text line is the text, one space, then the time of writing.
            Assert.Matches(@"^pierwszy \d\d:\d\d:\d\d$", linie[0]);
            Assert.Matches(@"^drugi \d\d:\d\d:\d\d$", linie[1]);
        }

        [Fact]
        public void ExceptionIsLoggedWithEachInnerLevelMarked()
        {
            Logger.Loguj(new Exception("zewnetrzny", new Exception("srodkowy", new Exception("wewnetrzny"))));
            var linie = File.ReadAllLines(Plik);
            Assert.Equal(3, linie.Length);
            // An exception line is the time, a tab, the message and another tab; each deeper inner
            // exception adds one more "# " prefix.
            Assert.Matches(@"^\d\d:\d\d:\d\d\tzewnetrzny\t", linie[0]);
            Assert.Matches(@"^# \d\d:\d\d:\d\d\tsrodkowy\t", linie[1]);
            Assert.Matches(@"^# # \d\d:\d\d:\d\d\twewnetrzny\t", linie[2]);
        }

        [Fact]
        public void ZeroDaysWritesNoException()
        {
            // With zero days to keep, exceptions are not written and no file is created.
            LoggerParameters.IleDniZachowacLogi = 0;
            Logger.Loguj(new Exception("nic"));
            Assert.False(File.Exists(Plik));
        }

        [Fact]
        public void OldFilesAreRemoved()
        {
            // Called first while no log folder exists, to show the call tolerates a missing
            // folder.
            Logger.UsunStarePliki();
            Directory.CreateDirectory(Folder);
            var stary = Path.Combine(Folder, "stary.log");
            var nowy = Path.Combine(Folder, "nowy.log");
            File.WriteAllText(stary, "x");
            File.WriteAllText(nowy, "x");
            // A last access older than the 30 days set in the constructor marks a file for
            // removal; the untouched file stays.
            File.SetLastAccessTime(stary, DateTime.Now.AddDays(-31));
            Logger.UsunStarePliki();
            Assert.False(File.Exists(stary));
            Assert.True(File.Exists(nowy));
        }
    }
}
