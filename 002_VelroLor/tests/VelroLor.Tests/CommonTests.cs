/*
 * Tests how the client reads notifications the agent writes to a named pipe, and how it reports
 * the pipe closing. Each pipe test opens an outbound server stream as the agent and an inbound
 * NamedPipeStreamClient under a fresh name. It writes the raw marshalled bytes of a struct and
 * waits on an event set by the client's handler. Also covers the byte-size check in
 * ByteOperations.fromBytes and how FileOperations.PathsEquals compares paths.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Common.AsyncPipes;
using Common.Utils;
using VelroLor;
using VelroLor.Utilities;
using Xunit;

namespace VelroLor.Tests
{
    /// <summary>
    /// The agent's side of the notification pipe, played with a server stream on this machine.
    /// </summary>
    public class NotificationPipeTests
    {
        /// <summary>
        /// Marshals the struct into a buffer of exactly its unmanaged size. The buffer is pinned
        /// while StructureToPtr writes into it. false is passed because the fresh buffer holds no
        /// old structure to release. The handle is freed even if marshalling throws.
        /// </summary>
        static byte[] Bytes<T>(T notification) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(notification, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        [Fact]
        public void AThreatWrittenByTheAgentReachesMessageReceivedWhole()
        {
            // A random GUID in "N" form keeps pipe names unique, so tests never connect to each
            // other's pipes.
            string pipeName = "velrolor_test_" + Guid.NewGuid().ToString("N");
            var threat = new ThreatUINotification
            {
                MessageId = ThreatUINotification.MESSAGE_ID,
                DosPath = @"C:\Users\me\Downloads\dropper.exe",
                Description = "Trojan",
                Hash = "3395856ce81f2b7382dee72602f798b642f14140",
                TimeStamp = 133000000000000000UL,
            };
            byte[] received = null;
            var got = new ManualResetEventSlim();

            using (var agent = new NamedPipeServerStream(pipeName, PipeDirection.Out))
            {
                var client = new NamedPipeStreamClient(pipeName, PipeDirection.In);
                // The handler is attached before Start, so a message that arrives immediately is
                // not missed.
                client.MessageReceived += (sender, args) => { received = args.Message; got.Set(); };
                client.Start();
                // The client has been started, so WaitForConnection returns once it connects.
                agent.WaitForConnection();
                byte[] bytes = Bytes(threat);
                agent.Write(bytes, 0, bytes.Length);

                Assert.True(got.Wait(TimeSpan.FromSeconds(10)));
            }

            // The bytes are read first as the common NotificationBase header to check the id, and
            // then as the full struct to check the fields.
            Assert.Equal((uint)NotificationIDs.Id.NOTIFICATION_THREAT_ID, ByteOperations.fromBytes<NotificationBase>(received).MessageId);
            var read = ByteOperations.fromBytes<ThreatUINotification>(received);
            Assert.Equal(threat.DosPath, read.DosPath);
            Assert.Equal(threat.Hash, read.Hash);
            Assert.Equal(threat.TimeStamp, read.TimeStamp);
        }

        [Fact]
        public void TheAgentClosingThePipeRaisesOnDisconnect()
        {
            string pipeName = "velrolor_test_" + Guid.NewGuid().ToString("N");
            var disconnected = new ManualResetEventSlim();

            using (var agent = new NamedPipeServerStream(pipeName, PipeDirection.Out))
            {
                var client = new NamedPipeStreamClient(pipeName, PipeDirection.In);
                client.OnDisconnect += delegate { disconnected.Set(); };
                client.Start();
                agent.WaitForConnection();
                // While the server stream is open, no disconnect should fire within 200 ms.
                // Disposing it at the end of the using block closes the pipe and should raise
                // OnDisconnect.
                Assert.False(disconnected.Wait(200));
            }

            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void FromBytesRefusesTooFewBytes()
        {
            // Ten bytes are expected to be too few for a ThreatUINotification, so fromBytes throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ByteOperations.fromBytes<ThreatUINotification>(new byte[10]));
        }
    }

    public class FileOperationsTests
    {
        [Fact]
        public void PathsEqualsComparesFullPathsIgnoringCase()
        {
            // "VelroLor.exe" resolves against the current directory. "sub\.." collapses back to
            // that directory, and the case of the names is ignored. A different file name compares
            // unequal.
            string full = Path.Combine(Environment.CurrentDirectory, "VelroLor.exe");

            Assert.True(FileOperations.PathsEquals(full, "VelroLor.exe"));
            Assert.True(FileOperations.PathsEquals(full, Path.Combine(Environment.CurrentDirectory, "sub", "..", "VELROLOR.EXE")));
            Assert.False(FileOperations.PathsEquals(full, "Common.dll"));
        }
    }
}
