/*
 * Drives an XUserlist on a real TCPVoiceClass. xUnit builds a new instance for each test, and its
 * constructor connects as alice to a loopback listener standing in for the server. It then keeps
 * the accepted connection for writing hand-built messages. Events become text lines that Next
 * takes in arrival order, and the tests read userlist, keyed by dashed address, and revuserlist,
 * keyed by name, where an absent key reads as null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mischief;
using TCPAdaptedSocket;
using Xunit;

namespace Tests
{
    /// <summary>
    /// XUserlist on a real TCPVoiceClass, connected to a listener that plays the voice server.
    /// </summary>
    public class UserlistTests : IDisposable
    {
        /// <summary>
        /// A BlockingCollection lets the handlers, raised from the socket's receiving side, and the
        /// test thread share it.
        /// </summary>
        private BlockingCollection<string> events = new BlockingCollection<string>();
        private TCPVoiceClass tcp = new TCPVoiceClass();
        private XUserlist users;
        private TcpClient server;

        public UserlistTests()
        {
            users = new XUserlist(tcp);
            users.VCUserList += new VoiceStream.VCEventHandler4(Users_VCUserList);
            users.VCUserJoin += new VoiceStream.VCEventHandler3(Users_VCUserJoin);
            users.VCUserLeave += new VoiceStream.VCEventHandler3(Users_VCUserLeave);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            tcp.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "alice");
            server = listener.AcceptTcpClient();
            listener.Stop();
            server.GetStream().ReadTimeout = 5000;
            Byte[] name = new Byte[7];
            // "alice@\0" is seven bytes (the name, "@" and a NUL), sent by TCPVoiceClass once
            // connected.
            Assert.Equal(7, server.GetStream().Read(name, 0, 7));
            Assert.Equal("alice@\0", Encoding.ASCII.GetString(name));
        }

        public void Dispose()
        {
            tcp.Dispose();
            server.Close();
        }

        [Fact]
        public void ListJoinLeaveAndDisposeKeepTheUsers()
        {
            // Each entry is 4 address bytes, 2 zero bytes and the name with "@\0", so alice's is
            // 13 bytes and bob's 11. The message is then 76 + 13 + 11 = 100 bytes, with header
            // bytes 1 and 2 being 0 and 100.
            Send(Message(1, Entry("127.0.0.1", "alice"), Entry("127.0.0.3", "bob")));
            Assert.Equal("users: alice,bob", Next());
            Send(Message(2, Entry("127.0.0.4", "carol")));
            Assert.Equal("joined: carol", Next());
            Send(Message(3, Entry("127.0.0.3", "bob")));
            Assert.Equal("left: bob", Next());

            // Carol is added in both tables, and bob, after his leave, reads as null in both.
            Assert.Equal("alice", users.userlist["127-0-0-1"]);
            Assert.Equal("carol", users.userlist["127-0-0-4"]);
            Assert.Null(users.userlist["127-0-0-3"]);
            Assert.Equal("127-0-0-4", users.revuserlist["carol"]);
            Assert.Null(users.revuserlist["bob"]);

            // Disposing raises a leave for each user still listed, here alice then carol.
            users.Dispose();
            Assert.Equal("left: alice", Next());
            Assert.Equal("left: carol", Next());
        }

        [Fact]
        public void BadMessagesChangeNothingAndEachWholeMessageCounts()
        {
            // A name inside an earlier one gets its own address.
            Send(Message(1, Entry("127.0.0.1", "annabel"), Entry("127.0.0.2", "anna")));
            Assert.Equal("users: annabel,anna", Next());
            Assert.Equal("annabel", users.userlist["127-0-0-1"]);
            Assert.Equal("anna", users.userlist["127-0-0-2"]);
            Assert.Equal("127-0-0-2", users.revuserlist["anna"]);

            // A join with no valid name and a leave shorter than 80 bytes, then a join and a leave,
            // all sent back to back.
            Send(Message(2, Encoding.ASCII.GetBytes("no name")), Message(3),
                Message(2, Entry("127.0.0.5", "dave")), Message(3, Entry("127.0.0.2", "anna")));
            // The 83-byte join (76 header bytes and "no name" without "@\0") and the 76-byte leave
            // raise nothing. Their length fields still move the split on to dave's join and anna's
            // leave.
            Assert.Equal("joined: dave", Next());
            Assert.Equal("left: anna", Next());
            Assert.Equal(2, users.userlist.Count);
            Assert.Equal("dave", users.userlist["127-0-0-5"]);
            Assert.Equal(2, users.revuserlist.Count);
        }

        [Fact]
        public void MessagesWithoutListenersStillKeepTheUsers()
        {
            // A second list on the same shell with no handlers; its tables still change with each
            // message.
            XUserlist quiet = new XUserlist(tcp);
            Send(Message(1, Entry("127.0.0.1", "alice")), Message(3, Entry("127.0.0.1", "alice")),
                Message(2, Entry("127.0.0.6", "erin")));
            Assert.Equal("users: alice", Next());
            Assert.Equal("left: alice", Next());
            Assert.Equal("joined: erin", Next());
            // The lists handle each message in turn, so by the join the quiet one has had the leave.
            Assert.Null(quiet.userlist["127-0-0-1"]);
            quiet.Dispose();
        }

        private void Users_VCUserList(string[] names)
        {
            // Names are joined with "," and no space, unlike Program's ", ".
            events.Add("users: " + String.Join(",", names));
        }

        private void Users_VCUserJoin(string name)
        {
            events.Add("joined: " + name);
        }

        private void Users_VCUserLeave(string name)
        {
            events.Add("left: " + name);
        }

        private string Next()
        {
            string text;
            Assert.True(events.TryTake(out text, 5000));
            return text;
        }

        private void Send(params Byte[][] messages)
        {
            MemoryStream data = new MemoryStream();
            foreach (Byte[] message in messages)
                data.Write(message, 0, message.Length);
            // All messages go out in one write, so they can reach the shell back to back in one
            // batch.
            server.GetStream().Write(data.ToArray(), 0, (Int32)data.Length);
        }

        private static Byte[] Entry(string address, string name)
        {
            MemoryStream entry = new MemoryStream();
            entry.Write(IPAddress.Parse(address).GetAddressBytes(), 0, 4);
            entry.Write(new Byte[2], 0, 2);
            Byte[] text = Encoding.ASCII.GetBytes(name + "@\0");
            entry.Write(text, 0, text.Length);
            return entry.ToArray();
        }

        /// <summary>
        /// The 76-byte header, kind and whole length, then the entries.
        /// </summary>
        private static Byte[] Message(Byte kind, params Byte[][] entries)
        {
            MemoryStream message = new MemoryStream();
            message.Write(new Byte[76], 0, 76);
            foreach (Byte[] entry in entries)
                message.Write(entry, 0, entry.Length);
            Byte[] data = message.ToArray();
            data[0] = kind;
            // The length is split big-endian: data[1] takes the high byte and the cast in data[2]
            // keeps the low one, so 100 gives 0 and 100, and 300 gives 1 and 44.
            data[1] = (Byte)(data.Length >> 8);
            data[2] = (Byte)data.Length;
            return data;
        }
    }
}
