/*
 * Tests the tracker end to end by posting kernel event lines and then querying. xUnit builds a
 * fresh test class per test, so each test gets its own tracker and Dispose ends it. Pids in the
 * 200s are the watched processes, and pids in the 100s own the threads whose allocations count as
 * foreign. A thread must be seen starting before its allocations count.
 */
using System;
using System.Threading.Tasks;
using GarvoTo;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Win32;
using Xunit;

namespace GarvoTo.Tests
{
    /// <summary>
    /// Drives the tracker as its caller does, with kernel events handed to the TraceEvent stand-in.
    /// Events reach every live session, so each test keeps to pids and thread ids of its own.
    /// </summary>
    public class ExternalAllocationTrackerTests : IDisposable
    {
        readonly ExternalAllocationTracker _tracker = new ExternalAllocationTracker();

        public void Dispose() => _tracker.Dispose();

        static void Post(params string[] lines)
        {
            foreach (var line in lines)
                TraceEventSession.Post(line);
        }

        /// <summary>
        /// The second Start returns false, and the allocations before and after it add up: 4096 +
        /// 8192 = 12288.
        /// </summary>
        [Fact]
        public void StartWatchesOnceAndASecondStartKeepsTheTotals()
        {
            Post("thread-start 101 1011");
            Assert.True(_tracker.Start(201));
            Post("alloc 201 1011 0x10000 4096");
            Assert.False(_tracker.Start(201));
            Post("alloc 201 1011 0x20000 8192");

            Assert.Equal(12288, _tracker.GetEstimatedImpact(201));
        }

        /// <summary>
        /// Freeing 0x10000 removes 4096. The 0x30000 chunk is added and then freed, so it nets to
        /// 0. That leaves 12288 - 4096 = 8192. A pid that was never started reports 0.
        /// </summary>
        [Fact]
        public void ImpactCountsForeignAllocationsLessTheirFrees()
        {
            Post("thread-start 102 1021");
            _tracker.Start(202);
            Post("alloc 202 1021 0x10000 4096", "alloc 202 1021 0x20000 8192");
            Assert.Equal(12288, _tracker.GetEstimatedImpact(202));

            Post("free 202 1021 0x10000 4096");
            // A reserve and then a commit at one base address make one chunk, freed once.
            Post("alloc 202 1021 0x30000 4096", "alloc 202 1021 0x30000 4096", "free 202 1021 0x30000 4096");
            Assert.Equal(8192, _tracker.GetEstimatedImpact(202));
            Assert.Equal(0, _tracker.GetEstimatedImpact(999));
        }

        /// <summary>
        /// Thread 2031 started in pid 203 itself, so it is the process's own thread. Thread 1039
        /// was never seen starting. Only the 100 bytes from 1031, a thread of pid 103, count.
        /// </summary>
        [Fact]
        public void OwnThreadsAndThreadsNeverSeenStartingDoNotCount()
        {
            Post("thread-start 203 2031", "thread-start 103 1031");
            _tracker.Start(203);
            Post("alloc 203 2031 0x10000 4096", "alloc 203 1039 0x20000 4096", "alloc 203 1031 0x30000 100");

            Assert.Equal(100, _tracker.GetEstimatedImpact(203));
        }

        [Fact]
        public void FreeAtAnAddressNeverCountedIsIgnored()
        {
            Post("thread-start 104 1041");
            _tracker.Start(204);
            Post("alloc 204 1041 0x10000 4096", "free 204 1041 0x50000 4096");

            Assert.Equal(4096, _tracker.GetEstimatedImpact(204));
        }

