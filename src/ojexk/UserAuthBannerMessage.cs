/*
 * Represents the authentication banner message. It is either parsed from a buffer, as a UTF-8 text
 * followed by a language tag, or built from text. It is written back as the text followed by an
 * empty language tag.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class UserAuthBannerMessage : SshMessage
	{
		private String message;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(this.message);
			// Writes an empty language tag.
			writer.WriteString("");
		}

		public UserAuthBannerMessage(SshBuffer reader)
			: base(MessageType.UserAuthBanner)
		{
			try
			{
				this.message = reader.ReadUtf8String();
				reader.ReadUtf8String();// language tag, not used
			}
			catch (Exception e)
			{
				// Any exception while reading either string becomes a non-fatal-flagged
				// SshException with ProtocolError, keeping the original as inner exception.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public UserAuthBannerMessage(String message)
			: base(MessageType.UserAuthBanner)
		{
			this.message = message;
		}

		public String Message
		{
			get { return message; }
		}
	}
}
