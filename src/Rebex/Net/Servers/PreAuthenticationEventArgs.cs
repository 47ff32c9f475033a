using ojexk;
using System;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Contains event data common to the authentication events of the <see cref="SshServer"/> class.
	/// </summary>
	public abstract class AuthenticationBaseEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly string userName;
		private readonly EndPoint serverEndPoint;
		private readonly EndPoint clientEndPoint;
		private readonly string clientSoftwareIdentifier;
		private readonly ServerUserCollection users;
		private object context;

		/// <summary>
		/// Gets the current SFTP session.
		/// </summary>
		public ServerSession Session => session;

		/// <summary>
		/// Gets the name of the user as claimed by the peer. Note that the peer is not authenticated yet, so this name cannot be trusted.
		/// </summary>
		public string UserName => userName;

		/// <summary>
		/// Gets the endpoint the server is running on.
		/// </summary>
		public EndPoint ServerEndPoint => serverEndPoint;

		/// <summary>
		/// Gets the IP address of the server.
		/// </summary>
		public IPAddress ServerAddress => EndPointHelper.GetAddress(serverEndPoint);

		/// <summary>
		/// Gets the endpoint of the SFTP client.
		/// </summary>
		public EndPoint ClientEndPoint => clientEndPoint;

		/// <summary>
		/// Gets the IP address of the connected SFTP client.
		/// </summary>
		public IPAddress ClientAddress => EndPointHelper.GetAddress(clientEndPoint);

		/// <summary>
		/// Gets the SSH software identifier of the client.
		/// </summary>
		public string ClientSoftwareIdentifier => clientSoftwareIdentifier;

		/// <summary>
		/// Gets the collection of users.
		/// </summary>
		public ServerUserCollection Users => users;

		/// <summary>
		/// You can store whatever you want to share between events in <b>Context</b> property.
		/// </summary>
		public object Context
		{
			get => context;
			set => context = value;
		}

		/// <summary>
		/// Context starts as the session's context, so data a handler stored in earlier events is
		/// carried forward.
		/// </summary>
		internal AuthenticationBaseEventArgs(string userName, ServerSession session, ServerUserCollection users)
		{
			this.userName = userName;
			this.session = session;
			serverEndPoint = session.ServerEndPoint;
			clientEndPoint = session.ClientEndPoint;
			clientSoftwareIdentifier = session.ClientVersion;
			this.users = users;
			Context = session.Context;
		}
	}

	/// <summary>
	/// Contains event data for the <see cref="SshServer.PreAuthentication">PreAuthentication</see> event of the <see cref="SshServer"/> class.
	/// </summary>
	public class PreAuthenticationEventArgs : AuthenticationBaseEventArgs, INamedOptions
	{
		/// <summary>
		/// Accept always masks the requested methods with these, so a handler cannot grant a method
		/// the server lacks.
		/// </summary>
		private AuthenticationMethods allowedMethods;
		private AuthenticationMethods acceptedMethods;
		private ServerUser user;
		private string text;
		private SshAuthenticationMethod sshMethods;
		private const string SshMethodsOption = "SshAuthenticationMethods";

		internal ServerUser User
		{
			get => user;
			private set => user = value;
		}

		/// <summary>
		/// Gets authentication methods based on the server's capabilities.
		/// </summary>
		public AuthenticationMethods AllowedMethods => allowedMethods;

		/// <summary>
		/// Gets authentication methods allowed on this session.
		/// </summary>
		public AuthenticationMethods AcceptedMethods => acceptedMethods;

		/// <summary>
		/// Gets and sets a string. By default, the value is <b>Null</b>.
		/// </summary>
		internal string PasswordChangePromptMessage
		{
			get => text;
			set => text = value;
		}

		/// <summary>
		/// Rejects log-in for the specified user.
		/// </summary>
		public void Reject()
		{
			acceptedMethods = AuthenticationMethods.None;
		}

		/// <summary>
		/// Allows log-in for the specified user.
		/// </summary>
		/// <param name="methods">Authentication methods.</param>
		public void Accept(AuthenticationMethods methods)
		{
			// Each call replaces the earlier choice instead of adding to it. For example, allowed
			// Password|PublicKey with Accept(Password|Kerberos) gives Password.
			acceptedMethods = allowedMethods & methods;
		}

		/// <summary>
		/// Allows log-in for the specified user.
		/// </summary>
		/// <param name="methods">Authentication methods.</param>
		/// <param name="context">An object to be associated with the connection that is going to be accepted.</param>
		public void Accept(AuthenticationMethods methods, object context)
		{
			Accept(methods);
			Context = context;
		}

		/// <summary>
		/// Allows log-in for the specified user.
		/// </summary>
		/// <param name="methods">Authentication methods.</param>
		public void Accept(params AuthenticationMethods[] methods)
		{
			// An empty array is allowed; it combines to None, which rejects the login.
			if (methods == null)
				throw new ArgumentNullException("methods");

			var combined = AuthenticationMethods.None;
			foreach (var method in methods)
				combined |= method;

			Accept(combined);
		}

		/// <summary>
		/// Accepts the connection for the specified user without further authentication.
		/// </summary>
		public void AcceptWithoutAuthentication(ServerUser user)
		{
			AcceptWithoutAuthentication(user, null);
		}

		/// <summary>
		/// Accepts the connection for the specified user without further authentication.
		/// </summary>
		/// <param name="context">An object to be associated with the connection that is going to be accepted.</param>
		public void AcceptWithoutAuthentication(ServerUser user, object context)
		{
			// External stands for acceptance without any sign-in method. User carries the user,
			// and Context is replaced even when it is null.
			acceptedMethods = AuthenticationMethods.External;
			User = user;
			Context = context;
		}

		internal PreAuthenticationEventArgs(string userName, ServerSession session, ServerUserCollection users, AuthenticationMethods allowedMethods) :
			base(userName, session, users)
		{
			this.allowedMethods = allowedMethods;
			// The SSH method flags start at Any, and the starting state is rejected until a
			// handler accepts.
			Methods = SshAuthenticationMethod.Any;
			Reject();
		}

		internal SshAuthenticationMethod Methods
		{
			get => sshMethods;
			private set => sshMethods = value;
		}

		object INamedOptions.GetOption(string name)
		{
			if (name != SshMethodsOption)
				throw new InvalidOperationException("Unsupported option.");
			return Methods;
		}

		void INamedOptions.SetOption(string name, object value)
		{
			if (name != SshMethodsOption)
				throw new InvalidOperationException("Unsupported option.");
			// Only an SshAuthenticationMethod value is accepted; any other type, null included,
			// throws.
			if (value is SshAuthenticationMethod)
			{
				Methods = (SshAuthenticationMethod)value;
				return;
			}
			throw new ArgumentException("Invalid argument.", "value");
		}
	}
}