        /// <summary>
        /// The totals are 600, 300 and 100, out of 1000. A share of 0.25 sets the bar at 250, which
        /// 600 and 300 pass, giving 2. A share of 1.5 sets it at 1500, which none pass. A negative
        /// share is expected to give 0 too.
        /// </summary>
        [Fact]
        public void ThreadCountTakesThreadsAboveTheShareOfTheTotal()
        {
            Post("thread-start 105 1051", "thread-start 106 1061", "thread-start 107 1071");
            _tracker.Start(205);
            Post("alloc 205 1051 0x10000 600", "alloc 205 1061 0x20000 300", "alloc 205 1071 0x30000 100");

            Assert.Equal(2, _tracker.GetExternalThreadCount(205, 0.25));
            Assert.Equal(0, _tracker.GetExternalThreadCount(205, 1.5));
            Assert.Equal(0, _tracker.GetExternalThreadCount(205, -0.1));
        }

        /// <summary>
        /// The query runs on its own thread and is given 200 ms to start waiting before the cancel.
        /// The cancel surfaces as an AggregateException when the task is awaited. A later query
        /// still returns 4096, so a cancel affects only queries already waiting.
        /// </summary>
        [Fact]
        public async Task CancelEndsAWaitingQueryAndLaterQueriesWork()
        {
            Post("thread-start 108 1081");
            _tracker.Start(206);
            Post("alloc 206 1081 0x10000 4096");
            var waiting = Task.Factory.StartNew(() => _tracker.GetEstimatedImpact(206), TaskCreationOptions.LongRunning);
            await Task.Delay(200);
            _tracker.CancelQueries();

            await Assert.ThrowsAsync<AggregateException>(() => waiting);
            Assert.Equal(4096, _tracker.GetEstimatedImpact(206));
        }

        [Fact]
        public void StopAndTheEndOfTheProcessEndWatchingAndDropTheTotals()
        {
            Post("thread-start 109 1091");
            _tracker.Start(207);
            _tracker.Start(208);
            Post("alloc 207 1091 0x10000 4096", "alloc 208 1091 0x10000 4096");

            // The second Stop returns false because 207 is no longer watched. The process-end line
            // ends watching for 208 in the same way, so later allocations count for neither pid.
            // Start(208) then succeeds again.
            Assert.True(_tracker.Stop(207));
            Assert.False(_tracker.Stop(207));
            Post("process-end 208");
            Post("alloc 207 1091 0x20000 4096", "alloc 208 1091 0x20000 4096");

            Assert.Equal(0, _tracker.GetEstimatedImpact(207));
            Assert.Equal(0, _tracker.GetEstimatedImpact(208));
            Assert.True(_tracker.Start(208));
        }

        [Fact]
        public async Task DisposeEndsTheSessionAndItsEventTask()
        {
            var tracker = new ExternalAllocationTracker();
            tracker.Start(209);

            var disposing = Task.Run(() => tracker.Dispose());
            // WhenAny returns the disposing task only if Dispose finishes within 5 seconds.
            Assert.Same(disposing, await Task.WhenAny(disposing, Task.Delay(TimeSpan.FromSeconds(5))));
        }

        [Fact]
        public void RegisterWritesTheSurrogateKeysAndUnregisterRemovesThem()
        {
            Type type = typeof(ExternalAllocationTracker);
            // Format "B" gives the GUID in braces, which is the form used for the key names.
            string guid = type.GUID.ToString("B");

            ExternalAllocationTracker.Register(type);
            using (var appId = Registry.ClassesRoot.OpenSubKey($@"AppID\{guid}"))
            using (var clsid = Registry.ClassesRoot.OpenSubKey($@"CLSID\{guid}"))
            {
                // The AppID key's default value is the type's full name, and DllSurrogate is an
                // empty string. The CLSID key points back at the AppID with the same GUID.
                Assert.Equal(type.FullName, appId.GetValue(""));
                Assert.Equal("", appId.GetValue("DllSurrogate"));
                Assert.Equal(guid, clsid.GetValue("AppID"));
            }

            ExternalAllocationTracker.Unregister(type);
            Assert.Null(Registry.ClassesRoot.OpenSubKey($@"AppID\{guid}"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey($@"CLSID\{guid}"));
        }
    }
}
