/*
 * Represents an SSH channel request. It parses incoming requests, reading extra fields only for
 * the request types it recognizes. It also builds outgoing requests that carry either a string
 * argument with a reply wanted, or an integer status with no reply.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class ChannelRequestMessage : ChannelPayload
	{
		private String requestType;
		public String RequestType
		{
			get { return requestType; }
		}

		private String argument;
		public String Argument
		{
			get { return argument; }
		}

		private bool wantReply;
		public bool WantReply
		{
			get { return wantReply; }
		}

		private int width;
		public int Width
		{
			get { return width; }
		}

		private int height;
		public int Height
		{
			get { return height; }
		}

		/// <summary>
		/// Set only by the status constructor, so Write emits it only for messages built that way.
		/// </summary>
		private int? status;

		public override void Write(SshBuffer writer)
		{
			writer.WriteString(requestType);
			writer.WriteBoolean(wantReply);

			if (argument != null)
				writer.WriteString(argument);
			if (status != null)
				writer.WriteInt32(status.Value);
		}

		public ChannelRequestMessage(SshBuffer reader)
			: base(MessageType.ChannelRequest)
		{
			try
			{
				requestType = reader.ReadUtf8String();
				wantReply = reader.ReadBoolean();

				// Unrecognized request types read nothing past the want-reply flag, leaving
				// argument null and width and height zero.
				switch (requestType)
				{
					case "exec":
					case "subsystem":
						argument = reader.ReadUtf8String();
						break;
					case "pty-req":
						argument = reader.ReadUtf8String();
						this.width = reader.ReadInt32();
						this.height = reader.ReadInt32();
						break;
					// The last two integers are consumed but discarded; only the first pair is
					// kept as width and height.
					case "window-change":
						this.width = reader.ReadInt32();
						this.height = reader.ReadInt32();
						reader.ReadInt32();
						reader.ReadInt32();
						break;
					case "shell":
						break;
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public ChannelRequestMessage(String requestType, String argument)
			: base(MessageType.ChannelRequest)
		{
			this.requestType = requestType;
			this.argument = argument;
			wantReply = true;
		}

		public ChannelRequestMessage(String requestType, int status)
			: base(MessageType.ChannelRequest)
		{
			this.requestType = requestType;
			wantReply = false;
			this.status = status;
		}
	}
}
