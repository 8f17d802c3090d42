/*
 * Carries one read's socket, endpoint and buffers across the chain of asynchronous receive
 * callbacks.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace AcynSock
{
    public class State: IDisposable
    {
        public Byte[] buffer;
        public Byte[] buffer2;
        public EndPoint ep;
        public Int32 size;
        public Socket Wd;

        public State(Socket s, ref EndPoint rep)
        {
            ep = rep;
            // Each receive call reads at most 200 bytes into buffer, while buffer2 starts empty
            // and collects those chunks.
            size = 200;
            Wd = s;
            buffer2 = new Byte[0];
            buffer = new Byte[size];
        }

        public void Dispose()
        {
            Wd = null;
            ep = null;
        }
    }
}
