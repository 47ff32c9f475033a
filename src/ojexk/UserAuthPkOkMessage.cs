/*
 * Holds two authentication replies that share one message type value and differ only in payload.
 * The public-key OK reply carries an algorithm name and a key blob. The GSSAPI response carries
 * one encoded mechanism identifier. Each can be parsed from a buffer, where any failure becomes a
 * ProtocolError SshException, or built directly, and each writes its fields in the order they are
 * read.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class UserAuthPkOkMessage : SshMessage
	{
		private String algorithm;

		private byte[] keyBlob;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(this.algorithm);
			// The key blob is written as a length-prefixed byte string, unchanged from what was
			// read or supplied.
			writer.WriteByteString(this.keyBlob);
		}

		public UserAuthPkOkMessage(SshBuffer reader)
			: base(MessageType.UserAuthInfoRequest)
		{
			try
			{
				this.algorithm = reader.ReadUtf8String();
				this.keyBlob = reader.ReadByteString();
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public UserAuthPkOkMessage(String algorithm, byte[] keyBlob)
			: base(MessageType.UserAuthInfoRequest)
		{
			this.algorithm = algorithm;
			this.keyBlob = keyBlob;
		}
	}

	/// <summary>
	/// Uses the same message type as UserAuthPkOkMessage; the two differ only in their payload.
	/// </summary>
	internal class GssApiResponseMessage : SshMessage
	{
		private Rebex.Security.Cryptography.ObjectIdentifier mechanism;

		protected override void WriteBody(SshBuffer writer)
		{
			// Encode produces the identifier's bytes, which are then sent as one length-prefixed
			// string.
			writer.WriteByteString(mechanism.Encode());
		}

		public GssApiResponseMessage(Rebex.Security.Cryptography.ObjectIdentifier mechanism)
			: base(MessageType.UserAuthInfoRequest)
		{
			this.mechanism = mechanism;
		}

		/// <summary>
		/// Payload is a single encoded mechanism identifier.
		/// </summary>
		public GssApiResponseMessage(SshBuffer reader)
			: base(MessageType.UserAuthInfoRequest)
		{
			try
			{
				var data = reader.ReadByteString();
				// A malformed identifier makes Parse fail, and the catch reports it as
				// ProtocolError.
				mechanism = Rebex.Security.Cryptography.ObjectIdentifier.Parse(data);
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public Rebex.Security.Cryptography.ObjectIdentifier Mechanism
		{
			get { return mechanism; }
		}
	}
}
