using System;
using Rebex.Net.Servers;
using System.Net.Sockets;
using System.Net;
using Rebex.Net.Servers.Core;
using Rebex;

namespace ojexk
{
	/// <summary>
	/// Implements the server part of Secure Shell Port Forwarding for both outgoing and incoming tunnels.
	/// </summary>
	internal class TunnelRequestHandler
	{
		// Handles a client request to start a reverse tunnel listener.
		public static bool AuthorizeListener(Server server, ServerUser user, ServerSession sess, string hostName, int port)
		{
			const string st = "Tunnel";
			var moduleType = typeof(TunnelingModule);

			FileServer fs = server as FileServer;
			if (fs != null)
			{
				TunnelRequestedEventArgs ea = new TunnelRequestedEventArgs(user, sess, hostName, port, TunnelRequestType.StartListening);
				// Both the handler result and Accept must be true; without a FileServer, or when
				// the handler returns false, the request falls through to rejection.
				bool handled = fs.OnTunnelRequested(sess, ea);

				if (ea.Accept && handled)
				{
					return true;
				}
			}

			server.Log(LogLevel.Debug, moduleType, 0, st, "Rejected request to start reverse tunnel listener at '{0}:{1}'.", hostName, port);
			return false;
		}

		// Handles a connection accepted by a reverse tunnel listener.
		public static bool AuthorizeIncomingTunnel(Server server, ServerUser user, ServerSession sess, Socket socket)
		{
			string hostName;
			int port;

			IPEndPoint ep = socket.RemoteEndPoint as IPEndPoint;
			if (ep != null)
			{
				hostName = ep.Address.ToString(); ;
				port = ep.Port;
			}
			else
			{
				hostName = "0.0.0.0";
				port = 0;
			}

			const string st = "Tunnel";
			var moduleType = typeof(TunnelingModule);

			FileServer fs = server as FileServer;
			if (fs != null)
			{
				TunnelRequestedEventArgs ea = new TunnelRequestedEventArgs(user, sess, hostName, port, TunnelRequestType.IncomingTunnel);
				bool handled = fs.OnTunnelRequested(sess, ea);

				if (ea.Accept && handled)
				{
					return true;
				}
			}

			server.Log(LogLevel.Debug, moduleType, 0, st, "Rejected reverse tunneling request from '{0}:{1}'.", hostName, port);
			return false;
		}
		
