/*
 * Checks through the static Trace API that FileLogger writes each trace event as one timestamped
 * line, and that it stops writing once more than twelve writes have failed. The first test
 * registers the logger as a listener, traces some events, then removes and closes it before
 * reading the file back. The second swaps in a writer that throws on demand, so failures can be
 * counted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Storm.RepairTool;
using Xunit;

// The tests share the static Trace.Listeners: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Storm.RepairTool.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void TraceEventsReachTheLogFileOneLineEach()
        {
            string logFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            var trace = new FileLogger(logFilePath);
            Trace.Listeners.Add(trace);
            // AutoFlush flushes the listener after every event, so all the lines are in the file
            // before it is read back.
            Trace.AutoFlush = true;
            try
            {
                Trace.TraceInformation("Repairing path for {0}", "FB22BBB9");
                Trace.Indent();
                Trace.WriteLine("indented");
                Trace.Unindent();
                // No format arguments are passed, so the braces are written as they stand, as the
                // third expected line checks.
                Trace.TraceError("Unable to set {x}");
                // From the next event on, ProcessId adds its own line with no time prefix, so four
                // events give five lines.
                trace.TraceOutputOptions = TraceOptions.ProcessId;
                Trace.TraceInformation("Done.");
            }
            finally
            {
                // Removing the listener from the shared collection before Close keeps later
                // tracing from reaching a closed logger.
                Trace.Listeners.Remove(trace);
                trace.Close();
            }

            string[] lines = File.ReadAllLines(logFilePath);
            File.Delete(logFilePath);
            const string time = @"^\d\d:\d\d:\d\d?\.\d{3}";
            Assert.Equal(5, lines.Length);
            Assert.Matches(time + "Information: Repairing path for FB22BBB9$", lines[0]);
            // Trace.Indent puts four spaces, the default indent size, after the time prefix.
            Assert.Matches(time + "    indented$", lines[1]);
            Assert.Matches(time + @"Error: Unable to set \{x\}$", lines[2]);
            Assert.Matches(time + "Information: Done.$", lines[3]);
            Assert.Equal("ProcessId=" + Process.GetCurrentProcess().Id, lines[4]);
        }

        [Fact]
        public void StopsWritingAfterMoreThanTwelveWriteFailures()
        {
            var writer = new FailingWriter();
            var trace = new FileLogger(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log"));
            trace.Writer = writer;

            // Twelve failures are tolerated, so the following write still succeeds.
            for (int i = 0; i < 12; i++)
            {
                trace.WriteLineDirect("lost");
            }
            writer.Fail = false;
            trace.WriteLineDirect("kept");
            writer.Fail = true;
            // This thirteenth failure crosses the limit, because the successful write did not
            // reset the count; nothing is written afterwards even though the writer works again.
            trace.WriteLineDirect("lost");
            writer.Fail = false;
            trace.WriteLineDirect("dropped");

            Assert.Equal("kept" + Environment.NewLine, writer.ToString());
        }

        /// <summary>
        /// Throws IOException from both the char and string overloads while Fail is set, so a write
        /// fails whichever overload is used.
        /// </summary>
        private class FailingWriter : StringWriter
        {
            public bool Fail = true;

            public override void Write(char value)
            {
                if (Fail)
                {
                    throw new IOException("disk full");
                }
                base.Write(value);
            }

            public override void Write(string value)
            {
                if (Fail)
                {
                    throw new IOException("disk full");
                }
                base.Write(value);
            }
        }
    }
}
