using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Security.Authentication;
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Net;

namespace ojexk
{
	/// <summary>
	/// Holds the login state for one session and one claimed user name. The allowed method list is
	/// built once in the constructor and only shrinks after a partial success.
	/// </summary>
	internal class UserAuthenticationServer : IUserAuthenticationServer
	{
		private readonly Server server;
		private readonly ServerModuleHost moduleHost;
		private readonly ServerSession session;
		private readonly EndPoint endPoint;
		private readonly string serviceName;
		private readonly string userName;
		private readonly bool isConnectionService;
		private readonly IList<string> methodNames;
		private readonly AuthenticationMethods gssapiMethods;
		private readonly ServerUser externalUser;
		private readonly bool acceptAnyPublicKey;
		private bool partiallyAuthenticated;
		private string hostName;
		private ServerUser pendingUser;
		private byte[] pendingKey;
		private bool pendingPartialSuccess;

		private const string MethodNone = "none";
		private const string MethodPassword = "password";
		private const string MethodKeyboardInteractive = "keyboard-interactive";
		private const string MethodPublicKey = "publickey";
		private const string MethodGssapiWithMic = "gssapi-with-mic";

		public UserAuthenticationServer(Server server, ServerModuleHost moduleHost, ServerSession session, EndPoint endPoint,
			string serviceName, string userName)
		{
			this.server = server;
			this.moduleHost = moduleHost;
			this.session = session;
			this.endPoint = endPoint;
			this.serviceName = serviceName;
			this.userName = userName;

			// This must run before GetAllowedMethods, because that method returns an empty list
			// when the service is not "ssh-connection".
			isConnectionService = IsConnectionService(this.serviceName);
			methodNames = GetAllowedMethods(out externalUser, out gssapiMethods);

			var settings = this.server.Settings as FileServerSettings;
			if (settings != null)
			{
				acceptAnyPublicKey = settings.AllowAuthenticationWithAnyKey;
				hostName = settings.ShellHostName;
			}
		}

		/// <summary>
		/// The parameter is ignored; the check always reads the serviceName field.
		/// </summary>
		private bool IsConnectionService(string service)
		{
			return serviceName == "ssh-connection";
		}

		/// <summary>
		/// Returns an empty list for any other service. External acceptance returns only "none" and
		/// sets the user, so no other method is offered. Otherwise each method needs both the
		/// pre-authentication verdict and the enabled SSH flags.
		/// </summary>
		private IList<string> GetAllowedMethods(out ServerUser user, out AuthenticationMethods gssapi)
		{
			user = null;
			gssapi = AuthenticationMethods.None;
			if (!isConnectionService)
				return new string[0];

			ServerUser foundUser;
			SshAuthenticationMethod sshMethods;
			string message;
			var accepted = server.OnPreAuthenticationEvent(session, userName, out foundUser, out sshMethods, out message);

			var enabled = sshMethods;
			// When the host is that module type, its own method set narrows the flags further.
			// With any other host, only the flags from OnPreAuthenticationEvent apply.
			var module = moduleHost as SshServerHost;
			if (module != null)
				enabled &= module.SshParameters.AuthenticationMethods;

			if ((accepted & AuthenticationMethods.External) == AuthenticationMethods.External)
			{
				user = foundUser;
				return new[] { MethodNone };
			}

			var names = new List<string>();
			if ((accepted & AuthenticationMethods.Password) == AuthenticationMethods.Password)
			{
				// A password verdict turns on both password and keyboard-interactive, each one
				// gated by its own SSH flag.
				if ((enabled & SshAuthenticationMethod.Password) != 0)
					names.Add(MethodPassword);
				if ((enabled & SshAuthenticationMethod.KeyboardInteractive) != 0)
					names.Add(MethodKeyboardInteractive);
			}

			if ((accepted & AuthenticationMethods.PublicKey) == AuthenticationMethods.PublicKey
				&& (enabled & SshAuthenticationMethod.PublicKey) != 0)
				names.Add(MethodPublicKey);

			#region gssapi mode support

			if ((enabled & SshAuthenticationMethod.GssapiWithMic) != 0)
			{
				var os = Environment.OSVersion;
				// GSSAPI is offered only on Windows NT with major version 5 or higher. The kept
				// Kerberos/NTLM bits are later read by CreateGssapiContext to choose a mechanism.
				if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 5)
				{
					gssapi = accepted & (AuthenticationMethods.Kerberos | AuthenticationMethods.Ntlm);
					if (gssapi != 0)
						names.Add(MethodGssapiWithMic);
				}
			}

