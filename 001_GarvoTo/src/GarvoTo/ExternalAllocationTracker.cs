/*
 * Measures how much virtual memory the threads of other processes allocate inside each watched
 * process, using a kernel ETW session that reports thread, process and virtual-allocation events.
 * ThreadToProcess maps each thread to its owning process, and the filter built in Extensions keeps
 * only allocations in the watched process that foreign threads made. One VirtualAllocations per
 * watched process then sums live bytes per foreign thread. All event handlers run on the one task
 * that pumps the session. Queries from other threads are queued with a timestamp and run on that
 * task when an event at or after that time arrives; a custom EventSource event is written after
 * each queued query to produce such an event.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Tracing;
using System.Threading;

namespace GarvoTo
{
    /// <summary>
    /// Keeps a thread-id-to-process-id map current from kernel thread start and end events, so the
    /// thread behind an allocation can be tied to the process that owns it.
    /// </summary>
    sealed class ThreadToProcess
    {
        readonly Dictionary<int, int> _threadToProcess = new Dictionary<int, int>();
        readonly KernelTraceEventParser _parser;


        public ThreadToProcess(KernelTraceEventParser parser)
        {
            _parser = parser;

            _parser.ThreadStartGroup += OnThreadStart;
            _parser.ThreadEndGroup += OnThreadStop;
        }


        private void OnThreadStop(ThreadTraceData ev)
        {
            _threadToProcess.Remove(ev.ThreadID);
        }

        private void OnThreadStart(ThreadTraceData ev)
        {
            // A reused thread id overwrites its earlier owner.
            _threadToProcess[ev.ThreadID] = ev.ProcessID;
        }

        /// <summary>
        /// Uses the indexer, so a thread whose start event was never seen throws
        /// KeyNotFoundException; the filter in Extensions catches that and ignores the allocation.
        /// </summary>
        public Entry AssociateToProcess(int threadId)
        {
            return new Entry(threadId, _threadToProcess[threadId]);
        }

        public struct Entry
        {
            public int ThreadId { get; }
            public int ProcessId { get; }

            public Entry(int threadId, int processId)
            {
                ThreadId = threadId;
                ProcessId = processId;
            }

            public override string ToString()
            {
                // Thread 7 of process 200 prints as "(200:7)".
                return $"({ProcessId}:{ThreadId})";
            }
        }

        #region IDisposable Support
        private bool _disposedValue;


        /// <summary>
        /// Unsubscribes both handlers the first time; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposedValue)
            {
                _parser.ThreadEndGroup -= OnThreadStop;
                _parser.ThreadStartGroup -= OnThreadStart;

                _disposedValue = true;
            }
        }
        #endregion
    }

    /// <summary>
    /// Records live allocations by base address and keeps a running byte total for each key that
    /// the key function returns. Runs of same-kind operations are reported through CadenceShift.
    /// </summary>
    sealed class VirtualAllocations<TKey> : IDisposable
        where TKey : struct
    {
        /// <summary>
        /// Keyed by process and base address, so equal addresses in different processes stay apart.
        /// Each chunk keeps its key and size so that a free subtracts from the right total.
        /// </summary>
        private readonly Dictionary<VirtualAddress, Chunk> _trackedChunks
            = new Dictionary<VirtualAddress, Chunk>();

        /// <summary>
        /// Totals that fall to zero are removed. The dictionary is locked because queries read it
        /// through Impact.
        /// </summary>
        private readonly Dictionary<TKey, long> _keyedImpact
            = new Dictionary<TKey, long>();

        /// <summary>
        /// ReadOnlyDictionary wraps the dictionary rather than copying it, so the view keeps
        /// changing with later events.
        /// </summary>
        public ReadOnlyDictionary<TKey, long> Impact
        {
            get
            {
                lock (_keyedImpact)
                {
                    return new ReadOnlyDictionary<TKey, long>(_keyedImpact);
                }
            }
        }

        /// <summary>
        /// Extends the current run when the operation matches; otherwise it starts a new run and
        /// returns the finished one for the caller to report. Example: allocations of 4096 and 8192
        /// form an Allocate run of 12288, and a following free of 4096 returns that run and opens a
        /// Free run of 4096. Returns null for the first operation and while a run continues.
        /// </summary>
        private Cadence TrackOperation(Operation operation, long size)
        {
            Cadence ret = null;
            if (_cadence == null || _cadence.Operation != operation)
            {
                ret = _cadence;
                _cadence = new Cadence(operation, size);
            }
            else
                _cadence.RecordImpact(size);


            return ret;
        }

        public CadenceShiftDelegate CadenceShift { get; set; }

        #region IDisposable Support
        private bool _disposedValue;
        private Cadence _cadence;
        private readonly Func<VirtualAllocTraceData, TKey?> _getTrackingKey;
        private readonly KernelTraceEventParser _parser;

        public VirtualAllocations(Func<VirtualAllocTraceData, TKey?> getTrackingKey, KernelTraceEventParser parser)
        {
            _getTrackingKey = getTrackingKey;
            _parser = parser;

            _parser.VirtualMemAlloc += OnAllocate;
            _parser.VirtualMemFree += OnFree;
        }

        /// <summary>
        /// Frees of addresses that are not tracked are ignored, so allocations the key function
        /// rejected never touch the totals.
        /// </summary>
        private void OnFree(VirtualAllocTraceData ev)
        {
            VirtualAddress virtAddr = new VirtualAddress(ev.ProcessID, ev.BaseAddr);

            Chunk chunk;
            if (_trackedChunks.TryGetValue(virtAddr, out chunk))
            {
                _trackedChunks.Remove(virtAddr);
                var newCadence = TrackOperation(Operation.Free, chunk.Size);
                if (newCadence != null)
                    CadenceShift?.Invoke(ev.TimeStamp, newCadence, _keyedImpact);

                lock (_keyedImpact)
                {
                    _keyedImpact[chunk.Key] -= chunk.Size;

                    if (_keyedImpact[chunk.Key] == 0)
                        _keyedImpact.Remove(chunk.Key);

                    // When the last total is gone, the open run is reported with an empty summary
                    // and cleared, so the next operation starts fresh with no earlier run to
                    // return.
                    if (_keyedImpact.Count == 0)
                    {
                        CadenceShift?.Invoke(ev.TimeStamp, _cadence, _keyedImpact);
                        _cadence = null;
                    }
                }
            }
 
        }

        private void OnAllocate(VirtualAllocTraceData ev)
        {
            // A null key means the allocation is not tracked at all.
            TKey? key = _getTrackingKey(ev);
            if (key != null)
            {
                TKey trackingKey = key.Value;

                // A repeated base address, such as a reserve and then a commit, overwrites the
                // earlier chunk, and the earlier size leaves its key total.
                VirtualAddress virtAddr = new VirtualAddress(ev.ProcessID, ev.BaseAddr);
                bool repeated = _trackedChunks.TryGetValue(virtAddr, out Chunk earlier);
                _trackedChunks[virtAddr] = new Chunk(trackingKey, ev.Length);

                lock (_keyedImpact)
                {
                    if (repeated)
                    {
                        _keyedImpact[earlier.Key] -= earlier.Size;
                        if (_keyedImpact[earlier.Key] == 0)
                            _keyedImpact.Remove(earlier.Key);
                    }
                    _keyedImpact.TryGetValue(trackingKey, out long impact);
                    _keyedImpact[trackingKey] = impact + ev.Length;
                }

                // The run is updated after the totals, so a finished run reported here comes with
                // a summary that already includes this allocation.
                var newCadence = TrackOperation(Operation.Allocate, ev.Length);
                if (newCadence != null)
                    CadenceShift?.Invoke(ev.TimeStamp, newCadence, _keyedImpact);
            }
        }

        public enum Operation
        {
            Allocate,
            Free
        }

        /// <summary>
        /// A run of consecutive operations of one kind and the bytes they moved.
        /// </summary>
        public class Cadence
        {
            public Operation Operation { get; set; }
            public long Impact { get; private set; }

            public Cadence(Operation operation, long impact)
            {
                Operation = operation;
                Impact = impact;
            }

            public void RecordImpact(long impact)
            {
                Impact += impact;
            }
        }

        private struct Chunk
        {
            public TKey Key { get; }
            public long Size { get; }

            public Chunk(TKey key, long length)
            {
                Key = key;
                Size = length;
            }
        }

        private struct VirtualAddress
        {
            public int ProcessId { get; set; }
            public ulong BaseAddress { get; set; }

            public VirtualAddress(int  processId, ulong baseAddress)
            {
                // Assigning default first gives every backing field a value, which a struct
                // constructor must do before it may call property setters.
                this = default(VirtualAddress);

                ProcessId = processId;
                BaseAddress = baseAddress;
            }
        }

        /// <summary>
        /// Receives the event time, the run that ended, and the live per-key totals, which are not
        /// a copy.
        /// </summary>
        public delegate void CadenceShiftDelegate(DateTime time, Cadence cadence, Dictionary<TKey, long> summary);

        public void Dispose()
        {
            if (!_disposedValue)
            {
                _parser.VirtualMemFree -= OnFree;
                _parser.VirtualMemAlloc -= OnAllocate;

                _disposedValue = true;
            }
        }
        #endregion
    }

    static class Extensions
    {
        /// <summary>
        /// Builds the key function for one watched process. Allocations in other processes return
        /// null, as do allocations made by the process's own threads or by threads with no known
        /// owner. Any other allocation is keyed by the foreign thread's Entry. Example: with pid
        /// 100, an allocation in process 100 by thread 7 of process 200 yields (200:7).
        /// </summary>
        public static Func<VirtualAllocTraceData, ThreadToProcess.Entry?> GetExternalMemoryFilter(this ThreadToProcess tracker, int pid)
        {
            return data =>
            {
                if (data.ProcessID != pid)
                    return null;

                try
                {
                    var associated = tracker.AssociateToProcess(data.ThreadID);
                    if (associated.ProcessId == pid)
                        return null;

                    return associated;
                }
                catch
                {
                    return null;
                }
            };
        }
    }

    /// <summary>
    /// Exposed to COM with no class interface, so clients reach it through
    /// IExternalAllocationTracker. Register sets it up to be hosted in the system's DLL surrogate
    /// process.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [AutomationProxy(true)]
    [Guid("F845EE11-7EF9-4CDE-B7C6-7504D0D2515A")]
    public sealed class ExternalAllocationTracker : IExternalAllocationTracker, IDisposable
    {
        readonly TraceEventSession _session;
        readonly ThreadToProcess _threadMapper;
        readonly Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>> _allocationTrackers;
        readonly Task _task;
        readonly Logger _logger;

        [EventSource(Name = LoggerName)]
        class Logger : EventSource
        {
            public void ReportPendingTask()
            {
                WriteEvent(1);
            }
        }

        const string LoggerName = "Sentinel-External-Allocation-Tracker";

        /// <summary>
        /// Queued queries, each pairing a due time with the work to run against the trackers;
        /// entries that have run are dropped by replacing the list.
        /// </summary>
        List<Tuple<DateTime, Action<Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>>>>> _deferredActions;
        CancellationTokenSource _cancelled = new CancellationTokenSource();

        public ExternalAllocationTracker()
        {
            _session = new TraceEventSession(nameof(ExternalAllocationTracker));
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.Thread | KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.VirtualAlloc);
            // Enables the custom Logger provider in the same session, so its events pass through
            // the same source and trigger CompletePendingTasks.
            _session.EnableProvider(LoggerName);
            _logger = new Logger();

            _threadMapper = new ThreadToProcess(KernelParser);
            _allocationTrackers = new Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>>();
            _deferredActions = new List<Tuple<DateTime, Action<Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>>>>>();

            KernelParser.ProcessStop += OnProcessStop;
            // Any event from any provider gives the queue a chance to run due queries.
            _session.Source.AllEvents += CompletePendingTasks;

            // Process blocks until the session ends, and the continuation then disposes the
            // session.
            _task = Task.Run(() => _session.Source.Process()).ContinueWith(OnSessionCompleted);
        }

        static string AppIdSubkey(Guid g)
        {
            return $@"AppID\{g.ToString("B")}";
        }

        static string ClassIdSubkey(Guid g)
        {
            return $@"CLSID\{g.ToString("B")}";
        }


        [ComRegisterFunction]
        public static void Register(Type type)
        {
            if (type != typeof(ExternalAllocationTracker))
                return;

            // The empty DllSurrogate value asks COM to host the class in the default surrogate
            // process. The CLSID key's AppID value links the class to that AppID key.
            using (var appIdSubkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(AppIdSubkey(type.GUID)))
            {
                appIdSubkey.SetValue("", type.FullName, Microsoft.Win32.RegistryValueKind.String);
                appIdSubkey.SetValue("DllSurrogate", "", Microsoft.Win32.RegistryValueKind.String);
            }

            using (var classIdSubkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(ClassIdSubkey(type.GUID)))
            {
                classIdSubkey.SetValue("AppID", type.GUID.ToString("B"), Microsoft.Win32.RegistryValueKind.String);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            if (type != typeof(ExternalAllocationTracker))
                return;

            // Failures are ignored, so a missing AppID key does not stop removal of the CLSID key.
            try
            {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(AppIdSubkey(type.GUID));
            }
            catch
            {

            }

            try
            {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(ClassIdSubkey(type.GUID));
            }
            catch
            {

            }

        }

        KernelTraceEventParser KernelParser => _session.Source.Kernel;

        /// <summary>
        /// Returns false when the process is already watched. The new tracker subscribes right
        /// away, so counting starts with events processed after this call.
        /// </summary>
        public bool Start(int pid)
        {
            lock (_allocationTrackers)
            {
                if (!_allocationTrackers.ContainsKey(pid))
                {
                    _allocationTrackers[pid] = new VirtualAllocations<ThreadToProcess.Entry>(this._threadMapper.GetExternalMemoryFilter(pid), KernelParser);

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Runs on the event task for each event. It picks the queries due at or before the event's
        /// timestamp, drops them from the queue, and runs them under the trackers lock, so Start
        /// and Stop cannot change the map meanwhile.
        /// </summary>
        private void CompletePendingTasks(Microsoft.Diagnostics.Tracing.TraceEvent ev)
        {
            lock (_deferredActions)
            {
                var toRun = _deferredActions.Where(v => v.Item1 <= ev.TimeStamp).ToList();
                if (!toRun.Any())
                    return;

                _deferredActions = _deferredActions.Except(toRun).ToList();

                lock (_allocationTrackers)
                {
                    foreach (var pending in toRun)
                        pending.Item2(_allocationTrackers);
                }
            }
        }

        /// <summary>
        /// Hands logic to the event task and blocks for up to timeout. Returns default(T), which is
        /// 0 for both callers, when the timeout passes first. If CancelQueries cancels the promise,
        /// Wait throws for the canceled task instead of returning.
        /// </summary>
        T SynchronizedComputation<T>(Func<Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>>, T> logic, DateTime time, TimeSpan timeout)
        {
            TaskCompletionSource<T> promise = new TaskCompletionSource<T>();
            // Disposed in finally so that a finished query leaves no callback on the token.
            var registration = _cancelled.Token.Register(() => { promise.TrySetCanceled(); });

            try
            {
                lock (_deferredActions)
                {
                    _deferredActions.Add(new Tuple<DateTime, Action<Dictionary<int, VirtualAllocations<ThreadToProcess.Entry>>>>(time, trackers => promise.TrySetResult(logic(trackers))));
                }

                _logger.ReportPendingTask();

                bool hasResult = promise.Task.Wait(timeout);
                if (hasResult)
                    return promise.Task.Result;
            }
            finally
            {
                registration.Dispose();
            }

            return default(T);
        }

        /// <summary>
        /// Sums the live bytes of every foreign thread for pid, or returns 0 when pid is not
        /// watched.
        /// </summary>
        public long GetEstimatedImpact(int pid)
        {
            return SynchronizedComputation(trackers =>
            {
                return trackers.TryGetValue(pid, out var tracker) ? tracker.Impact.Values.Sum() : 0;
            }, DateTime.Now, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Counts foreign threads whose live bytes exceed the given share of the total. Example:
        /// totals of 600, 300 and 100 with proportion 0.25 give a threshold of 250, so the count is
        /// 2. Proportions outside 0 to 1 return 0 without queuing anything.
        /// </summary>
        public int GetExternalThreadCount(int pid, double proportion)
        {
            if (proportion > 1 || proportion < 0)
                return 0;

            return SynchronizedComputation(trackers =>
            {
                if (!trackers.TryGetValue(pid, out var tracker))
                    return 0;

                return tracker.Impact.Count(entry => entry.Value > tracker.Impact.Values.Sum() * proportion);
            }, DateTime.Now, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Cancels every query that is waiting now. The new source means queries made after this
        /// call are not affected.
        /// </summary>
        public void CancelQueries()
        {
            _cancelled.Cancel();
            _cancelled = new CancellationTokenSource();
        }

        /// <summary>
        /// Removes the tracker and then, in finally, disposes it so it stops receiving allocation
        /// events. Returns false when pid was not watched.
        /// </summary>
        public bool Stop(int pid)
        {
            lock (_allocationTrackers)
            {
                if (_allocationTrackers.TryGetValue(pid, out var tracker))
                {
                    try
                    {
                        _allocationTrackers.Remove(pid);
                        return true;
                    }
                    finally
                    {
                        tracker.Dispose();
                    }
                }
            }

            return false;
        }

        #region IDisposable Support

        public void Dispose()
        {
            if (!_isDisposed)
            {
                // Copies the keys first, because Stop removes entries while they are being
                // enumerated, and holds the lock, because a process's end calls Stop on the
                // event thread.
                lock (_allocationTrackers)
                {
                    foreach (int id in _allocationTrackers.Keys.ToList())
                        Stop(id);
                }

                // After the trackers are stopped, the session is disposed, which ends Process, and
                // the pumping task is awaited.
                _logger.Dispose();

                _threadMapper.Dispose();
                _session.Dispose();
                _task.Wait();

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Runs for every process that ends; Stop returns false for processes that are not watched.
        /// </summary>
        private void OnProcessStop(ProcessTraceData data)
        {
            Stop(data.ProcessID);
        }

        private void OnSessionCompleted(Task<bool> x)
        {
            _session.Dispose();
        }

        private bool _isDisposed;

        #endregion

    }
}
