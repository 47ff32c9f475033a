namespace ojexk
{
	/// <summary>
	/// SSH message numbers (RFC 4250 §4.1). Numbers 30-49 are reused by each key exchange method
	/// and 60-79 by each authentication method, so one name stands for several messages there.
	/// </summary>
	internal enum MessageType : byte
	{
		Disconnect = 1,
		Ignore = 2,
		Unimplemented = 3,
		Debug = 4,
		ServiceRequest = 5,
		ServiceAccept = 6,
		ExtInfo = 7,
		KexInit = 20,
		NewKeys = 21,
		KexDhInit = 30,
		KexDhReply = 31,
		KexDhGexInit = 32,
		KexDhGexRequest = 34,
		KexGssGroupReq = 40,
		KexGssGroup = 41,
		UserAuthRequest = 50,
		UserAuthFailure = 51,
		UserAuthSuccess = 52,
		UserAuthBanner = 53,
		UserAuthInfoRequest = 60,
		UserAuthInfoResponse = 61,
		UserAuthGssApiExchangeComplete = 65,
		UserAuthGssApiMic = 66,
		GlobalRequest = 80,
		RequestSuccess = 81,
		RequestFailure = 82,
		ChannelOpen = 90,
		ChannelOpenConfirmation = 91,
		ChannelOpenFailure = 92,
		ChannelWindowAdjust = 93,
		ChannelData = 94,
		ChannelExtendedData = 95,
		ChannelEof = 96,
		ChannelClose = 97,
		ChannelRequest = 98,
		ChannelSuccess = 99,
		ChannelFailure = 100,
	}

	/// <summary>
	/// Disconnect reason codes (RFC 4253 §11.1).
	/// </summary>
	internal enum DisconnectReason
	{
		ProtocolError = 2,
		KeyExchangeFailed = 3,
		ServiceNotAvailable = 7,
		ProtocolVersionNotSupported = 8,
		ConnectionLost = 10,
		ByApplication = 11,
	}

	/// <summary>
	/// Which end of the connection this side is.
	/// </summary>
	internal enum ConnectionSide
	{
		Server = 1,
		Client = 2,
	}

	/// <summary>
	/// One outgoing SSH message: the message number, then the body that WriteBody writes.
	/// </summary>
	internal abstract class SshMessage
	{
		protected SshMessage(MessageType messageType)
		{
			MessageType = messageType;
		}

		public MessageType MessageType { get; protected set; }

		/// <summary>
		/// Whether a failure to send this message must be reported.
		/// </summary>
		public virtual bool ReportSendFailure
		{
			get { return true; }
		}

		protected abstract void WriteBody(SshBuffer writer);

		public void WriteTo(SshBuffer writer)
		{
			writer.WriteByte((byte)MessageType);
			WriteBody(writer);
		}
	}
}
