using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the <see cref="FileServer.TunnelRequested"/> event.
	/// </summary>
	public class TunnelRequestedEventArgs : EventArgs
	{
		private TunnelRequestType typeField;
		private string hostNameField;
		private int portField;
		private ServerSession sessionField;
		private FileServerUser userField;
		private bool acceptField;

		/// <summary>
		/// Gets a value that indicates whether the tunnel request is for an outgoing tunnel.
		/// </summary>
		/// <value>
		/// true if the tunnel request is for an outgoing tunnel; otherwise, false.
		/// </value>
		public bool IsOutgoing
		{
			// Only one of IsOutgoing and IsIncoming can be true; a StartListening request makes
			// both false.
			get { return this.Type == TunnelRequestType.OutgoingTunnel; }
		}

		/// <summary>
		/// Gets a value that indicates whether the tunnel request is for a reverse tunneling listener.
		/// </summary>
		/// <value>
		/// true if the request is for a reverse tunneling listener; otherwise, false.
		/// </value>
		public bool IsIncoming
		{
			get { return this.Type == TunnelRequestType.IncomingTunnel; }
		}

		/// <summary>
		/// Gets the type of the tunnel.
		/// </summary>
		/// <value>
		/// A <see cref="TunnelRequestType"/> enumeration value that specifies the type of the requested tunnel.
		/// </value>
		public TunnelRequestType Type
		{
			get { return this.typeField; }
			private set { this.typeField = value; }
		}

		/// <summary>
		/// Gets the name of the requested destination host.
		/// </summary>
		/// <value>
		/// A <see cref="string"/> containing the name of the requested destination host.
		/// </value>
		public string HostName
		{
			get { return this.hostNameField; }
			private set { this.hostNameField = value; }
		}

		/// <summary>
		/// Gets the requested destination port.
		/// </summary>
		/// <value>
		/// An integer containing the destination port number.
		/// </value>
		public int Port
		{
			get { return this.portField; }
			private set { this.portField = value; }
		}

		/// <summary>
		/// Gets the name of the destination host.
		/// </summary>
		/// <value>
		/// A <see cref="string"/> containing the name of the destination host.
		/// </value>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public string RemoteHostName
		{
			// Same value as HostName; hidden from designers and IntelliSense but still readable.
			get { return this.HostName; }
		}

		/// <summary>
		/// Gets the port number of the destination.
		/// </summary>
		/// <value>
		/// An integer containing the port number of the destination.
		/// </value>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public int RemotePort
		{
			// Same value as Port; hidden from designers and IntelliSense.
			get { return this.Port; }
		}

		/// <summary>
		/// Gets the server session.
		/// </summary>
		/// <value>The server session that created this instance.</value>
		public ServerSession Session
		{
			get { return this.sessionField; }
			private set { this.sessionField = value; }
		}

		/// <summary>
		/// Gets the identity of the user associated with the session.
		/// </summary>
		/// <value>
		/// If the user has logged in to the session, this property gets
		/// a <see cref="FileServerUser"/> object that contains the identity of the user. 
		/// If the user has not logged in, this property returns null.
		/// </value>
		public FileServerUser User
		{
			get { return this.userField; }
			private set { this.userField = value; }
		}

		/// <summary>
		/// Gets or sets a value that indicates whether the tunnel request is accepted by the server.
		/// </summary>
		/// <value>
		/// true if the tunnel request is accepted; otherwise, false.
		/// </value>
		public bool Accept
		{
			get { return this.acceptField; }
			set { this.acceptField = value; }
		}

		internal TunnelRequestedEventArgs(ServerUser user, ServerSession session, string hostName, int port, TunnelRequestType type)
		{
			// Holds null when the session user is not a FileServerUser, which includes a user who
			// has not logged in.
			this.User = user as FileServerUser;
			this.Session = session;
			this.HostName = hostName;
			this.Port = port;
			this.Type = type;

			// Requests start out accepted, so a handler that never sets Accept leaves the tunnel
			// approved; a handler rejects only by setting Accept to false.
			this.Accept = true;
		}
	}
}
