/*
 * Receives on a dedicated thread that issues one read at a time and blocks until that batch is
 * delivered. Initialization creates ReceiveDone and ReceiveThread and attaches the handlers, so it
 * has to run before Connect. The connect handler then points ReceiveSocket and SendSocket at the
 * connected socket and starts the thread. ReceiveRun and SocketShell_OnReceive hand off through
 * ReceiveDone. Sends go through the thread pool, and each completion sets the static SendDone,
 * which all instances share.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace AcynSock
{
    public abstract class dMTSocketShell : dSocketBasicMethodsAsync, IDisposable
    {
        protected Thread SendThread, ReceiveThread;
        protected static ManualResetEvent SendDone = new ManualResetEvent(false);
        public ManualResetEvent ReceiveDone;

        protected void Initialization()
        {
            ReceiveDone = new ManualResetEvent(false);
            OnConnect += new objeventhandler(SocketShell_OnConnect);
            OnReceive += new objeventhandler(SocketShell_OnReceive);
            OnSend += new inteventhandler(SocketShell_OnSend);
            ReceiveThread = new Thread(new ParameterizedThreadStart(ReceiveRun));
            SendThread = new Thread(new ParameterizedThreadStart(Send));
        }

        protected void SendRun(byte[] result)
        {
            // WaitCallback takes an object, so this binds the inherited Send(object) overload.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Send), result);
        }

        /// <summary>
        /// If a read fails or ends with no data, OnReceive is not raised, so the loop stays in
        /// WaitOne until Disconnect aborts the thread. The abort is caught and ends the thread
        /// quietly.
        /// </summary>
        protected void ReceiveRun(object sender)
        {
            try
            {
                while (true)
                {
                    ReceiveDone.Reset();
                    this.Receive(sender);
                    // SocketShell_OnReceive sets ReceiveDone once a batch is delivered.
                    ReceiveDone.WaitOne();
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        public void Disconnect()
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
                if (ReceiveThread.ThreadState == ThreadState.Running || ReceiveThread.ThreadState == ThreadState.WaitSleepJoin)
                {
                    ReceiveThread.Abort();
                }
            }

            s1.Shutdown(SocketShutdown.Both);
            base.Disconnect(s1);
        }

        protected void SocketShell_OnSend(Int32 result)
        {
            SendDone.Set();
        }

        protected void SocketShell_OnReceive(object sender)
        {
            ReceiveDone.Set();
        }

        private void SocketShell_OnConnect(object sender)
        {
            Socket wwSocket = (Socket)sender;
            ReceiveSocket = wwSocket;
            SendSocket = wwSocket;
            // A thread cannot be started twice, so one stopped by Disconnect is replaced before
            // reconnecting.
            if ((ReceiveThread.ThreadState & ThreadState.Stopped) != 0)
                ReceiveThread = new Thread(new ParameterizedThreadStart(ReceiveRun));
            ReceiveThread.Start(ReceiveSocket);
        }
    }
}
