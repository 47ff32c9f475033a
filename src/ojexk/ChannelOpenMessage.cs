/*
 * Defines the SSH channel-open and channel-open-confirmation messages. Each has a constructor that
 * parses an incoming body from an SshBuffer and constructors that build outgoing messages.
 * WriteBody, called through SshMessage, writes the fields back in wire order. Any read failure is
 * rethrown as an SshException with the ProtocolError reason.
 */
using System;
using System.Net;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class ChannelOpenMessage : SshMessage
	{
		private String channelType; // channel type

		private int senderChannel; // sender channel ID
		private uint windowSize; // initial window size
		private uint maxPacketSize; // maximum packet size

		private String host;
		private int port;
		private String originatorAddress;
		private int originatorPort;

		public String Host
		{
			get { return host; }
		}

		public int Port
		{
			get { return port; }
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(channelType);
			writer.WriteInt32(senderChannel);
			writer.WriteUInt32(windowSize);
			writer.WriteUInt32(maxPacketSize);

			// Address fields are written only for forwarded-tcpip, but parsed only for
			// direct-tcpip.
			if (channelType == "forwarded-tcpip")
			{
				writer.WriteString(host);
				writer.WriteInt32(port);
				writer.WriteString(originatorAddress);
				writer.WriteInt32(originatorPort);
			}
		}

		/// <summary>
		/// Reads the fields in wire order: type, sender channel, window, maximum packet. Only
		/// direct-tcpip opens also carry host, port and originator; for other types host stays null
		/// and port 0.
		/// </summary>
		public ChannelOpenMessage(SshBuffer reader)
			: base(MessageType.ChannelOpen)
		{
			try
			{
				channelType = reader.ReadUtf8String();
				senderChannel = reader.ReadInt32();
				windowSize = reader.ReadUInt32();
				maxPacketSize = reader.ReadUInt32();

				if (channelType == "direct-tcpip")
				{
					host = reader.ReadUtf8String();
					port = reader.ReadInt32();
					originatorAddress = reader.ReadUtf8String();
					originatorPort = reader.ReadInt32();
				}
			}
			catch (Exception e)
			{
				// Any parse failure, such as a body that ends too early, becomes an SshException
				// with the ProtocolError reason and keeps the original exception as its inner
				// exception.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public ChannelOpenMessage(String channelType, int senderChannel, uint windowSize)
			: base(MessageType.ChannelOpen)
		{
			this.channelType = channelType;
			this.senderChannel = senderChannel;
			this.windowSize = windowSize;
			// Outgoing opens always advertise a 65536-byte maximum packet.
			this.maxPacketSize = 65536u;
		}

		/// <summary>
		/// For forwarded-tcpip opens, the address fields are written after the common fields.
		/// </summary>
		public ChannelOpenMessage(String channelType, int senderChannel, uint windowSize, String host, int port, IPEndPoint originator)
			: this(channelType, senderChannel, windowSize)
		{
			this.host = host;
			this.port = port;
			// originator must not be null.
			this.originatorAddress = originator.Address.ToString();
			this.originatorPort = originator.Port;
		}

		public String ChannelType
		{
			get { return channelType; }
		}

		public int SenderChannel
		{
			get { return senderChannel; }
		}

		public uint WindowSize
		{
			get { return windowSize; }
		}

		public uint MaxPacketSize
		{
			get { return maxPacketSize; }
		}
	}

	internal class ChannelOpenConfirmationMessage : SshMessage
	{
		/// <summary>
		/// The recipient is the peer's channel number from its open, and the sender is this side's
		/// channel number.
		/// </summary>
		private int recipientChannel; // recipient channel ID
		private int senderChannel; // sender channel ID
		private uint windowSize; // initial window size
		private uint maxPacketSize; // maximum packet size

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteInt32(recipientChannel);
			writer.WriteInt32(senderChannel);
			writer.WriteUInt32(windowSize);
			writer.WriteUInt32(maxPacketSize);
		}

		/// <summary>
		/// Reads the same four fields WriteBody writes, in the same order.
		/// </summary>
		public ChannelOpenConfirmationMessage(SshBuffer reader)
			: base(MessageType.ChannelOpenConfirmation)
		{
			try
			{
				recipientChannel = reader.ReadInt32();
				senderChannel = reader.ReadInt32();
				windowSize = reader.ReadUInt32();
				maxPacketSize = reader.ReadUInt32();
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public ChannelOpenConfirmationMessage(int recipientChannel, int senderChannel, uint windowSize)
			: base(MessageType.ChannelOpenConfirmation)
		{
			this.recipientChannel = recipientChannel;
			this.senderChannel = senderChannel;
			this.windowSize = windowSize;
			// Confirmations also always advertise 65536 as the maximum packet size.
			maxPacketSize = 65536u;
		}

		public int RecipientChannel
		{
			get { return recipientChannel; }
		}

		public int SenderChannel
		{
			get { return senderChannel; }
		}

		public uint WindowSize
		{
			get { return windowSize; }
		}

		public uint MaxPacketSize
		{
			get { return maxPacketSize; }
		}
	}
}
