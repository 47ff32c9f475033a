/*
 * Accepts TCP connections in a loop of asynchronous accepts. StartListen binds and listens,
 * OnAccepted re-arms the next accept before passing the new socket to the handler, and StopListen
 * closes the listening socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rebex;

namespace ojexk
{
	/// <summary>
	/// A TCP listener: it binds, listens and hands each accepted socket to its handler on a pool
	/// thread.
	/// </summary>
	internal class ServerSocket : IDisposable
	{
		private readonly object sync = new object();
		private readonly IPEndPoint endPoint;
		private readonly ISocketHandler handler;
		private Socket listener;

		public ServerSocket(IPEndPoint endPoint, object options, ISocketHandler handler)
		{
			this.endPoint = endPoint;
			this.handler = handler;
			MaxPendingConnections = 16;
		}

		public int MaxPendingConnections { get; set; }

		public bool ReuseAddress { get; set; }

		public int? ReceiveBufferSize { get; set; }

		public int? SendBufferSize { get; set; }

		public ISocketHandler ModuleHost
		{
			get { return handler; }
		}

		public bool IsOpen
		{
			get
			{
				lock (sync)
					return listener != null;
			}
		}

		/// <summary>
		/// The bound end point while listening (with the port chosen when 0 was asked), else the
		/// one asked for.
		/// </summary>
		public EndPoint HostEndPoint
		{
			get
			{
				lock (sync)
					return listener != null ? listener.LocalEndPoint : endPoint;
			}
		}

		public void StartListen()
		{
			lock (sync)
			{
				if (listener != null)
					throw new InvalidOperationException("Already listening.");
				Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					if (ReuseAddress)
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					socket.Bind(endPoint);
					socket.Listen(MaxPendingConnections);
				}
				catch
				{
					// A socket that fails to bind or listen is disposed and never becomes the
					// listener.
					socket.Dispose();
					throw;
				}
				listener = socket;
				socket.BeginAccept(OnAccepted, socket);
			}
		}

		private void OnAccepted(IAsyncResult result)
		{
			Socket socket = (Socket)result.AsyncState;
			Socket accepted;
			try
			{
				accepted = socket.EndAccept(result);
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				// A failed accept on a socket that is no longer the current listener means
				// listening has stopped, so the loop ends quietly. Otherwise the error is logged
				// and accepting continues.
				lock (sync)
				{
					if (listener != socket)
						return;
				}
				handler.Log(LogLevel.Error, "Error while accepting a connection.", ex);
				socket.BeginAccept(OnAccepted, socket);
				return;
			}
			// The next accept is armed before the handler runs, so a slow handler does not hold up
			// new connections.
			socket.BeginAccept(OnAccepted, socket);
			// Buffer sizes are applied before the handler sees the socket.
			if (ReceiveBufferSize != null)
				accepted.ReceiveBufferSize = ReceiveBufferSize.Value;
			if (SendBufferSize != null)
				accepted.SendBufferSize = SendBufferSize.Value;
			try
			{
				handler.HandleSocket(accepted);
			}
			catch (Exception ex)
			{
				handler.Log(LogLevel.Error, "Error while handling an accepted connection.", ex);
				// A handler failure closes only the accepted socket; the listener keeps running.
				accepted.Close();
			}
		}

		public void StopListen()
		{
			Socket socket;
			// The listener is detached under the lock and closed outside it; a second call finds
			// null and does nothing.
			lock (sync)
			{
				socket = listener;
				listener = null;
			}
			if (socket != null)
				socket.Close();
		}

		public void Dispose()
		{
			StopListen();
		}
	}
}
