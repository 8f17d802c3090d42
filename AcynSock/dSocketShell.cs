/*
 * Keeps reading without a dedicated thread. The connect handler stores the connected socket in
 * ReceiveSocket and SendSocket and queues the first Receive on the thread pool, and each OnReceive
 * queues the next one. Initialization attaches these handlers, so it has to run before Connect.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace AcynSock
{
    public abstract class dSocketShell : dSocketBasicMethodsAsync
    {
        protected void Initialization()
        {
            OnConnect += new objeventhandler(SocketShell_OnConnect);
            OnReceive += new objeventhandler(SocketShell_OnReceive);
            OnSend += new inteventhandler(SocketShell_OnSend);
        }

        protected void SocketShell_OnConnect(object sender)
        {
            Socket wwSocket = (Socket)sender;
            ReceiveSocket = wwSocket;
            SendSocket = wwSocket;
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Receive));
        }

        protected void SocketShell_OnReceive(object sender)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Receive));
        }

        protected void SocketShell_OnSend(Int32 result)
        {
        }

        public void Disconnect()
        {
            s1.Shutdown(SocketShutdown.Both);
            base.Disconnect(s1);
        }

        protected void Send(byte[] result)
        {
            // WaitCallback takes an object, so this binds the inherited Send(object) overload.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Send), result);
        }

    }
}
