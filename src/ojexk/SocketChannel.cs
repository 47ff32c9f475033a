using System;
using System.Net;
using System.Net.Sockets;

namespace ojexk
{
	/// <summary>
	/// The socket an SSH transport sends and receives through.
	/// </summary>
	internal class SocketChannel
	{
		private readonly Socket socket;

		public SocketChannel(Socket socket)
		{
			this.socket = socket;
			LocalEndPoint = socket.LocalEndPoint;
			RemoteEndPoint = socket.RemoteEndPoint;
		}

		public EndPoint LocalEndPoint { get; private set; }

		public EndPoint RemoteEndPoint { get; private set; }

		/// <summary>
		/// Sends all the bytes, blocking until they are sent.
		/// </summary>
		public void Send(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int sent = socket.Send(buffer, offset, count, SocketFlags.None);
				offset += sent;
				count -= sent;
			}
		}

		/// <summary>
		/// Receives into the buffer and calls back with the error, or with the byte count (0 when
		/// the peer closed the connection).
		/// </summary>
		public void Receive(byte[] buffer, int offset, int count, Action<SocketException, int> callback)
		{
			try
			{
				socket.BeginReceive(buffer, offset, count, SocketFlags.None, result =>
				{
					int received;
					SocketException error = null;
					try
					{
						received = socket.EndReceive(result);
					}
					catch (SocketException ex)
					{
						error = ex;
						received = 0;
					}
					catch (ObjectDisposedException)
					{
						error = new SocketException((int)SocketError.OperationAborted);
						received = 0;
					}
					callback(error, received);
				}, null);
			}
			catch (SocketException ex)
			{
				callback(ex, 0);
			}
			catch (ObjectDisposedException)
			{
				callback(new SocketException((int)SocketError.OperationAborted), 0);
			}
		}

		public void Shutdown(SocketShutdown how)
		{
			socket.Shutdown(how);
		}

		public void Close()
		{
			socket.Close();
		}
	}
}
