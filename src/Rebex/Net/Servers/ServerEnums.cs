using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// The protocols a file server can bind.
	/// </summary>
	public enum FileServerProtocol
	{
		Sftp,
		Scp,
		Shell,
		Tunneling,
	}

	/// <summary>
	/// The shell a user gets. Default resolves to Scp for a user with a root folder and to Empty
	/// for one without.
	/// </summary>
	public enum ShellType
	{
		Default = 0,
		Empty,
		FileSystem,
		Scp,
	}

	/// <summary>
	/// The kinds of tunnel a client can ask for.
	/// </summary>
	public enum TunnelRequestType
	{
		/// <summary>
		/// The server is to listen for connections (ssh -R).
		/// </summary>
		StartListening,

		/// <summary>
		/// A connection came to a port the server listens on for the client.
		/// </summary>
		IncomingTunnel,

		/// <summary>
		/// The client asks the server to connect out (ssh -L).
		/// </summary>
		OutgoingTunnel,
	}

	/// <summary>
	/// What an access to a path does.
	/// </summary>
	[Flags]
	public enum FileSystemOperation
	{
		None = 0,
		Read = 1,
		Write = 2,
		Create = 4,
		Delete = 8,
		List = 16,
	}

	/// <summary>
	/// The file server request an access to a path belongs to.
	/// </summary>
	public enum FileServerAction
	{
		OpenFile,
		OpenDirectory,
		CreateDirectory,
		DeleteDirectory,
		DeleteFile,
		GetItemInfo,
		SetItemInfo,
	}

	/// <summary>
	/// The methods by which the server accepts a user.
	/// </summary>
	[Flags]
	public enum AuthenticationMethods
	{
		None = 0,
		Password = 1,
		PublicKey = 2,

		/// <summary>
		/// Accepted without any method, by the PreAuthentication handler.
		/// </summary>
		External = 4,

		Kerberos = 8,
		Ntlm = 16,
		GssapiOidName = Kerberos | Ntlm,
	}

	/// <summary>
	/// The state of a session.
	/// </summary>
	public enum SessionState
	{
		Closed = 0,
		Initializing = 1,
		Negotiating = 2,
		Authenticating = 3,
		Authenticated = 4,
		Disconnecting = 5,
	}
}