		// Handles a port-forwarding tunnel request from a client.
		//   channelRequestHandlerPort: Identifies the connection in log entries and in the tunnel channel.
		//   hostName: Remote host name from the channel request.
		//   port: Remote port from the channel request.
		//   channelRequestHandler: A callback method that processes the response tunnel channel.
		// Returns: Whether the tunneling request was accepted. 
		public static bool OpenOutgoingTunnel(Server server, ServerUser user, ServerSession sess, int channelRequestHandlerPort, string hostName, int port, Action<IExtensionServer> channelRequestHandler)
		{
			const string st = "Tunnel";
			var moduleType = typeof(TunnelingModule);

			// When the server is not a FileServer, no event is raised and the tunnel is rejected,
			// as on the other tunnel paths.
			bool accepted = false;
			FileServer fs = server as FileServer;
			if (fs != null)
			{
				TunnelRequestedEventArgs ea = new TunnelRequestedEventArgs(user, sess, hostName, port, TunnelRequestType.OutgoingTunnel);
				bool handled = fs.OnTunnelRequested(sess, ea);
				accepted = ea.Accept && handled;
			}

			if (!accepted)
			{
				server.Log(LogLevel.Debug, moduleType, channelRequestHandlerPort, st, "Rejected tunneling request to '{0}:{1}'.", hostName, port);
				return false;
			}

			try
			{
				// A null result means hostName is not a literal address and has to be resolved
				// first.
				IPEndPoint ep = DnsHelper.ParseEndPoint(hostName, port);

				// errors raised by the callback are logged only
				Action<IExtensionServer> safeHandler = delegate(IExtensionServer channel)
				{
					try
					{
						channelRequestHandler(channel);
					}
					catch (Exception ex)
					{
						server.Log(LogLevel.Info, moduleType, channelRequestHandlerPort, st, "Error while processing channel request: {0}", ex);
					}
				};

				if (ep == null)
				{
					// need to resolve the host name -> do it asynchronously
					AsyncCallback del = delegate(IAsyncResult ar)
					{
						IPEndPoint remote;
						try
						{
							IPHostEntry addresses = Dns.EndGetHostEntry(ar);
							remote = DnsHelper.SelectEndPoint(addresses, port);
						}
						catch (Exception ex)
						{
							server.Log(LogLevel.Info, moduleType, channelRequestHandlerPort, st, "Unable to resolve host name '{0}': {1}", hostName, ex);
							// Passing null tells the callback to refuse the channel; every path
							// through this delegate calls safeHandler exactly once.
							safeHandler(null);
							return;
						}

						if (!QueueTunnel(server, moduleType, channelRequestHandlerPort, hostName, port, safeHandler, remote))
						{
							safeHandler(null);
						}
					};

					// Returns before resolution finishes, so true here means only that the attempt
					// began; any later failure reaches the callback as null.
					Dns.BeginGetHostEntry(hostName, del, null);
				}
				else
				{
					// IP address is known
					return QueueTunnel(server, moduleType, channelRequestHandlerPort, hostName, port, safeHandler, ep);
				}
			}
			catch (Exception ex)
			{
				// Reports the error through the server, which can see the session; on this path
				// the callback is never called.
				server.OnErrorEvent(sess, moduleType, ex);
				return false;
			}
			
			// Reached only on the asynchronous resolve path.
			return true;
		}

		// Accepts the port-forwarding tunnel request from a client.
		private static bool QueueTunnel(Server server, Type moduleType, int port, string hostName, int destinationPort, Action<IExtensionServer> channelRequestHandler, IPEndPoint destination)
		{
			try
			{
				// connect to remote host
				Socket sock = new Socket(destination.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				// The connect runs asynchronously; a false result covers only synchronous failures
				// such as creating the socket or starting the connect.
				sock.BeginConnect(destination, delegate(IAsyncResult ar)
				{
					TcpIpChannelServer ch;
					try
					{
						sock.EndConnect(ar);

						// create channel instance that will take care of tunneling
						ch = new TcpIpChannelServer("direct-tcpip", sock, port, server.LogWriter);
						// Logs when the tunnel stops, including the cause if it ended with an
						// error.
						ch.Closed += delegate(object sender, ValueEventArgs<Exception> e)
						{
							if (e.Value != null)
							{
								server.Log(LogLevel.Debug, moduleType, port, "Tunnel", "Stopped tunnel to '{0}:{1}': {2}", hostName, destinationPort, e.Value);
							}
							else
							{
								server.Log(LogLevel.Debug, moduleType, port, "Tunnel", "Stopped tunnel to '{0}:{1}'.", hostName, destinationPort);
							}
						};
					}
					catch (Exception ex)
					{
						server.Log(LogLevel.Info, moduleType, port, "Tunnel", "Unable to connect to '{0}:{1}': {2}", hostName, destinationPort, ex);
						sock.Close();
						// pass null to callback to send "channel open" error
						channelRequestHandler(null);
						return;
					}

					// send channel to our client request handler
					channelRequestHandler(ch);
					server.Log(LogLevel.Debug, moduleType, port, "Tunnel", "Started tunnel to '{0}:{1}'.", hostName, destinationPort);
				}, null);
			}
			catch (Exception ex)
			{
				server.Log(LogLevel.Info, moduleType, port, "Tunnel", "Unable to connect to '{0}:{1}': {2}", hostName, destinationPort, ex);
				return false;
			}

			return true;
		}
	}
}
