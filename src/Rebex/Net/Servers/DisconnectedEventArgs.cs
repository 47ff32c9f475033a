using ojexk;
using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Contains event data for the <see cref="SshServer.Disconnected">Disconnected</see> event of the <see cref="SshServer"/> class.
	/// </summary>
	public class DisconnectedEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly EndPoint clientEndPoint;
		private readonly EndPoint serverEndPoint;

		/// <summary>
		/// Gets the current SFTP session.
		/// </summary>
		public ServerSession Session => session;

		/// <summary>
		/// Gets the current SFTP user or <b>Null</b> if pre-authentication state has not been passed.
		/// </summary>
		public ServerUser User => session?.User;

		/// <summary>
		/// Gets the IP address of the connected SFTP client.
		/// </summary>
		public IPAddress ClientAddress => EndPointHelper.GetAddress(clientEndPoint);

		/// <summary>
		/// Gets the endpoint of the SFTP client.
		/// </summary>
		public EndPoint ClientEndPoint => clientEndPoint;

		/// <summary>
		/// Gets the IP address of the server.
		/// </summary>
		public IPAddress ServerAddress => EndPointHelper.GetAddress(serverEndPoint);

		/// <summary>
		/// Gets the endpoint the server is running on.
		/// </summary>
		public EndPoint ServerEndPoint => serverEndPoint;

		internal DisconnectedEventArgs(ServerSession session)
		{
			// Endpoints are copied when the event data is created, so they stay available after
			// the session is torn down.
			clientEndPoint = session.ClientEndPoint;
			serverEndPoint = session.ServerEndPoint;
			this.session = session;
		}
	}
}
