/*
 * Defines SFTP reply objects that serialize themselves into an SshBuffer. The abstract base fixes
 * the packet type when the object is built, and each subclass writes its own payload in Write. The
 * version reply writes its version number, then every extension string in order, then an optional
 * supported block.
 */
namespace ojexk
{
	internal abstract class SftpResponse
	{
		private readonly SftpPacketType packetType;

		public SftpPacketType PacketType => packetType;

		public SftpResponse(SftpPacketType packetType)
		{
			this.packetType = packetType;
		}

		/// <summary>
		/// Subclasses write only their payload into writer; the packet type is held in PacketType
		/// and is not written by the subclass.
		/// </summary>
		public abstract void Write(SshBuffer writer);
	}
	/// <summary>
	/// SSH_FXP_VERSION reply. Extensions are name and value pairs, so an odd count is rejected.
	/// </summary>
	internal class SftpVersionResponse : SftpResponse
	{
		private readonly int version;

		private readonly string[] extensions;

		private readonly byte[] supported;

		public int Version => version;

		public override void Write(SshBuffer writer)
		{
			writer.WriteInt32(version);
			foreach (string text in extensions)
			{
				// A null entry is written as an empty string, so a null name or value keeps its
				// place and pairs stay aligned.
				if (text == null)
				{
					writer.WriteString(string.Empty);
				}
				else
				{
					writer.WriteString(text);
				}
			}
			// The 'supported' block is written only for version 5.
			if (version == 5 && supported != null)
			{
				writer.WriteString("supported");
				writer.WriteByteString(supported);
			}
		}

		public SftpVersionResponse(int version, string[] extensions, byte[] supported)
			: base(SftpPacketType.Version)
		{
			this.version = version;
			// For example, {"a", "b", "c"} has length 3, so 3 % 2 is 1 and the constructor throws
			// before any field but version is set.
			if (extensions.Length % 2 != 0)
			{
				throw new System.ArgumentException("Invalid extensions", "extensions");
			}
			this.extensions = extensions;
			this.supported = supported;
		}

		public SftpVersionResponse(SshBuffer packet)
			: base(SftpPacketType.Version)
		{
			// Only the leading version number is read from the packet.
			version = packet.ReadInt32();
		}
	}
}
