using System;
using System.Net;
using System.Threading;
using ArchitectureChecker;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides information about one server session.
	/// </summary>
	public class ServerSession
	{
		#region static

		/// <summary>
		/// Each thread has its own slot, so Current returns the session attached to the calling
		/// thread only.
		/// </summary>
		static readonly ThreadLocal<ServerSession> s_current = new ThreadLocal<ServerSession>();

		/// <summary>
		/// Gets the session attached to the current thread, if any.
		/// </summary>
		public static ServerSession Current
		{
			get
			{
				return s_current.Value;
			}
		}

		/// <summary>
		/// Attaches this session to the current thread unless a session is already attached.
		/// </summary>
		/// <exception cref="System.Exception">When a different session is already attached to the current thread.</exception>
		internal IDisposable AttachCurrent()
		{
			// Throws if another session is already attached, so a thread never silently switches
			// sessions.
			AssertNotMixup();

			if (s_current.Value == null)
			{
				// Only the outermost attach gets a disposable that manages the thread slot. Nested
				// attaches of the same session get a no-op disposable and leave the slot alone.
				return new ThreadContextReferenceSessionType1<ServerSession>(this, s_current);
			}
			else
			{
				return default(EmptyDisposable);
			}
		}

		private void AssertNotMixup()
		{
			var foundSession = s_current.Value;
			if ( (foundSession == null) || (foundSession == this))
			{
				return;
			}

			throw new Exception(@"Could not attach new session on this thread. Found existing and unexpected foreign session. This can be sign of the significant problems in the server (UserfileSystem class) logic.");
		}

		#endregion

		#region Public interface

		#region Internal state, system-dependants or critical parts

		private ojexk.ServerSessionCore m_session;

		internal ServerSession(ojexk.ServerSessionCore session)
		{
			m_session = session;
		}

		/// <summary>
		/// Gets a session ID.
		/// </summary>
		public int Id
		{
			get { return m_session == null ? 0 : m_session.Id; }
		}

		/// <summary>
		/// Gets or sets the custom user session information.
		/// </summary>
		public object Context { get; internal set; }

		/// <summary>
		/// Gets the current session state.
		/// </summary>
		/// <returns>Information about the current session state.</returns>
		public SessionState State
		{
			get { return ( SessionState ) m_session.State; }
		}

		/// <summary>
		/// Gets the cipher currently used in the session.
		/// </summary>
		public SshCipher Cipher
		{
			get
			{
				var sshSession = m_session as ojexk.ServerTransport;
				// Non-SSH sessions report SshCipher.Empty instead of null.
				if (sshSession == null) return SshCipher.Empty;
				return sshSession.Cipher;
			}
		}

		/// <summary>
		/// Gets session user name, or null if still not authenticated.
		/// </summary>
		public string UserName
		{
			get
			{
				var user = this.User;
				if (user == null) return null;
				return user.Name;
			}
		}

		/// <summary>
		/// Gets session user, or null if still not authenticated.
		/// </summary>
		public ServerUser User
		{
			get
			{
				// Returns null both before authentication and when the core user is not a
				// ServerUser.
				var mergedUser = m_session.User as ServerUser;
				if (mergedUser == null) return null;
				return mergedUser;
			}
		}

		/// <summary>
		/// Gets the IP address of the client endpoint.
		/// </summary>
		public IPAddress ClientAddress
		{
			get { return ojexk.EndPointHelper.GetAddress(m_session.RemoteEndPoint); }
		}

		/// <summary>
		/// Gets the client endpoint.
		/// </summary>
		public EndPoint ClientEndPoint
		{
			get { return m_session.RemoteEndPoint; }
		}

		/// <summary>
		/// Gets the IP address of the server endpoint.
		/// </summary>
		public IPAddress ServerAddress
		{
			get { return ojexk.EndPointHelper.GetAddress(m_session.LocalEndPoint); }
		}

		/// <summary>
		/// Gets the server endpoint.
		/// </summary>
		public EndPoint ServerEndPoint
		{
			get { return m_session.LocalEndPoint; }
		}

		/// <summary>
		/// Gets time elapsed since the session was created.
		/// </summary>
		public System.TimeSpan Duration
		{
			// StartTime is compared with UtcNow, so it is assumed to be in UTC.
			get { return DateTime.UtcNow - m_session.StartTime; }
		}

		internal ojexk.ServerSessionCore ServerSessionService
		{
			get { return this.m_session; }
		}

		internal string ClientVersion
		{
			get { return m_session.ClientVersion; }
		}

		#endregion Internal state, system-dependants or critical parts

		#region Callable methods

		/// <summary>
		/// Closes the client connection and finishes its session.
		/// </summary>
		public void Close()
		{
			m_session.Close();
		}

		internal void Dispose()
		{
			m_session.Dispose();
		}

		/// <summary>
		/// Sends the string to the session's channels.
		/// </summary>
		/// <exception cref="ArgumentNullException">When <paramref name="message" /> is <see langword="null" />.</exception>
		/// <param name="message">String to send.</param>
		public void SendMessage(string message)
		{
			if (message == null) throw new ArgumentNullException("message");

			// The message is encoded with the default tool encoding, not with ShellEncoding.
			var data = EncodingTools.Default.GetBytes(message);

			// Only channels whose handler is a SessionChannelIO with a pipe receive the message.
			// Others are skipped without error.
			var other = this.m_session.GetChannels();

			foreach (var otherChannel in other)
			{
				var session = otherChannel.Handler as ojexk.VirtualShellChannel;

				if (session == null) continue;

				var pipe = session.MyPipe;
				if (pipe == null) continue;

				// The pipe call is named EnqueueCopy, so the same byte array is passed to every
				// pipe.
				pipe.EnqueueCopy(data, 0, data.Length);
			}
		}

		#endregion Callable methods

		#endregion Public interface
	}
}
