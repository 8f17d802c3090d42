using System;
using System.Net.Sockets;
using System.Text;

namespace TCPAdaptedSocket
{
    /// <summary>
    /// The voice client: sends the user's name once connected, then raises each whole message of
    /// the server on UserList, UserJoin or UserLeave by its kind.
    /// </summary>
    public class TCPVoiceClass : AcynSock.dSocketShell
    {
        public delegate void TCPEvent(byte[] data);
        public event TCPEvent UserList;
        public event TCPEvent UserJoin;
        public event TCPEvent UserLeave;
        private string name;

        public TCPVoiceClass()
        {
            s1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Attached before Initialization, so each batch is handled before the shell queues the
            // next read and the messages are raised in the order they came.
            OnReceive += new objeventhandler(TCPVoiceClass_OnReceive);
            Initialization();
            OnConnect += new objeventhandler(TCPVoiceClass_OnConnect);
        }

        /// <summary>
        /// Connects to the server and, once connected, sends the user's name.
        /// </summary>
        public void Connect(string host, Int32 port, string name)
        {
            this.name = name;
            Connect(host, port);
        }

        private void TCPVoiceClass_OnConnect(object sender)
        {
            Send(Encoding.ASCII.GetBytes(name + "@\0"));
        }

        private void TCPVoiceClass_OnReceive(object sender)
        {
            Byte[] batch = (Byte[])sender;
            Int32 start = 0;
            // Header byte 0 is the kind, bytes 1-2 the whole message's length, big-endian.
            while (start + 3 <= batch.Length)
            {
                Int32 length = (batch[start + 1] << 8) | batch[start + 2];
                if (length < 3 || start + length > batch.Length)
                    break;
                Byte[] message = new Byte[length];
                Array.Copy(batch, start, message, 0, length);
                start += length;
                if (message[0] == 1)
                    UserList(message);
                else if (message[0] == 2)
                    UserJoin(message);
                else if (message[0] == 3)
                    UserLeave(message);
            }
        }
    }
}
