using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AcynSock;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Records what a shell raises: its connection and each batch it delivers.
    /// </summary>
    public class Probe
    {
        public ManualResetEvent connected = new ManualResetEvent(false);
        public ManualResetEvent disconnected = new ManualResetEvent(false);
        public BlockingCollection<Byte[]> batches = new BlockingCollection<Byte[]>();

        public void Shell_OnConnect(object sender)
        {
            connected.Set();
        }

        public void Shell_OnDisconnect(object sender)
        {
            disconnected.Set();
        }

        public void Shell_OnReceive(object sender)
        {
            batches.Add((Byte[])sender);
        }
    }

    public interface ITestShell
    {
        Probe Probe { get; }
        void Open(Int32 port);
        void Write(Byte[] data);
        void Close();
    }

    public class TestSocketShell : SocketShell, ITestShell
    {
        public Probe Probe { get; } = new Probe();

        public TestSocketShell()
        {
            s1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Initialization();
            OnConnect += new objeventhandler(Probe.Shell_OnConnect);
            OnReceive += new objeventhandler(Probe.Shell_OnReceive);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { Send(data); }
        public void Close() { Disconnect(); }
    }

    public class TestMTSocketShell : MTSocketShell, ITestShell
    {
        public Probe Probe { get; } = new Probe();

        public TestMTSocketShell()
        {
            s1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Initialization();
            OnConnect += new objeventhandler(Probe.Shell_OnConnect);
            OnReceive += new objeventhandler(Probe.Shell_OnReceive);
            // Disposing closes the socket, so it waits for the disconnect to end first.
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { SendRun(data); }
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); Dispose(); }
    }

    public class TestdSocketShell : dSocketShell, ITestShell
    {
        public Probe Probe { get; } = new Probe();

        public TestdSocketShell()
        {
            s1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Initialization();
            OnConnect += new objeventhandler(Probe.Shell_OnConnect);
            OnReceive += new objeventhandler(Probe.Shell_OnReceive);
            // Disposing closes the socket, so it waits for the disconnect to end first.
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { Send(data); }
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); Dispose(); }
    }

    public class TestdMTSocketShell : dMTSocketShell, ITestShell
    {
        public Probe Probe { get; } = new Probe();

        public TestdMTSocketShell()
        {
            s1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Initialization();
            OnConnect += new objeventhandler(Probe.Shell_OnConnect);
            OnReceive += new objeventhandler(Probe.Shell_OnReceive);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { SendRun(data); }
        public void Close() { Disconnect(); }
    }

    public class ShellTests
    {
        [Fact]
        public void SocketShellTalksWithItsPeer()
        {
            Exercise(new TestSocketShell());
        }

        [Fact]
        public void MTSocketShellTalksWithItsPeer()
        {
            Exercise(new TestMTSocketShell());
        }

        [Fact]
        public void dSocketShellTalksWithItsPeer()
        {
            Exercise(new TestdSocketShell());
        }

        [Fact]
        public void dMTSocketShellTalksWithItsPeer()
        {
            Exercise(new TestdMTSocketShell());
        }

        /// <summary>
        /// Two sends reach the peer; two replies arrive as two batches, the second longer than the
        /// 200-byte read buffer and still whole; closing ends the peer's read.
        /// </summary>
        private static void Exercise(ITestShell shell)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            shell.Open(((IPEndPoint)listener.LocalEndpoint).Port);
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                listener.Stop();
                NetworkStream stream = peer.GetStream();
                stream.ReadTimeout = 5000;
                Assert.True(shell.Probe.connected.WaitOne(5000));

                shell.Write(Encoding.ASCII.GetBytes("one"));
                Assert.Equal("one", Read(stream, 3));
                shell.Write(Encoding.ASCII.GetBytes("two"));
                Assert.Equal("two", Read(stream, 3));

                Byte[] reply = Encoding.ASCII.GetBytes("first");
                stream.Write(reply, 0, reply.Length);
                Assert.Equal(reply, Next(shell.Probe));
                reply = new Byte[500];
                for (Int32 i = 0; i < reply.Length; i++)
                    reply[i] = (Byte)(i % 251);
                stream.Write(reply, 0, reply.Length);
                Assert.Equal(reply, Next(shell.Probe));

                // The threaded shells abort their receive thread on closing; under Mono an abort that
                // lands while it issues its next read leaves the socket not connected, so it gets
                // the time to reach its wait, as between a caller's batches.
                Thread.Sleep(50);
                shell.Close();
                Assert.Equal(0, stream.Read(new Byte[1], 0, 1));
            }
        }

        private static string Read(NetworkStream stream, Int32 count)
        {
            Byte[] data = new Byte[count];
            Int32 done = 0;
            while (done < count)
            {
                Int32 read = stream.Read(data, done, count - done);
                Assert.True(read > 0);
                done += read;
            }
            return Encoding.ASCII.GetString(data);
        }

        private static Byte[] Next(Probe probe)
        {
            Byte[] batch;
            Assert.True(probe.batches.TryTake(out batch, 5000));
            return batch;
        }
    }
}
