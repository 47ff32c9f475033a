/*
 * Carries a single GSS-API byte string in user-authentication messages: one class for a context
 * token and one for a MIC. Each has a constructor for sending and one that parses a received body.
 * A malformed body becomes a protocol-error SshException.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class GssApiTokenMessage : SshMessage
	{
		private byte[] token;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(token);
		}

		public GssApiTokenMessage(byte[] token)
			: base(MessageType.UserAuthInfoResponse)
		{
			this.token = token;
		}

		public GssApiTokenMessage(SshBuffer reader)
			: base(MessageType.UserAuthInfoResponse)
		{
			try
			{
				token = reader.ReadByteString();
			}
			catch (Exception e)
			{
				// Any read failure is reported as a protocol error, with the original exception
				// kept as the inner one.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public byte[] Token
		{
			get { return token; }
		}
	}

	/// <summary>
	/// Same layout as GssApiTokenMessage but with a different message type.
	/// </summary>
	internal class GssApiMicMessage : SshMessage
	{
		private byte[] token;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(token);
		}

		public GssApiMicMessage(byte[] token)
			: base(MessageType.UserAuthGssApiMic)
		{
			this.token = token;
		}

		public GssApiMicMessage(SshBuffer reader)
			: base(MessageType.UserAuthGssApiMic)
		{
			try
			{
				token = reader.ReadByteString();
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public byte[] Mic
		{
			get { return token; }
		}
	}
}
