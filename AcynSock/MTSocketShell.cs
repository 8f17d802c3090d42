using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AcynSock
{
    /// <summary>
    /// Dedicated-thread variant whose receive loop can be stopped by clearing bcontinue.
    /// </summary>
    public abstract class MTSocketShell : SocketBasicMethodsAsync
    {
        protected Socket s1, ReceiveSocket, SendSocket;
        protected Thread SendThread, ReceiveThread;
        protected static ManualResetEvent SendDone = new ManualResetEvent(false);
        protected ManualResetEvent ReceiveDone = new ManualResetEvent(false);
        protected Boolean bcontinue;

        protected void Initialization()
        {
            InitializeComponent();
            AttachDefaultHandlers();
            OnConnect += new objeventhandler(SocketShell_OnConnect);
            OnReceive += new objeventhandler(SocketShell_OnReceive);
            OnSend += new inteventhandler(SocketShell_OnSend);
            ReceiveThread = new Thread(new ParameterizedThreadStart(ReceiveRun));
            SendThread = new Thread(new ParameterizedThreadStart(Send));
            ReceiveThread.Priority = ThreadPriority.Highest;
            // As a background thread it does not keep the process alive.
            ReceiveThread.IsBackground = true;
            bcontinue = true;
        }

        protected void SendRun(byte[] result)
        {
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
            SendDone.Set();
        }
        protected void Receive(object data)
        {
            this.BeginRead(ReceiveSocket, SendSocket.RemoteEndPoint);
        }
        protected void SocketShell_OnReceive(object sender)
        {
            // Releases ReceiveRun to issue the next read.
            ReceiveDone.Set();
        }
        protected void ReceiveRun(object sender)
        {
            try
            {
                // Clearing bcontinue ends the loop after the current wait is released.
                while (bcontinue)
                {
                    ReceiveDone.Reset();
                    this.Receive(sender);
                    ReceiveDone.WaitOne();
                }
            }
            catch (ThreadAbortException)
            {
            }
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
            // A thread cannot be started twice, so a stopped one is replaced before reconnecting;
            // its state may carry other flags beside Stopped.
            if ((ReceiveThread.ThreadState & ThreadState.Stopped) != 0)
            {
                ReceiveThread = new Thread(new ParameterizedThreadStart(ReceiveRun));
            }
            // Started without an argument, so ReceiveRun gets null as sender, which Receive does
            // not use.
            ReceiveThread.Start();
        }

        public void Disconnect()
        {
            // The loop is aborted before the sockets are shut down.
            ReceiveThread.Abort();
            ReceiveSocket.Shutdown(SocketShutdown.Both);
            // All three fields normally hold the same socket, which is shut down once: the read
            // pending on it can end at the first Shutdown and mark it not connected, and a second
            // Shutdown would then throw.
            if (SendSocket != ReceiveSocket)
                SendSocket.Shutdown(SocketShutdown.Both);
            if (s1 != ReceiveSocket && s1 != SendSocket)
                s1.Shutdown(SocketShutdown.Both);
            this.BeginDisconnect(s1);
        }

        protected override void Dispose(bool disposing)
        {
            if (SendThread != null)
            {
                if (SendThread.ThreadState == ThreadState.Running)
                {
                    SendThread.Abort();
                }
                SendThread = null;
            }

            if (ReceiveThread != null)
            {
                // The loop is stopped three ways: flag cleared, wait released, then abort, so it
                // ends whether it is waiting or running. The Background flag is masked off first.
                ThreadState state = ReceiveThread.ThreadState & ~ThreadState.Background;
                if (state == ThreadState.Running || state == ThreadState.WaitSleepJoin)
                {
                    bcontinue = false;
                    ReceiveDone.Set();
                    ReceiveThread.Abort();
                }
            }
            ReceiveThread = null;

            if (s1 != null)
            {
                // Locks the socket so disconnect and close run as one step on this object.
                lock (s1)
                {
                    if (s1.Connected)
                        s1.Disconnect(true);
                    s1.Close();
                }
            }

            // These usually alias s1, which is already closed above, so they are only dropped
            // here.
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
    }
}
