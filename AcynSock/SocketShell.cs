/*
 * Runs a socket connection whose reads re-arm themselves on the thread pool instead of on a
 * dedicated thread. Initialization attaches the connect, receive and send handlers, so it has to
 * run before Connect. When the connect handler fires, it stores the connected socket in both
 * ReceiveSocket and SendSocket and queues the first Receive. Each OnReceive then queues the next
 * Receive, and the chain stops once the socket is no longer connected. Sends are handed to the
 * thread pool as well.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AcynSock
{
    public abstract class SocketShell : SocketBasicMethodsAsync
    {
        protected Socket s1, ReceiveSocket, SendSocket;

        /// <summary>
        /// Closes s1 and drops the socket references.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // ReceiveSocket and SendSocket are only dropped here, not closed; closing is left to
            // s1.
            if (s1 != null)
            {
                s1.Close();
                s1 = null;
            }

            if (ReceiveSocket != null)
                ReceiveSocket = null;

            if (SendSocket != null)
                SendSocket = null;

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected void Initialization()
        {
            InitializeComponent();
            AttachDefaultHandlers();
            OnConnect += new objeventhandler(SocketShell_OnConnect);
            OnReceive += new objeventhandler(SocketShell_OnReceive);
            OnSend += new inteventhandler(SocketShell_OnSend);
        }

        protected void Send(byte[] result)
        {
            // WaitCallback takes an object, so this binds the Send(object) overload below rather
            // than calling itself.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Send), result);
        }
        protected void Send(object data)
        {
            try
            {
                this.BeginSend(SendSocket, (byte[])data, SendSocket.RemoteEndPoint);
            }
            catch (Exception)
            {
                // RemoteEndPoint throws once the connection is lost; the send then ends quietly,
                // as the read chain does.
            }
        }
        protected void SocketShell_OnSend(Int32 result)
        {
        }

        protected void Receive(object data)
        {
            // Checking Connected here is what ends the read chain after Disconnect or a lost
            // connection.
            if (ReceiveSocket != null && ReceiveSocket.Connected)
            {
                this.BeginRead(ReceiveSocket, ReceiveSocket.RemoteEndPoint);
            }
        }
        protected void SocketShell_OnReceive(object sender)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Receive));
        }

        protected void Connect(string host, Int32 port)
        {
            EndPoint ep = new IPEndPoint(IPAddress.Parse(host), port);
            this.BeginConnect(s1, ep);
        }
        private void SocketShell_OnConnect(object sender)
        {
            Socket wwSocket = (Socket)sender;
            ReceiveSocket = wwSocket;
            SendSocket = wwSocket;
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Receive));
        }
        protected void Disconnect()
        {
            if (s1.Connected)
            {
                s1.Shutdown(SocketShutdown.Both);
                this.BeginDisconnect(s1);
            }
        }
    }
}