			#endregion

			return names;
		}

		#region authentication steps

		bool IUserAuthenticationServer.IsServiceSupported()
		{
			return isConnectionService;
		}

		IList<string> IUserAuthenticationServer.GetMethods()
		{
			// Hands out a copy so callers cannot change the list that partial success trims.
			return new List<string>(methodNames);
		}

		IChannelProvider IUserAuthenticationServer.GetChannelProvider()
		{
			if (!isConnectionService)
				return null;

			// Any new attempt drops a public key that was approved but whose signature was never
			// checked, so a later signature cannot reuse it.
			ResetPendingKey();

			// auth. succeeded
			if (externalUser != null)
				return new AuthenticatedSession(moduleHost, session, externalUser);

			return null;
		}

		IKeyboardInteractive IUserAuthenticationServer.CreateKeyboardInteractive()
		{
			if (!isConnectionService)
				return null;

			ResetPendingKey();
			return null;
		}

		bool IUserAuthenticationServer.ChangePassword(string password, string newPassword)
		{
			if (!isConnectionService)
				return false;

			ResetPendingKey();

			string message;
			var isSuccessful = server.OnChangePasswordEvent(session, userName, password, newPassword, out message);
			return isSuccessful;
		}

		private void Log(LogLevel level, string format, params object[] args)
		{
			server.LogFormat(level, server.GetType(), session.Id, format, args);
		}

		AuthenticationResult IUserAuthenticationServer.AuthenticatePassword(string password)
		{
			if (!isConnectionService)
				return null;

			ResetPendingKey();

			// The partial flag goes in by ref, so the server sees that one factor has already
			// passed and can report a new partial success.
			var partialSuccess = partiallyAuthenticated;
			string message;
			var user = server.OnAuthenticationEvent(session, userName, password, null, IntPtr.Zero, ref partialSuccess, out message);

			if (user != null)
			{
				// auth. succeeded
				Log(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);

				return new AuthenticationResult(new AuthenticatedSession(moduleHost, session, user));
			}
			else if (partialSuccess)
			{
				// To avoid problems with some SSH clients, we MUST remove supported methods from the list before returning partial success.
				// The SSH client may ignore supporded methods and return them in the list although server *did not* explicitly support them.
				// This can lead to infinite loop of PreAuth calls because there would be no way to determine application state during PreAuth call.
				methodNames.Remove(MethodPassword);
				// Keyboard-interactive is removed as well, because password acceptance counts for
				// both methods.
				methodNames.Remove(MethodKeyboardInteractive);

				// If no method is left after trimming, a partial success is treated as a failure
				// and the client gets nothing more to try.
				if (methodNames.Count > 0)
				{
					// partial success
					Log(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);
					
					partiallyAuthenticated = true;
					
					return new AuthenticationResult(methodNames);
				}
			}

			// auth. failed
			Log(LogLevel.Info, "Authentication for '{0}' failed.", userName);

			return null;
		}

