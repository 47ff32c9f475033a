/*
 * Messages for SSH global requests: the incoming request keeps its name, reply flag and
 * request-specific bytes, while the failure and success replies write their own bodies, and
 * WriteBody emits the request's fields in the same order the constructor reads them.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class GlobalRequestMessage : SshMessage
	{
		private String requestName; // request name
		public String RequestName
		{
			get { return requestName; }
		}

		private bool wantReply; // want reply
		public bool WantReply
		{
			get { return wantReply; }
		}

		private byte[] data; // request-specific data

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(this.requestName);
			writer.WriteBoolean(this.wantReply);
			writer.WriteBytes(data);
		}

		public SshBuffer GetDataReader()
		{
			return new SshBuffer(data);
		}

		public GlobalRequestMessage(SshBuffer reader)
			: base(MessageType.GlobalRequest)
		{
			try
			{
				this.requestName = reader.ReadUtf8String();
				this.wantReply = reader.ReadBoolean();
				// Everything after the flag is kept unparsed, and GetDataReader wraps it in a new
				// SshBuffer on each call.
				this.data = reader.ReadRemaining();
			}
			catch (Exception e)
			{
				// Any parse error, such as a truncated packet, becomes a protocol-error
				// SshException that keeps the cause as its inner exception.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}
	}

	internal class RequestFailureMessage : SshMessage
	{
		protected override void WriteBody(SshBuffer writer)
		{
		}

		public RequestFailureMessage()
			: base(MessageType.RequestFailure)
		{
		}
	}

	internal class RequestSuccessMessage : SshMessage
	{
		private int? port;
		public int? Port
		{
			get { return port; }
		}

		protected override void WriteBody(SshBuffer writer)
		{
			// The port is written only when the int constructor set it; the parameterless
			// constructor leaves the body empty.
			if (port != null)
				writer.WriteInt32(port.Value);
		}

		public RequestSuccessMessage(int port)
			: base(MessageType.RequestSuccess)
		{
			this.port = port;
		}

		public RequestSuccessMessage()
			: base(MessageType.RequestSuccess)
		{
		}
	}
}
