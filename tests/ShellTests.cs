/*
 * Runs the same loopback checks against four AcynSock shell bases. Each runs through a thin
 * subclass that creates its IPv4 TCP socket, calls Initialization and then hands the shell's
 * events to a Probe. ITestShell lets one Exercise method drive every shell, whether it sends
 * through Send or SendRun. Further tests cover two MT shells side by side, and OnError on the two
 * Send-based shells. Parallel runs are switched off for the whole assembly, so these sockets and
 * ProgramTests' process-wide Console redirection never overlap with another test.
 */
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
    /// Records what a shell raises: its connection, each batch it delivers and each error.
    /// </summary>
    public class Probe
    {
        /// <summary>
        /// AutoResetEvents reset as one wait takes them, so each connect, disconnect or failure is
        /// counted once, and Exercise's second round waits for a signal of its own.
        /// </summary>
        public AutoResetEvent connected = new AutoResetEvent(false);
        public AutoResetEvent disconnected = new AutoResetEvent(false);
        public AutoResetEvent failed = new AutoResetEvent(false);
        /// <summary>
        /// Batches queue in arrival order, one entry for each OnReceive, so Next can check that a
        /// reply came as one whole batch.
        /// </summary>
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
            // The shells pass the received bytes as the sender argument.
            batches.Add((Byte[])sender);
        }

        public void Shell_OnError(object sender, EventArgs e)
        {
            failed.Set();
        }
    }

    public interface ITestShell : IDisposable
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
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
            OnError += new EventHandler(Probe.Shell_OnError);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { Send(data); }
        /// <summary>
        /// Waits up to five seconds for OnDisconnect without checking the result, so a later Open
        /// or Dispose starts after the shell has reported the close when it does.
        /// </summary>
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); }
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
            // The MT shells get no OnError handler, and FailuresRaiseOnError uses only SocketShell
            // and dSocketShell.
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { SendRun(data); }
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); }
        /// <summary>
        /// Hands out the receive thread so a test can join it after Dispose.
        /// </summary>
        public Thread Receiver { get { return ReceiveThread; } }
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
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
            OnError += new EventHandler(Probe.Shell_OnError);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { Send(data); }
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); }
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
            OnDisconnect += new objeventhandler(Probe.Shell_OnDisconnect);
        }

        public void Open(Int32 port) { Connect("127.0.0.1", port); }
        public void Write(Byte[] data) { SendRun(data); }
        public void Close() { Disconnect(); Probe.disconnected.WaitOne(5000); }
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
        /// A batch for one of two shells does not wake the other's loop, whose next batch still
        /// comes whole; disposing a shell that is still connected ends its receive thread.
        /// </summary>
        [Fact]
        public void MTSocketShellsKeepTheirOwnLoopsUntilDisposed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TestMTSocketShell one = new TestMTSocketShell(), two = new TestMTSocketShell();
            // Each Open is followed by its own accept, so peerOne is one's connection and peerTwo
            // is two's.
            one.Open(((IPEndPoint)listener.LocalEndpoint).Port);
            using (TcpClient peerOne = listener.AcceptTcpClient())
            {
                two.Open(((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient peerTwo = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    Assert.True(one.Probe.connected.WaitOne(5000) && two.Probe.connected.WaitOne(5000));
                    peerOne.GetStream().Write(new Byte[] { 1 }, 0, 1);
                    Next(one.Probe);
                    // Gives a loop woken by the other's batch the time to issue a second read.
                    Thread.Sleep(50);
                    Byte[] reply = new Byte[500];
                    peerTwo.GetStream().Write(reply, 0, reply.Length);
                    // 500 bytes is more than the 200-byte read buffer, yet two must deliver them
                    // as a single batch.
                    Assert.Equal(500, Next(two.Probe).Length);

                    // The thread is taken before Dispose, which one gets while still connected,
                    // and it must end within five seconds.
                    Thread receiver = one.Receiver;
                    one.Dispose();
                    Assert.True(receiver.Join(5000));
                    two.Close();
                    two.Dispose();
                }
            }
        }

        /// <summary>
        /// On both bases a send to a peer that has closed and a refused connection raise OnError.
        /// </summary>
        [Fact]
        public void FailuresRaiseOnError()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ITestShell[] shells = new ITestShell[] { new TestSocketShell(), new TestdSocketShell() };
            foreach (ITestShell shell in shells)
            {
                shell.Open(port);
                TcpClient peer = listener.AcceptTcpClient();
                Assert.True(shell.Probe.connected.WaitOne(5000));
                // The peer closes first, so the shell's write meets a closed connection.
                peer.Close();
                // 1 << 24 is 16,777,216 bytes, more than the socket buffers take at once, so the
                // write cannot complete before the closed peer's reset makes it fail.
                shell.Write(new Byte[1 << 24]);
                Assert.True(shell.Probe.failed.WaitOne(5000));
                shell.Dispose();
            }
            // With the listener stopped the port refuses connections, so each Open below must end
            // in OnError.
            listener.Stop();
            shells = new ITestShell[] { new TestSocketShell(), new TestdSocketShell() };
            foreach (ITestShell shell in shells)
            {
                shell.Open(port);
                Assert.True(shell.Probe.failed.WaitOne(5000));
                shell.Dispose();
            }
        }

        /// <summary>
        /// Two sends reach the peer; two replies arrive as two batches, the second longer than the
        /// 200-byte read buffer and still whole; closing ends the peer's read.
        /// </summary>
        private static void Exercise(ITestShell shell)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The second round connects the same shell again. Under Mono the read still pending at
            // closing ends on the reused socket only after a moment; reconnecting before that lets it
            // mark the new connection not connected.
            for (Int32 round = 0; round < 2; round++)
            {
                // Round 0 waits 0 ms and round 1 waits 100 ms before reconnecting.
                Thread.Sleep(100 * round);
                shell.Open(port);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    // A five-second timeout makes a missing send fail the test with an IOException
                    // instead of blocking it.
                    stream.ReadTimeout = 5000;
                    Assert.True(shell.Probe.connected.WaitOne(5000));

                    shell.Write(Encoding.ASCII.GetBytes("one"));
                    // Read collects exactly three bytes, so each send is checked on its own before
                    // the next goes out.
                    Assert.Equal("one", Read(stream, 3));
                    shell.Write(Encoding.ASCII.GetBytes("two"));
                    Assert.Equal("two", Read(stream, 3));

                    Byte[] reply = Encoding.ASCII.GetBytes("first");
                    stream.Write(reply, 0, reply.Length);
                    // The five-byte reply must come back as one batch equal to it.
                    Assert.Equal(reply, Next(shell.Probe));
                    reply = new Byte[500];
                    // Bytes count up and wrap at 251, byte 250 being 250 and byte 251 being 0, so
                    // 200-byte chunks joined in the wrong order or twice would not compare equal.
                    for (Int32 i = 0; i < reply.Length; i++)
                        reply[i] = (Byte)(i % 251);
                    stream.Write(reply, 0, reply.Length);
                    Assert.Equal(reply, Next(shell.Probe));

                    shell.Close();
                    // A zero-byte read is the end of the stream, showing the shell closed the
                    // connection rather than only stopping its reads.
                    Assert.Equal(0, stream.Read(new Byte[1], 0, 1));
                }
            }
            listener.Stop();
            // The shell is disposed once, after both rounds have used it.
            shell.Dispose();
        }

        /// <summary>
        /// NetworkStream.Read may return fewer bytes than asked, so this loops until count bytes
        /// are in. A zero read means the connection ended early and fails the test.
        /// </summary>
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

        /// <summary>
        /// Waits up to five seconds for the next batch and fails the test if none comes.
        /// </summary>
        private static Byte[] Next(Probe probe)
        {
            Byte[] batch;
            Assert.True(probe.batches.TryTake(out batch, 5000));
            return batch;
        }
    }
}