		bool IUserAuthenticationServer.QueryPublicKey(SshPublicKey key)
		{
			if (!isConnectionService)
				return false;

			var publicKeyData = key.GetPublicKey();
			// A repeated query for the same key as the pending one succeeds without asking the
			// server again and keeps the cached verdict.
			if (pendingKey != null && pendingKey.AsSpan().SequenceEqual(publicKeyData))
				return true;

			ResetPendingKey();

			// With this setting every key passes the query step, and nothing is cached. The
			// signature step then still calls OnAuthenticationEvent with the key.
			if (acceptAnyPublicKey)
			{
				return true;
			}

			var partialSuccess = partiallyAuthenticated;
			string message;
			var user = server.OnAuthenticationEvent(session, userName, null, key, IntPtr.Zero, ref partialSuccess, out message);

			//auth. might succeed
			if (user != null || partialSuccess)
			{
				if (partialSuccess)
					Log(LogLevel.Info, "Authentication for '{0}' will succeed partially when signature has been verified.", userName);
				else
					Log(LogLevel.Info, "Authentication for '{0}' will succeed when signature has been verified.", userName);

				// The verdict is cached so that AuthenticatePublicKey can skip a second OnAuthenticationEvent call when the signed
				// request carries the same key.
				pendingKey = publicKeyData;
				pendingUser = user;
				pendingPartialSuccess = partialSuccess;

				return true;
			}
			else
			{
				// auth. fails
				Log(LogLevel.Info, "Authentication for '{0}' failed.", userName);

				return false;
			}
		}

		SspiAuthentication IUserAuthenticationServer.CreateGssapiContext(IEnumerable<ObjectIdentifier> mechanisms, out ObjectIdentifier selected)
		{
			selected = null;
			if (mechanisms == null)
				return null;

			// Both the Kerberos and NTLM contexts ask for confidentiality and integrity.
			const SspiRequirements requirements = SspiRequirements.Confidentiality | SspiRequirements.Integrity;

			// The configured host name wins. Without one, the machine name is used; for Kerberos
			// it becomes a principal such as "host/SRV01".
			var host = hostName ?? Environment.MachineName;

			// The client's order decides which mechanism is picked. A mechanism is chosen only if
			// its bit is in gssapiMethods.
			foreach (var oid in mechanisms)
			{
				if (oid.Value == "1.2.840.113554.1.2.2" && (gssapiMethods & AuthenticationMethods.Kerberos) != 0)
				{
					selected = oid;
					return new SspiAuthentication("Kerberos", SspiCredentialUsage.Inbound, SspiDataRepresentation.Native, "host/" + host, requirements, null, null, null);
				}

				if (oid.Value == "1.3.6.1.4.1.311.2.2.10" && (gssapiMethods & AuthenticationMethods.Ntlm) != 0)
				{
					selected = oid;
					// Target name is the same as the server's computer name when authenticating to a peer computer.
					return new SspiAuthentication("NTLM", SspiCredentialUsage.Inbound, SspiDataRepresentation.Native, host, requirements, null, null, null);
				}
			}

			return null;
		}

		AuthenticationResult IUserAuthenticationServer.AuthenticateGssapi(IntPtr context)
		{
			if (!isConnectionService)
				return null;

			ResetPendingKey();

			// final gssapi authentication step (with MIC received from the peer)
			// in this step, the user have been previously processed
			//   and we don't need to recognize him/her again
			var partialSuccess = partiallyAuthenticated;
			string message;
			// Only the security context is passed, with no password or key, so the server
			// identifies the user from the context.
			var user = server.OnAuthenticationEvent(session, userName, null, null, context, ref partialSuccess, out message);

			if (user != null)
			{
				// auth. succeeded
				Log(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);

				return new AuthenticationResult(new AuthenticatedSession(moduleHost, session, user));
			}

			if (partialSuccess)
			{
				// To avoid problems with some SSH clients, we MUST remove supported methods from the list before returning partial success.
				// The SSH client may ignore supporded methods and return them in the list although server *did not* explicitly support them.
				// This can lead to infinite loop of PreAuth calls because there would be no way to determine application state during PreAuth call.
				methodNames.Remove(MethodGssapiWithMic);

				if (methodNames.Count > 0)
				{
					// partial success
					Log(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);
					
					partiallyAuthenticated = true;

					return new AuthenticationResult(methodNames);
				}
			}

			// auth. failed
			Log(LogLevel.Info, "Authentication for '{0}' failed.", userName);

			return null;
		}

