/*
 * Checks TraceManager's numbered log files, each test in a temporary folder of its own. The tests
 * cover entry lines, rotation through three files of about 1 KB, which file a new manager
 * continues in, and reaching a listener by name. Write seeds old files with a chosen size and age
 * so that Start's choice can be traced. Dispose closes the named trace before deleting the folder,
 * because the listener holds its file open.
 */
using System;
using System.IO;
using WCFServiceNamespace;
using Xunit;

namespace WCFService.Tests
{
    /// <summary>
    /// TraceManager joins folder and file with a backslash: these tests run with MONO_IOMAP=all, as the README says.
    /// </summary>
    public class TraceManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID gives each one a separate
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "WCFServiceLogs" + Guid.NewGuid().ToString("N"));

        public TraceManagerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            TraceManager.GetTraceManager("TrazaServicio").CloseTrace();
            Directory.Delete(folder, true);
        }

        string Read(int number)
        {
            return RunningService.Read(Path.Combine(folder, "WCFServiceLog_0" + number + ".log"));
        }

        void Write(int number, int bytes, int minutesAgo)
        {
            string file = Path.Combine(folder, "WCFServiceLog_0" + number + ".log");
            File.WriteAllText(file, "old " + number + new string('.', bytes));
            // The write time sets a file's age: the file written the fewest minutes ago counts as
            // the newest.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-minutesAgo));
        }

        TraceManager Start()
        {
            return new TraceManager("TrazaServicio", folder, "WCFServiceLog_01.log", 3, 1);
        }

        [Fact]
        public void WritesEntriesAndRotatesThroughTheNumberedFiles()
        {
            TraceManager trace = Start();
            trace.TraceMsgInfo("information");
            trace.TraceMsgWarning("warning");
            trace.TraceMsgError("error");
            string first = Read(1);
            Assert.Matches(@"(?m)^ Information: 1 : .*> information$", first);
            Assert.Matches(@"(?m)^ Warning: 1 : .*> warning$", first);
            Assert.Matches(@"(?m)^     Error: 1 : .*> error$", first);

            // A file takes entries while it is within 1 KB: two of these 700-byte entries each.
            for (int entry = 1; entry <= 7; entry++)
                trace.TraceMsgInfo("entry " + entry + new string('.', 700));
            // Entries 1 and 2 join the three short ones in file 1. Entries 3 and 4 fill file 2,
            // and 5 and 6 fill file 3. Entry 7 wraps back to file 1, which is emptied first.
            Assert.Contains("entry 3", Read(2));
            Assert.Contains("entry 4", Read(2));
            Assert.Contains("entry 5", Read(3));
            Assert.Contains("entry 6", Read(3));
            string wrapped = Read(1);
            Assert.Contains("entry 7", wrapped);
            Assert.DoesNotContain("information", wrapped);
        }

        [Fact]
        public void StartResumesTheNewestFileThatHasRoom()
        {
            // File 2 is the newest (1 minute old) and, at about 100 bytes, under 1 KB, so the
            // manager appends to it and keeps its old text.
            Write(1, 2000, 3);
            Write(2, 100, 1);
            Write(3, 100, 2);
            Start().TraceMsgInfo("resumed");
            Assert.StartsWith("old 2", Read(2));
            Assert.Contains("resumed", Read(2));
        }

        [Fact]
        public void StartEmptiesTheFileAfterAFullNewestOne()
        {
            // File 2 is the newest but full at about 2000 bytes, so the manager moves on to file 3
            // and empties it, even though file 3 still had room.
            Write(1, 2000, 3);
            Write(2, 2000, 1);
            Write(3, 100, 2);
            Start().TraceMsgInfo("next");
            Assert.DoesNotContain("old 3", Read(3));
            Assert.Contains("next", Read(3));
        }

        [Fact]
        public void ManagerOfAnExistingListenerWritesToItsFile()
        {
            Start().TraceMsgInfo("first");
            // GetTraceManager finds the listener that Start created under this name, so both
            // entries land in file 1.
            TraceManager.GetTraceManager("TrazaServicio").TraceMsgInfo("shared");
            Assert.Contains("first", Read(1));
            Assert.Contains("shared", Read(1));
        }
    }
}
