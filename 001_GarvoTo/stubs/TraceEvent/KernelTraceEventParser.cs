// Part of the stand-in for the TraceEvent package (see TraceEventSession.cs): the kernel events
// that GarvoTo subscribes to, read from the text lines handed to TraceEventSession.Post.
using System;
using System.Globalization;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing
{
    /// <summary>
    /// TimeStamp records the local clock at the moment the line is parsed, because the text lines
    /// carry no time of their own.
    /// </summary>
    public class TraceEvent
    {
        internal TraceEvent(KernelTraceEventParser.Keywords keyword, int processId, int threadId, string kind = null)
        {
            Keyword = keyword;
            Kind = kind;
            ProcessID = processId;
            ThreadID = threadId;
            TimeStamp = DateTime.Now;
        }

        internal KernelTraceEventParser.Keywords Keyword { get; }
        internal string Kind { get; }
        public DateTime TimeStamp { get; }
        public int ProcessID { get; }
        public int ThreadID { get; }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class ThreadTraceData : TraceEvent
    {
        internal ThreadTraceData(string kind, int processId, int threadId)
            : base(KernelTraceEventParser.Keywords.Thread, processId, threadId, kind) { }
    }

    public sealed class VirtualAllocTraceData : TraceEvent
    {
        internal VirtualAllocTraceData(string kind, int processId, int threadId, ulong baseAddr, long length)
            : base(KernelTraceEventParser.Keywords.VirtualAlloc, processId, threadId, kind)
        {
            BaseAddr = baseAddr;
            Length = length;
        }

        public ulong BaseAddr { get; }
        public long Length { get; }
    }

    public sealed class ProcessTraceData : TraceEvent
    {
        /// <summary>
        /// Process lines carry only a pid, so ThreadID is -1.
        /// </summary>
        internal ProcessTraceData(string kind, int processId)
            : base(KernelTraceEventParser.Keywords.Process, processId, -1, kind) { }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class KernelTraceEventParser
    {
        /// <summary>
        /// Each value is a separate bit, so keywords can be combined with |.
        /// </summary>
        [Flags]
        public enum Keywords
        {
            None = 0,
            Process = 1,
            Thread = 2,
            VirtualAlloc = 4,
        }

        /// <summary>
        /// These stay private. Subscribers reach them only through ThreadStartGroup and
        /// ThreadEndGroup.
        /// </summary>
        event Action<ThreadTraceData> ThreadStart;
        event Action<ThreadTraceData> ThreadStop;
        public event Action<VirtualAllocTraceData> VirtualMemAlloc;
        public event Action<VirtualAllocTraceData> VirtualMemFree;
        public event Action<ProcessTraceData> ProcessStop;

        /// <summary>
        /// Threads that start, and on Windows those already running when a session starts; the
        /// text lines here have no such event.
        /// </summary>
        public event Action<ThreadTraceData> ThreadStartGroup
        {
            add { ThreadStart += value; }
            remove { ThreadStart -= value; }
        }

        public event Action<ThreadTraceData> ThreadEndGroup
        {
            add { ThreadStop += value; }
            remove { ThreadStop -= value; }
        }

        /// <summary>
        /// Splits the line on whitespace, and the first word picks the event type. Each type needs
        /// an exact field count, kind word included. For example, "alloc 201 1011 0x10000 4096"
        /// gives pid 201, thread 1011, BaseAddr 65536 and Length 4096. An empty line gets kind ""
        /// and falls to the default FormatException. A bad number throws from the int, long or
        /// ulong parse.
        /// </summary>
        internal static TraceEvent Parse(string line)
        {
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string kind = f.Length > 0 ? f[0] : "";
            switch (kind)
            {
                case "thread-start":
                case "thread-end":
                    Expect(f, 3, line);
                    return new ThreadTraceData(kind, int.Parse(f[1]), int.Parse(f[2]));
                case "alloc":
                case "free":
                    Expect(f, 5, line);
                    return new VirtualAllocTraceData(kind, int.Parse(f[1]), int.Parse(f[2]), ParseAddress(f[3]), long.Parse(f[4]));
                case "process-end":
                    Expect(f, 2, line);
                    return new ProcessTraceData(kind, int.Parse(f[1]));
                default:
                    throw new FormatException($"not a kernel event: '{line}'");
            }
        }

        static void Expect(string[] fields, int count, string line)
        {
            // The count includes the kind word, which is why the message reports count - 1 values.
            // The kind word is always present here, because Parse calls this only after matching
            // it.
            if (fields.Length != count)
                throw new FormatException($"'{fields[0]}' takes {count - 1} values: '{line}'");
        }

        /// <summary>
        /// A "0x" or "0X" prefix is stripped and the rest read as hex, so "0X1F" gives 31.
        /// HexNumber does not accept the prefix itself. Text without the prefix is read as decimal.
        /// </summary>
        static ulong ParseAddress(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber)
                : ulong.Parse(text);
        }

        /// <summary>
        /// Routes by Kind. Each cast holds because Parse builds the matching subclass for every
        /// kind it accepts. An unknown kind, or an event with no subscribers, is silently dropped.
        /// </summary>
        internal void Dispatch(TraceEvent ev)
        {
            switch (ev.Kind)
            {
                case "thread-start": ThreadStart?.Invoke((ThreadTraceData)ev); break;
                case "thread-end": ThreadStop?.Invoke((ThreadTraceData)ev); break;
                case "alloc": VirtualMemAlloc?.Invoke((VirtualAllocTraceData)ev); break;
                case "free": VirtualMemFree?.Invoke((VirtualAllocTraceData)ev); break;
                case "process-end": ProcessStop?.Invoke((ProcessTraceData)ev); break;
            }
        }
    }
}
