/*
 * Connects to a voice conference under the name given on the command line and prints the user
 * list, each join and each leave as console lines until Enter is pressed. An XUserlist built on
 * the TCPVoiceClass turns the server's messages into these events. Its handlers are attached
 * before Connect, so the first list sent after connecting cannot arrive before them.
 */
using System;

namespace Mischief
{
    /// <summary>
    /// Joins the voice conference and shows who is there, who joins and who leaves, until Enter.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than three arguments prints usage and returns. Past this check, a non-numeric
            // port makes Int32.Parse throw a FormatException.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Mischief <server address> <port> <name>");
                return;
            }
            TCPAdaptedSocket.TCPVoiceClass tcp = new TCPAdaptedSocket.TCPVoiceClass();
            XUserlist users = new XUserlist(tcp);
            users.VCUserList += new VoiceStream.VCEventHandler4(Program_VCUserList);
            users.VCUserJoin += new VoiceStream.VCEventHandler3(Program_VCUserJoin);
            users.VCUserLeave += new VoiceStream.VCEventHandler3(Program_VCUserLeave);
            tcp.Connect(args[0], Int32.Parse(args[1]), args[2]);

            Console.ReadLine();
            tcp.Disconnect();
            users.Dispose();
            tcp.Dispose();
        }

        private static void Program_VCUserList(string[] users)
        {
            Console.WriteLine("users: " + String.Join(", ", users));
        }

        private static void Program_VCUserJoin(string name)
        {
            Console.WriteLine("joined: " + name);
        }

        private static void Program_VCUserLeave(string name)
        {
            Console.WriteLine("left: " + name);
        }
    }
}
