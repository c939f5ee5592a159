/*
 * xUnit tests for the shared loger: each test after the first names its own log, deletes that
 * name's files, writes through the logger and reads the file back with shared access while the
 * logger still holds it. Every test goes through the static Instance, and xUnit runs the tests of
 * one class one after another, so a CreateInstance in one test does not race another test's
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace loggers.tests
{
    public class LogerTests
    {
        /// <summary>
        /// Kept apart so that a later CreateInstance in another test cannot change which logger the
        /// first test writes through.
        /// </summary>
        private static readonly loger s_first;

        /// <summary>
        /// Asks for the logger before any test replaces it, as a program's first call would.
        /// </summary>
        static LogerTests()
        {
            s_first = loger.Instance;
        }

        /// <summary>
        /// Finds <name>.log by the library's own rule, and deletes it and any file moved aside from it.
        /// </summary>
        private static string Fresh(string name)
        {
            var path = LogPath(name);
            // StartsWith(path) catches both name.log and any copy moved aside as name.log followed
            // by more text, but also any other file whose name begins the same way.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(path)).Where(f => f.StartsWith(path)))
                File.Delete(file);
            return path;
        }

        private static string LogPath(string name)
        {
            // The backslash separators tie these tests to Windows, and TrimEnd keeps the folder
            // from ending in a doubled separator.
            return string.Format("{0}\\PelvaDor\\Raltero\\Logs\\{1}.log", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\'), name);
        }

        /// <summary>
        /// Reads the file while the logger still holds it open, as another program would.
        /// </summary>
        private static string[] ReadLines(string path)
        {
            // FileShare.ReadWrite is needed because the logger keeps its own write handle open,
            // and a narrower share mode would make this open fail.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                // RemoveEmptyEntries drops the empty piece after the final newline, so three
                // written lines give exactly three entries.
                return reader.ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void InstanceIsOneSharedLoggerWritingToRunLog()
        {
            var text = Guid.NewGuid().ToString();
            Assert.Same(loger.Instance, loger.Instance);

            s_first.Info(text);

            // run.log is never cleared, so the fresh Guid picks out this run's line among older
            // ones.
            Assert.Contains(ReadLines(LogPath("run")), line => line.EndsWith("| " + text));
        }

        [Fact]
        public void CreateInstanceReplacesTheLoggerAndWritesToNamedFile()
        {
            var path = Fresh("create");
            loger.CreateInstance("create");
            var old = loger.Instance;
            old.Warn("old");

            loger.CreateInstance("create");
            loger.Instance.Warn("new");

            Assert.NotSame(old, loger.Instance);
            // Both lines land in one file in order, so the second instance appends to what the
            // first wrote instead of truncating it.
            Assert.Collection(ReadLines(path), line => Assert.EndsWith("| old", line), line => Assert.EndsWith("| new", line));
        }

        [Fact]
        public void EachLevelWritesItsFormattedLineAtOnce()
        {
            var path = Fresh("levels");
            loger.CreateInstance("levels");
            var logger = loger.Instance;
            var calls = new Action<string>[] { logger.Debug, logger.Info, logger.Warn, logger.Error, logger.Alert };
            var levels = new[] { "debug", "info", "warn", "error", "alert" };

            for (var i = 0; i < calls.Length; i++)
            {
                // Frame 0 is this method, and adding one gives the line of the call below, which
                // the logged line number must match; without debug symbols GetFileLineNumber
                // returns 0.
                var line = new StackFrame(0, true).GetFileLineNumber() + 1;
                calls[i]("text");

                var lines = ReadLines(path);
                // Checking the count right after each call shows the line reached the file at
                // once, not later from a buffer.
                Assert.Equal(i + 1, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \| \[" + levels[i] + @"\] \| \[file: LogerTests\.cs\] \| \[func: EachLevelWritesItsFormattedLineAtOnce\] \| \[line: " + line + @"\] \| \[col: \d+\] \| text$", lines[i]);
            }
        }

        [Fact]
        public void SubscriberReceivesEachLineUntilItUnsubscribes()
        {
            var path = Fresh("events");
            loger.CreateInstance("events");
            var received = new List<string>();
            EventHandler<LogEventArgs> handler = (sender, e) => received.Add(e.msg);

            loger.Instance.m_logevent.LogEvent += handler;
            loger.Instance.Info("heard");
            loger.Instance.m_logevent.LogEvent -= handler;
            loger.Instance.Info("unheard");

            // The handler gets the full formatted line, not just the message, and gets nothing
            // after it unsubscribes.
            Assert.Equal(new[] { ReadLines(path)[0] }, received);
        }

        [Fact]
        public void FullFileIsMovedAsideAndNoLineIsLost()
        {
            var path = Fresh("rotate");
            loger.CreateInstance("rotate");
            // Each large message is just over 1 MiB, and the test expects the move aside only
            // before the third write, so both large lines end up together in the old file.
            var big = new string('x', 1024 * 1024);

            loger.Instance.Info("1" + big);
            loger.Instance.Info("2" + big);
            loger.Instance.Info("3");

            // Single also fails if more than one copy was moved aside.
            var aside = Directory.GetFiles(Path.GetDirectoryName(path)).Single(f => f.StartsWith(path + "."));
            Assert.Collection(ReadLines(aside), line => Assert.EndsWith("| 1" + big, line), line => Assert.EndsWith("| 2" + big, line));
            Assert.EndsWith("| 3", Assert.Single(ReadLines(path)));
            // Deletes the large files again after the test.
            Fresh("rotate");
        }
    }
}
