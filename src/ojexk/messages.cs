/*
 * Models SSH transport messages for disconnect, ignore, unimplemented, debug, service request and
 * accept, extension info, new keys, Diffie-Hellman, group-exchange, ECDH and GSSAPI key exchange,
 * and channel-open failure. Each message class derives from SshMessage, passes its MessageType to
 * the base and writes its payload in WriteBody. Reader constructors consume fields in exactly the
 * wire order that WriteBody produces. Several GSSAPI messages reuse the MessageType member whose
 * number they share. GroupRequest and KexEcdhInitMessage only parse input and are not SshMessage
 * subclasses, so they cannot be written.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

namespace ojexk
{
	/// <summary>
	/// SSH_MSG_DISCONNECT (RFC 4253 §11.1).
	/// </summary>
	internal class DisconnectMessage : SshMessage
	{
		private readonly DisconnectReason reason;
		private readonly string description;

		public DisconnectMessage(SshBuffer reader)
			: base(MessageType.Disconnect)
		{
			// Casting an int to an enum keeps any value, so a reason code without a named member
			// is stored unchanged.
			reason = (DisconnectReason)reader.ReadInt32();
			// The trailing language tag is not read.
			description = reader.ReadUtf8String();
		}

		public DisconnectMessage(DisconnectReason reason, string description)
			: base(MessageType.Disconnect)
		{
			this.reason = reason;
			this.description = description;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteInt32((int)reason);
			writer.WriteString(description);
			// An empty language tag is always sent.
			writer.WriteString("");
		}
	}

	/// <summary>
	/// SSH_MSG_IGNORE (RFC 4253 §11.2).
	/// </summary>
	internal class IgnoreMessage : SshMessage
	{
		private readonly byte[] data;

		public IgnoreMessage(byte[] data)
			: base(MessageType.Ignore)
		{
			// A null payload is replaced with an empty array, so WriteByteString sends a
			// zero-length string.
			this.data = data ?? new byte[0];
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(data);
		}
	}

	/// <summary>
	/// SSH_MSG_UNIMPLEMENTED (RFC 4253 §11.4): the sequence number of the rejected packet.
	/// </summary>
	internal class UnimplementedMessage : SshMessage
	{
		private readonly int sequenceNumber;

		public UnimplementedMessage(int sequenceNumber)
			: base(MessageType.Unimplemented)
		{
			this.sequenceNumber = sequenceNumber;
		}

		public UnimplementedMessage(SshBuffer reader)
			: base(MessageType.Unimplemented)
		{
			// Read as a signed int; it is written back the same way, so the value round-trips
			// unchanged.
			sequenceNumber = reader.ReadInt32();
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteInt32(sequenceNumber);
		}
	}

	/// <summary>
	/// SSH_MSG_DEBUG (RFC 4253 §11.3), only ever received.
	/// </summary>
	internal class DebugMessage : SshMessage
	{
		private readonly bool display;
		private readonly string message;

		public DebugMessage(SshBuffer reader)
			: base(MessageType.Debug)
		{
			display = reader.ReadBoolean();
			// Only the display flag and message are read; no language tag is consumed.
			message = reader.ReadUtf8String();
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteBoolean(display);
			writer.WriteString(message);
			// An empty language tag follows the message on output.
			writer.WriteString("");
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_REQUEST (RFC 4253 §10).
	/// </summary>
	internal class ServiceRequestMessage : SshMessage
	{
		public ServiceRequestMessage(SshBuffer reader)
			: base(MessageType.ServiceRequest)
		{
			// ServiceName is set only here, since its setter is private.
			ServiceName = reader.ReadUtf8String();
		}

		public string ServiceName { get; private set; }

		protected override void WriteBody(SshBuffer writer)
		{
			// Writes back exactly the name that was read.
			writer.WriteString(ServiceName);
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_ACCEPT (RFC 4253 §10).
	/// </summary>
	internal class ServiceAcceptMessage : SshMessage
	{
		private readonly string serviceName;

		public ServiceAcceptMessage(string serviceName)
			: base(MessageType.ServiceAccept)
		{
			// The service name is written back as given, with no checks.
			this.serviceName = serviceName;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(serviceName);
		}
	}

	/// <summary>
	/// SSH_MSG_EXT_INFO (RFC 8308 §2.3): extension names and values.
	/// </summary>
	internal class ExtInfoMessage : SshMessage
	{
		/// <summary>
		/// Defaults to an empty array, so a message whose extensions are never set writes a count
		/// of 0 and no strings.
		/// </summary>
		private string[] extensions = new string[0];

		public ExtInfoMessage()
			: base(MessageType.ExtInfo)
		{
		}

		public ExtInfoMessage(SshBuffer reader)
			: base(MessageType.ExtInfo)
		{
			// count is the number of pairs; each iteration reads a name and a value, so a count of
			// 2 yields four entries.
			int count = reader.ReadInt32();
			List<string> list = new List<string>();
			for (int i = 0; i < count; i++)
			{
				list.Add(reader.ReadUtf8String());
				list.Add(reader.ReadUtf8String());
			}
			extensions = list.ToArray();
		}

		/// <summary>
		/// Sets the extensions as alternating names and values.
		/// </summary>
		public void SetExtensions(string[] namesAndValues)
		{
			// The array is stored as given, without checks; WriteBody expects name, value, name,
			// value order.
			extensions = namesAndValues;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			// The count written is the number of pairs, e.g. four strings write 2, followed by all
			// four strings.
			writer.WriteInt32(extensions.Length / 2);
			foreach (string item in extensions)
				writer.WriteString(item);
		}
	}

	/// <summary>
	/// SSH_MSG_NEWKEYS (RFC 4253 §7.3).
	/// </summary>
	internal class NewKeysMessage : SshMessage
	{
		public NewKeysMessage()
			: base(MessageType.NewKeys)
		{
		}

		/// <summary>
		/// The message has no payload, so nothing is read from the buffer.
		/// </summary>
		public NewKeysMessage(SshBuffer reader)
			: this()
		{
		}

		protected override void WriteBody(SshBuffer writer)
		{
		}
	}

	/// <summary>
	/// A client message that carries the client's public value e (or Q_C) as an mpint.
	/// </summary>
	internal abstract class KexClientValueMessage : SshMessage
	{
		protected KexClientValueMessage(MessageType messageType)
			: base(messageType)
		{
		}

		/// <summary>
		/// Subclass reader constructors set this from the incoming packet.
		/// </summary>
		public byte[] ClientPublic { get; protected set; }

		protected override void WriteBody(SshBuffer writer)
		{
			// Written as an mpint, matching the mpint e or Q_C that the reader constructors
			// consume.
			writer.WriteMpint(ClientPublic);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXDH_INIT (RFC 4253 §8).
	/// </summary>
	internal class KexDhInitMessage : KexClientValueMessage
	{
		public KexDhInitMessage(SshBuffer reader)
			: base(MessageType.KexDhInit)
		{
			// An mpint has the same length-prefixed layout as a string, so its raw bytes,
			// including any leading sign byte, are read with ReadByteString.
			ClientPublic = reader.ReadByteString();
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_INIT (RFC 4419 §3).
	/// </summary>
	internal class KexDhGexInitMessage : KexClientValueMessage
	{
		public KexDhGexInitMessage(SshBuffer reader)
			: base(MessageType.KexDhGexInit)
		{
			ClientPublic = reader.ReadByteString();
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_INIT (RFC 4462 §2.1): the client's token, then e.
	/// </summary>
	internal class KexGssInitMessage : KexClientValueMessage
	{
		public KexGssInitMessage(SshBuffer reader)
			: base(MessageType.KexDhInit)
		{
			// The token precedes e on the wire, so the reads must stay in this order.
			Token = reader.ReadByteString();
			ClientPublic = reader.ReadByteString();
		}

		public byte[] Token { get; private set; }
	}

	/// <summary>
	/// A Diffie-Hellman reply: host key, f and the signature of the exchange hash.
	/// </summary>
	internal abstract class KexReplyMessage : SshMessage
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverPublic;
		private readonly byte[] signature;

		protected KexReplyMessage(MessageType messageType, byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(messageType)
		{
			this.hostKey = hostKey;
			this.serverPublic = serverPublic;
			this.signature = signature;
		}

		/// <summary>
		/// The host key and signature are written as strings, while f is written as an mpint.
		/// </summary>
		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(hostKey);
			writer.WriteMpint(serverPublic);
			writer.WriteByteString(signature);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXDH_REPLY (RFC 4253 §8).
	/// </summary>
	internal class KexDhReplyMessage : KexReplyMessage
	{
		public KexDhReplyMessage(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(MessageType.KexDhReply, hostKey, serverPublic, signature)
		{
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_REPLY (RFC 4419 §3), message 33.
	/// </summary>
	internal class KexDhGexReplyMessage : KexReplyMessage
	{
		public KexDhGexReplyMessage(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base((MessageType)33, hostKey, serverPublic, signature)
		{
		}
	}

	/// <summary>
	/// A group request: SSH_MSG_KEX_DH_GEX_REQUEST_OLD (preferred size only), or
	/// SSH_MSG_KEX_DH_GEX_REQUEST and SSH_MSG_KEXGSS_GROUPREQ (minimum, preferred, maximum).
	/// </summary>
	internal class GroupRequest
	{
		public GroupRequest(SshBuffer reader, MessageType messageType)
		{
			// A request tagged KexDhInit, whose number the old-style request shares, carries only
			// a preferred size. The bounds fall back to fixed values: a preferred 2048 gives
			// Minimum 1024, Preferred 2048 and Maximum 8192.
			IsOldRequest = messageType == MessageType.KexDhInit;
			if (IsOldRequest)
			{
				Preferred = reader.ReadInt32();
				Minimum = 1024;
				Maximum = 8192;
			}
			else
			{
				// Newer requests carry minimum, preferred and maximum, in that order.
				Minimum = reader.ReadInt32();
				Preferred = reader.ReadInt32();
				Maximum = reader.ReadInt32();
			}
		}

		public int Minimum { get; private set; }
		public int Preferred { get; private set; }
		public int Maximum { get; private set; }
		public bool IsOldRequest { get; private set; }
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_GROUP or SSH_MSG_KEXGSS_GROUP: p and g.
	/// </summary>
	internal class KexGroupMessage : SshMessage
	{
		private readonly byte[] p;
		private readonly byte[] g;

		public KexGroupMessage(byte[] p, byte[] g, MessageType messageType)
			: base(messageType)
		{
			this.p = p;
			this.g = g;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			// p is written before g, and both are written as mpints.
			writer.WriteMpint(p);
			writer.WriteMpint(g);
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_ECDH_INIT (RFC 5656 §4): the client's public point Q_C.
	/// </summary>
	internal class KexEcdhInitMessage
	{
		private readonly byte[] clientPublic;

		/// <summary>
		/// Reads Q_C as a length-prefixed string; this class can only parse, not write.
		/// </summary>
		public KexEcdhInitMessage(SshBuffer reader)
		{
			clientPublic = reader.ReadByteString();
		}

		public byte[] GetClientPublic()
		{
			// Returns the stored array itself, so changes made by the caller are visible to later
			// callers.
			return clientPublic;
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_ECDH_REPLY (RFC 5656 §4): host key, Q_S and the signature, all as strings.
	/// </summary>
	internal class KexEcdhReplyMessage : SshMessage
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverPublic;
		private readonly byte[] signature;

		public KexEcdhReplyMessage(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(MessageType.KexDhReply)
		{
			this.hostKey = hostKey;
			this.serverPublic = serverPublic;
			this.signature = signature;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(hostKey);
			// Unlike KexReplyMessage, Q_S is written as a plain string rather than an mpint.
			writer.WriteByteString(serverPublic);
			writer.WriteByteString(signature);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_CONTINUE (RFC 4462 §2.1).
	/// </summary>
	internal class KexGssContinueMessage : SshMessage
	{
		public KexGssContinueMessage(SshBuffer reader)
			: base(MessageType.KexDhReply)
		{
			Token = reader.ReadByteString();
		}

		public KexGssContinueMessage(byte[] token)
			: base(MessageType.KexDhReply)
		{
			Token = token;
		}

		public byte[] Token { get; private set; }

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteByteString(Token);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_COMPLETE (RFC 4462 §2.1): f, the MIC and an optional last token.
	/// </summary>
	internal class KexGssCompleteMessage : SshMessage
	{
		private readonly byte[] serverPublic;
		private readonly byte[] mic;
		private readonly byte[] token;

		public KexGssCompleteMessage(byte[] serverPublic, byte[] mic, byte[] token)
			: base(MessageType.KexDhGexInit)
		{
			this.serverPublic = serverPublic;
			this.mic = mic;
			this.token = token;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteMpint(serverPublic);
			writer.WriteByteString(mic);
			// An empty token counts as absent: new byte[0] writes FALSE and no token string, so
			// the flag always matches whether a token follows.
			writer.WriteBoolean(token != null && token.Length > 0);
			if (token != null && token.Length > 0)
				writer.WriteByteString(token);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_ERROR (RFC 4462 §2.1).
	/// </summary>
	internal class KexGssErrorMessage : SshMessage
	{
		private readonly int majorStatus;
		private readonly int minorStatus;
		private readonly string message;

		public KexGssErrorMessage(int majorStatus, int minorStatus, string message)
			: base(MessageType.KexDhGexRequest)
		{
			this.majorStatus = majorStatus;
			this.minorStatus = minorStatus;
			this.message = message;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			// Writes the major status, minor status and message in that order, then an empty
			// language tag.
			writer.WriteInt32(majorStatus);
			writer.WriteInt32(minorStatus);
			writer.WriteString(message);
			writer.WriteString("");
		}
	}

	/// <summary>
	/// SSH_MSG_CHANNEL_OPEN_FAILURE (RFC 4254 §5.1).
	/// </summary>
	internal class ChannelOpenFailureMessage : SshMessage
	{
		private readonly SSH_OPEN_RESULT reason;
		private readonly string description;

		public ChannelOpenFailureMessage(SshBuffer reader)
			: base(MessageType.ChannelOpenFailure)
		{
			// Unlike the messages above, this reader wraps any read failure in a ProtocolError
			// SshException.
			try
			{
				RecipientChannel = reader.ReadInt32();
				// The reason arrives as a uint and is cast to SSH_OPEN_RESULT, so values without a
				// named member are kept unchanged.
				reason = (SSH_OPEN_RESULT)reader.ReadUInt32();
				description = reader.ReadUtf8String();
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public ChannelOpenFailureMessage(int recipientChannel, SSH_OPEN_RESULT reason, string description)
			: base(MessageType.ChannelOpenFailure)
		{
			RecipientChannel = recipientChannel;
			this.reason = reason;
			this.description = description;
		}

		public int RecipientChannel { get; private set; }

		public string GetDescription()
		{
			return description;
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteInt32(RecipientChannel);
			writer.WriteUInt32((uint)reason);
			writer.WriteString(description);
			// An empty language tag is always sent after the description.
			writer.WriteString("");
		}
	}
}
