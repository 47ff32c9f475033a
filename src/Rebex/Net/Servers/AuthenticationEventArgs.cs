using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Contains event data for the <see cref="SshServer.Authentication">Authentication</see> event of the <see cref="SshServer"/> class.
	/// </summary>
	public class AuthenticationEventArgs : AuthenticationBaseEventArgs
	{
		private string password;
		private SshPublicKey key;
		private string response;
		private IntPtr securityContext;
		private ServerUser user;
		private bool partiallyAccepted;
		private bool acceptedPartially;

		/// <summary>
		/// Gets the password as supplied by peer. Note this isn't always available.
		/// </summary>
		public string Password
		{
			get => password;
			private set => password = value;
		}

		/// <summary>
		/// Gets the SSH public key as supplied by peer. Note this isn't always available.
		/// </summary>
		public SshPublicKey Key
		{
			get => key;
			private set => key = value;
		}

		internal string PasswordChangePromptMessage
		{
			get => response;
			set => response = value;
		}

		/// <summary>
		/// An opaque pointer representing client's/server's security context.
		/// </summary>
		internal IntPtr SecurityContext
		{
			get => securityContext;
			private set => securityContext = value;
		}

		internal ServerUser User
		{
			get => user;
			private set => user = value;
		}

		/// <summary>
		/// Gets a value indicating whether authentication is partially accepted.
		/// </summary>
		public bool PartiallyAccepted
		{
			get => partiallyAccepted;
			private set => partiallyAccepted = value;
		}

		internal bool AcceptedPartially
		{
			get => acceptedPartially;
			private set => acceptedPartially = value;
		}

		/// <summary>
		/// Completely allows log-in for the specified user.
		/// </summary>
		public void Accept(ServerUser user)
		{
			User = user;
			AcceptedPartially = false;
		}

		/// <summary>
		/// Completely allows log-in for the specified user.
		/// </summary>
		/// <param name="context">An object to be associated with the connection that is going to be accepted.</param>
		public void Accept(ServerUser user, object context)
		{
			Accept(user);
			Context = context;
		}

		/// <summary>
		/// Partially allows log-in for the user (one of the public key or password has been accepted). If you want to reject the log-in attempt based on both the public key and password, then you must reject it from the <b>Authentication</b> event handler.
		/// </summary>
		public void AcceptPartially()
		{
			// PartiallyAccepted is set when this attempt follows an earlier partial success. A
			// second partial acceptance would leave the client with no way forward, so it throws.
			if (PartiallyAccepted)
			{
				const string message = "The user has already supplied both the password and public key during this authentication session.";
				throw new InvalidOperationException(message);
			}

			// A partial acceptance clears any user that was accepted before, so the two outcomes
			// never exist together.
			User = null;
			AcceptedPartially = true;
		}

		/// <summary>
		/// Partially allows log-in for the user (one of the public key or password has been accepted). If you want to reject the log-in attempt based on both the public key and password, then you must reject it from the <b>Authentication</b> event handler.
		/// </summary>
		/// <param name="context">An object to be associated with the connection that is going to be accepted.</param>
		public void AcceptPartially(object context)
		{
			AcceptPartially();
			Context = context;
		}

		/// <summary>
		/// Rejects log-in for the specified user.
		/// </summary>
		public void Reject()
		{
			// Rejecting clears both outcomes, so the last call among Accept, AcceptPartially and
			// Reject is the one that counts.
			User = null;
			AcceptedPartially = false;
		}

		internal AuthenticationEventArgs(string userName, ServerSession session, ServerUserCollection users, string password, SshPublicKey key,
			IntPtr securityContext, bool partiallyAccepted) : base(userName, session, users)
		{
			Password = password;
			Key = key;
			SecurityContext = securityContext;
			PartiallyAccepted = partiallyAccepted;
		}
	}
}
