// Stand-in for the kernel session of the Microsoft.Diagnostics.Tracing.TraceEvent package, which
// reads Windows' kernel event tracing; no machine here has it. Only what GarvoTo calls is here.
// Kernel events are handed in as text lines through TraceEventSession.Post, one event a line:
//   thread-start PID TID | thread-end PID TID | alloc PID TID BASE LENGTH | free PID TID BASE LENGTH
//   | process-end PID        (BASE in hex as 0x..., or decimal)
// Each is stamped with the time it was handed in and reaches every live session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public sealed class TraceEventSession : IDisposable
    {
        static readonly List<TraceEventSession> LiveSessions = new List<TraceEventSession>();

        readonly BlockingCollection<TraceEvent> _events = new BlockingCollection<TraceEvent>();
        KernelTraceEventParser.Keywords _kernelKeywords;

        public TraceEventSession(string sessionName)
        {
            Source = new TraceEventSource(_events);
            lock (LiveSessions)
                LiveSessions.Add(this);
        }

        public TraceEventSource Source { get; }

        /// <summary>
        /// Hands one kernel event, as a text line, to every live session whose kernel provider is
        /// enabled for its kind. Throws FormatException for a line that is no event.
        /// </summary>
        public static void Post(string line)
        {
            TraceEvent ev = KernelTraceEventParser.Parse(line);
            lock (LiveSessions)
            {
                foreach (var session in LiveSessions)
                    if ((session._kernelKeywords & ev.Keyword) != 0)
                        session._events.Add(ev);
            }
        }

        public void EnableKernelProvider(KernelTraceEventParser.Keywords keywords)
        {
            _kernelKeywords |= keywords;
        }

        /// <summary>
        /// EventSource events do not reach listeners under Mono, so no provider's events come
        /// through here; the flush event that Process sends each quiet second stands in for them.
        /// </summary>
        public void EnableProvider(string providerName)
        {
        }

        public void Dispose()
        {
            lock (LiveSessions)
                LiveSessions.Remove(this);
            _events.CompleteAdding();
        }
    }

    public sealed class TraceEventSource
    {
        readonly BlockingCollection<TraceEvent> _events;

        internal TraceEventSource(BlockingCollection<TraceEvent> events)
        {
            _events = events;
        }

        public KernelTraceEventParser Kernel { get; } = new KernelTraceEventParser();

        public event Action<TraceEvent> AllEvents;

        /// <summary>
        /// Dispatches the session's events in order on the calling thread until the session is
        /// disposed. Like a live session whose buffers are flushed each second, it dispatches a
        /// plain event stamped with the current time when nothing has come for a second.
        /// </summary>
        public bool Process()
        {
            while (true)
            {
                TraceEvent ev;
                if (!_events.TryTake(out ev, TimeSpan.FromSeconds(1)))
                {
                    if (_events.IsCompleted)
                        return true;
                    ev = new TraceEvent(KernelTraceEventParser.Keywords.None, -1, -1);
                }

                Kernel.Dispatch(ev);
                AllEvents?.Invoke(ev);
            }
        }
    }
}
