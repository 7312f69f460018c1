/*
 * Drives a ServerPeer from the test thread: each test starts it on its own TCP port, connects
 * loopback TcpClients, and pumps OnUpdate through WaitFor until the lists filled by the four
 * constructor callbacks show the expected opens, connections, closes and decoded messages. Frames
 * are built and read by hand here (a 4-byte length, then the body), so the bytes the clients send
 * do not pass through ProtocolBinary.Encode. m_Read chooses how each received body is decoded and
 * is swapped before a differently laid out message is pumped.
 */
namespace NetServer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Protocol;
    using Xunit;

    /// <summary>
    /// The server's work through a real ServerPeer and loopback clients. The tests of one class
    /// run one after another, as they share UDP port 8001 and ServerPool; each closes its server.
    /// </summary>
    public class ServerPeerTests : IDisposable
    {
        private readonly ServerPeer m_Server;
        /// <summary>
        /// One entry per open callback: true when a Start succeeded, false when it failed.
        /// </summary>
        private readonly List<bool> m_Opened = new List<bool>();
        private readonly List<ClientPeer> m_Connected = new List<ClientPeer>();
        private readonly List<ClientPeer> m_Closed = new List<ClientPeer>();
        /// <summary>
        /// The decoded value of each body passed to the receive handler, in arrival order.
        /// </summary>
        private readonly List<object> m_Received = new List<object>();
        /// <summary>
        /// Every client opened by Connect, so Dispose can close them all and a test can close one
        /// by index.
        /// </summary>
        private readonly List<TcpClient> m_Clients = new List<TcpClient>();
        /// <summary>
        /// By default one int is read; a test sending another layout replaces this before its
        /// message is pumped.
        /// </summary>
        private Func<ProtocolBinary, object> m_Read = protocol => protocol.ReadInt();

        public ServerPeerTests()
        {
            // Set before the ServerPeer is built; BroadcastsNameAddressAndPort listens for the
            // broadcast only on loopback.
            Environment.SetEnvironmentVariable("NETSERVER_BROADCAST_IP", "127.0.0.1");
            // A closed peer is reported before it can serve another client.
            this.m_Server = new ServerPeer(this.m_Opened.Add, this.m_Connected.Add,
                client => this.m_Closed.Add(client.IsUse ? null : client),
                (client, protocol) => this.m_Received.Add(this.m_Read(protocol)));
        }

        public void Dispose()
        {
            this.m_Server.QuitServer();
            this.m_Clients.ForEach(client => client.Close());
        }

        [Fact]
        public void StartReceiveAndSend()
        {
            // The open callback fires inside Start, so m_Opened already holds true when Start
            // returns, with no pumping.
            Assert.True(this.m_Server.Start("serve", 27101));
            Assert.Equal(new[] { true }, this.m_Opened);
            Assert.True(this.m_Server.IsOpen);
            NetworkStream stream = this.Connect(27101);
            // Both the connect callback and the server's own count must see the client before any
            // frame is sent.
            this.WaitFor(() => this.m_Connected.Count == 1 && this.m_Server.AcceptedClientsCount == 1);

            this.m_Read = protocol => protocol.ReadInt() + " " + protocol.ReadString();
            byte[] frame = Frame(writer => { writer.Write(7); writer.Write("hi"); });
            // The frame goes out in two writes split inside the 4-byte length prefix; the test
            // expects the pieces joined into one message, "7 hi".
            stream.Write(frame, 0, 2);
            stream.Write(frame, 2, frame.Length - 2);
            this.WaitFor(() => this.m_Received.Count == 1);
            Assert.Equal("7 hi", this.m_Received[0]);

            ProtocolBinary reply = ProtocolBinary.Create();
            reply.Write(8);
            reply.Write("back");
            // Send with a ProtocolBinary frames the body itself, while Send with a byte array
            // sends the bytes as given, so raw is built already framed; the client must read both
            // frames, in this order.
            this.m_Connected[0].Send(reply);
            byte[] raw = Frame(writer => writer.Write(9));
            this.m_Connected[0].Send(raw, raw.Length);
            BinaryReader reader = ReadFrame(stream);
            Assert.Equal(8, reader.ReadInt32());
            Assert.Equal("back", reader.ReadString());
            Assert.Equal(9, ReadFrame(stream).ReadInt32());
        }

        [Fact]
        public void ManyFramesInOneWrite()
        {
            Assert.True(this.m_Server.Start("many", 27102));
            NetworkStream stream = this.Connect(27102);
            MemoryStream frames = new MemoryStream();
            for (int i = 0; i < 50000; i++)
            {
                // Each frame is 8 bytes, a length of 4 and the int body, so 50000 frames make
                // 400000 bytes sent in one write; every value must arrive once, in order.
                frames.Write(Frame(writer => writer.Write(i)), 0, 8);
            }
            stream.Write(frames.ToArray(), 0, (int)frames.Length);
            this.WaitFor(() => this.m_Received.Count == 50000);
            Assert.Equal(Enumerable.Range(0, 50000).Cast<object>(), this.m_Received);
        }

        [Fact]
        public void HeartbeatIsEchoedAndItsAbsenceDisconnects()
        {
            Assert.True(this.m_Server.Start("heart", 27103));
            NetworkStream stream = this.Connect(27103);
            // A frame with code -1000 and a long is expected to come back as the same 16-byte
            // frame and not reach the receive handler, so the later int 5 is the only received
            // value.
            stream.Write(Frame(writer => { writer.Write(-1000); writer.Write(123456789012L); }), 0, 16);
            BinaryReader echo = ReadFrame(stream);
            Assert.Equal(-1000, echo.ReadInt32());
            Assert.Equal(123456789012L, echo.ReadInt64());
            stream.Write(Frame(writer => writer.Write(5)), 0, 8);
            this.WaitFor(() => this.m_Received.Count == 1);
            Assert.Equal(new object[] { 5 }, this.m_Received);

            // Backdating the last heartbeat by 31 seconds is expected to put the client past the
            // server's limit, so pumping alone must close it and bring the accepted count to 0.
            this.m_Connected[0].LastHeartBeatTicks = DateTime.Now.Ticks - 31 * TimeSpan.TicksPerSecond;
            this.WaitFor(() => this.m_Closed.Count == 1 && this.m_Server.AcceptedClientsCount == 0);
            Assert.Same(this.m_Connected[0], this.m_Closed[0]);
        }

        [Fact]
        public void NegativeLengthClosesOnlyThatClient()
        {
            Assert.True(this.m_Server.Start("bad", 27104));
            NetworkStream stream = this.Connect(27104);
            this.WaitFor(() => this.m_Connected.Count == 1);
            // A length prefix of -1 must close this connection, seen as Read returning 0, while
            // the listener still accepts the next client.
            stream.Write(BitConverter.GetBytes(-1), 0, 4);
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            this.WaitFor(() => this.m_Closed.Count == 1);
            this.Connect(27104);
            this.WaitFor(() => this.m_Connected.Count == 2);
        }

        [Fact]
        public void KickClosesTheClientOnce()
        {
            Assert.True(this.m_Server.Start("kick", 27105));
            NetworkStream stream = this.Connect(27105);
            this.WaitFor(() => this.m_Connected.Count == 1);
            // A server-side kick ends the client's stream, and the close is reported once.
            this.m_Server.CloseClient(this.m_Connected[0], CloseClientCode.AdminKickout, "kick");
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            this.WaitFor(() => this.m_Closed.Count == 1);

            // Closing the same peer again and pumping must neither report a second close nor move
            // the accepted count below 0.
            this.m_Server.CloseClient(this.m_Connected[0], CloseClientCode.AdminKickout, "kick");
            this.m_Server.OnUpdate();
            Assert.Single(this.m_Closed);
            Assert.Equal(0, this.m_Server.AcceptedClientsCount);
        }

        [Fact]
        public void StartFailsWhenRunningOrPortBusy()
        {
            Assert.True(this.m_Server.Start("twice", 27106));
            // A second Start while running fails without calling the open callback; the failed
            // Start on the busy port adds false, giving [true, false].
            Assert.False(this.m_Server.Start("twice", 27106));
            Assert.True(this.m_Server.Close());
            TcpListener holder = new TcpListener(IPAddress.Any, 27107);
            holder.Start();
            try
            {
                Assert.False(this.m_Server.Start("busy", 27107));
                Assert.Equal(new[] { true, false }, this.m_Opened);
            }
            finally
            {
                holder.Stop();
            }
            // Once the holder releases the port, the same server can start on it.
            Assert.True(this.m_Server.Start("busy", 27107));
        }

        [Fact]
        public void CloseDropsClientsAndAllowsRestart()
        {
            Assert.True(this.m_Server.Start("restart", 27108));
            NetworkStream first = this.Connect(27108);
            NetworkStream second = this.Connect(27108);
            this.WaitFor(() => this.m_Connected.Count == 2);
            Assert.True(this.m_Server.Close());
            Assert.False(this.m_Server.IsOpen);
            // Close ends every client stream and reports each close; a second Close returns false
            // because nothing is open.
            Assert.Equal(0, first.Read(new byte[1], 0, 1));
            Assert.Equal(0, second.Read(new byte[1], 0, 1));
            this.WaitFor(() => this.m_Closed.Count == 2);
            Assert.False(this.m_Server.Close());

            Assert.True(this.m_Server.Start("restart", 27108));
            for (int i = 0; i < 10; i++)
            {
                this.Connect(27108);
            }
            // 12 is the two clients from before the Close plus the ten connected after the
            // restart.
            this.WaitFor(() => this.m_Connected.Count == 12);
        }

        [Fact]
        public void TenClientsAtOnce()
        {
            Assert.True(this.m_Server.Start("ten", 27109));
            // Ten clients are accepted; the eleventh connects at the TCP level but, while all ten
            // are held, it is expected to go unreported and its frame unhandled.
            NetworkStream[] streams = Enumerable.Range(0, 10).Select(i => this.Connect(27109)).ToArray();
            this.WaitFor(() => this.m_Connected.Count == 10);
            NetworkStream eleventh = this.Connect(27109);
            eleventh.Write(Frame(writer => writer.Write(11)), 0, 8);
            // A round trip through the server, after the eleventh connected.
            streams[0].Write(Frame(writer => { writer.Write(-1000); writer.Write(0L); }), 0, 16);
            ReadFrame(streams[0]);
            // One more pump still leaves the count at 10 and nothing received.
            this.m_Server.OnUpdate();
            Assert.Equal(10, this.m_Connected.Count);
            Assert.Empty(this.m_Received);

            // Closing the first client frees a place: the waiting eleventh is then reported, its
            // queued int 11 is received, the accepted count is back at 10, and the first client is
            // the one reported closed.
            this.m_Clients[0].Close();
            this.WaitFor(() => this.m_Connected.Count == 11 && this.m_Received.Count == 1
                && this.m_Server.AcceptedClientsCount == 10 && this.m_Closed.Count == 1);
            Assert.Same(this.m_Connected[0], this.m_Closed[0]);
        }

        [Fact]
        public void BroadcastsNameAddressAndPort()
        {
            // The broadcast is expected on loopback port 8426; the receive timeout makes a missing
            // broadcast fail after ten seconds instead of hanging.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8426)))
            {
                listener.Client.ReceiveTimeout = 10000;
                Assert.True(this.m_Server.Start("lan", 27110));
                IPEndPoint from = null;
                byte[] data = listener.Receive(ref from);
                // The datagram uses the same layout as a TCP frame: a 4-byte body length, then
                // name, IP and port in the order IpPortDto.PackProtocol writes them.
                Assert.Equal(data.Length - 4, BitConverter.ToInt32(data, 0));
                ProtocolBinary body = ProtocolBinary.Create(data, 4, data.Length - 4);
                Assert.Equal("lan", body.ReadString());
                Assert.Equal(ServerPeer.AddressIP, body.ReadString());
                Assert.Equal(27110, body.ReadInt());
            }
        }

        private NetworkStream Connect(int port)
        {
            // NoDelay sends each small write at once, and the ten-second receive timeout turns a
            // missing reply into a failure instead of a hang.
            TcpClient client = new TcpClient("127.0.0.1", port) { NoDelay = true };
            client.ReceiveTimeout = 10000;
            this.m_Clients.Add(client);
            return client.GetStream();
        }

        /// <summary>
        /// Runs the server's update loop until the condition holds, for at most ten seconds.
        /// </summary>
        private void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            // Pumping once before the first check lets a condition met in a single pass need no
            // sleep; the final Assert turns a timeout into a test failure.
            this.m_Server.OnUpdate();
            while (!condition() && DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(10);
                this.m_Server.OnUpdate();
            }
            Assert.True(condition());
        }

        private static byte[] Frame(Action<BinaryWriter> body)
        {
            MemoryStream bodyStream = new MemoryStream();
            body(new BinaryWriter(bodyStream));
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            // The prefix is the body's byte count, so an int body gives an 8-byte frame and an int
            // plus a long a 16-byte one.
            writer.Write((int)bodyStream.Length);
            writer.Write(bodyStream.ToArray());
            return frame.ToArray();
        }

        private static BinaryReader ReadFrame(NetworkStream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            // Reads the length prefix, then exactly that many bytes, and returns a reader over
            // only that body.
            return new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
        }
    }
}
