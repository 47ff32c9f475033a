/*
 * Implements the server half of an SSH session above the transport: channel bookkeeping, the
 * connection protocol and the key-exchange methods. ConnectionService owns the channel table and
 * hands every authorization and stream decision to an IChannelProvider. ServerConnectionService
 * dispatches incoming packets to session and direct-tcpip opens, to remote forwarding requests and
 * to per-channel handlers. Remote forwarding runs in two stages: a listener accepts a socket, a
 * forwarded-tcpip open is sent and parked in a pending table, and the channel is built only when
 * the client confirms it. The key-exchange classes receive version strings and KEXINIT payloads
 * through Start, derive a shared secret, hash the exchange and send a signed reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Security.Authentication;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// Keeps a table of channels keyed by local id, guarded by syncRoot. Ids are taken in two
	/// steps: ReserveChannelId stores a null placeholder, then RegisterChannel puts the real
	/// channel in its place, and RemoveChannel releases either one. Start must run before
	/// RemoveChannel or Close, because both log through the session it stores.
	/// </summary>
	internal abstract class ConnectionService : SshService
	{
		private readonly object syncRoot;
		private ServerTransport session;
		/// <summary>
		/// Maps local channel ids to channels; an id that is reserved but not yet registered maps
		/// to null.
		/// </summary>
		private readonly Dictionary<int, Channel> channels;
		private readonly IChannelProvider provider;
		/// <summary>
		/// Counter for the next id to try; ReserveChannelId advances it past every id it checks,
		/// whether that id was taken or not.
		/// </summary>
		private int nextChannelId;
		public override string Name
		{
			get
			{
				return "ssh-connection";
			}
		}
		/// <summary>
		/// Copies the values under the lock, so callers get a snapshot they can enumerate while
		/// channels come and go; a reserved id with no channel yet shows up as a null entry.
		/// </summary>
		public override IChannelInfo[] GetChannels()
		{
			List<IChannelInfo> list = new List<IChannelInfo>();
			Monitor.Enter(this.syncRoot);
			try
			{
				foreach (IChannelInfo current in this.channels.Values)
				{
					list.Add(current);
				}
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
			return list.ToArray();
		}
		public ConnectionService(IChannelProvider provider)
		{
			this.syncRoot = new object();
			this.channels = new Dictionary<int, Channel>();
			this.provider = provider;
		}
		/// <summary>
		/// Example: with nextChannelId at 3 and ids 3 and 4 already in the table, the loop checks 3
		/// and 4, returns 5 and leaves the counter at 6.
		/// </summary>
		internal int ReserveChannelId()
		{
			Monitor.Enter(this.syncRoot);
			try
			{
				int channelId;
				do
				{
					channelId = this.nextChannelId;
					this.nextChannelId++;
				}
				while (this.channels.ContainsKey(channelId));
				// The null entry keeps the id taken until RegisterChannel stores the real channel; RemoveChannel
				// must remove it if setup fails.
				this.channels.Add(channelId, null);
				return channelId;
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
		}
		/// <summary>
		/// Overwrites whatever is stored under the id, normally the null placeholder from
		/// ReserveChannelId; an id that was never reserved is simply added.
		/// </summary>
		internal void RegisterChannel(int channelId, Channel channel)
		{
			Monitor.Enter(this.syncRoot);
			try
			{
				this.channels[channelId] = channel;
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
		}
		/// <summary>
		/// An absent id throws a ProtocolError SshException, so removing the same id twice fails on
		/// the second call. Callers use this both for closed channels and to release a reservation.
		/// </summary>
		internal void RemoveChannel(int channelId)
		{
			Monitor.Enter(this.syncRoot);
			try
			{
				Channel channel;
				if (!this.channels.TryGetValue(channelId, out channel))
				{
					throw new SshException(true, DisconnectReason.ProtocolError, Invariant.Format("Channel {0} does not exist.", channelId));
				}
				this.channels.Remove(channelId);
				// The entry may still be the null placeholder when a failed setup calls this, so
				// the id is logged from the argument.
				this.session.Log(LogLevel.Debug, "Shutting down channel {0}.", channelId);
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
		}
		/// <summary>
		/// Unknown ids throw a ProtocolError SshException; an id still holding its reservation
		/// placeholder returns null, because the lookup itself succeeds.
		/// </summary>
		internal Channel GetChannel(int channelId)
		{
			Monitor.Enter(this.syncRoot);
			Channel result;
			try
			{
				Channel channel;
				if (!this.channels.TryGetValue(channelId, out channel))
				{
					throw new SshException(true, DisconnectReason.ProtocolError, Invariant.Format("Channel {0} does not exist.", channelId));
				}
				result = channel;
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
			return result;
		}
		/// <summary>
		/// Keeps the transport for logging; this is the only place session is assigned.
		/// </summary>
		protected internal override void Start(ServerTransport session)
		{
			this.session = session;
		}
		/// <summary>
		/// Tears down every registered channel while still holding the lock and skips null
		/// placeholders. The table is then emptied, so reserved ids are dropped as well.
		/// </summary>
		protected internal override void Close()
		{
			this.session.Log(LogLevel.Debug, "Shutting down session.");
			Monitor.Enter(this.syncRoot);
			try
			{
				foreach (Channel current in this.channels.Values)
				{
					if (current != null)
					{
						this.session.Log(LogLevel.Debug, "Shutting down channel {0}.", current.RemoteId);
						current.TearDown();
					}
				}
				this.channels.Clear();
			}
			finally
			{
				Monitor.Exit(this.syncRoot);
			}
		}
		/// <summary>
		/// These members only delegate to the provider and add no checks of their own.
		/// </summary>
		internal IExtensionServer StartSubsystem(string subsystemName, string command, out string error)
		{
			return this.provider.StartSubsystem(subsystemName, command, out error);
		}
		protected bool OpenDirectTunnel(string host, int port, Action<IExtensionServer> callback)
		{
			return this.provider.OpenDirectTunnel(host, port, callback);
		}
		protected bool AuthorizeForwarding(string host, int port)
		{
			return this.provider.AuthorizeForwarding(host, port);
		}
		protected bool AuthorizeIncomingTunnel(Socket socket, out int tag)
		{
			return this.provider.AuthorizeIncomingTunnel(socket, out tag);
		}
		protected TcpIpChannelServer CreateForwardedChannel(Socket socket, int tag)
		{
			return this.provider.CreateForwardedChannel(socket, tag);
		}
		internal object GetUser()
		{
			return this.provider.GetUser();
		}
	}
	/// <summary>
	/// Server side of the connection protocol: dispatches incoming packets by message type and runs
	/// reverse tunnel listeners for tcpip-forward requests. When such a listener accepts a socket,
	/// it opens a forwarded-tcpip channel toward the client, and that open waits in pendingForwards
	/// until the client confirms or refuses it.
	/// </summary>
	internal class ServerConnectionService : ConnectionService
	{
		/// <summary>
		/// Same transport as the base class's session, kept here for sending and logging; set in
		/// Start.
		/// </summary>
		private ServerTransport connection;
		/// <summary>
		/// Active listeners keyed by the host string exactly as the client sent it, plus the
		/// requested port. The dictionary itself is the lock object.
		/// </summary>
		private readonly Dictionary<Tuple<string, int>, ServerSocket> reverseListeners;
		/// <summary>
		/// Forwarded opens sent to the client and not yet answered, keyed by the reserved local id.
		/// Each entry holds the open message, the accepted socket and the provider's tag; the
		/// dictionary is locked on itself.
		/// </summary>
		private readonly Dictionary<int, Tuple<ChannelOpenMessage, Socket, int>> pendingForwards;
		public ServerConnectionService(IChannelProvider provider)
			: base(provider)
		{
			this.reverseListeners = new Dictionary<Tuple<string, int>, ServerSocket>();
			this.pendingForwards = new Dictionary<int, Tuple<ChannelOpenMessage, Socket, int>>();
		}
		protected internal override void Start(ServerTransport session)
		{
			base.Start(session);
			this.connection = session;
		}
		/// <summary>
		/// Snapshots and clears each dictionary under its own lock, then disposes listeners and
		/// closes sockets outside the locks. Each error is logged and swallowed, so one failure
		/// does not stop the rest. base.Close runs last and also drops the ids reserved for the
		/// pending forwards.
		/// </summary>
		protected internal override void Close()
		{
			IDictionary<Tuple<string, int>, ServerSocket> dictionary = this.reverseListeners;
			Tuple<ChannelOpenMessage, Socket, int>[] forwards;
			ServerSocket[] listeners;
			Monitor.Enter(dictionary);
			try
			{
				listeners = this.reverseListeners.Values.ToArray<ServerSocket>();
				this.reverseListeners.Clear();
			}
			finally
			{
				Monitor.Exit(dictionary);
			}
			IDictionary<int, Tuple<ChannelOpenMessage, Socket, int>> dictionary2 = this.pendingForwards;
			Monitor.Enter(dictionary2);
			try
			{
				forwards = this.pendingForwards.Values.ToArray<Tuple<ChannelOpenMessage, Socket, int>>();
				this.pendingForwards.Clear();
			}
			finally
			{
				Monitor.Exit(dictionary2);
			}
			for (int i = 0; i < listeners.Length; i++)
			{
				ServerSocket listener = listeners[i];
				try
				{
					listener.Dispose();
				}
				catch (Exception ex)
				{
					this.connection.Log(LogLevel.Error, "Error while closing reverse tunnel listener: {0}", ex);
				}
			}
			for (int i = 0; i < forwards.Length; i++)
			{
				Tuple<ChannelOpenMessage, Socket, int> tuple = forwards[i];
				Socket itemSocket = tuple.Item2;
				if (itemSocket != null)
				{
					try
					{
						itemSocket.Close();
					}
					catch (Exception ex2)
					{
						this.connection.Log(LogLevel.Error, "Error while closing reverse tunnel socket: {0}", ex2);
					}
				}
			}
			base.Close();
		}
		protected internal override void HandleMessage(MessageType messageType, SshBuffer packet, int sequence)
		{
			switch (messageType)
			{
				case MessageType.GlobalRequest:
					{
						GlobalRequestMessage request = new GlobalRequestMessage(packet);
						// Unknown request names, and handled requests that fail, fall through to
						// the failure reply at the end when the client asked for a reply. Success
						// replies are sent by StartReverseTunnel and StopReverseTunnel themselves.
						if (request.RequestName == "tcpip-forward")
						{
							// The request data holds the address to bind as a UTF-8 string,
							// followed by the port.
							SshBuffer data = request.GetDataReader();
							string host = data.ReadUtf8String();
							int port = data.ReadInt32();
							if (this.StartReverseTunnel(host, port, request.WantReply))
							{
								this.connection.Log(LogLevel.Info, "Started reverse tunnel listener at {0}:{1}", host, port);
								return;
							}
							this.connection.Log(LogLevel.Debug, "Rejected attempt to start reverse tunnel listener at {0}:{1}", host, port);
						}
						else if (request.RequestName == "cancel-tcpip-forward")
						{
							SshBuffer data = request.GetDataReader();
							string host2 = data.ReadUtf8String();
							int port2 = data.ReadInt32();
							if (this.StopReverseTunnel(host2, port2, request.WantReply))
							{
								this.connection.Log(LogLevel.Info, "Stopped reverse tunnel listener at {0}:{1}", host2, port2);
								return;
							}
						}
						if (request.WantReply)
						{
							this.connection.Send(new RequestFailureMessage(), null);
							return;
						}
						return;
					}
				// Both kinds of reply to a global request are rejected here with a ProtocolError
				// SshException.
				case MessageType.RequestSuccess:
					throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected SSH_MSG_REQUEST_SUCCESS packet received.");
				case MessageType.RequestFailure:
					throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected SSH_MSG_REQUEST_FAILURE packet received.");
				case MessageType.ChannelOpenConfirmation:
					{
						ChannelOpenConfirmationMessage confirmation = new ChannelOpenConfirmationMessage(packet);
						// RecipientChannel is the local id this service reserved and sent as the
						// sender channel in its forwarded-tcpip open.
						int channelId = confirmation.RecipientChannel;
						Tuple<ChannelOpenMessage, Socket, int> pending;
						IDictionary<int, Tuple<ChannelOpenMessage, Socket, int>> dictionary = this.pendingForwards;
						// The entry is removed under the lock before it is used, so a second
						// confirmation for the same id finds nothing and raises a protocol error.
						Monitor.Enter(dictionary);
						try
						{
							if (this.pendingForwards.TryGetValue(channelId, out pending))
							{
								this.pendingForwards.Remove(channelId);
							}
						}
						finally
						{
							Monitor.Exit(dictionary);
						}
						if (pending == null)
						{
							throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected SSH_MSG_CHANNEL_OPEN_CONFIRMATION packet received.");
						}
						// The original open message, socket and tag are passed on outside the
						// lock.
						this.OpenForwardedChannel(pending.Item1, confirmation, pending.Item2, pending.Item3);
						return;
					}
				// The client refused a forwarded channel. The pending entry is dropped, its socket
				// closed and its reserved id released.
				case MessageType.ChannelOpenFailure:
					{
						ChannelOpenFailureMessage failure = new ChannelOpenFailureMessage(packet);
						int channelId2 = failure.RecipientChannel;
						Tuple<ChannelOpenMessage, Socket, int> pending2;
						IDictionary<int, Tuple<ChannelOpenMessage, Socket, int>> dictionary2 = this.pendingForwards;
						Monitor.Enter(dictionary2);
						try
						{
							if (this.pendingForwards.TryGetValue(channelId2, out pending2))
							{
								this.pendingForwards.Remove(channelId2);
							}
						}
						finally
						{
							Monitor.Exit(dictionary2);
						}
						if (pending2 == null)
						{
							throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected SSH_MSG_CHANNEL_OPEN_FAILURE packet received.");
						}
						this.connection.Log(LogLevel.Debug, "Incoming tunnel request from {0} to {1} rejected by the client: {2}", pending2.Item2.RemoteEndPoint, pending2.Item2.LocalEndPoint, failure.GetDescription());
						pending2.Item2.Close();
						// Releases the id reserved in OnIncomingConnection, which still holds the
						// null placeholder at this point.
						this.RemoveChannel(channelId2);
						return;
					}
				case MessageType.ChannelOpen:
					{
						ChannelOpenMessage open = new ChannelOpenMessage(packet);
						string channelType = open.ChannelType;
						// Only session and direct-tcpip opens are accepted from the client; any
						// other type, forwarded-tcpip included, is refused as an unknown channel
						// type.
						if (channelType != null && channelType == "session")
						{
							this.CreateChannel(open);
							return;
						}
						if (channelType != null && channelType == "direct-tcpip")
						{
							this.OpenDirectTunnel(open);
							return;
						}
						this.RejectChannel(open, SSH_OPEN_RESULT.SSH_OPEN_UNKNOWN_CHANNEL_TYPE, "Unsupported channel type.");
						return;
					}
				// Channel messages all start with the recipient channel id, which is the local id
				// in our table. An unknown id throws from GetChannel. The message handled by ChannelClose also
				// removes the channel after it has been delivered.
				case MessageType.ChannelWindowAdjust:
				case MessageType.ChannelData:
				case MessageType.ChannelExtendedData:
				case MessageType.ChannelEof:
				case MessageType.ChannelClose:
				case MessageType.ChannelRequest:
				case MessageType.ChannelSuccess:
				case MessageType.ChannelFailure:
					{
						int remoteChannelId;
						try
						{
							// A packet too short to hold the id is reported as a parsing error,
							// with the original exception kept inside.
							remoteChannelId = packet.ReadInt32();
						}
						catch (Exception innerException)
						{
							throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", innerException);
						}
						this.GetChannel(remoteChannelId).HandleMessage(messageType, packet, sequence);
						if (messageType == MessageType.ChannelClose)
						{
							this.RemoveChannel(remoteChannelId);
							return;
						}
						return;
					}
				// Any other message type is answered with SSH_MSG_UNIMPLEMENTED, carrying the
				// packet's sequence number.
				default:
					this.connection.Send(new UnimplementedMessage(sequence), null);
					break;
			}
		}
		private bool StartReverseTunnel(string host, int port, bool replyRequested)
		{
			if (!this.AuthorizeForwarding(host, port))
			{
				return false;
			}
			Tuple<string, int> key = ServerConnectionService.MakeKey(host, port);
			IDictionary<Tuple<string, int>, ServerSocket> dictionary = this.reverseListeners;
			Monitor.Enter(dictionary);
			try
			{
				if (this.reverseListeners.ContainsKey(key))
				{
					return false;
				}
			}
			finally
			{
				Monitor.Exit(dictionary);
			}
			// The handler gets the host as requested, before it is mapped to an address, so
			// forwarded opens report what the client asked for.
			ServerConnectionService.ReverseTunnelHandler innerEventHandler = new ServerConnectionService.ReverseTunnelHandler(this, host);
			if (host == "")
			{
				host = "0.0.0.0";
			}
			else if (host == "localhost")
			{
				host = "127.0.0.1";
			}
			IPAddress iPAddress;
			if (!IPAddress.TryParse(host, out iPAddress))
			{
				return false;
			}
			IPEndPoint localEP = new IPEndPoint(iPAddress, port);
			ServerSocket listener = new ServerSocket(localEP, null, innerEventHandler);
			dictionary = this.reverseListeners;
			Monitor.Enter(dictionary);
			try
			{
				if (this.reverseListeners.ContainsKey(key))
				{
					// This listener was created but never started, and it is disposed before
					// returning.
					listener.Dispose();
					return false;
				}
				listener.StartListen();
				this.reverseListeners.Add(key, listener);
			}
			finally
			{
				Monitor.Exit(dictionary);
			}
			if (replyRequested)
			{
				// The reply carries the port that was bound, which a request for port 0 needs to
				// learn (RFC 4254 §7.1).
				RequestSuccessMessage reply = new RequestSuccessMessage(((IPEndPoint)listener.HostEndPoint).Port);
				this.connection.Send(reply, null);
			}
			return true;
		}
		/// <summary>
		/// Looks the listener up by the same host string and port the client used in tcpip-forward;
		/// for a port-0 request that means port 0, not the bound port. The listener is disposed
		/// outside the lock.
		/// </summary>
		private bool StopReverseTunnel(string host, int port, bool replyRequested)
		{
			Tuple<string, int> key = ServerConnectionService.MakeKey(host, port);
			ServerSocket listener;
			IDictionary<Tuple<string, int>, ServerSocket> listeners = this.reverseListeners;
			Monitor.Enter(listeners);
			try
			{
				this.reverseListeners.TryGetValue(key, out listener);
				if (listener == null)
				{
					return false;
				}
				this.reverseListeners.Remove(key);
			}
			finally
			{
				Monitor.Exit(listeners);
			}
			listener.Dispose();
			if (replyRequested)
			{
				RequestSuccessMessage reply = new RequestSuccessMessage();
				this.connection.Send(reply, null);
			}
			return true;
		}
		/// <summary>
		/// Runs for each socket that a reverse tunnel listener accepts. host is the requested host
		/// string and port is the listener's bound port. Once the provider approves the socket, a
		/// local id is reserved and a forwarded-tcpip open is sent. The answer arrives later in
		/// HandleMessage as a confirmation or a failure for that id.
		/// </summary>
		private void OnIncomingConnection(Socket socket, string host, int port)
		{
			int tag;
			if (!this.AuthorizeIncomingTunnel(socket, out tag))
			{
				this.connection.Log(LogLevel.Debug, "Rejected incoming connection from {0} to {1}:{2}.", socket.RemoteEndPoint, host, port);
				socket.Close();
				return;
			}
			this.connection.Log(LogLevel.Debug, "Accepted incoming connection from {0} to {1}:{2}.", socket.RemoteEndPoint, host, port);
			int channelId = this.ReserveChannelId();
			bool success = false;
			try
			{
				// A remote endpoint that is not an IPEndPoint is reported to the client as
				// IPAddress.None with port 0.
				IPEndPoint iPEndPoint = (socket.RemoteEndPoint as IPEndPoint) ?? new IPEndPoint(IPAddress.None, 0);
				uint windowSize = this.connection.NonZeroInitialWindowSize ? 1u : 0u;
				ChannelOpenMessage open = new ChannelOpenMessage("forwarded-tcpip", channelId, windowSize, host, port, iPEndPoint);
				// The pending entry is added before the open goes out, so even a very fast
				// confirmation finds it.
				IDictionary<int, Tuple<ChannelOpenMessage, Socket, int>> dictionary = this.pendingForwards;
				Monitor.Enter(dictionary);
				try
				{
					this.pendingForwards.Add(channelId, new Tuple<ChannelOpenMessage, Socket, int>(open, socket, tag));
				}
				finally
				{
					Monitor.Exit(dictionary);
				}
				this.connection.Send(open, null);
				success = true;
			}
			finally
			{
				// If sending fails, the pending entry and the reserved id are released so that the
				// id does not stay as a null placeholder.
				if (!success)
				{
					lock (this.pendingForwards)
					{
						this.pendingForwards.Remove(channelId);
					}
					this.RemoveChannel(channelId);
				}
			}
		}
		/// <summary>
		/// If the provider returns no stream, the channel the client has confirmed is closed again,
		/// and the socket with it.
		/// </summary>
		private void OpenForwardedChannel(ChannelOpenMessage open, ChannelOpenConfirmationMessage confirmation, Socket socket, int tag)
		{
			// The stream is requested before the channel exists, and the channel is registered
			// even when the stream is null, before it is closed.
			IExtensionServer stream = this.CreateForwardedChannel(socket, tag);
			Channel channel = new Channel(this.connection, this, open, confirmation, true);
			// open.SenderChannel is the id chosen by ReserveChannelId in OnIncomingConnection, so this replaces that
			// reservation's placeholder.
			this.RegisterChannel(open.SenderChannel, channel);
			if (stream == null)
			{
				socket.Close();
				channel.Close(null);
				return;
			}
			this.connection.Log(LogLevel.Debug, "Incoming tunnel request from {0} to {1} accepted by the client on channel {2}.", socket.RemoteEndPoint, socket.LocalEndPoint, confirmation.RecipientChannel);
			// Attachment goes both ways: the stream gets the channel, then the channel is told its
			// stream has started.
			stream.Attach(channel, null);
			channel.AttachStarted(stream);
		}
		private static Tuple<string, int> MakeKey(string host, int port)
		{
			Tuple<string, int> result = new Tuple<string, int>(host, port);
			return result;
		}
		/// <summary>
		/// Opens a direct-tcpip channel only after the provider has produced a stream. A false
		/// return means the provider refused outright, while a callback with null means it accepted
		/// but could not connect; the client is told each case with a different reason. Only a
		/// non-null stream leads to CreateChannel, which confirms the open to the client before the
		/// stream is attached.
		/// </summary>
		private void OpenDirectTunnel(ChannelOpenMessage open)
		{
			Action<IExtensionServer> callback = delegate(IExtensionServer stream)
			{
				if (stream == null)
				{
					this.RejectChannel(open, SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED, "Unable to start tunnel.");
					return;
				}
				Channel channel = this.CreateChannel(open);
				stream.Attach(channel, null);
				channel.AttachStarted(stream);
			};
			if (!this.OpenDirectTunnel(open.Host, open.Port, callback))
			{
				this.RejectChannel(open, SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED, "Unable to start tunnel.");
			}
		}
		/// <summary>
		/// Reserves a local id, registers the channel under it and only then sends the
		/// confirmation, so any channel message that follows the confirmation finds the channel.
		/// The confirmation names the client's sender channel as recipient and the new local id as
		/// sender. If anything throws, the id is released, whether it still holds the placeholder
		/// or the registered channel.
		/// </summary>
		private Channel CreateChannel(ChannelOpenMessage open)
		{
			this.connection.Log(LogLevel.Debug, "Creating channel {0}.", open.SenderChannel);
			int channelId = this.ReserveChannelId();
			bool success = false;
			Channel result;
			try
			{
				uint windowSize = this.connection.NonZeroInitialWindowSize ? 1u : 0u;
				ChannelOpenConfirmationMessage confirmation = new ChannelOpenConfirmationMessage(open.SenderChannel, channelId, windowSize);
				Channel channel = new Channel(this.connection, this, open, confirmation, false);
				this.RegisterChannel(channelId, channel);
				this.connection.Send(confirmation, null);
				success = true;
				result = channel;
			}
			finally
			{
				if (!success)
				{
					this.RemoveChannel(channelId);
				}
			}
			return result;
		}
		/// <summary>
		/// Sends the failure to the client's sender channel; no local id is reserved for a refused
		/// open.
		/// </summary>
		private void RejectChannel(ChannelOpenMessage open, SSH_OPEN_RESULT reason, string description)
		{
			ChannelOpenFailureMessage failure = new ChannelOpenFailureMessage(open.SenderChannel, reason, description);
			this.connection.Send(failure, null);
		}
		/// <summary>
		/// Listener callback that routes accepted sockets to the owning service, together with the
		/// host the forward was requested with and the port it listens on. Listener log messages are discarded.
		/// </summary>
		private class ReverseTunnelHandler : ISocketHandler
		{
			private readonly ServerConnectionService owner;
			private readonly string host;
			public ReverseTunnelHandler(ServerConnectionService owner, string host)
			{
				this.owner = owner;
				this.host = host;
			}
			void ISocketHandler.Log(LogLevel level, string message, Exception error)
			{
			}
			void ISocketHandler.HandleSocket(Socket socket)
			{
				// The port comes from the accepted socket's local endpoint, which is the bound
				// port even when the forward asked for port 0.
				this.owner.OnIncomingConnection(socket, this.host, ((IPEndPoint)socket.LocalEndPoint).Port);
			}
		}
	}
	/// <summary>
	/// Authentication settings: either a provider, or a non-empty list of further methods that
	/// turns on IsPartial. The two constructors exclude each other.
	/// </summary>
	internal class AuthenticationResult
	{
		public IChannelProvider Provider
		{
			private set;
			get;
		}
		public bool IsPartial
		{
			private set;
			get;
		}
		public IEnumerable<string> RemainingMethods
		{
			private set;
			get;
		}
		/// <summary>
		/// Leaves IsPartial false and RemainingMethods null.
		/// </summary>
		public AuthenticationResult(IChannelProvider provider)
		{
			if (provider == null)
			{
				throw new ArgumentNullException("provider");
			}
			this.Provider = provider;
		}
		/// <summary>
		/// Leaves Provider null. The list is kept by reference, not copied.
		/// </summary>
		public AuthenticationResult(IList<string> additionalAuthenticationMethods)
		{
			if (additionalAuthenticationMethods == null)
			{
				throw new ArgumentNullException("additionalAuthenticationMethods");
			}
			if (additionalAuthenticationMethods.Count == 0)
			{
				throw new ArgumentException("No additional authentication method specified.");
			}
			this.RemainingMethods = additionalAuthenticationMethods;
			this.IsPartial = true;
		}
	}

	/// <summary>
	/// Base for key-exchange methods. Start must be called before any packet is handled, since the
	/// exchange hash reads the stored version strings and KEXINIT payloads.
	/// </summary>
	internal abstract class KeyExchangeMethod
	{
		/// <summary>
		/// This field and the four byte arrays below are assigned only by Start and read when a
		/// subclass computes the exchange hash.
		/// </summary>
		protected HashingAlgorithm hashAlgorithm;
		protected byte[] clientVersion;
		protected byte[] serverVersion;
		protected byte[] clientKexInit;
		protected byte[] serverKexInit;
		public abstract byte[] SharedSecret
		{
			get;
		}
		public abstract byte[] ExchangeHash
		{
			get;
		}
		/// <summary>
		/// In the subclasses here, true means another packet is expected and false means the final
		/// reply has been sent.
		/// </summary>
		public abstract bool HandleMessage(MessageType messageType, SshBuffer packet);
		public virtual void Start(HashingAlgorithm hashAlgorithm, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit)
		{
			this.hashAlgorithm = hashAlgorithm;
			this.clientVersion = clientVersion;
			this.serverVersion = serverVersion;
			this.clientKexInit = clientKexInit;
			this.serverKexInit = serverKexInit;
		}
	}
	/// <summary>
	/// Diffie-Hellman exchange authenticated through SSPI instead of a host key signature: the SSPI
	/// context signs the exchange hash, and the hash holds no host key. Each client token is passed
	/// to the SSPI context and its answer returned in a continue message until the context reports
	/// completion. A KexGssGroupReq is handled by the base class, which picks the group for the
	/// group-exchange variant.
	/// </summary>
	internal class GssKeyExchange : DiffieHellmanKeyExchange
	{
		/// <summary>
		/// Set once by Agree on the init message; their being non-null marks that the init has been
		/// handled.
		/// </summary>
		private byte[] clientPublic;
		private byte[] serverPublic;
		/// <summary>
		/// Set to an empty array on init, so the exchange hash contains an empty host-key string.
		/// </summary>
		private byte[] hostKey;
		private SspiAuthentication sspi;
		public GssKeyExchange(SshTransport connection, ISspiProvider sspiProvider, IServerAlgorithms groupProvider, IPrivateKey hostKeyProvider, int group)
			: base(connection, groupProvider, hostKeyProvider, group)
		{
			// Each instance gets its own SSPI context from the provider.
			this.sspi = sspiProvider.GetSspi();
		}
		public GssKeyExchange(SshTransport connection, ISspiProvider sspiProvider, IServerAlgorithms groupProvider, IPrivateKey hostKeyProvider)
			: base(connection, groupProvider, hostKeyProvider)
		{
			this.sspi = sspiProvider.GetSspi();
		}
		public override bool HandleMessage(MessageType messageType, SshBuffer packet)
		{
			bool result;
			try
			{
				byte[] token;
				bool complete;
				switch (messageType)
				{
					case MessageType.KexDhInit:
						{
							// A second init is a protocol error, because Agree has already set
							// both public values.
							if (this.clientPublic != null || this.serverPublic != null)
							{
								throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
							}
							this.hostKey = new byte[0];
							// The packet uses the GSS init layout, which shares its message number
							// with KexDhInit. The Diffie-Hellman agreement runs first, then the
							// client token goes to SSPI.
							KexGssInitMessage init = new KexGssInitMessage(packet);
							this.Agree(init, out this.clientPublic, out this.serverPublic);
							token = this.sspi.GetNextMessage(init.Token, out complete);
							break;
						}
					case MessageType.KexDhReply:
						{
							if (this.clientPublic == null || this.serverPublic == null || this.hostKey == null)
							{
								throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
							}
							// A continue message, which shares its number with KexDhReply, is
							// accepted only after an init.
							KexGssContinueMessage continuation = new KexGssContinueMessage(packet);
							token = this.sspi.GetNextMessage(continuation.Token, out complete);
							break;
						}
					case MessageType.KexGssGroupReq:
						result = base.HandleMessage(messageType, packet);
						return result;
					default:
						throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
				}
				SshMessage reply;
				// On completion the hash is computed, signed by SSPI and sent with the server
				// public value and the last token; otherwise only the token goes back.
				if (complete)
				{
					this.ComputeExchangeHash(this.hostKey, this.clientPublic, this.serverPublic);
					byte[] signature = this.sspi.MakeSignature(this.ExchangeHash);
					reply = new KexGssCompleteMessage(this.serverPublic, signature, token);
				}
				else
				{
					reply = new KexGssContinueMessage(token);
				}
				this.connection.Send(reply, null);
				// Returning true while SSPI is incomplete keeps the exchange waiting for another
				// continue message.
				result = !complete;
			}
			catch (SspiException ex)
			{
				// SSPI failures are logged, reported to the client in a GSS error message whose
				// two codes are zero, and turned into an SshException with ByApplication.
				string text = "Error during SSPI key exchange. ";
				this.connection.Log(LogLevel.Error, "{0} Exception: {1}", text, ex);
				this.connection.Send(new KexGssErrorMessage(0, 0, text), null);
				throw new SshException(true, DisconnectReason.ByApplication, text);
			}
			return result;
		}
	}
	/// <summary>
	/// Server side of Diffie-Hellman with either a fixed group or a group negotiated with the
	/// client. In group exchange the first packet selects a size from the provider's supported
	/// sizes and sends the prime and generator, and the next packet carries the client's public
	/// value. Both variants then agree on the secret, hash the exchange, sign the hash with the
	/// host key and send the reply.
	/// </summary>
	internal class DiffieHellmanKeyExchange : KeyExchangeMethod
	{
		private readonly bool isGroupExchange;
		private readonly IServerAlgorithms groupProvider;
		protected readonly SshTransport connection;
		protected readonly IPrivateKey hostKeyProvider;
		/// <summary>
		/// 0 until the group has been sent during group exchange; only group exchange reads it.
		/// </summary>
		private int step;
		/// <summary>
		/// The fixed group from the constructor, or the group picked in the first step of group
		/// exchange. Agree needs it to be set.
		/// </summary>
		private DiffieHellmanParameters parameters;
		private byte[] sharedSecret;
		private byte[] exchangeHash;
		/// <summary>
		/// The client's size request, kept because the exchange hash includes its values.
		/// </summary>
		private GroupRequest groupRequest;
		public override byte[] SharedSecret
		{
			get
			{
				return this.sharedSecret;
			}
		}
		public override byte[] ExchangeHash
		{
			get
			{
				return this.exchangeHash;
			}
		}
		/// <summary>
		/// Chains to the other constructor, which sets isGroupExchange to true, then sets it back
		/// to false and loads the fixed group. The order of these assignments matters.
		/// </summary>
		public DiffieHellmanKeyExchange(SshTransport connection, IServerAlgorithms groupProvider, IPrivateKey hostKeyProvider, int group)
			: this(connection, groupProvider, hostKeyProvider)
		{
			this.isGroupExchange = false;
			this.parameters = AsymmetricKeyAlgorithm.GetGroup(group);
		}
		public DiffieHellmanKeyExchange(SshTransport connection, IServerAlgorithms groupProvider, IPrivateKey hostKeyProvider)
		{
			this.isGroupExchange = true;
			this.connection = connection;
			this.groupProvider = groupProvider;
			this.hostKeyProvider = hostKeyProvider;
		}
		public override bool HandleMessage(MessageType messageType, SshBuffer packet)
		{
			if (this.step == 0 && this.isGroupExchange)
			{
				MessageType replyType;
				switch (messageType)
				{
					case MessageType.KexDhInit:
					case MessageType.KexDhGexRequest:
						replyType = MessageType.KexDhReply;
						break;
					case MessageType.KexGssGroupReq:
						replyType = MessageType.KexGssGroup;
						break;
					default:
						throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
				}
				this.groupRequest = new GroupRequest(packet, messageType);
				// Walks the supported sizes in the order given, keeps the last size that falls
				// within the client's range, and stops at the first that reaches the preferred
				// size. Example: sizes {1024, 2048, 4096}, range 1024 to 8192, preferred 2048:
				// 1024 is kept, then 2048 is kept and ends the loop, so 2048 is used. With
				// preferred 3000 and maximum 2048 the loop ends on 2048. With no size in range,
				// selected stays 0 and the request fails.
				int[] sizes = this.groupProvider.GetSupportedKeySizes();
				int preferred = this.groupRequest.Preferred;
				int selected = 0;
				int i = 0;
				int count = sizes.Length;
				while (i < count)
				{
					int size = sizes[i];
					if (this.groupRequest.Minimum <= size && size <= this.groupRequest.Maximum)
					{
						selected = size;
						if (selected >= preferred)
						{
							break;
						}
					}
					i++;
				}
				if (selected == 0 || !this.groupProvider.GetDiffieHellmanParameters(selected, out this.parameters))
				{
					throw new SshException(true, DisconnectReason.ProtocolError, "Requested key size is not supported.");
				}
				KexGroupMessage group = new KexGroupMessage(this.parameters.P, this.parameters.G, replyType);
				this.connection.Send(group, null);
				// Moves to the second step; every later call goes to the branch below.
				this.step++;
				return true;
			}
			else
			{
				KexClientValueMessage init;
				// Reached for the single packet of a fixed-group exchange or the second packet of
				// a group exchange; each branch accepts only its own init message type.
				if (this.isGroupExchange)
				{
					if (messageType != MessageType.KexDhGexInit)
					{
						throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
					}
					init = new KexDhGexInitMessage(packet);
				}
				else
				{
					if (messageType != MessageType.KexDhInit)
					{
						throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
					}
					init = new KexDhInitMessage(packet);
				}
				byte[] clientPublic;
				byte[] serverPublic;
				this.Agree(init, out clientPublic, out serverPublic);
				byte[] hostKey = this.hostKeyProvider.Pack();
				this.ComputeExchangeHash(hostKey, clientPublic, serverPublic);
				byte[] signature = this.hostKeyProvider.Sign(this.ExchangeHash);
				KexReplyMessage reply;
				if (this.isGroupExchange)
				{
					reply = new KexDhGexReplyMessage(hostKey, serverPublic, signature);
				}
				else
				{
					reply = new KexDhReplyMessage(hostKey, serverPublic, signature);
				}
				this.connection.Send(reply, null);
				return false;
			}
		}
		/// <summary>
		/// Imports the group parameters and derives the shared secret from the client's public
		/// value into sharedSecret. It then returns the server's public value and disposes the
		/// algorithm object.
		/// </summary>
		protected void Agree(KexClientValueMessage init, out byte[] clientPublic, out byte[] serverPublic)
		{
			using (AsymmetricKeyAlgorithm asymmetricKeyAlgorithm = new AsymmetricKeyAlgorithm())
			{
				asymmetricKeyAlgorithm.ImportKey(this.parameters);
				clientPublic = init.ClientPublic;
				this.sharedSecret = asymmetricKeyAlgorithm.DeriveSharedSecret(clientPublic);
				serverPublic = asymmetricKeyAlgorithm.GetPublicValue();
			}
		}
		/// <summary>
		/// Builds the hash input in a fixed order that the client computes as well. The order is
		/// version strings, both KEXINIT payloads, host key, then for group exchange the requested
		/// sizes and the group, then both public values and the shared secret. An old-style request
		/// contributes only the preferred size. Any change in order or encoding produces a hash
		/// that no longer matches the client's.
		/// </summary>
		protected void ComputeExchangeHash(byte[] hostKey, byte[] clientPublic, byte[] serverPublic)
		{
			SshBuffer data = new SshBuffer();
			data.WriteByteString(this.clientVersion);
			data.WriteByteString(this.serverVersion);
			data.WriteByteString(this.clientKexInit);
			data.WriteByteString(this.serverKexInit);
			data.WriteByteString(hostKey);
			if (this.isGroupExchange)
			{
				if (!this.groupRequest.IsOldRequest)
				{
					data.WriteInt32(this.groupRequest.Minimum);
				}
				data.WriteInt32(this.groupRequest.Preferred);
				if (!this.groupRequest.IsOldRequest)
				{
					data.WriteInt32(this.groupRequest.Maximum);
				}
				data.WriteMpint(this.parameters.P);
				data.WriteMpint(this.parameters.G);
			}
			data.WriteMpint(clientPublic);
			data.WriteMpint(serverPublic);
			data.WriteMpint(this.sharedSecret);
			this.exchangeHash = this.hashAlgorithm.ComputeHash(data.ToArray());
		}
	}
	/// <summary>
	/// Elliptic-curve Diffie-Hellman on a named curve, completed in a single packet: the client's
	/// init yields the shared secret, and the signed exchange hash goes back in one reply.
	/// </summary>
	internal class EcdhKeyExchange : KeyExchangeMethod
	{
		private readonly IServerAlgorithms groupProvider;
		protected readonly SshTransport connection;
		protected readonly IPrivateKey hostKeyProvider;
		private readonly string curve;
		private readonly int keySize;
		private byte[] sharedSecret;
		private byte[] exchangeHash;
		public override byte[] SharedSecret
		{
			get
			{
				return this.sharedSecret;
			}
		}
		public override byte[] ExchangeHash
		{
			get
			{
				return this.exchangeHash;
			}
		}
		public EcdhKeyExchange(SshTransport connection, IServerAlgorithms groupProvider, IPrivateKey hostKeyProvider, string curve, int keySize)
		{
			this.connection = connection;
			this.groupProvider = groupProvider;
			this.hostKeyProvider = hostKeyProvider;
			this.curve = curve;
			this.keySize = keySize;
		}
		public override bool HandleMessage(MessageType messageType, SshBuffer packet)
		{
			KexEcdhInitMessage init = new KexEcdhInitMessage(packet);
			byte[] clientPublic;
			byte[] serverPublic;
			this.Agree(init, out clientPublic, out serverPublic);
			byte[] hostKey = this.hostKeyProvider.Pack();
			this.ComputeExchangeHash(hostKey, clientPublic, serverPublic);
			byte[] signature = this.hostKeyProvider.Sign(this.ExchangeHash);
			KexEcdhReplyMessage reply = new KexEcdhReplyMessage(hostKey, serverPublic, signature);
			this.connection.Send(reply, null);
			return false;
		}
		/// <summary>
		/// Generates a fresh key pair on the curve for each call, then derives the secret from the
		/// client's point.
		/// </summary>
		protected void Agree(KexEcdhInitMessage init, out byte[] clientPublic, out byte[] serverPublic)
		{
			using (AsymmetricKeyAlgorithm asymmetricKeyAlgorithm = new AsymmetricKeyAlgorithm())
			{
				asymmetricKeyAlgorithm.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, this.curve);
				clientPublic = init.GetClientPublic();
				serverPublic = asymmetricKeyAlgorithm.GetPublicValue();
				this.sharedSecret = asymmetricKeyAlgorithm.DeriveSharedSecret(clientPublic);
			}
		}
		/// <summary>
		/// Unlike the Diffie-Hellman hash, the two public values are written as byte strings rather
		/// than mpints; only the shared secret is written as an mpint.
		/// </summary>
		protected void ComputeExchangeHash(byte[] hostKey, byte[] clientPublic, byte[] serverPublic)
		{
			SshBuffer data = new SshBuffer();
			data.WriteByteString(this.clientVersion);
			data.WriteByteString(this.serverVersion);
			data.WriteByteString(this.clientKexInit);
			data.WriteByteString(this.serverKexInit);
			data.WriteByteString(hostKey);
			data.WriteByteString(clientPublic);
			data.WriteByteString(serverPublic);
			data.WriteMpint(this.sharedSecret);
			this.exchangeHash = this.hashAlgorithm.ComputeHash(data.ToArray());
		}
	}

	/// <summary>
	/// Abstract type with one method that takes an SshPublicKey and returns a bool; the decision is
	/// left to subclasses.
	/// </summary>
	internal abstract class olptw
	{
		public abstract bool wnyub(SshPublicKey key);
	}
}
