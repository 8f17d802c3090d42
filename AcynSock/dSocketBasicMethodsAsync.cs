/*
 * Wraps the socket's asynchronous Begin/End pairs for connect, read, send and disconnect, and
 * turns each completion into an event. Every Begin method passes the socket, or a State for reads,
 * as the async state so that its End callback can recover it. On success the End callbacks raise
 * OnConnect, OnReceive or OnSend; on failure they raise OnError when it has a subscriber, while
 * disconnect failures are swallowed. s1 has to be created before Connect, and subclasses fill
 * ReceiveSocket and SendSocket from OnConnect, which Send and Receive rely on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AcynSock
{
    public abstract class dSocketBasicMethodsAsync : IDisposable
    {
        protected static ManualResetEvent mre = new ManualResetEvent(false);
        public Socket s1, ReceiveSocket, SendSocket;

        protected delegate void byteeventhandler(byte[] result);
        protected delegate void objeventhandler(object sender);
        protected delegate void inteventhandler(Int32 result);
        protected delegate void seventhandler();
        protected event objeventhandler OnConnect;
        protected event inteventhandler OnSend;
        protected event objeventhandler OnReceive;
        protected event objeventhandler OnDisconnect;
        protected event EventHandler OnError;

        protected void Send(object data)
        {
            try
            {
                // The destination is taken from SendSocket, so this needs SendSocket set and
                // connected, which the shells' connect handlers do; once the connection is lost
                // RemoteEndPoint throws.
                this.BeginSend(SendSocket, (byte[])data, SendSocket.RemoteEndPoint);
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void Receive(object data)
        {
            this.BeginRead(ReceiveSocket, SendSocket.RemoteEndPoint);
        }

        protected void Connect(string host, Int32 port)
        {
            // IPAddress.Parse accepts only a literal IP address; a host name makes it throw
            // FormatException, which is not caught here.
            EndPoint ep = new IPEndPoint(IPAddress.Parse(host), port);
            this.BeginConnect(s1, ep);
        }

        public void Disconnect(Socket s1local)
        {
            this.BeginDisconnect(s1);
        }

        protected void BeginConnect(Socket wSock, EndPoint wDest)
        {
            wSock.BeginConnect(wDest, new AsyncCallback(this.EndConnect), wSock);
        }

        protected void EndConnect(IAsyncResult ia)
        {
            Socket wSock = (Socket)ia.AsyncState;
            try
            {
                // EndConnect throws here if the connection failed, so OnConnect is raised only on
                // success and OnError otherwise.
                wSock.EndConnect(ia);

                // With no OnConnect subscriber this call throws, and the catch turns it into
                // OnError.
                this.OnConnect(wSock);
                wSock = null;
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void BeginRead(Socket wSock, EndPoint wDest)
        {
            try
            {
                State sr = new State(wSock, ref wDest);
                wSock.BeginReceiveFrom(sr.buffer, 0, sr.buffer.Length, SocketFlags.None,
                    ref sr.ep, new AsyncCallback(this.EndRead), sr);
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void EndRead(IAsyncResult ia)
        {
            State sr = (State)ia.AsyncState;
            try
            {
                // The return value is this chunk's byte count, stored in size, and ref sr.ep
                // receives the sender's endpoint.
                sr.size = sr.Wd.EndReceiveFrom(ia, ref sr.ep);

                if (sr.size > 0)
                {
                    // The batch grows by each chunk. A 200-byte read takes buffer2 from 0 to 200
                    // and copies at offset 200 - 200 = 0; a following 50-byte read resizes it to
                    // 250 and copies at 250 - 50 = 200.
                    Array.Resize<byte>(ref sr.buffer2, sr.buffer2.Length + sr.size);
                    Array.Copy(sr.buffer, 0, sr.buffer2, sr.buffer2.Length - sr.size, sr.size);
                }

                // Available counts bytes already received but not yet read. While any remain, the
                // same State is reused, so buffer2 keeps accumulating until the queue is drained.
                if (sr.Wd.Available > 0)
                {
                    // More data remaining in queue
                    sr.Wd.BeginReceiveFrom(sr.buffer, 0, sr.buffer.Length, SocketFlags.None,
                       ref sr.ep, new AsyncCallback(this.EndRead), sr);
                }
                else
                {
                    // A zero-byte read with nothing collected, such as when the peer closes,
                    // raises no event and begins no further read, so the chain ends here.
                    if (sr.buffer2.Length > 0)
                    {
                        this.OnReceive(sr.buffer2);

                        sr = null;
                    }
                }
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void BeginSend(Socket wSock, byte[] sbuffer, EndPoint eDest)
        {
            try
            {
                wSock.BeginSendTo(sbuffer, 0, sbuffer.Length, SocketFlags.None, eDest,
                    new AsyncCallback(this.EndSend), wSock);
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void EndSend(IAsyncResult ia)
        {
            Socket wSock = (Socket)ia.AsyncState;

            try
            {
                int sent = wSock.EndSendTo(ia);

                this.OnSend(sent);

                wSock = null;
            }
            catch (Exception)
            {
                if (this.OnError != null)
                    this.OnError(this, EventArgs.Empty);
            }
        }

        protected void BeginDisconnect(Socket wSock)
        {
            try
            {
                // Passing true lets the socket be reused for another connection after it
                // disconnects.
                wSock.BeginDisconnect(true, new AsyncCallback(this.EndDisconnect), wSock);
            }
            catch (Exception)
            {
            }
        }

        protected void EndDisconnect(IAsyncResult ia)
        {
            Socket wSock = (Socket)ia.AsyncState;

            try
            {
                wSock.EndDisconnect(ia);
                // OnDisconnect has no subscriber in the d shells; with none attached this
                // throws and the catch swallows it.
                this.OnDisconnect(wSock);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After a connect, all three fields hold the socket that was passed to BeginConnect, so
        /// the same socket may reach Disposer more than once.
        /// </summary>
        public void Dispose()
        {
            Disposer(s1);
            Disposer(ReceiveSocket);
            Disposer(SendSocket);
        }
        /// <summary>
        /// The parameter shadows the s1 field, so only the socket passed in is disconnected and
        /// closed.
        /// </summary>
        public void Disposer(Socket s1)
        {
            if (s1 != null)
            {
                if (s1.Connected)
                    s1.Disconnect(true);
                s1.Close();
            }
        }
    }
}
