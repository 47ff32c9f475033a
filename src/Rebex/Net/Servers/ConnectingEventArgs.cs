using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the event raised when a client connects to the server.
	/// </summary>
	public class ConnectingEventArgs : EventArgs
	{
		/// <summary>
		/// Both endpoints are fixed at construction; only Accept, Context and the reason can change
		/// afterwards.
		/// </summary>
		private readonly EndPoint serverEndPoint;
		private readonly EndPoint clientEndPoint;
		private bool accept;
		private object context;
		private string rejectionReason;

		/// <summary>
		/// Gets the IP address of the client that is connecting.
		/// </summary>
		public IPAddress ClientAddress => ojexk.EndPointHelper.GetAddress(clientEndPoint);

		/// <summary>
		/// Gets the complete network address of the client that is connecting.
		/// </summary>
		public EndPoint ClientEndPoint => clientEndPoint;

		/// <summary>
		/// Gets the IP address of the server to which the client is connecting.
		/// </summary>
		public IPAddress ServerAddress => ojexk.EndPointHelper.GetAddress(serverEndPoint);

		/// <summary>
		/// Gets the complete network address of the server to which the client is connecting.
		/// </summary>
		public EndPoint ServerEndPoint => serverEndPoint;

		/// <summary>
		/// Gets or sets a value indicating whether the connection is accepted. It is <c>true</c> by default.
		/// </summary>
		public bool Accept
		{
			get => accept;
			set => accept = value;
		}

		/// <summary>
		/// Gets or sets a user-defined object associated with the connection.
		/// </summary>
		public object Context
		{
			get => context;
			set => context = value;
		}

		/// <summary>
		/// Internal carrier for the rejection reason; it is stored only and has no public accessor,
		/// so handlers cannot read it back.
		/// </summary>
		internal string RejectionReason
		{
			get => rejectionReason;
			set => rejectionReason = value;
		}

		internal ConnectingEventArgs(EndPoint clientEndPoint, EndPoint serverEndPoint)
		{
			this.clientEndPoint = clientEndPoint;
			this.serverEndPoint = serverEndPoint;
			// Connections are accepted unless a handler clears Accept, so a server with no handler
			// attached admits every client.
			accept = true;
		}
	}
}
