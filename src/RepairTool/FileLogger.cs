/*
 * A trace listener that writes each record to a text file, putting a local HH:mm:ss.fff timestamp
 * at the start of every new line and indenting by the Trace indent level. A trace event passes the
 * filter and is then written as a header (timestamp, indent, event type), the message line, and an
 * optional footer with the process id and the logical operation stack. The _newLine flag is state
 * shared by all write paths. Every call that ends a line sets it so the next write gets a
 * timestamp, and ResetNewLine clears it. All output goes through direct-write helpers that count
 * failures in _writeErrorCounter and stop writing once the count passes the limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Threading;

namespace Storm.RepairTool
{
    public class FileLogger : TextWriterTraceListener
    {
        /// <summary>
        /// True when the next write begins a new line and so needs a timestamp first. It starts
        /// true so the very first output is stamped.
        /// </summary>
        private bool _newLine = true;
        /// <summary>
        /// A cached run of spaces one indent unit wide. GetIndentStr rebuilds it whenever
        /// IndentSize changes.
        /// </summary>
        private string _indentStr;
        /// <summary>
        /// Counts failed writes and flushes. It is raised with Interlocked and shared by every
        /// direct-write path and by Flush.
        /// </summary>
        private int _writeErrorCounter;
        /// <summary>
        /// Writing stops once the counter exceeds this value, which happens after the 13th failure.
        /// </summary>
        private const long __maxFailCount = 12L;

        public FileLogger(string fileName)
            : base(fileName)
        {

        }

        /// <summary>
        /// Writes one entry only when no filter is set or the filter accepts it. The message is
        /// written as a single line that is flushed at once.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {

            if (this.Filter == null
                || this.Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                try
                {
                    WriteHeader(source, eventType, id);
                    WriteLineDirect(message);
                    WriteFooter(eventCache);
                }
                finally
                {
                    // Reset in finally so the next entry starts on a fresh, timestamped and
                    // indented line, even if a write above threw.
                    NeedIndent = true;
                    _newLine = true;
                }
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (this.Filter == null || this.Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
            {
                try
                {
                    WriteHeader(source, eventType, id);
                    // With null args the format text is written as it stands instead of going to
                    // String.Format. The invariant culture keeps numbers and dates looking the
                    // same on every machine.
                    if (args != null)
                    {
                        WriteLineDirect(String.Format(CultureInfo.InvariantCulture, format, args));
                    }
                    else
                    {
                        WriteLineDirect(format);
                    }
                    WriteFooter(eventCache);
                }
                finally
                {
                    NeedIndent = true;
                    _newLine = true;
                }
            }
        }

        /// <summary>
        /// Example: at a line start with IndentLevel 1 and IndentSize 4 this writes "14:03:22.517
        /// Information: ". The timestamp appears only if _newLine was set, and the indent only if
        /// NeedIndent was set.
        /// </summary>
        private void WriteHeader(string source, TraceEventType eventType, int id)
        {
            ResetNewLine();
            TryWriteIndent();
            WriteDirect(eventType.ToString());
            WriteDirect(": ");
        }

        private void WriteFooter(TraceEventCache eventCache)
        {
            // Without a cache there is no process data to report, so the footer is skipped.
            if (eventCache == null)
                return;

            try
            {
                // Footer lines sit one level deeper than the entry. The finally restores the level
                // even if a write fails.
                IndentLevel++;
                // Only the ProcessId and LogicalOperationStack flags of TraceOutputOptions are
                // acted on here.
                if (IsEnabled(TraceOptions.ProcessId))
                {
                    TryWriteIndent();
                    WriteLineDirect("ProcessId=" + eventCache.ProcessId.ToString());
                }

                if (IsEnabled(TraceOptions.LogicalOperationStack))
                {
                    TryWriteIndent();
                    WriteDirect("LogicalOperationStack=");
                    Stack operationStack = eventCache.LogicalOperationStack;
                    bool first = true;
                    // Stack items are joined with ", ", and writing an empty line closes the
                    // footer line.
                    foreach (object o in operationStack)
                    {
                        if (!first)
                        {
                            Write(", ");
                        }
                        else
                        {
                            first = false;
                        }
                        WriteDirect(o.ToString());
                    }
                    WriteLineDirect(string.Empty);
                }
            }
            finally
            {
                IndentLevel--;
            }
            // True if any bit of opts is also set in TraceOutputOptions.
            bool IsEnabled(TraceOptions opts)
            {
                return (opts & TraceOutputOptions) != 0;
            }
        }

        /// <summary>
        /// Writes the timestamp only for the first write after a line end and returns whether it
        /// did. The flag is cleared before the write, so it stays cleared even if that write fails.
        /// </summary>
        private bool ResetNewLine()
        {
            bool result = _newLine;
            _newLine = false;
            if (result)
            {
                WriteDirect($"{DateTimeOffset.Now:HH:mm:ss.fff}");
            }
            return result;
        }

        /// <summary>
        /// The object and category overloads stamp a new line, then leave the formatting to the
        /// base listener.
        /// </summary>
        public override void Write(object o)
        {
            ResetNewLine();
            base.Write(o);
        }

        public override void Write(object o, string category)
        {
            ResetNewLine();
            base.Write(o, category);
        }

        public override void Write(string message, string category)
        {
            ResetNewLine();
            base.Write(message, category);
        }

        /// <summary>
        /// The finally marks the line as ended so the next write gets a timestamp, even when the
        /// base write throws.
        /// </summary>
        public override void WriteLine(object o)
        {
            try
            {
                ResetNewLine();
                base.WriteLine(o);
            }
            finally
            {
                _newLine = true;
            }
        }
        public override void WriteLine(object o, string category)
        {
            try
            {
                ResetNewLine();
                base.WriteLine(o, category);
            }
            finally
            {
                _newLine = true;
            }
        }

        /// <summary>
        /// Returns false when the failure limit is passed, when the writer is null, or when the
        /// write throws. Only a thrown write raises the counter, and the callers ignore the result.
        /// </summary>
        private static bool TryWriteDirectInternal(TextWriter writer, string str, ref int writeErrorCounter)
        {
            if (writeErrorCounter > __maxFailCount)
            {
                return false;
            }

            bool result = true;
            if (writer != null)
            {
                try
                {
                    writer.Write(str);
                }
                catch
                {
                    Interlocked.Increment(ref writeErrorCounter);

                    result = false;
                }
            }
            else
            {
                return false;
            }

            return result;
        }

        public void WriteDirect(string str)
        {
            // The field is passed by ref so the static helper can raise the shared failure
            // counter.
            TryWriteDirectInternal(base.Writer, str, ref _writeErrorCounter);
        }

        private static bool TryWriteLineDirectInternal(TextWriter writer, string str, ref int writeErrorCounter)
        {
            if (writeErrorCounter > __maxFailCount)
            {
                return false;
            }

            bool result = true;

            if (writer != null)
            {
                try
                {
                    writer.WriteLine(str);
                    // Each line is flushed at once, so the file stays current if the process ends
                    // abruptly.
                    writer.Flush();
                }
                catch
                {
                    Interlocked.Increment(ref writeErrorCounter);
                    result = false;
                }
            }
            else
            {
                return false;
            }

            return result;
        }

        public void WriteLineDirect(string str)
        {
            TryWriteLineDirectInternal(base.Writer, str, ref _writeErrorCounter);
        }

        private string GetIndentStr()
        {
            int indentSize = IndentSize;
            // Rebuilds the string only when IndentSize has changed. For example, IndentSize 4
            // gives a four-space string that is reused for every indent unit.
            if (_indentStr == null || indentSize != _indentStr.Length)
            {
                _indentStr = new string(' ', indentSize);
                // Interned so that equal indent strings share one instance.
                _indentStr = String.Intern(_indentStr);
            }
            return _indentStr;
        }

        /// <summary>
        /// Clears NeedIndent first, then writes the unit string IndentLevel times, so level 2 with
        /// size 4 gives eight spaces. Failures here are swallowed and do not count toward the
        /// failure limit.
        /// </summary>
        protected override void WriteIndent()
        {
            NeedIndent = false;
            int indentLevel = IndentLevel;
            if (indentLevel > 0)
            {
                try
                {
                    TextWriter w = base.Writer;
                    if (w != null)
                    {
                        string indentStr = GetIndentStr();
                        for (int i = 0; i < indentLevel; i++)
                        {
                            w.Write(indentStr);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes indentation only when the base listener has flagged a pending line start, and
        /// returns whether it did.
        /// </summary>
        private bool TryWriteIndent()
        {
            if (NeedIndent)
            {
                WriteIndent();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flushing is skipped once the failure limit is passed, and a flush that throws counts as
        /// a failure.
        /// </summary>
        public override void Flush()
        {
            if (_writeErrorCounter > __maxFailCount)
            {
                return;
            }

            try
            {
                base.Flush();
            }
            catch
            {
                Interlocked.Increment(ref _writeErrorCounter);
            }
        }

        /// <summary>
        /// A partial-line write: the timestamp and indent appear only at a line start, so
        /// consecutive Write calls add to the same line.
        /// </summary>
        public override void Write(string message)
        {
            ResetNewLine();

            TryWriteIndent();
            WriteDirect(message);
        }

        /// <summary>
        /// Ends the line and flags both the indent and the timestamp for the next output.
        /// </summary>
        public override void WriteLine(string message)
        {
            try
            {
                ResetNewLine();

                TryWriteIndent();
                WriteLineDirect(message);
            }
            finally
            {
                NeedIndent = true;
                _newLine = true;
            }
        }
    }
}
