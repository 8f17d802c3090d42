using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's own Main against the voice server stand-in, with a second participant.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// ReadLine blocks until pressed is set, keeping Main connected, and then returns an empty
        /// line as Enter would.
        /// </summary>
        private class EnterReader : TextReader
        {
            public ManualResetEvent pressed = new ManualResetEvent(false);

            public override string ReadLine()
            {
                pressed.WaitOne();
                return "";
            }
        }

        private static StringWriter output = new StringWriter();
        private static TextWriter console = TextWriter.Synchronized(output);

        [Fact]
        public void ProgramShowsWhoComesAndGoesUntilEnter()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the system pick a free port; it is read and the listener stopped so the
            // server thread can listen on it.
            Int32 port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            EnterReader input = new EnterReader();
            Console.SetOut(console);
            Console.SetIn(input);
            try
            {
                Thread server = new Thread(new ParameterizedThreadStart(RunServer));
                server.IsBackground = true;
                server.Start(port.ToString());
                WaitFor("listening on 127.0.0.1:" + port);
                Thread program = new Thread(new ParameterizedThreadStart(RunProgram));
                program.Start(port.ToString());
                WaitFor("users: alice");

                using (TcpClient bob = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                {
                    bob.Connect(IPAddress.Loopback, port);
                    bob.GetStream().Write(Encoding.ASCII.GetBytes("bob@\0"), 0, 5);
                    WaitFor("joined: bob");
                }
                WaitFor("left: bob");

                input.pressed.Set();
                Assert.True(program.Join(5000));
                // By now Main has disposed its XUserlist, which UserlistTests expects to raise a
                // leave for each user still listed, here alice herself.
                WaitFor("left: alice");
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
        }

        private static void RunServer(object port)
        {
            VoiceServer.Program.Main(new string[] { (string)port });
        }

        private static void RunProgram(object port)
        {
            Mischief.Program.Main(new string[] { "127.0.0.1", (string)port, "alice" });
        }

        private static void WaitFor(string line)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < end)
            {
                lock (console)
                {
                    // The line must be matched together with its newline, so "users: alice" does
                    // not match inside "users: alice, bob".
                    if (output.ToString().Contains(line + Environment.NewLine))
                        return;
                }
                Thread.Sleep(10);
            }
            Assert.Fail("no line " + line + " in:" + Environment.NewLine + output);
        }
    }
}
