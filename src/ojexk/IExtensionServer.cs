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
		string nuevv { get; }

		/// <summary>
		/// Free space for incoming data, which the channel offers as its window.
		/// </summary>
		int saxdz { get; }

		void iumod(string terminalType, int columns, int rows);

		/// <summary>
		/// Attaches the channel; the argument is the exec command, or null.
		/// </summary>
		void bpebn(sevjh channel, string argument);

		void nokse();

		void odctr(byte[] buffer, int offset, int count);

		/// <summary>
		/// The client sent EOF.
		/// </summary>
		void fnchs();

		/// <summary>
		/// The channel is closed.
		/// </summary>
		void hpkym();
	}

	/// <summary>
	/// The channel as its handler sees it.
	/// </summary>
	internal interface sevjh
	{
		/// <summary>
		/// The client closed the channel.
		/// </summary>
		bool tenxw { get; }

		int kgmqh { get; }

		/// <summary>
		/// The client's software version.
		/// </summary>
		string ppmde { get; }

		/// <summary>
		/// Sends data and returns how much the window took.
		/// </summary>
		int ptgix(byte[] buffer, int offset, int count);

		/// <summary>
		/// Sends data of a type: -1 for normal data, 1 for stderr.
		/// </summary>
		int jeqfy(int dataType, byte[] buffer, int offset, int count);

		/// <summary>
		/// Offers the client more window when the handler has room.
		/// </summary>
		void cpxfx();

		/// <summary>
		/// Sends the exit status, when there is one, and closes the channel.
		/// </summary>
		void htlbk(int? exitStatus);

		void frwau();
	}

	/// <summary>
	/// A channel as session listings show it.
	/// </summary>
	internal interface lnied
	{
		string ijfbp { get; }

		IExtensionServer trdnv { get; }

		DateTime zhbcx { get; }

		long lbigk { get; }

		long ngfcw { get; }
	}
}
