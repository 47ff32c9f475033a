/*
 * Base class for a server's module host. It keeps a list of modules and takes connected sockets
 * through either ISocketHandler.HandleSocket or the public Accept, handing each socket to the
 * subclass's OnAccepted. The subsystem, forwarding and TCP/IP hooks refuse by default: a subsystem
 * request returns null with an error message, and forwarding and direct TCP/IP return false. Log
 * entries go to the owning server with object id 0. Disposing handlers are kept in a delegate
 * field that is updated without locks, and they run when OnServerStopped is called.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using ojexk;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// This class represents the module host.
	/// </summary>
	public abstract class ServerModuleHost : ISocketHandler, IDisposable
	{
		/// <summary>
		/// Modules are kept in a plain list; HasModules is true once at least one module has been added
		/// and not yet removed.
		/// </summary>
		private readonly Server server;

		private readonly List<ServerModule> modules;

		private Action disposing;

		protected ServerModuleHost(Server server)
		{
			this.server = server;
			modules = new List<ServerModule>();
		}

		internal bool HasModules
		{
			get
			{
				return modules.Count > 0;
			}
		}

		internal abstract IEnumerable<ServerSession> GetSessions();

		protected internal virtual void Add(ServerModule module)
		{
			modules.Add(module);
		}

		protected internal virtual bool Remove(ServerModule module)
		{
			return modules.Remove(module);
		}

		void ISocketHandler.HandleSocket(Socket connectedSocket)
		{
			OnAccepted(connectedSocket);
		}

		/// <summary>
		/// Subscribing uses a compare-and-swap loop. The combined delegate is stored only if the
		/// field still holds the value it was built from; otherwise the loop retries with the newer
		/// value, so concurrent subscribers are not lost.
		/// </summary>
		internal event Action Disposing
		{
			add
			{
				Action action = this.disposing;
				Action action2;
				do
				{
					action2 = action;
					Action value2 = (Action)Delegate.Combine(action2, value);
					action = Interlocked.CompareExchange(ref this.disposing, value2, action2);
				}
				while (action != action2);
			}
			// Unsubscribing retries the same way, using Delegate.Remove in place of Combine.
			remove
			{
				Action action = this.disposing;
				Action action2;
				do
				{
					action2 = action;
					Action value2 = (Action)Delegate.Remove(action2, value);
					action = Interlocked.CompareExchange(ref this.disposing, value2, action2);
				}
				while (action != action2);
			}
		}

		protected internal abstract void OnAccepted(Socket socket);

		/// <summary>
		/// Accepts a connected socket and processes it.
		/// </summary>
		/// <param name="socket">Accepted socket.</param>
		/// <exception cref="ArgumentNullException"><paramref name="socket"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentException">Invalid socket.</exception>
		public void Accept(Socket socket)
		{
			if (socket == null)
			{
				throw new ArgumentNullException("socket");
			}
			if (!socket.Connected)
			{
				throw new ArgumentException("Socket not connected.", "socket");
			}
			// The socket is put into blocking mode before OnAccepted receives it. HandleSocket
			// skips both checks and this step.
			socket.Blocking = true;
			OnAccepted(socket);
		}

		void ISocketHandler.Log(LogLevel level, string message, Exception exception)
		{
			// When an exception is given, the message and the exception are joined through the
			// server's format logging as "{message} Exception: {exception}". Otherwise the message
			// is logged as it is.
			if (exception != null)
			{
				server.LogFormat(level, GetType(), 0, "{0} Exception: {1}", message, exception);
				return;
			}
			server.Log(level, GetType(), 0, message);
		}

		internal virtual IExtensionServer OnSubsystemStarting(ServerUser user, ServerSession session, string subsystemName, out string errorMessage)
		{
			errorMessage = "Subsystems not supported.";
			return null;
		}

		internal virtual bool OnForwardingRequest(ServerUser user, ServerSession session, string host, int port)
		{
			return false;
		}

		internal virtual bool OnDirectTcpIp(ServerUser user, ServerSession session, Socket socket, out int port)
		{
			port = 0;
			return false;
		}

		internal virtual TcpIpChannelServer OnTcpIpForwarding(ServerSession session, Socket socket, int port)
		{
			return null;
		}

		internal virtual bool OnLocalForwarding(ServerUser user, ServerSession session, string host, int port, Action<IExtensionServer> callback)
		{
			return false;
		}

		internal virtual void OnServerStopped()
		{
			// The field is read into a local once, so a handler removed at the same time cannot
			// make the null check and the call see different values.
			Action action = this.disposing;
			if (action != null)
			{
				action();
			}
		}

		/// <summary>
		/// Dispose only raises the Disposing handlers through OnServerStopped; each call raises them again.
		/// </summary>
		public void Dispose()
		{
			OnServerStopped();
		}
	}
}
