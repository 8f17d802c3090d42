// Stand-in for the voice conference server, not the project's own code: it keeps one room in the
// wire format of shared/DESIGN.md so that the Mischief client can be run and tried here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VoiceServer
{
    public class Program
    {
        private class Member
        {
            public TcpClient client;
            public Byte[] address;
            public string name;
        }

        private static List<Member> room = new List<Member>();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: VoiceServer <port>");
                return;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                Thread connection = new Thread(new ParameterizedThreadStart(Serve));
                connection.IsBackground = true;
                connection.Start(listener.AcceptTcpClient());
            }
        }

        private static void Serve(object sender)
        {
            Member member = new Member();
            member.client = (TcpClient)sender;
            member.address = ((IPEndPoint)member.client.Client.RemoteEndPoint).Address.GetAddressBytes();
            NetworkStream stream = member.client.GetStream();
            try
            {
                // The client sends its name, then "@" and a NUL.
                List<Byte> name = new List<Byte>();
                Int32 b = stream.ReadByte();
                while (b > 0)
                {
                    name.Add((Byte)b);
                    b = stream.ReadByte();
                }
                if (b < 0)
                    return;
                member.name = Encoding.ASCII.GetString(name.ToArray()).TrimEnd('@');
                lock (room)
                {
                    room.Add(member);
                    Write(member, Message(1, room));
                    Tell(member, Message(2, new List<Member>(new Member[] { member })));
                    Console.WriteLine(member.name + " joined from " + new IPAddress(member.address));
                }
                // The connection is read until it ends.
                Byte[] buffer = new Byte[256];
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (room)
                {
                    if (room.Remove(member))
                    {
                        Tell(member, Message(3, new List<Member>(new Member[] { member })));
                        Console.WriteLine(member.name + " left");
                    }
                }
                member.client.Close();
            }
        }

        /// <summary>
        /// A 76-byte header (kind, then the whole length big-endian) and an entry a user: the
        /// address, two zero bytes, the name, "@" and a NUL.
        /// </summary>
        private static Byte[] Message(Byte kind, List<Member> users)
        {
            MemoryStream message = new MemoryStream();
            message.Write(new Byte[76], 0, 76);
            foreach (Member user in users)
            {
                message.Write(user.address, 0, 4);
                message.Write(new Byte[2], 0, 2);
                Byte[] name = Encoding.ASCII.GetBytes(user.name + "@\0");
                message.Write(name, 0, name.Length);
            }
            Byte[] data = message.ToArray();
            data[0] = kind;
            data[1] = (Byte)(data.Length >> 8);
            data[2] = (Byte)data.Length;
            return data;
        }

        private static void Tell(Member sender, Byte[] data)
        {
            foreach (Member member in room)
            {
                if (member != sender)
                    Write(member, data);
            }
        }

        private static void Write(Member member, Byte[] data)
        {
            try
            {
                member.client.GetStream().Write(data, 0, data.Length);
            }
            catch (IOException)
            {
            }
        }
    }
}
