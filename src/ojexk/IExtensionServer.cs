using System;

namespace ojexk
{
	/// <summary>
	/// What a channel drives: the SFTP session, the shell, or a tunnelled socket.
	/// </summary>
	internal interface IExtensionServer
	{
		/// <summary>
		/// Name for listings, such as "sftp", "shell" or "direct-tcpip".
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Free space for incoming data, which the channel offers as its window.
		/// </summary>
		int AvailableWindow { get; }

		void SetTerminal(string terminalType, int columns, int rows);

		/// <summary>
		/// Attaches the channel; the argument is the exec command, or null.
		/// </summary>
		void Attach(IChannel channel, string argument);

		void Start();

		void OnData(byte[] buffer, int offset, int count);

		/// <summary>
		/// The client sent EOF.
		/// </summary>
		void OnEof();

		/// <summary>
		/// The channel is closed.
		/// </summary>
		void OnClose();
	}

	/// <summary>
	/// The channel as its handler sees it.
	/// </summary>
	internal interface IChannel
	{
		/// <summary>
		/// The client closed the channel.
		/// </summary>
		bool IsClosed { get; }

		int Id { get; }

		/// <summary>
		/// The client's software version.
		/// </summary>
		string ClientVersion { get; }

		/// <summary>
		/// Sends data and returns how much the window took.
		/// </summary>
		int Send(byte[] buffer, int offset, int count);

		/// <summary>
		/// Sends data of a type: -1 for normal data, 1 for stderr.
		/// </summary>
		int SendData(int dataType, byte[] buffer, int offset, int count);

		/// <summary>
		/// Offers the client more window when the handler has room.
		/// </summary>
		void AdjustWindow();

		/// <summary>
		/// Sends the exit status, when there is one, and closes the channel.
		/// </summary>
		void Close(int? exitStatus);

		void SendEof();
	}

	/// <summary>
	/// A channel as session listings show it.
	/// </summary>
	internal interface IChannelInfo
	{
		string Name { get; }

		IExtensionServer Handler { get; }

		DateTime StartTime { get; }

		long BytesReceived { get; }

		long BytesSent { get; }
	}
}
