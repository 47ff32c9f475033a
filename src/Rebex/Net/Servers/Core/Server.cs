using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using ojexk;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Represents a server.
	/// </summary>
	public class Server : IDisposable
	{
		// Objects used for synchronization.
		private readonly object lockObj;

		// An unique ID of this server instance.
		private readonly int serverId; 

		// SSH server keys.
		private readonly SshPrivateKeyCollection keys;

		// Users collection.
		private readonly Dictionary<string, ServerUser> users;
		private readonly ServerUserCollection usersReadOnly;

		// Modules collection.
		private readonly List<ServerModule> modules;

		// Tcp endpoints.
		private readonly Dictionary<IPEndPoint, ServerSocket> tcpHosts;

		// Server logger.
		private ILogWriter logger;

		// Server settings.
		private ServerSettings settings;

		// Bindings.
		private readonly BindingCollection bindingCollection;

		// All modules in the server.
		private readonly List<ServerModuleHost> moduleHosts;

		// All sessions opened on the server.
		private readonly IEnumerable<ServerSession> sessions;

		// Server status.
		private bool isOpen; // == listening
		private bool isDisposed;

		// Events.
		private EventHandler<PreAuthenticationEventArgs> PreAuthenticationEvent;
		private EventHandler<AuthenticationEventArgs> AuthenticationEvent;
		private EventHandler<ChangePasswordEventArgs> ChangePasswordEvent;
		private EventHandler<ConnectingEventArgs> ConnectingEvent;
		private EventHandler<DisconnectedEventArgs> DisconnectedEvent;
		private EventHandler<ErrorEventArgs> ErrorEvent;

		private static int serverIdGenerator;

		/// <summary>
		/// 	Initializes a new instance of the <see cref="Server"/> class.
		/// </summary>
		public Server()
		{
			// generate unique server ID
			this.serverId = Interlocked.Increment(ref serverIdGenerator);

			this.lockObj = new object();

			// users
			this.users = new Dictionary<string, ServerUser>(StringComparer.OrdinalIgnoreCase);
			this.usersReadOnly = new ServerUserCollection(this.users);

			// keys
			this.keys = new SshPrivateKeyCollection();

			// tcp hosts
			this.tcpHosts = new Dictionary<IPEndPoint, ServerSocket>();

			// default settings
			this.bindingCollection = new BindingCollection();
			this.modules = new List<ServerModule>();
			this.moduleHosts = new List<ServerModuleHost>();
			this.sessions = new SessionList(this);
			this.settings = new ServerSettings();
		}

		internal int ServerId
		{
			get { return this.serverId; }
		}

		internal void OnCustomEventHandlerException(Exception exception)
		{
			Log(LogLevel.Error, "Error occurred in custom event handler: {0}", exception);
		}

		internal void LogFormat(LogLevel level, Type sourceType, int sessionId, string format, params object[] args) => Log(level, sourceType, sessionId, format, args);

		#region PreAuthentication event

		/// <summary>
		/// 	Occurs when the user entered a username, providing a peek at the password 
		/// 	provided and specifying the accepted authentication methods.
		/// </summary>
		public event EventHandler<PreAuthenticationEventArgs> PreAuthentication
		{
			add
			{
				EventHandler<PreAuthenticationEventArgs> oldHandler;
				EventHandler<PreAuthenticationEventArgs> newHandler = this.PreAuthenticationEvent;
				// Lock-free subscribe: the combined delegate is published only if the field still
				// holds the value read; otherwise the loop retries with the value another thread
				// stored, so no concurrent add or remove is lost.
				do
				{
					oldHandler = newHandler;
					EventHandler<PreAuthenticationEventArgs> combinedHandler = (EventHandler<PreAuthenticationEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.PreAuthenticationEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<PreAuthenticationEventArgs> oldHandler;
				EventHandler<PreAuthenticationEventArgs> newHandler = this.PreAuthenticationEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<PreAuthenticationEventArgs> removedHandler = (EventHandler<PreAuthenticationEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.PreAuthenticationEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		internal AuthenticationMethods OnPreAuthenticationEvent(ServerSession session, string username, out ServerUser user, out SshAuthenticationMethod methods, out string passwordChangePromptMessage)
		{
			// Without a PreAuthentication handler, the allowed methods come straight from settings
			// and every SSH method is offered, with GSSAPI-with-MIC added only when the
			// GssapiOidName flag is allowed.
			AuthenticationMethods acceptedMethods = this.settings.AllowedAuthenticationMethods;
			user = null;

			EventHandler<PreAuthenticationEventArgs> e = this.PreAuthenticationEvent;
			if (e != null)
			{
				PreAuthenticationEventArgs args = new PreAuthenticationEventArgs(username, session, this.usersReadOnly, acceptedMethods);
				// Handler exceptions are logged and turned into refusal: no methods are accepted,
				// and session.Context is left unchanged.
				using (session.AttachCurrent())
				{
					try
					{
						e(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						methods = SshAuthenticationMethod.None;
						passwordChangePromptMessage = null;
						return AuthenticationMethods.None;
					}
				}
				acceptedMethods = args.AcceptedMethods;
				user = args.User;
				methods = args.Methods;
				passwordChangePromptMessage = args.PasswordChangePromptMessage;
				// The handler may replace the per-session context; it is copied back only when the
				// handler returned normally.
				session.Context = args.Context;
			}
			else
			{
				methods = SshAuthenticationMethod.Any;
				if ((acceptedMethods & AuthenticationMethods.GssapiOidName) != 0)
				{
					methods |= SshAuthenticationMethod.GssapiWithMic;
				}
				passwordChangePromptMessage = null;
			}

			return acceptedMethods;
		}

		#endregion

		#region Authentication event

		/// <summary>
		/// 	Occurs when the user entered username provides a password and it needs 
		/// 	to be authenticated.
		/// </summary>
		public event EventHandler<AuthenticationEventArgs> Authentication
		{
			add
			{
				EventHandler<AuthenticationEventArgs> oldHandler;
				EventHandler<AuthenticationEventArgs> newHandler = this.AuthenticationEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<AuthenticationEventArgs> combinedHandler = (EventHandler<AuthenticationEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.AuthenticationEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<AuthenticationEventArgs> oldHandler;
				EventHandler<AuthenticationEventArgs> newHandler = this.AuthenticationEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<AuthenticationEventArgs> removedHandler = (EventHandler<AuthenticationEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.AuthenticationEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		internal ServerUser OnAuthenticationEvent(ServerSession session, string username, string password, SshPublicKey publicKey, IntPtr securityContext, ref bool gssPrincipalNeedsMapping, out string passwordChangePromptMessage)
		{
			ServerUser user = null;
			object context = session.Context;
			passwordChangePromptMessage = null;

			EventHandler<AuthenticationEventArgs> e = this.AuthenticationEvent;
			if (e == null)
			{
				// Without an Authentication handler, users are looked up case-insensitively by
				// name and the stored password is checked. An unknown user or a wrong password
				// yields null, which means the login is rejected.
				this.users.TryGetValue(username, out user);
				if (user != null && !user.CheckPassword(password))
				{
					user = null;
				}

				gssPrincipalNeedsMapping = false;
			}
			else
			{
				AuthenticationEventArgs args = new AuthenticationEventArgs(username, session, this.usersReadOnly, password, publicKey, securityContext, gssPrincipalNeedsMapping);
				using (session.AttachCurrent())
				{
					try
					{
						e(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						// On a handler exception the context is not copied back and the login
						// fails.
						return null;
					}
				}
				user = args.User;
				context = args.Context;
				gssPrincipalNeedsMapping = args.AcceptedPartially;
				passwordChangePromptMessage = args.PasswordChangePromptMessage;

			}

			session.Context = context;
			return user;
		}

		#endregion

		#region ChangingPassword event

		/// <summary>
		/// 	Occurs when the username needs to change their password.
		/// </summary>
		internal event EventHandler<ChangePasswordEventArgs> ChangePassword
		{
			add
			{
				EventHandler<ChangePasswordEventArgs> oldHandler;
				EventHandler<ChangePasswordEventArgs> newHandler = this.ChangePasswordEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ChangePasswordEventArgs> combinedHandler = (EventHandler<ChangePasswordEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ChangePasswordEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<ChangePasswordEventArgs> oldHandler;
				EventHandler<ChangePasswordEventArgs> newHandler = this.ChangePasswordEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ChangePasswordEventArgs> removedHandler = (EventHandler<ChangePasswordEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ChangePasswordEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		internal bool OnChangePasswordEvent(ServerSession session, string username, string oldPassword, string newPassword, out string message)
		{
			message = null;

			EventHandler<ChangePasswordEventArgs> e = this.ChangePasswordEvent;
			if (e != null)
			{
				ChangePasswordEventArgs args = new ChangePasswordEventArgs(username, session, this.usersReadOnly, oldPassword, newPassword);
				using (session.AttachCurrent())
				{
					try
					{
						e(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						return false;
					}
				}
				message = args.Message;
				session.Context = args.Context;
				return args.Success;
			}

			// With no ChangePassword handler, password changes are always refused with this
			// message.
			message = "Password changing not allowed.";
			return false;
		}

		#endregion

		#region Connecting event

		/// <summary>
		/// 	Occurs when client connects to the server.
		/// </summary>
		public event EventHandler<ConnectingEventArgs> Connecting
		{
			add
			{
				EventHandler<ConnectingEventArgs> oldHandler;
				EventHandler<ConnectingEventArgs> newHandler = this.ConnectingEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ConnectingEventArgs> combinedHandler = (EventHandler<ConnectingEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ConnectingEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<ConnectingEventArgs> oldHandler;
				EventHandler<ConnectingEventArgs> newHandler = this.ConnectingEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ConnectingEventArgs> removedHandler = (EventHandler<ConnectingEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ConnectingEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		/// <summary>
		/// Connecting runs without session.EnterEvent because no session exists yet. No handler
		/// means accept; a throwing handler means reject.
		/// </summary>
		internal bool OnConnectingEvent(EndPoint clientEndPoint, EndPoint serverEndPoint, out object context, out string message)
		{
			EventHandler<ConnectingEventArgs> e = this.ConnectingEvent;
			if (e != null)
			{
				ConnectingEventArgs args = new ConnectingEventArgs(clientEndPoint, serverEndPoint);
				try
				{
					e(this, args);
				}
				catch (Exception exception)
				{
					OnCustomEventHandlerException(exception);
					context = null;
					message = null;
					return false;
				}
				context = args.Context;
				message = args.RejectionReason;
				return args.Accept;
			}

			context = null;
			message = null;
			return true;
		}

		#endregion

		#region Disconnected event

		/// <summary>
		/// 	Occurs when client disconnects from the server.
		/// </summary>
		public event EventHandler<DisconnectedEventArgs> Disconnected
		{
			add
			{
				EventHandler<DisconnectedEventArgs> oldHandler;
				EventHandler<DisconnectedEventArgs> newHandler = this.DisconnectedEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<DisconnectedEventArgs> combinedHandler = (EventHandler<DisconnectedEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.DisconnectedEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<DisconnectedEventArgs> oldHandler;
				EventHandler<DisconnectedEventArgs> newHandler = this.DisconnectedEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<DisconnectedEventArgs> removedHandler = (EventHandler<DisconnectedEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.DisconnectedEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		internal void OnDisconnectedEvent(ServerSession session)
		{
			EventHandler<DisconnectedEventArgs> e = this.DisconnectedEvent;
			if (e != null)
			{
				DisconnectedEventArgs args = new DisconnectedEventArgs(session);
				using (session.AttachCurrent())
				{
					try
					{
						e(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
					}
				}
			}
		}

		#endregion

		#region ErrorOccurred event

		/// <summary>
		/// 	Occurs when an error occurred while handling user command request. This event can
		/// 	be used to determine errors not directly connected with user requests - for example
		/// 	to log errors that do not make the owner session close.
		/// </summary>
		public event EventHandler<ErrorEventArgs> ErrorOccurred
		{
			add
			{
				EventHandler<ErrorEventArgs> oldHandler;
				EventHandler<ErrorEventArgs> newHandler = this.ErrorEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ErrorEventArgs> combinedHandler = (EventHandler<ErrorEventArgs>) Delegate.Combine(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ErrorEvent, combinedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
			remove
			{
				EventHandler<ErrorEventArgs> oldHandler;
				EventHandler<ErrorEventArgs> newHandler = this.ErrorEvent;
				do
				{
					oldHandler = newHandler;
					EventHandler<ErrorEventArgs> removedHandler = (EventHandler<ErrorEventArgs>) Delegate.Remove(oldHandler, value);
					newHandler = Interlocked.CompareExchange(ref this.ErrorEvent, removedHandler, oldHandler);
				} while (newHandler != oldHandler);
			}
		}

		internal void OnErrorEvent(ServerSession session, Type sourceType, Exception exception)
		{
			// Error reporting must never throw back into the failing session, so everything here,
			// including logging, is swallowed by the outer catch.
			try
			{
				// Always log errors if errors occur.
				Log(LogLevel.Error, sourceType, session.Id, "Error: {0}", exception);

				EventHandler<ErrorEventArgs> e = this.ErrorEvent;
				if (e != null)
				{
					ErrorEventArgs args = new ErrorEventArgs(session, sourceType, exception);
					using (session.AttachCurrent())
					{
						try
						{
							e(this, args);
						}
						catch (Exception eventException)
						{
							OnCustomEventHandlerException(eventException);
						}
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		#region Logging

		internal void Log(LogLevel level, string message)
		{
			// The level check runs before formatting so that disabled levels cost no string work;
			// every overload repeats it for the same reason.
			if (this.logger != null && this.logger.Level <= level)
			{
				this.logger.Write(level, GetType(), this.serverId, "Server", message);
			}
		}

		internal void Log(LogLevel level, string format, object arg0)
		{
			if (this.logger != null && this.logger.Level <= level)
			{
				Log(level, ojexk.Invariant.Format(format, arg0));
			}
		}

		internal void Log(LogLevel level, string format, params object[] args)
		{
			if (this.logger != null && this.logger.Level <= level)
			{
				Log(level, ojexk.Invariant.Format(format, args));
			}
		}

		internal void Log(LogLevel level, Type sourceType, int sessionId, string message)
		{
			if (this.logger != null && this.logger.Level <= level)
			{
				logger.Write(level, sourceType, serverId, "Server", ojexk.Invariant.Format("Session {0}: {1}", sessionId, message));
			}
		}

		internal void Log(LogLevel level, Type sourceType, int sessionId, string message, params object[] args)
		{
			if (this.logger != null && this.logger.Level <= level)
			{
				Log(level, sourceType, sessionId, ojexk.Invariant.Format(message, args));
			}
		}

		internal void Log(LogLevel level, Type sourceType, int sessionId, string area, string format, params object[] args)
		{
			if (this.logger != null && this.logger.Level <= level)
			{
				// Unlike the other overloads, this one passes the session ID where the server ID
				// goes and the caller's area in place of the fixed "Server" label.
				logger.Write(level, sourceType, sessionId, area, ojexk.Invariant.Format(format, args));
			}
		}

		#endregion

		/// <summary>
		/// 	Gets or sets an implementation of logger which will be used to log all protocol
		/// 	errors and confirmations.
		/// </summary>
		/// <value>An implementation of <see cref="ILogWriter"/> interface.</value>
		/// <remarks>
		/// 	<para>If there is no logger assigned the server will not do any logging and will perform
		/// 	faster.</para>
		/// </remarks>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="LogWriter"]/*'/>
		public ILogWriter LogWriter
		{
			get { return this.logger; }
			set 
			{
				this.logger = value; 
			}
		}

		#region Server start Server stop

		// The list is changed under the lock that GetModuleHosts copies it under.
		internal virtual void AddModuleHost(ServerModuleHost host)
		{
			lock (this.moduleHosts)
				this.moduleHosts.Add(host);
		}

		internal virtual void RemoveModuleHost(ServerModuleHost host)
		{
			lock (this.moduleHosts)
				this.moduleHosts.Remove(host);
		}

		/// <summary>
		/// 	Gets a value indicating whether the server is running.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if the server is running; otherwise, <c>false</c>.
		/// </value>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="IsRunning"]/*'/>
		public bool IsRunning
		{
			get
			{
				lock (this.lockObj)
				{
					return this.isOpen;
				}
			}
		}

		/// <summary>
		/// 	Gets or sets server settings.
		/// </summary>
		/// <value>
		/// 	The properties of this class allow you to configure the server behavior, such as
		/// 	timeouts, encodings, banners or maximum transfer rates.
		/// </value>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Settings"]/*'/>
		public ServerSettings Settings
		{
			get { return this.settings; }
			internal set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				this.settings = value;
			}
		}

		/// <summary>
		/// 	Gets users.
		/// </summary>
		/// <value>
		/// 	The users that can log in to the server.
		/// </value>
		/// <remarks>
		/// 	You can use the <see cref="ServerUserCollection.Add(ServerUser)"/> method to add a user. If you
		/// 	are going to need any other information about the user than its name and password you can
		/// 	create your own class that derives from <see cref="ServerUser"/> and add those when
		/// 	needed.
		/// </remarks>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Users"]/*'/>
		public ServerUserCollection Users
		{
			get { return this.usersReadOnly; }
		}

		internal IDictionary<string, ServerUser> InternalUsers
		{
			get { return this.users; }
		}

		/// <summary>
		/// 	Gets SSH server keys.
		/// </summary>
		/// <value>
		/// 	SSH server keys.
		/// </value>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Keys"]/*' />
		public ICollection<SshPrivateKey> Keys
		{
			get { return this.keys; }
		}

		/// <summary>
		///		Gets modules available in this server.
		/// </summary>
		/// <value>
		///		Modules bound to this server.
		/// </value>
		public IEnumerable<ServerModule> Modules
		{
			get { return this.modules; }
		}

		/// <summary>
		///		Gets bindings that was assigned to this server.
		/// </summary>
		/// <value>
		///		List of endpoints that are bound to this server and the server
		///		modules that got bound to them.
		/// </value>
		public BindingCollection Bindings
		{
			get { return this.bindingCollection; }
		}

		/// <summary>
		///		Sessions.
		/// </summary>
		public IEnumerable<ServerSession> Sessions
		{
			get { return this.sessions; }
		}

		/// <summary>
		/// 	Starts the server.
		/// </summary>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Start"]/*' />
		public void Start()
		{
			try
			{
				// This check runs before the lock; its failure surfaces as
				// InvalidOperationException with the same message.
				ojexk.koupc.jrkst(ojexk.ucdug.fcsnl());
			}
			catch (vtcsk vex)
			{
				throw new InvalidOperationException(vex.Message);
			}

			lock (this.lockObj)
			{
				CheckDisposed();

				if (this.isOpen)
					throw new InvalidOperationException("Server has already been started.");

				bool hasListen = false;
				try
				{
					// The server is marked open before the checks below so the finally block can
					// treat every failure path the same way: if hasListen is still false, any
					// socket that did start is stopped and both isOpen and the read-only flag on
					// the keys are rolled back.
					this.isOpen = true;
					// Keys are frozen while the server runs, so the key set cannot change under
					// live sessions; Stop and a failed Start are the only places that unfreeze
					// them.
					this.keys.IsReadOnly = true;

					if (this.keys.Count == 0)
						throw new InvalidOperationException("No SSH server keys found in FileServer.Keys collection. Add some keys before starting the server.");

					if (this.bindingCollection.Count == 0)
						throw new InvalidOperationException("No bindings found in FileServer.Bindings collection. Bind the server to an endpoint before starting.");

					Log(LogLevel.Info, "Starting server.");

					// Only endpoints added through Bind have a socket here, so the binding count
					// check above guarantees at least one listener. If any socket throws while
					// starting, the finally block stops the ones that opened before it.
					foreach (ServerSocket host in this.tcpHosts.Values)
					{
						StartListen(host);
					}

					hasListen = true;
					Log(LogLevel.Info, "Server started.");
                }
				finally
				{
					if (!hasListen)
					{
						foreach (ServerSocket host in this.tcpHosts.Values)
						{
							// StopListen also checks IsOpen; sockets that never started are
							// skipped so that rollback does not log a spurious stop message.
							if (host.IsOpen)
							{
								StopListen(host);
							}
						}

                        this.isOpen = false;
						this.keys.IsReadOnly = false;
                    }
                }
			}
		}

		/// <summary>
		/// 	Stops the server.
		/// </summary>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Stop"]/*' />
		public void Stop()
		{
			lock (this.lockObj)
			{
				CheckDisposed();

				if (!this.isOpen)
					throw new InvalidOperationException("Server is not running.");

				Log(LogLevel.Info, "Stopping server.");

				foreach (ServerSocket host in this.tcpHosts.Values)
				{
					StopListen(host);
				}

				// With KeepSessionsAlive set, established sessions outlive Stop; only the
				// listeners are closed, and Start can later resume accepting on the same bindings.
				if (!this.settings.KeepSessionsAlive)
				{
					foreach (ServerSession session in this.sessions)
					{
						session.Close();
					}
				}

				this.isOpen = false;
				this.keys.IsReadOnly = false;

				Log(LogLevel.Info, "Server stopped.");

			}
		}

		#endregion

		#region Listening control

		private void StartListen(ServerSocket host)
		{
			host.StartListen();
			Log(LogLevel.Info, "Listening for connections at {0}.", host.HostEndPoint);
		}

		private void StopListen(ServerSocket host)
		{
			if (host.IsOpen)
			{
				host.StopListen();
				Log(LogLevel.Info, "No longer listening for connections at {0}.", host.HostEndPoint);
			}
		}

		private void DisposeListen(ServerSocket host)
		{
			bool isOpen = host.IsOpen;
			host.Dispose();
			if (isOpen)
			{
				Log(LogLevel.Info, "No longer listening for connections at {0}.", host.HostEndPoint);
			}
		}

		#endregion

		internal void CheckDisposed()
		{
			if (this.isDisposed)
				throw new ObjectDisposedException("Server");
		}

		#region IDisposable Members

		/// <summary>
		/// 	Dispose the server.
		/// </summary>
		public void Dispose()
		{
			lock (this.lockObj)
			{
				if (this.isDisposed)
					return;

				// Disposal is idempotent: a second call returns at once, and every other public
				// operation that calls CheckDisposed throws ObjectDisposedException from here on.
				this.isDisposed = true;
				this.isOpen = false;

				foreach (ServerSocket host in this.tcpHosts.Values)
				{
					host.Dispose();
				}

				// The session list must be walked before moduleHosts is cleared below, because
				// sessions are reached only through the module hosts.
				foreach (ServerSession session in this.sessions)
				{
					session.Dispose();
				}

				this.tcpHosts.Clear();
				lock (this.moduleHosts)
					this.moduleHosts.Clear();
			}
		}

		#endregion

		#region Bind

		/// <summary>
		/// 	Binds the server to default port with which is the service usually 
		/// 	associated with.
		/// </summary>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Bind(ServerModule)"]/*' />
		public void Bind(ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			// GetDefaultPort throws unless the module overrides it, so this overload works only
			// for modules that define a default port.
			Bind(new IPEndPoint(IPAddress.Any, module.GetDefaultPort()), module);
		}

		/// <summary>
		///		Binds the server to specific port on all network interfaces.
		/// </summary>
		/// <param name="port">Port to listen on.</param>
		/// <param name="module">The module to proccess connections.</param>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Bind(Int32,ServerModule)"]/*' />
		public void Bind(int port, ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			Bind(new IPEndPoint(IPAddress.Any, port), module);
		}

		/// <summary> 
		/// 	Binds the server to specific endpoint.
		/// </summary>
		/// <param name="endPoint">The local endpoint to listen on.</param>
		/// <param name="module">The module to proccess connections.</param>
		/// <include file='../Doc/Server.doc.xml' path='API/member[@name="Bind(IPEndPoint,ServerModule)"]/*' />
		public void Bind(IPEndPoint endPoint, ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			IPEndPoint ipEndPoint = endPoint;
			if (ipEndPoint == null)
				throw new NotSupportedException("Unsupported endpoint.");

			lock (this.lockObj)
			{
				CheckDisposed();

				ServerSocket host;
				bool exists;
				ServerModuleHost moduleHost;
				// One socket is kept per distinct endpoint. The first module bound to an endpoint
				// creates the module host and socket; later modules on the same endpoint join the
				// existing host and reuse its listener.
				if (!this.tcpHosts.TryGetValue(ipEndPoint, out host))
				{
					exists = false;
					moduleHost = module.CreateHost(this);
					moduleHost.Add(module);
					AddModuleHost(moduleHost);

					// Queue length and buffer sizes are read from Settings at bind time, so
					// changing Settings afterwards does not affect sockets that already exist.
					host = new ServerSocket(ipEndPoint, null, moduleHost)
					{
						MaxPendingConnections = Settings.MaxPendingConnectionsQueueLength,

						ReuseAddress = true,

						ReceiveBufferSize = Settings.ReceiveBufferSize,
						SendBufferSize = Settings.SendBufferSize,
					};
					this.tcpHosts.Add(ipEndPoint, host);
				}
				else
				{
					exists = true;
					moduleHost = (ServerModuleHost)host.ModuleHost;
					moduleHost.Add(module);
				}

				this.modules.Add(module);
				this.bindingCollection.Add(ipEndPoint, module);
				// Binding while the server runs starts listening at once, but only for a newly
				// created socket; an existing socket is already listening.
				if (!exists && this.isOpen)
				{
					StartListen(host);
				}
			}
		}

		#endregion

		#region Unbind

		/// <summary>
		/// 	Removes all <paramref name="module"/> bindings to all local endpoints.
		/// </summary>
		/// <param name="module">The module to remove bindings of.</param>
		public void Unbind(ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			BindingCollection bindings = this.bindingCollection.GetBindings(module);
			if (bindings.Count == 0)
				throw new InvalidOperationException("Module is not bound.");

			Unbind(bindings);
		}

		/// <summary>
		/// 	Removes all <paramref name="endPoint"/> bindings to all local endpoints.
		/// </summary>
		/// <param name="endPoint">The endpoint to remove bindings of.</param>
		public void Unbind(IPEndPoint endPoint)
		{
			if (endPoint == null)
				throw new ArgumentNullException("endPoint");

			BindingCollection bindings = this.bindingCollection.GetBindings((EndPoint)endPoint);
			if (bindings.Count == 0)
				throw new InvalidOperationException("Endpoint is not bound.");

			Unbind(bindings);
		}

		/// <summary>
		/// 	Removes all address bindings to all local endpoints.
		/// </summary>
		/// <param name="address">The address to remove bindings of.</param>
		public void Unbind(IPAddress address)
		{
			if (address == null)
				throw new ArgumentNullException("address");

			BindingCollection bindings = this.bindingCollection.GetBindings(address);
			if (bindings.Count == 0)
				throw new InvalidOperationException("Address is not bound.");

			Unbind(bindings);
		}

		/// <summary>
		/// 	Removes all bindings to all local IP addresses.
		/// </summary>
		/// <param name="port">The port to remove bindings of.</param>
		public void Unbind(int port)
		{
			// Valid TCP ports are 1 to 65535; 0 is rejected here even though it is a legal bind
			// port meaning any port.
			if (port <= 0 || port > 65535)
				throw new ArgumentOutOfRangeException("port", port, "Invalid port.");

			BindingCollection bindings = this.bindingCollection.GetBindings(port);
			if (bindings.Count == 0)
				throw new InvalidOperationException("Port is not bound.");

			Unbind(bindings);
		}

		/// <summary>
		/// 	Removes all bindings to all local endpoints.
		/// </summary>
		public void Unbind()
		{
			// Unlike the other overloads, this one tolerates having no bindings and does nothing.
			BindingCollection bindings = this.bindingCollection.GetAllBindings();
			if (bindings.Count > 0)
			{
				Unbind(bindings);
			}
		}

		private void Unbind(BindingCollection bindingsToRemove)
		{
			List<ServerSocket> hostsToRemove = new List<ServerSocket>();
			List<ServerModuleHost> moduleHostsToRemove = new List<ServerModuleHost>();

			// Bindings are removed under the lock, but sockets and module hosts are disposed after
			// it is released, so slow socket shutdown and module host Close do not block other
			// server calls.
			lock (this.lockObj)
			{
				this.CheckDisposed();

				// remove the bindings
				foreach (Binding binding in bindingsToRemove)
				{
					// get the endpoint to unbind
					IPEndPoint ipEndPoint = binding.EndPoint as IPEndPoint;
					// Any exception in this loop leaves the bindings already processed removed;
					// this is not rolled back.
					if (ipEndPoint == null)
						throw new InvalidOperationException("Unsupported endpoint.");

					// get the host
					ServerSocket host;
					if (!this.tcpHosts.TryGetValue(ipEndPoint, out host))
						throw new InvalidOperationException("Binding not found.");

					// get module host
					ServerModuleHost moduleHost = host.ModuleHost as ServerModuleHost;
					if (moduleHost == null)
						throw new InvalidOperationException("Unsupported host.");

					// remove module from module host
					if (!moduleHost.Remove(binding.Module))
						throw new InvalidOperationException("Module not found.");

					// remove binding
					if (!this.bindingCollection.Remove(binding))
						throw new InvalidOperationException("Unable to remove binding.");

					// if host does not hold any modules, mark the host for removal
					if (!moduleHost.HasModules)
					{
						tcpHosts.Remove(ipEndPoint);
						hostsToRemove.Add(host);
						moduleHostsToRemove.Add(moduleHost);
					}
				}
			}

			// remove empty hosts
			foreach (ServerSocket host in hostsToRemove)
			{
				DisposeListen(host);
			}

			// remove module hosts that are no longer usable
			foreach (ServerModuleHost host in moduleHostsToRemove)
			{
				host.Dispose();
				RemoveModuleHost(host);
			}
		}

		#endregion

		#region Module hosts

		internal IEnumerable<ServerModuleHost> GetModuleHosts()
		{
			IEnumerable<ServerModuleHost> hosts;

			// A copy is returned, so callers can enumerate while module hosts are added or
			// removed. Null entries are filtered out here.
			lock (this.moduleHosts)
			{
				List<ServerModuleHost> notNullHosts = new List<ServerModuleHost>();
				foreach (ServerModuleHost host in this.moduleHosts)
				{
					if (host != null)
						notNullHosts.Add(host);
				}

				hosts = notNullHosts;
			}

			return hosts;
		}

		#endregion

		/// <summary>
		/// 	The class allows to enumerate all sessions opened on the server.
		/// </summary>
		private class SessionList : IEnumerable<ServerSession>
		{
			private readonly Server server;

			public SessionList(Server server)
			{
				this.server = server;
			}

			public IEnumerator<ServerSession> GetEnumerator()
			{
				// Enumeration is lazy, so each pass reflects the module hosts and sessions that
				// exist at that moment rather than a snapshot from construction.
				return this.server.InternalGetSessions().GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		internal IEnumerable<ServerSession> InternalGetSessions()
		{
			// For each module host:
			//      For each session:
			//          Get session

			foreach (var host in GetModuleHosts())
			{
				foreach (ServerSession session in host.GetSessions())
				{
					// Only send sessions that were started
					if (session.State != SessionState.Initializing)
						yield return session;
				}
			}

		}
	}
}
