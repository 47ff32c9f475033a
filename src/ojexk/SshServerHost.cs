/*
 * Runs SSH sessions for a server. For each accepted socket it reserves a session id, builds an
 * SshTransport from the server settings, and tracks the resulting session until the transport
 * reports termination. During negotiation the transport calls back into the nested
 * ServerAlgorithms object, which picks key-exchange, cipher, MAC, compression and host-key
 * algorithms from SshParameters, the Diffie-Hellman cache and the server's installed keys.
 * Subsystem requests go to registered modules by name, and tunneling requests are served only when
 * a TunnelingModule is registered under "tunneling". One lock guards the id counter and the
 * pending-session map, which accept, termination and enumeration all share.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Net.Servers.Core;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;

namespace ojexk
{
	#region SshServerHost

	/// <summary>
	/// SshServer host
	/// </summary>
	internal class SshServerHost : ServerModuleHost
	{
		/// <summary>
		/// Guards _lastSessionId and _pendingSessions, which are touched from OnAccepted,
		/// OnSessionTerminated and GetSessions.
		/// </summary>
		readonly object _lock = new object();

		readonly Server _server;
		readonly Type _serverType;

		/// <summary>
		/// Server id handed to every SshTransport as the base for its log entries.
		/// </summary>
		readonly int _loggingBaseId;
		int _lastSessionId;

		SshParameters _sshParameters;
		DiffieHellmanParametersCache _diffieHellmanParametersCache;

		/// <summary>
		/// Maps session id to session. The value is null while the id is reserved but the transport
		/// is not built yet, so readers must skip null entries.
		/// </summary>
		readonly Dictionary<int, ServerSession> _pendingSessions;

		/// <summary>
		/// Keyed by SubsystemName, so only one module per subsystem name can be registered.
		/// </summary>
		readonly Dictionary<string, SshSubsystemModule> _subsystems;

		/// <summary>
		/// Adapts an SshPrivateKey to IPrivateKey and binds it to the negotiated host key algorithm
		/// name, so Pack and Sign both use that algorithm's format and hash.
		/// </summary>
		private class SshPrivateKeyInterface : IPrivateKey
		{
			private readonly SshPrivateKey _privateKey;
			private readonly string _hashingAlgorithmId;

			public SshPrivateKeyInterface(SshPrivateKey privateKey, string hashingAlgorithmId)
			{
				_privateKey = privateKey;
				_hashingAlgorithmId = hashingAlgorithmId;
			}

			public byte[] Pack()
			{
				return _privateKey.Pack(_hashingAlgorithmId);
			}

			public byte[] Sign(byte[] hash)
			{
				return _privateKey.Sign(hash, _hashingAlgorithmId, false);
			}
		}

		private readonly ServerAlgorithms _serverAlgorithmsInterface;

		/// <summary>
		/// One instance serves every transport. Each answer is read from the host's current
		/// SshParameters, cache and keys at the moment the transport asks.
		/// </summary>
		private class ServerAlgorithms : ISshServerCallbacks, IServerAlgorithms
		{
			private readonly Server _server;
			private readonly SshServerHost _serverHost;
			
			public ServerAlgorithms(Server server, SshServerHost serverHost)
			{
				_server = server;
				_serverHost = serverHost;
			}

			bool IServerAlgorithms.GetDiffieHellmanParameters(int keySize, out DiffieHellmanParameters p)
			{
				SshParameters parameters = _serverHost.SshParameters;
				// Refuses sizes below the configured minimum. With a minimum of 2048, a request
				// for 1024 returns false with default parameters, and the cache is not consulted.
				if (keySize < parameters.MinimumDiffieHellmanKeySize)
				{
					p = default(DiffieHellmanParameters);
					return false;
				}

				// Uses _diffieHellmanParametersCache without a null check, so the cache must be
				// assigned through DiffieHellmanParametersCache before the first group-exchange
				// negotiation.
				p = _serverHost._diffieHellmanParametersCache.GetDiffieHellmanParameters(keySize);
				return true;
			}

			int[] IServerAlgorithms.GetSupportedKeySizes()
			{
				SshParameters parameters = _serverHost.SshParameters;
				return _serverHost._diffieHellmanParametersCache.GetSupportedKeySizes(parameters.MinimumDiffieHellmanKeySize);
			}

			/// <summary>
			/// Offers host key algorithms only for key types actually installed. Plain keys and
			/// certificate keys are collected into separate flag sets so GetHostKeyAlgorithms can
			/// offer both forms.
			/// </summary>
			string[] IServerAlgorithms.GetHostIdentitiesAlgorithms(string clientVersion)
			{
				SshParameters parameters = _serverHost.SshParameters;

				// dependent on installed keys
				var identityAlgorithms = SshHostKeyAlgorithm.None;
				var identityCertAlgorithms = SshHostKeyAlgorithm.None;
				var rsaBitSize = 0;

				foreach (SshPrivateKey privateKey in _server.Keys)
				{
					Certificate cert = privateKey.Certificate;
					// A plain key's own KeyAlgorithm flag is OR-ed in directly. Certificate keys
					// are classified by the certificate's algorithm instead.
					if (cert == null)
					{
						// no cert
						identityAlgorithms |= privateKey.KeyAlgorithm;
					}
					else
					{
						// cert
						switch (cert.KeyAlgorithm)
						{
							case KeyAlgorithm.RSA:
								identityCertAlgorithms |= SshHostKeyAlgorithm.RSA;
								// Only the RSA certificate's key size is forwarded. Plain RSA keys
								// leave rsaBitSize at 0.
								rsaBitSize = cert.GetKeySize();
								break;
							case KeyAlgorithm.ECDsa:
								// ECDSA certificates count only for the three curve OIDs listed
								// here. Any other curve adds no flag, so nothing is offered for
								// it.
								switch (cert.GetCurveOid())
								{
									case "1.2.840.10045.3.1.7":
										identityCertAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP256;
										break;
									case "1.3.132.0.34":
										identityCertAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP384;
										break;
									case "1.3.132.0.35":
										identityCertAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP521;
										break;
								}
								break;
							case KeyAlgorithm.DSA:
								identityCertAlgorithms |= SshHostKeyAlgorithm.DSS;
								break;
						}
					}
				}

				return parameters.GetHostKeyAlgorithms(identityAlgorithms, identityCertAlgorithms, rsaBitSize);
			}

			IPrivateKey IServerAlgorithms.GetHostIdentity(string hostKeyAlgorithm)
			{
				// The algorithm name is passed on so that signatures use the hash it names, for
				// example SHA-512 for "rsa-sha2-512" and SHA-256 for "rsa-sha2-256", even though
				// both use the same RSA key.
				return new SshPrivateKeyInterface(GetPrivateKey(hostKeyAlgorithm), hostKeyAlgorithm);
			}

			private SshPrivateKey GetPrivateKey(string hostKeyAlgorithm)
			{
				// Several RSA signature names resolve to the same installed RSA key, and the
				// x509v3 names ask for the certificate-backed variant. Names not listed here
				// return null.
				switch (hostKeyAlgorithm)
				{
					case "rsa-sha2-512":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.RSA);
					case "rsa-sha2-256":
					case "ssh-rsa-sha256@ssh.com":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.RSA);
					case "ssh-rsa":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.RSA);
					case "ssh-dss":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.DSS);
					case "x509v3-sign-rsa-sha256@ssh.com":
					case "x509v3-rsa2048-sha256":
					case "x509v3-sign-rsa":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate);
					case "x509v3-ecdsa-sha2-nistp256":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP256);
					case "x509v3-ecdsa-sha2-nistp384":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP384);
					case "x509v3-ecdsa-sha2-nistp521":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP521);
					case "x509v3-sign-dss":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate);
					case "ssh-ed25519":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.ED25519);
					case "ecdsa-sha2-nistp256":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.ECDsaNistP256);
					case "ecdsa-sha2-nistp384":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.ECDsaNistP384);
					case "ecdsa-sha2-nistp521":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.ECDsaNistP521);
					case "ecdsa-sha2-1.3.132.0.10":
						return _serverHost.GetSshPrivateKey(SshHostKeyAlgorithm.ECDsaSecp256k1);
					default:
						return null;
				}
			}

			IUserAuthenticationServer ISshServerCallbacks.CreateAuthenticationServer(SshTransport transport, EndPoint clientEndPoint, string serviceName, string userName)
			{
				// transport.Session is assigned in OnAccepted before transport.Start, so it is
				// set by the time authentication begins.
				var session = (ServerSession) transport.Session;
				// Each authentication request gets its own UserAuthenticationServer tied to this
				// transport's session, client endpoint, service and user name.
				return new UserAuthenticationServer(_server, _serverHost, session, clientEndPoint, serviceName, userName);
			}

			bool ISshServerCallbacks.UseStrictKeyExchange
			{
				get { return _serverHost.SshParameters.UseStrictKeyExchange; }
			}

			IServerAlgorithms ISshServerCallbacks.GetAlgorithmRestrictions()
			{
				// The same object serves as the algorithm restriction source, so the calls below
				// answer through this instance.
				return this;
			}

			string[] IServerAlgorithms.GetKeyExchangeAlgorithms(string clientVersion)
			{
				return _serverHost.SshParameters.GetKeyExchangeAlgorithms(clientVersion);
			}

			CipherServer IServerAlgorithms.GetCipherServer(string cipherAlgorithm, bool encryption)
			{
				// A null algorithm means no cipher was negotiated for this direction, so no
				// cipher is created.
				if (cipherAlgorithm == null)
				{
					return null;
				}

				var parameters = _serverHost.SshParameters;
				return new CipherServer(cipherAlgorithm, encryption, parameters);
			}

			string[] IServerAlgorithms.GetCipherAlgorithms()
			{
				return _serverHost.SshParameters.GetCipherAlgorithms(null);
			}

			/// <summary>
			/// Returns one name/value pair as a flat two-element array: the extension name, then a
			/// comma-separated list of public key algorithm names.
			/// </summary>
			string[] IServerAlgorithms.GetExtensions()
			{
				// server-sig-algs (RFC 8308 §3.1) tells clients which signatures their keys may use.
				return new string[] { "server-sig-algs", string.Join(",", _serverHost.SshParameters.GetPublicKeyAlgorithms(false, null)) };
			}

			MacAlgorithm IServerAlgorithms.GetMac(string macAlgorithm)
			{
				// As with ciphers, a null name means no MAC for that direction, so null is
				// returned instead of an instance.
				return macAlgorithm == null ? null : new MacAlgorithm(macAlgorithm);
			}

			HashingAlgorithm IServerAlgorithms.GetHashingAlgorithm(string keyExchangeAlgorithm)
			{
				HashingAlgorithmId algorithmId;
				// Chooses the exchange hash from the key exchange name. For example,
				// "ecdh-sha2-nistp384" yields SHA384 and "diffie-hellman-group14-sha1" yields
				// SHA1. An unlisted name returns null.
				switch (keyExchangeAlgorithm)
				{
					case "diffie-hellman-group1-sha1":
					case "diffie-hellman-group14-sha1":
					case "diffie-hellman-group-exchange-sha1":
						algorithmId = HashingAlgorithmId.SHA1;
						break;
					case "ecdh-sha2-nistp256":
					case "ecdh-sha2-1.3.132.0.10":
					case "curve25519-sha256":
					case "curve25519-sha256@libssh.org":
					case "diffie-hellman-group-exchange-sha256":
					case "diffie-hellman-group14-sha256":
						algorithmId = HashingAlgorithmId.SHA256;
						break;
					case "ecdh-sha2-nistp384":
						algorithmId = HashingAlgorithmId.SHA384;
						break;
					case "ecdh-sha2-nistp521":
					case "diffie-hellman-group15-sha512":
					case "diffie-hellman-group16-sha512":
					case "diffie-hellman-group17-sha512":
					case "diffie-hellman-group18-sha512":
						algorithmId = HashingAlgorithmId.SHA512;
						break;
					default:
						return null;
				}

				return new HashingAlgorithm(algorithmId);
			}

			string[] IServerAlgorithms.GetCompressionAlgorithms()
			{
				var parameters = _serverHost.SshParameters;
				var list = new List<string>();
				// "none" is always offered first. "zlib" is added only when Compression is
				// enabled.
				list.Add("none");
				if (parameters.Compression)
					list.Add("zlib");
				return list.ToArray();
			}

			int? IServerAlgorithms.GetCompressionLevel(string compressionAlgorithm)
			{
				// Only zlib takes a level. Any other name, including "none", gets null.
				if (compressionAlgorithm != "zlib")
					return null;

				return _serverHost.SshParameters.CompressionLevel;
			}

			string[] IServerAlgorithms.GetMacAlgorithms()
			{
				return _serverHost.SshParameters.GetMacAlgorithms();
			}
		}

		/// <summary>
		/// Fills in defaults for SshParameters and the session and subsystem maps. The
		/// Diffie-Hellman cache is left unset here.
		/// </summary>
		public SshServerHost(Server server)
			: base(server)
		{
			// acquire context for logging
			_server = server;
			_serverType = _server.GetType();
			_loggingBaseId = _server.ServerId;

			// create default SSH context
			_sshParameters = new SshParameters();
			// create pending session cache
			_pendingSessions = new Dictionary<int, ServerSession>();

			// create algorithm interface implementation
			_serverAlgorithmsInterface = new ServerAlgorithms(_server, this);

			_subsystems = new Dictionary<string, SshSubsystemModule>();
		}

		/// <summary>
		/// Gets or sets the Diffie-Hellman parameters cache.
		/// </summary>
		internal DiffieHellmanParametersCache DiffieHellmanParametersCache
		{
			get { return _diffieHellmanParametersCache; }
			// A null assignment is replaced with a fresh cache, so after any set the getter never
			// returns null.
			set { _diffieHellmanParametersCache = value ?? new DiffieHellmanParametersCache(); }
		}

		internal SshParameters SshParameters
		{
			get { return _sshParameters; }
			// A null assignment is replaced with default parameters, so the callbacks that read
			// SshParameters never see null.
			set { _sshParameters = value ?? new SshParameters(); }
		}

		protected internal override void Add(ServerModule module)
		{
			// Only SshSubsystemModule instances can be hosted. Both checks run before base.Add, so
			// a rejected module is never added to the base host.
			var subsystem = module as SshSubsystemModule;
			if (subsystem == null)
				throw new NotSupportedException($"The {module.Name} module cannot be hosted as an SSH subsystem.");
			if (_subsystems.ContainsKey(subsystem.SubsystemName))
				throw new InvalidOperationException("Module of same kind is already bound.");
			_subsystems.Add(subsystem.SubsystemName, subsystem);
			base.Add(module);
		}

		protected internal override bool Remove(ServerModule module)
		{
			// The cast below relies on Add having admitted only SshSubsystemModule instances, and
			// it runs only after the base has confirmed the module was registered.
			var removed = base.Remove(module);
			if (removed)
				_subsystems.Remove(((SshSubsystemModule) module).SubsystemName);
			return removed;
		}

		/// <summary>
		/// Called when connection requests subsystem (or shell) and subsystem starts.
		/// </summary>
		internal override IExtensionServer OnSubsystemStarting(ServerUser user, ServerSession session, string subsystemName, out string errorText)
		{
			// A request without a subsystem name is served by the module registered as "shell".
			if (subsystemName == null)
				subsystemName = "shell";

			IExtensionServer result = null;
			_subsystems.TryGetValue(subsystemName, out SshSubsystemModule subsystem);
			if (subsystem != null)
			{
				var context = new SshSubsystemParameters(_server, subsystem, this, session, user);
				_server.Log(LogLevel.Debug, _serverType, session.Id, $"Starting {subsystem.GetType().Name}({context.ChannelId}) subsystem.");
				result = subsystem.CreateServer(context, out errorText);
			}
			else
			{
				errorText = "The '" + subsystemName + "' subsystem is not enabled.";
			}

			// On failure errorText is always filled, falling back to a generic message when the
			// module gave none. On success it is forced to null, so callers can treat a non-null
			// errorText as rejection.
			if (result == null)
			{
				if (errorText == null)
					errorText = "Unable to initialize '" + subsystemName + "' subsystem.";
				_server.LogFormat(LogLevel.Debug, _serverType, session.Id, "Rejected '{0}' subsystem.", subsystemName);
			}
			else
			{
				// OK to start
				errorText = null;
			}

			return result;
		}

		/// <summary>
		/// Called from user code when server stops. Should close all active sessions.
		/// </summary>
		internal override void OnServerStopped()
		{
			base.OnServerStopped();
			// GetSessions returns a copy taken under the lock, so closing sessions, whose
			// termination handler removes entries from _pendingSessions, does not change the
			// collection being iterated.
			foreach (ServerSession session in GetSessions())
				session.Close();
		}

		internal override bool OnForwardingRequest(ServerUser user, ServerSession session, string addr, int port)
		{
			// call default (tunneling) subsystem
			_subsystems.TryGetValue("tunneling", out SshSubsystemModule subsystem);
			// Reverse forwarding needs both a TunnelingModule under "tunneling" and
			// FileServerSettings with EnableReverseTunneling set. Any other combination returns
			// false.
			if (subsystem is TunnelingModule)
			{
				var settings = _server.Settings as FileServerSettings;
				if (settings != null && settings.EnableReverseTunneling)
				{
					return TunnelRequestHandler.AuthorizeListener(_server, user, session, addr, port);
				}
			}

			return false;
		}

		internal override bool OnDirectTcpIp(ServerUser user, ServerSession session, Socket socket, out int channelId)
		{
			// channelId stays 0 unless the tunnel is authorized, in which case a fresh subsystem
			// id is assigned.
			channelId = 0;

			// call default (tunneling) subsystem
			_subsystems.TryGetValue("tunneling", out SshSubsystemModule subsystem);
			if (subsystem is TunnelingModule)
			{
				if (TunnelRequestHandler.AuthorizeIncomingTunnel(_server, user, session, socket))
				{
					channelId = SshSubsystemParameters.GenerateSubsystemId();
					return true;
				}
			}
			return false;
		}

		internal override TcpIpChannelServer OnTcpIpForwarding(ServerSession session, Socket socket, int channelId)
		{
			// call default (tunneling) subsystem
			_subsystems.TryGetValue("tunneling", out SshSubsystemModule subsystem);
			if (subsystem is TunnelingModule)
			{
				_server.Log(LogLevel.Debug, _serverType, session.Id, $"Starting {subsystem.GetType().Name}({channelId}) subsystem.");
				// The channel type "forwarded-tcpip" names a channel the server opens towards the
				// client for a forwarded connection.
				return new TcpIpChannelServer("forwarded-tcpip", socket, channelId, _server.LogWriter);
			}

			return null;
		}

		internal override bool OnLocalForwarding(ServerUser user, ServerSession session, string addr, int port, Action<IExtensionServer> onOpen)
		{
			// call default (tunneling) subsystem
			_subsystems.TryGetValue("tunneling", out SshSubsystemModule subsystem);
			// Outgoing tunnels are opened only when the "tunneling" entry is a TunnelingModule.
			// Otherwise the request is logged as rejected.
			if (subsystem is TunnelingModule)
			{
				int channelId = SshSubsystemParameters.GenerateSubsystemId();
				_server.Log(LogLevel.Debug, _serverType, session.Id, $"Starting {subsystem.GetType().Name}({channelId}) subsystem.");
				return TunnelRequestHandler.OpenOutgoingTunnel(_server, user, session, channelId, addr, port, onOpen);
			}

			_server.LogFormat(LogLevel.Debug, _serverType, session.Id, "Rejected tunneling request to '{0}:{1}'. Tunneling not enabled.", addr, port);
			return false;
		}

		protected internal override void OnAccepted(Socket socket)
		{
			int sessionId = -1;
			EndPoint remoteEndpoint;
			SshTransport transport;
			ServerSession session;

			try
			{
				remoteEndpoint = socket.RemoteEndPoint;
				_server.Log(LogLevel.Debug, "Accepted connection from {0}.", remoteEndpoint);

				// call Accepted event and check if it allowed us to continue
				if (!_server.OnConnectingEvent(remoteEndpoint, socket.LocalEndPoint, out object state, out string errorText))
				{
					// The rejection message is built only when a log writer exists at Debug level
					// or lower. Line breaks in the handler's text are replaced with spaces to keep
					// the entry on one line.
					if (_server.LogWriter != null && _server.LogWriter.Level <= LogLevel.Debug)
					{
						if (String.IsNullOrEmpty(errorText))
						{
							_server.Log(LogLevel.Debug, "Rejecting connection from {0}.", remoteEndpoint);
						}
						else
						{
							_server.Log(LogLevel.Debug, "Rejecting connection from {0} ({1}).", remoteEndpoint, errorText.Replace("\r\n", " ").Replace("\n", " "));
						}
					}
					// A refused connection is closed before any session id is reserved, so nothing
					// has to be cleaned up.
					socket.Close();
					return;
				}

				lock (_lock)
				{
					// get session id for logging purposes
					unchecked
					{
						do
						{
							// The mask keeps ids in 0 to 1048575 (0xFFFFF). After 1048575 the next
							// id wraps to 0. The loop skips ids still present in _pendingSessions,
							// so a wrapped counter never reuses a live id.
							_lastSessionId = (_lastSessionId + 1) & 0xFFFFF;
						} while (_pendingSessions.ContainsKey(_lastSessionId));
					}

					sessionId = _lastSessionId;
					// Reserves the id with a null placeholder before the lock is released, so a
					// concurrent accept cannot claim the same id while the transport is being
					// built.
					_pendingSessions.Add(sessionId, null);
				}

				// initialize session
				transport = NegotiateSession(socket, sessionId);
				if (transport == null)
					throw new NotSupportedException("Unsupported protocol.");

				// create session object
				session = new ServerSession(transport)
				{
					Context = state,
				};

				// transport knows session
				transport.Session = session;

				// add to sessions
				lock (_lock)
					_pendingSessions[sessionId] = session;
			}
			catch (Exception initializationException)
			{
				// Any failure while the session is set up drops the reserved id and closes the
				// socket, so no placeholder is left behind.
				_server.Log(LogLevel.Info, "Error while initializing session: {0}", initializationException);
				lock (_lock)
					_pendingSessions.Remove(sessionId);
				socket.Close();
				return;
			}

			// start session, wait for process to finish, log the reason and exit
			try
			{
				// events
				_server.Log(LogLevel.Info, _serverType, sessionId, "Started on connection from {0}.", remoteEndpoint);

				// start transport
				transport.LogWriter = _server.LogWriter;
				// The handler is attached before Start, so a transport that ends right away still
				// reports through OnSessionTerminated.
				transport.Terminated += OnSessionTerminated;
				transport.Start();
			}

			// handle exceptions thrown while waiting for SSH negotiation to finish
			catch (Exception negotiationException)
			{
				lock (_lock)
					_pendingSessions.Remove(sessionId);

				// sockets exception with error codes WSAECONNABORTED or WSAECONNRESET can be safely ignored, since
				// these types of transport errors are normal and expected due to imperfect Internet connections
				var socketException = negotiationException as SocketException;
				// Exceptions that are not SocketException map to 0, which matches neither code
				// checked below, so they take the error path.
				var errorCode = socketException == null ? 0 : (int)socketException.SocketErrorCode;
				if (errorCode == (int)SocketError.ConnectionAborted || errorCode == (int)SocketError.ConnectionReset)
				{
					_server.Log(LogLevel.Info, _serverType, sessionId, "Connection from {0} aborted by client before negotiation.", remoteEndpoint);
				}
				else
				{
					_server.Log(LogLevel.Info, _serverType, sessionId, "Connection from {0} failed before negotiation: {1}", remoteEndpoint, negotiationException);
					// Only failures other than abort or reset raise the error event. Both paths
					// raise the disconnected event.
					_server.OnErrorEvent(session, _serverType, negotiationException);
				}
				_server.OnDisconnectedEvent(session);
			}
		}

		private void OnSessionTerminated(object sender, ValueEventArgs<Exception> e)
		{
			// The sender is the transport this host subscribed to in OnAccepted, and its Id is the
			// session id it was created with.
			var transport = (ServerTransport)sender;
			var session = (ServerSession)transport.Session;
			var sessionId = transport.Id;

			// remove from sessions
			lock (_lock)
				if (!_pendingSessions.Remove(sessionId))
					return;	// closed by user

			// A null exception means the transport ended without an error, so only the closing log
			// entry and the disconnect are reported.
			var becauseOfException = e.Value;

			// report unexpected exception
			if (becauseOfException != null)
			{
				// ignore normal exception
				if (!(becauseOfException is SshException sshException) || !sshException.IsSafe)
				{
					// The error event is skipped only for SshException instances marked IsSafe.
					// Every other exception is reported.
					_server.OnErrorEvent(session, _serverType, e.Value);
				}
			}

			// log
			_server.Log(LogLevel.Info, _serverType, sessionId, "Closed connection from {0}.", session.ClientEndPoint);

			// kill session
			_server.OnDisconnectedEvent(session);
		}

		// creates new SSH transport
		private SshTransport NegotiateSession(Socket socket, int sessionId)
		{
			// Each transport gets the shared ServerAlgorithms callbacks, and its limits and
			// timeouts are copied from the server settings when the connection is accepted.
			return new SshTransport(socket, _serverType, _loggingBaseId, sessionId, _serverAlgorithmsInterface)
			{
				Banner = _server.Settings.Banner,
				MaxAuthenticationAttempts = _server.Settings.MaxAuthenticationAttempts,
				RekeyByteLimit = _server.Settings.MaxSessionTransferredBytes,
				RekeyInterval = _server.Settings.MaxSessionDuration,
				IdleTimeout = _server.Settings.MaxIdleDuration,
				AuthenticationTimeout = _server.Settings.MaxAuthenticationDuration,
				IdleCountsDataOnly = _server.Settings.IgnoreKeepAlive,
				KeepAliveInterval = _server.Settings.KeepAlivePeriod,
				MaxPacketLength = _server.Settings.MaxPacketLength,
				NonZeroInitialWindowSize = _server.Settings.NonZeroInitialWindowSize,
			};
		}

		// finds installed key matching the requested algorithm (with or without certificate)
		private SshPrivateKey GetSshPrivateKey(SshHostKeyAlgorithm algorithm)
		{
			// Splits the request into a certificate flag and a bare algorithm. For example,
			// RSA|Certificate gives certificateRequired true and algorithm RSA, so only an
			// RSA-certificate key will match.
			bool certificateRequired = (algorithm & SshHostKeyAlgorithm.Certificate) == SshHostKeyAlgorithm.Certificate;
			algorithm &= ~SshHostKeyAlgorithm.Certificate;

			foreach (SshPrivateKey privateKey in _server.Keys)
			{
				Certificate cert = privateKey.Certificate;
				if (cert == null)
				{
					// Plain keys match only requests without the certificate flag, and then only
					// by exact KeyAlgorithm.
					if (!certificateRequired && privateKey.KeyAlgorithm == algorithm)
						return privateKey;
					continue;
				}

				// Certificate keys are never returned for plain requests, even when the key type
				// matches.
				if (!certificateRequired)
					continue;

				switch (cert.KeyAlgorithm)
				{
					case KeyAlgorithm.RSA:
						if (algorithm == SshHostKeyAlgorithm.RSA)
							return privateKey;
						break;
					case KeyAlgorithm.ECDsa:
						switch (cert.GetCurveOid())
						{
							case "1.2.840.10045.3.1.7":
								if (algorithm == SshHostKeyAlgorithm.ECDsaNistP256)
									return privateKey;
								break;
							case "1.3.132.0.34":
								if (algorithm == SshHostKeyAlgorithm.ECDsaNistP384)
									return privateKey;
								break;
							case "1.3.132.0.35":
								if (algorithm == SshHostKeyAlgorithm.ECDsaNistP521)
									return privateKey;
								break;
						}
						break;
					case KeyAlgorithm.DSA:
						if (algorithm == SshHostKeyAlgorithm.DSS)
							return privateKey;
						break;
				}
			}

			// Returns null when no installed key matches, including a certificate whose ECDSA
			// curve is not one of the three listed.
			return null;
		}

		internal override IEnumerable<ServerSession> GetSessions()
		{
			var sessions = new List<ServerSession>();
			lock (_lock)
			{
				// Null values are ids reserved by OnAccepted whose session is not built yet, so
				// they are left out of the snapshot.
				foreach (ServerSession session in _pendingSessions.Values)
				{
					if (session != null)
						sessions.Add(session);
				}
			}
			return sessions;
		}
	}

	#endregion
}