		AuthenticationResult IUserAuthenticationServer.AuthenticatePublicKey(SshPublicKey key, byte[] data, byte[] signature, string algorithm)
		{
			if (!isConnectionService)
				return null;

			bool isPreAuthenticated = false;
			bool isPartialSuccess = false;
			ServerUser user = null;

			// The cache is cleared whether or not the key matches, so a cached verdict is used at
			// most once.
			if (pendingKey != null)
			{
				var publicKeyData = key.GetPublicKey();
				if (pendingKey.AsSpan().SequenceEqual(publicKeyData))
				{
					isPreAuthenticated = true;
					user = pendingUser;
					isPartialSuccess = pendingPartialSuccess;
				}

				ResetPendingKey();
			}

			if (!isPreAuthenticated)
			{
				isPartialSuccess = partiallyAuthenticated;
				string message;
				user = server.OnAuthenticationEvent(session, userName, null, key, IntPtr.Zero, ref isPartialSuccess, out message);
			}

			// The signature is checked only after the user is approved. A bad signature fails even
			// when a user was found.
			if (user != null || isPartialSuccess)
			{
				var isVerified = key.Verify(data, signature, algorithm);

				if (!isVerified)
				{
					// invalid signature
					Log(LogLevel.Info, "Authentication for '{0}' failed due to invalid signature.", userName);

					return null;
				}

				if (user != null)
				{
					// auth. succeeded
					Log(LogLevel.Info, "Authentication for '{0}' succeeded.", userName);

					return new AuthenticationResult(new AuthenticatedSession(moduleHost, session, user));
				}

				if (isPartialSuccess)
				{
					// To avoid problems with some SSH clients, we MUST remove supported methods from the list before returning partial success.
					// The SSH client may ignore supporded methods and return them in the list although server *did not* explicitly support them.
					// This can lead to infinite loop of PreAuth calls because there would be no way to determine application state during PreAuth call.
					methodNames.Remove(MethodPublicKey);

					if (methodNames.Count > 0)
					{
						// partial success
						Log(LogLevel.Info, "Authentication for '{0}' succeeded partially.", userName);

						partiallyAuthenticated = true;

						return new AuthenticationResult(methodNames);
					}
				}
			}

			// auth. failed
			Log(LogLevel.Info, "Authentication for '{0}' failed.", userName);

			return null;
		}
		#endregion

		/// <summary>
		/// Clears the verdict cached by a public-key query. Every other method calls this first, so
		/// the cache lives only until the next step.
		/// </summary>
		private void ResetPendingKey()
		{
			// items cached from previous pre-authentication when public key that has been used for post-
			// authentication was allowed using pre-authentication, but was not verified by signature
			pendingKey = null;
			pendingUser = null;
			pendingPartialSuccess = false;
		}

		/// <summary>
		/// Represents an authenticated session. Each call is forwarded to the module host, together
		/// with the user who was accepted.
		/// </summary>
		internal class AuthenticatedSession : IChannelProvider
		{
			private readonly ServerModuleHost host;
			private readonly ServerSession session;
			private readonly ServerUser user;

		    public AuthenticatedSession(ServerModuleHost host, ServerSession session, ServerUser user)
			{
				this.host = host;
				this.session = session;
				this.user = user;
			}

		    /// <summary>
		    /// The data argument is not passed to the host.
		    /// </summary>
		    IExtensionServer IChannelProvider.StartSubsystem(string name, string data, out string message)
		    {
		        return host.OnSubsystemStarting(user, session, name, out message);
		    }

		    bool IChannelProvider.AuthorizeForwarding(string address, int port)
			{
				return host.OnForwardingRequest(user, session, address, port);
			}

		    bool IChannelProvider.AuthorizeIncomingTunnel(System.Net.Sockets.Socket socket, out int port)
		    {
		        return host.OnDirectTcpIp(user, session, socket, out port);
		    }

			TcpIpChannelServer IChannelProvider.CreateForwardedChannel(System.Net.Sockets.Socket socket, int port)
		    {
		        return host.OnTcpIpForwarding(session, socket, port);
		    }

			bool IChannelProvider.OpenDirectTunnel(string address, int port, Action<IExtensionServer> callback)
		    {
		        return host.OnLocalForwarding(user, session, address, port, callback);
		    }

		    object IChannelProvider.GetUser()
		    {
				return user;
			}
		}
	}
}
