/*
 * Relays bytes between an SSH channel and a connected socket. Attach must run before Start, which
 * begins an asynchronous socket receive loop that forwards received bytes into the channel. OnData
 * writes channel data to the socket synchronously. Both directions poll the volatile closed flag.
 * Any failure, end of stream or remote close goes through the idempotent Close, which tears down
 * the socket and channel and raises Closed.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Rebex;

namespace ojexk
{
	internal class TcpIpChannelServer : IExtensionServer
	{
		/// <summary>
		/// After this many receives in a row complete synchronously, the next receive is queued to
		/// the thread pool to bound recursion depth.
		/// </summary>
		private const int MaxNestedReceives = 100;
		private WaitCallback receiveCallback;

		private readonly string name;
		private readonly int objectId;
		private readonly ILogWriter logWriter;
		private readonly object syncRoot;
		private readonly Socket socket;
		private IChannel channel;
		private byte[] buffer;
		private volatile bool closed;

		public event EventHandler<ValueEventArgs<Exception>> Closed;

		public TcpIpChannelServer(string name, Socket socket, int objectId, ILogWriter logWriter)
		{
			this.name = name;
			this.objectId = objectId;
			this.syncRoot = new object();
			this.socket = socket;
			this.logWriter = logWriter;
			this.nestedReceives = 0;
		}

		private void Log(LogLevel level, string format, params object[] args)
		{
			// Messages are formatted only when a writer exists and the level passes its threshold.
			if (logWriter != null && level >= logWriter.Level)
				logWriter.Write(level, typeof(Rebex.Net.Servers.Core.TunnelingModule), objectId, "Tunnel", Invariant.Format(format, args));
		}

		int IExtensionServer.AvailableWindow
		{
			// Constant, equal to the receive buffer length of 65536 bytes.
			get { return 65536; }
		}

		string IExtensionServer.Name
		{
			get { return name; }
		}

		void IExtensionServer.OnEof()
		{
			try
			{
				// Only the sending half is shut down, so data from the socket can still flow back
				// into the channel.
				socket.Shutdown(SocketShutdown.Send);
				Log(LogLevel.Debug, "Tunnel closed by the other side.");
			}
			catch (Exception e)
			{
				Close(e);
			}
		}

		/// <summary>
		/// May be called only once. It allocates the 64 KiB receive buffer, so Start must not run
		/// before it.
		/// </summary>
		void IExtensionServer.Attach(IChannel channel, string text)
		{
			if (this.channel != null)
				throw new InvalidOperationException("Already initialized.");

			this.channel = channel;
			buffer = new byte[65536];

			Log(LogLevel.Debug, "Tunnel initialized.");
		}

		void IExtensionServer.OnData(byte[] data, int offset, int count)
		{
			if (closed) // already closed
				return;

			if (!socket.Connected)
			{
				Close(null);
				return;
			}

			if (count > 0)
				Log(LogLevel.Debug, "Passing {0} bytes of data received via SSH channel to a socket.", count);

			try
			{
				while (count > 0)
				{
					if (closed)
						return;

					// Send may write fewer bytes than asked, so the loop advances offset and count
					// until all are written; for example, 10000 bytes with a 4000-byte first send
					// leaves 6000 for the next pass.
					var sent = socket.Send(data, offset, count, SocketFlags.None);
					offset += sent;
					count -= sent;
					Log(LogLevel.Verbose, "Passed {0} bytes of data received via SSH channel to a socket.", sent);
				}
			}
			catch (Exception e)
			{
				Close(e);
			}
		}
		void IExtensionServer.SetTerminal(string terminalType, int columns, int rows) { }

		void IExtensionServer.OnClose()
		{
			Close(null);
		}

		/// <summary>
		/// Idempotent: the lock guarantees the socket, the channel and the Closed event are each
		/// closed or raised at most once.
		/// </summary>
		public void Close(Exception error)
		{
			lock (syncRoot)
			{
				if (closed)
					return;

				closed = true;
			}

			try
			{
				socket.Close();
			}
			catch
			{ }

			try
			{
				channel.Close(null);
			}
			catch (Exception e)
			{
				Log(LogLevel.Error, "Error when closing channel: {0}", e);
			}

			// A disposed socket is treated as a normal shutdown, so Closed reports no error.
			if (error is ObjectDisposedException)
				error = null;

			var handler = Closed;
			if (handler != null)
				handler(this, new ValueEventArgs<Exception>(error));

			Log(LogLevel.Debug, "Shutting down tunnel.");
		}

		void IExtensionServer.Start()
		{
			if (channel == null)
				throw new InvalidOperationException("Not initialized.");

			Log(LogLevel.Debug, "Starting tunnel.");
			StartReceive();
		}

		private void StartReceive()
		{
			if (closed) // already closed
				return;

			if (!socket.Connected)
			{
				Close(null);
				return;
			}

			try
			{
				socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, OnReceived, null);
			}
			catch (Exception e)
			{
				Close(e);
			}
		}

		private int nestedReceives;
		private void OnReceived(IAsyncResult result)
		{
			int bytesRead;
			try
			{
				// Synchronous completions run this callback on the calling stack, so they are
				// counted; an asynchronous completion resets the count.
				if (result.CompletedSynchronously)
					nestedReceives++;
				else
					nestedReceives = 0;

				bytesRead = socket.EndReceive(result);
			}
			catch (Exception e)
			{
				Close(e);
				return;
			}

			// Zero bytes means the peer ended the stream.
			if (bytesRead == 0)
			{
				Close(null);
				return;
			}

			Log(LogLevel.Debug, "Passing {0} bytes of data received via socket to an SSH channel.", bytesRead);

			try
			{
				var retried = false;
				var retryTickCount = 0;
				int offset = 0;

				while (bytesRead > 0)
				{
					if (closed)
						return;

					var sent = this.channel.Send(buffer, offset, bytesRead);
					offset += sent;
					bytesRead -= sent;

					// When the channel accepts nothing, the loop sleeps 1 ms and retries. The
					// first zero records the tick count, and a later zero more than 180000 ms
					// after it throws, which closes the tunnel.
					if (sent == 0)
					{
						if (retried)
						{
							if (Environment.TickCount - retryTickCount > 3 * 60 * 1000)
								throw new ChannelException("Timed out while sending data.");
						}
						else
						{
							retryTickCount = Environment.TickCount;
							retried = true;
						}

						Thread.Sleep(1);
						continue;
					}

					Log(LogLevel.Verbose, "Passed {0} bytes of data received via socket to an SSH channel.", sent);
				}
			}
			catch (Exception e)
			{
				Close(e);
				return;
			}

			// avoid blowing up the stack with nested synchronously completed receives
			if (nestedReceives < MaxNestedReceives)
			{
				StartReceive();
			}
			else
			{
				Log(LogLevel.Debug, "Max limit of nested receive operations has been reached. The next receive operation will be posted to the ThreadPool.");
				nestedReceives = 0;
				// The callback delegate is created once and reused for later thread-pool hops.
				receiveCallback = receiveCallback ?? new WaitCallback(OnThreadPoolReceive);
				ThreadPool.QueueUserWorkItem(receiveCallback);
			}
		}
		private void OnThreadPoolReceive(object state)
		{
			StartReceive();
		}
	}
}
