/*
 * Wraps the asynchronous Begin/End calls of System.Net.Sockets.Socket in protected helpers for a
 * derived component. Each Begin method starts an operation and passes the socket or a State object
 * along as async state. The matching End method finishes the operation and raises OnConnect,
 * OnSend, OnReceive or OnDisconnect. Connect, read and send failures are routed to OnError, while
 * disconnect failures are dropped.
 */
using System;

namespace AcynSock
{
	public abstract class SocketBasicMethodsAsync: System.ComponentModel.Component
	{
		protected event objeventhandler OnConnect = null;

		protected event inteventhandler OnSend = null;

		protected event objeventhandler OnReceive = null;	

		protected event objeventhandler OnDisconnect = null;

		protected event System.EventHandler OnError = null;

		protected delegate void seventhandler();

		protected delegate void byteeventhandler(byte[] result);

		protected delegate void objeventhandler(object sender);

		protected delegate void inteventhandler(int result);

		protected System.ComponentModel.IContainer components = null;

		protected static System.Threading.ManualResetEvent mre
			= new System.Threading.ManualResetEvent(false);

		/// <summary>
		/// Attaches default handlers so OnConnect and OnDisconnect have a subscriber, since raising
		/// an event with none throws NullReferenceException. The disconnect handler leaves the
		/// socket open for a later connection; the shell's Dispose closes it.
		/// </summary>
		protected void AttachDefaultHandlers()
		{
			OnConnect += new objeventhandler(SocketBasicMethodsAsync_OnConnect);
			OnDisconnect += new objeventhandler(SocketBasicMethodsAsync_OnDisconnect);
			OnError += new EventHandler(SocketBasicMethodsAsync_OnError);
		}

		private void SocketBasicMethodsAsync_OnError(object sender, EventArgs e)
		{


		}
		protected void BeginConnect(System.Net.Sockets.Socket wSock, System.Net.EndPoint wDest)
		{
			// The socket itself is passed as async state, so EndConnect can finish the call and
			// hand the socket to OnConnect.
			wSock.BeginConnect(wDest, new System.AsyncCallback(EndConnect), wSock);
		}

		protected void EndConnect(System.IAsyncResult ia)
		{
			System.Net.Sockets.Socket Wconnect = (System.Net.Sockets.Socket)ia.AsyncState;
			try
			{
				Wconnect.EndConnect(ia);
				// Raised only after EndConnect succeeds; an exception from the connect or from a
				// handler goes to OnError instead.
				OnConnect(Wconnect);
				Wconnect = null;
			}
			catch (Exception)
			{
				OnError(this, EventArgs.Empty);
			}
		}

		private void SocketBasicMethodsAsync_OnConnect(object sender)
		{

		}

		protected void BeginRead(System.Net.Sockets.Socket wSock, System.Net.EndPoint wDest)
		{
			try
			{
				// State carries the socket, both buffers and the endpoint across the repeated
				// callbacks of one read.
				State d = new State(wSock, ref wDest);
				wSock.BeginReceiveFrom(d.buffer, 0, d.buffer.Length, System.Net.Sockets.SocketFlags.None, ref d.ep, new System.AsyncCallback(EndRead), d);

			}
			catch (Exception)
			{
				OnError(this, EventArgs.Empty);
			}

		}

		protected void EndRead(System.IAsyncResult ia)
		{
			State d = (State)ia.AsyncState;
			try
			{
				d.size = d.Wd.EndReceiveFrom(ia, ref d.ep);
				if (d.size > 0)
				{
					// Grows buffer2 by the bytes just read and copies them to its end: with 512
					// bytes held and 100 received, it becomes 612 long and the new bytes land at
					// offset 512.
					Array.Resize<byte>(ref d.buffer2, d.buffer2.Length + d.size);
					Array.Copy(d.buffer, 0, d.buffer2, (d.buffer2.Length - d.size), d.size);
				}

				// While the socket still reports pending data, the same State is re-armed, so the
				// chunks join into one message. Otherwise the gathered bytes go to OnReceive, and
				// nothing is raised if none arrived.
				if (d.Wd.Available > 0)
				{

					d.Wd.BeginReceiveFrom(d.buffer, 0, d.buffer.Length, System.Net.Sockets.SocketFlags.None, ref d.ep, new System.AsyncCallback(EndRead), d);
				}
				else
				{
					if (d.buffer2.Length > 0)
					{
						OnReceive(d.buffer2);
						d = null;

					}
				}
			}
			catch (Exception)
			{
				OnError(this, EventArgs.Empty);
			}
		}

		protected void BeginSend(System.Net.Sockets.Socket wSock, byte[] sbuffer, System.Net.EndPoint eDest)
		{
			try
			{
				wSock.BeginSendTo(sbuffer, 0, sbuffer.Length, System.Net.Sockets.SocketFlags.None, eDest, new System.AsyncCallback(EndSend), wSock);

			}
			catch (Exception)
			{
				OnError(this, EventArgs.Empty);
			}
		}

		protected void EndSend(System.IAsyncResult ia)
		{
			System.Net.Sockets.Socket Wsend = (System.Net.Sockets.Socket)ia.AsyncState;
			try
			{
				int sent = Wsend.EndSendTo(ia);
				// OnSend has no default handler, so with no subscriber this call throws and the
				// catch reports it through OnError.
				OnSend(sent);
				Wsend = null;
			}
			catch (Exception)
			{
				OnError(this, EventArgs.Empty);
			}

		}

		protected void BeginDisconnect(System.Net.Sockets.Socket wSock)
		{
			try
			{
				// Passing true lets the socket be reused for a later connection.
				wSock.BeginDisconnect(true, new System.AsyncCallback(EndDisconnect), wSock);
			}
			catch (Exception)
			{ }
		}

		protected void EndDisconnect(System.IAsyncResult ia)
		{
			System.Net.Sockets.Socket wdisSock = (System.Net.Sockets.Socket)ia.AsyncState;
			try
			{
				wdisSock.EndDisconnect(ia);
				// Exceptions here and in BeginDisconnect are swallowed, so a failed disconnect
				// raises neither OnDisconnect nor OnError.
				OnDisconnect(wdisSock);
			}
			catch (Exception)
			{ }
		}

		private void SocketBasicMethodsAsync_OnDisconnect(object sender)
		{

		}

		protected override void Dispose(bool disposing)
		{
			// Child components are released only on an explicit Dispose, not from a finalizer.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		public void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
