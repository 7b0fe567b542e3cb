/*
 * Tests relaying of frames between TCP peers and a serial adapter: a socat pseudo-terminal pair
 * with a VrdDeviceStub on one end acts as the adapter, DiagComportWorker opens the other end, and
 * DiagLocalServerWorker or DiagRemoteServerWorker carries frames between it and a loopback socket.
 * The relay tests first run startSession, which connects the port and waits until the session has
 * started. They then start a server on a free port, connect Peer sockets that collect every byte
 * received, and poll for results with TestHelpers.WaitFor. Other tests check handshake rejection,
 * the timeout when no peer arrives, and that losing the adapter is reported once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VrdClassLib;
using Xunit;

namespace Tests
{
    // One class: DiagComportWorker shares its session signals between instances.
    public class RelayTests
    {
        /// <summary>
        /// Serial the device stub reports; startSession asserts GetDeviceSerial returns it.
        /// </summary>
        const string adapterSerial = "VRD00001";
        /// <summary>
        /// Serial the local server is started with; a peer's handshake must carry it to be served.
        /// </summary>
        const string peerSerial = "PEER0001";
        static readonly byte[] frame = { 0x99, 0x03, 0x10, 0xAC, 0x01, 0x02, 0x03 };
        static readonly byte[] secondFrame = { 0x99, 0x03, 0x10, 0xAC, 0x04, 0x05, 0x06 };
        /// <summary>
        /// Same as frame except its fourth byte and payload; the first test asserts that payload
        /// never reaches the peer.
        /// </summary>
        static readonly byte[] badFrame = { 0x99, 0x03, 0x10, 0x00, 0x0A, 0x0B, 0x0C };

        // A TCP peer that keeps everything it receives.
        sealed class Peer : IDisposable
        {
            private readonly Socket socket;
            /// <summary>
            /// Filled by the read loop and scanned by IndexOf on test threads, so both lock it.
            /// </summary>
            private readonly List<byte> received = new List<byte>();

            public Peer(Socket socket)
            {
                this.socket = socket;
                // Reading starts at once on a pool thread, so nothing the other side sends is
                // missed.
                Task.Run(read);
            }

            // Connected before the reading starts.
            public Peer(int port) : this(new TcpClient("127.0.0.1", port).Client)
            {
            }

            /// <summary>
            /// Set by the read loop when Receive returns 0 or throws, which Dispose causes by
            /// closing the socket.
            /// </summary>
            public bool Closed { get; private set; }

            public void Send(byte[] data) => socket.Send(data);

            /// <summary>
            /// Returns the first offset where the sequence appears, or -1, also when fewer bytes
            /// than its length have arrived. Example: received {1,2,3} and sequence {2,3} match at
            /// i = 1.
            /// </summary>
            public int IndexOf(byte[] sequence)
            {
                lock (received)
                {
                    for (int i = 0; i + sequence.Length <= received.Count; i++)
                    {
                        if (received.Skip(i).Take(sequence.Length).SequenceEqual(sequence))
                        {
                            return i;
                        }
                    }
                }
                return -1;
            }

            // Sends the frame until it comes back through the adapter.
            public bool Relays(byte[] data)
            {
                // Each outer attempt sends a new copy and waits 500 ms for it, for up to 10 s in
                // all, so the other side may get the frame several times.
                return TestHelpers.WaitFor(() =>
                {
                    Send(data);
                    return TestHelpers.WaitFor(() => IndexOf(data) >= 0, 500);
                }, 10000);
            }

            private void read()
            {
                var buf = new byte[4096];
                try
                {
                    int count;
                    // Closed is checked before each Receive, so the loop stops once it is set.
                    while (!Closed && (count = socket.Receive(buf)) > 0)
                    {
                        lock (received)
                        {
                            received.AddRange(buf.Take(count));
                        }
                    }
                }
                catch
                {
                }
                Closed = true;
            }

            public void Dispose()
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Five fixed bytes followed by the serial in ASCII, so an eight-character serial gives 13
        /// bytes.
        /// </summary>
        static byte[] handshake(string serial) => new byte[] { 0x99, 0x09, 0x80, 0x22, 0xAA }.Concat(Encoding.ASCII.GetBytes(serial)).ToArray();

        static int freePort()
        {
            // Port 0 lets the system choose a free port; it is read back and released for the
            // worker to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // As a caller does: the session starts once the adapter is connected.
        static DiagComportWorker startSession(SocatPair pair, List<bool> statuses, List<string> log)
        {
            var commands = new List<string>();
            // The stub records each command it handles; the test later waits for one of them.
            pair.Device.Log = command => { lock (commands) commands.Add(command); };
            var comport = new DiagComportWorker();
            comport.LogMes = message => { lock (log) log.Add(message); };
            // Registered before SetComport so the first connected status is neither missed nor
            // unrecorded.
            comport.OnConnectionStatusChanged += status =>
            {
                if (status)
                {
                    comport.StartDiagSessionUsb(new byte[16]);
                }
                lock (statuses) statuses.Add(status);
            };
            comport.SetComport(pair.PortPath);
            Assert.True(TestHelpers.WaitFor(() => comport.IsConnected));
            Assert.Equal(adapterSerial, comport.GetDeviceSerial());
            // The adapter has the session start; its answer is read and the session runs before
            // any traffic comes.
            Assert.True(TestHelpers.WaitFor(() => { lock (commands) return commands.Contains("command 0x0B"); }));
            // Gives the running session time before callers start sending traffic.
            Thread.Sleep(500);
            return comport;
        }

        [Fact]
        public void LocalServerRelaysThroughTheAdapter()
        {
            using var pair = new SocatPair().WithDevice(adapterSerial);
            var statuses = new List<bool>();
            var log = new List<string>();
            var comport = startSession(pair, statuses, log);
            var server = new DiagLocalServerWorker();
            int port = freePort();
            Assert.True(server.Start("127.0.0.1", port, comport, peerSerial));

            using (var peer = new Peer(port))
            {
                peer.Send(handshake(peerSerial));
                Assert.True(TestHelpers.WaitFor(() => server.IsConencted));
                // Sent before the good frame, so the later check shows it was dropped rather than
                // still pending.
                peer.Send(badFrame);
                Assert.True(peer.Relays(frame));
                // The bad frame's payload must never have come back.
                Assert.Equal(-1, peer.IndexOf(new byte[] { 0x0A, 0x0B, 0x0C }));
                // The server must also forward this sequence, ending in DeviceCMD.PING, to the
                // peer.
                Assert.True(TestHelpers.WaitFor(() => peer.IndexOf(new byte[] { 0x99, 0x06, 0x80, 0x1F, DeviceCMD.PING }) >= 0));
            }
            // Closing the peer's socket must make the server report it gone before the next peer
            // connects.
            Assert.True(TestHelpers.WaitFor(() => !server.IsConencted));
            // The next peer's first frame, sent once, is relayed too.
            using (var peer = new Peer(port))
            {
                peer.Send(handshake(peerSerial));
                Assert.True(TestHelpers.WaitFor(() => server.IsConencted));
                // Sent once, with no retries as in Relays.
                peer.Send(secondFrame);
                Assert.True(TestHelpers.WaitFor(() => peer.IndexOf(secondFrame) >= 0));
            }
            server.Stop();
            comport.StopDiagSession();

            pair.Device.Stop();
            // Stopping the stub must end the connection; 8 s allows for the worker to notice.
            Assert.True(TestHelpers.WaitFor(() => !comport.IsConnected, 8000));
            // Exactly one connect and one loss, in that order.
            Assert.Equal(new[] { true, false }, statuses);
            Assert.Contains("Copmport > Try to connect to " + pair.PortPath, log);
            comport.SetComport("");
        }

        [Fact]
        public void AdapterLostInASessionIsReportedOnce()
        {
            // Not a using declaration, since the pair is disposed partway through the test.
            var pair = new SocatPair().WithDevice(adapterSerial);
            var statuses = new List<bool>();
            var comport = startSession(pair, statuses, new List<string>());

            // The read fails and closes the port; the session loop then ends.
            pair.Dispose();
            Assert.True(TestHelpers.WaitFor(() => !comport.IsConnected));
            comport.StopDiagSession();
            // Leaves time for a second false to arrive, should stopping the session report the
            // loss again.
            Thread.Sleep(500);
            Assert.Equal(new[] { true, false }, statuses);
            comport.SetComport("");
        }

        [Fact]
        public void PeerLostWithASendInFlightLeavesTheNextPeerServed()
        {
            using var pair = new SocatPair().WithDevice(adapterSerial);
            var comport = startSession(pair, new List<bool>(), new List<string>());
            var server = new DiagLocalServerWorker();
            int port = freePort();
            Assert.True(server.Start("127.0.0.1", port, comport, peerSerial));

            // A peer that reads nothing, sent more adapter traffic than the send buffers hold.
            var stalled = new TcpClient { ReceiveBufferSize = 4096 };
            stalled.Connect("127.0.0.1", port);
            stalled.Client.Send(handshake(peerSerial));
            Assert.True(TestHelpers.WaitFor(() => server.IsConencted));
            using (var device = new FileStream(pair.DevicePath, FileMode.Open, FileAccess.Write))
            {
                // 60000 copies of the seven-byte frame, 420000 bytes, written into the device end
                // so they flow to the stalled peer.
                device.Write(Enumerable.Repeat(secondFrame, 60000).SelectMany(b => b).ToArray());
            }
            Thread.Sleep(500);
            // A zero linger makes Close reset the connection, so the server's pending send fails
            // instead of completing.
            stalled.LingerState = new LingerOption(true, 0);
            stalled.Close();
            Assert.True(TestHelpers.WaitFor(() => !server.IsConencted));

            using (var peer = new Peer(port))
            {
                peer.Send(handshake(peerSerial));
                Assert.True(TestHelpers.WaitFor(() => server.IsConencted));
                // The server must serve a new peer after the failed send.
                Assert.True(peer.Relays(frame));
            }
            server.Stop();
            comport.SetComport("");
        }

        [Fact]
        public void PeerWithAnotherSerialOrClosingInTheHandshakeIsDroppedAndTheNextServed()
        {
            // No port is set; only handshake handling is exercised.
            var comport = new DiagComportWorker();
            var server = new DiagLocalServerWorker();
            int port = freePort();
            Assert.True(server.Start("127.0.0.1", port, comport, peerSerial));

            using (var other = new Peer(port))
            {
                other.Send(handshake("OTHER001"));
                // A wrong serial must make the server close the connection.
                Assert.True(TestHelpers.WaitFor(() => other.Closed));
            }
            using (var closing = new Peer(port))
            {
                // Only the fixed five bytes without the serial, then the socket closes
                // mid-handshake.
                closing.Send(handshake(peerSerial).Take(5).ToArray());
            }
            using (var peer = new Peer(port))
            {
                peer.Send(handshake(peerSerial));
                // After both drops, a correct handshake must still be served.
                Assert.True(TestHelpers.WaitFor(() => server.IsConencted));
            }
            server.Stop();
        }

        [Fact]
        public void NoPeerWithinTheTimeoutStopsTheServer()
        {
            var events = new List<string>();
            var server = new DiagLocalServerWorker();
            server.onRemoteDeviceConnectionTimeout += () => { lock (events) events.Add("timeout"); };
            server.onConnectionStatusChanged += status => { lock (events) events.Add("status " + status); };
            Assert.True(server.Start("127.0.0.1", freePort(), new DiagComportWorker(), peerSerial));

            // The server's own timeout must fire within 20 s when nobody connects.
            Assert.True(TestHelpers.WaitFor(() => events.Contains("timeout"), 20000));
            Thread.Sleep(500);
            // The timeout alone is raised; no status change is reported.
            Assert.Equal(new[] { "timeout" }, events);
            Assert.False(server.IsConencted);
        }

        [Fact]
        public void RemoteWorkerSendsTheInvitationAndRelays()
        {
            using var pair = new SocatPair().WithDevice(adapterSerial);
            var comport = startSession(pair, new List<bool>(), new List<string>());
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var remote = new DiagRemoteServerWorker();
            // Unlike the local server, this worker connects out and sends its handshake carrying
            // the given bytes.
            remote.Start("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, comport, Encoding.ASCII.GetBytes("INVITE01"));

            using (var server = new Peer(listener.AcceptSocket()))
            {
                // The handshake must be the very first bytes the listener receives.
                Assert.True(TestHelpers.WaitFor(() => server.IndexOf(handshake("INVITE01")) == 0));
                Assert.True(server.Relays(frame));
            }
            remote.Stop();
            listener.Stop();
            comport.SetComport("");
        }
    }
}
