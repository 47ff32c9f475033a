using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	/// <summary>
	/// Protects the packets of one direction (RFC 4253 §6): sequence number, padding, compression,
	/// encryption and MAC. The same object either builds outgoing packets (Protect) or reads incoming
	/// ones (DecryptHeader, GetPacketLength, Unprotect).
	/// </summary>
	internal abstract class PacketProtector
	{
		private readonly int blockSize;
		private readonly bool lengthOutsideBlocks;
		private uint sequence;
		private int lastSequence;
		private ZLibStream compressor;
		private MemoryStream compressed;
		private ZLibStream decompressor;
		private InputQueue decompressorInput;

		/// <summary>
		/// lengthOutsideBlocks: the packet length is not part of the encrypted blocks, so padding
		/// aligns only what follows it.
		/// </summary>
		protected PacketProtector(PacketProtector previous, int blockSize, bool lengthOutsideBlocks)
		{
			if (previous != null)
				sequence = previous.sequence;
			this.blockSize = blockSize;
			this.lengthOutsideBlocks = lengthOutsideBlocks;
		}

		/// <summary>
		/// Bytes needed before the packet length can be read.
		/// </summary>
		public abstract int HeaderSize { get; }

		/// <summary>
		/// Sequence number of the next packet.
		/// </summary>
		protected uint NextSequence
		{
			get { return sequence; }
		}

		/// <summary>
		/// Sequence number of the packet just read.
		/// </summary>
		public int LastSequence
		{
			get { return lastSequence; }
		}

		/// <summary>
		/// Restarts the sequence numbers at 0, as strict key exchange asks at every NEWKEYS.
		/// </summary>
		public void ResetSequence()
		{
			sequence = 0;
		}

		public void OnActivating()
		{
		}

		public void OnActivated()
		{
		}

		internal void SetCompression(int level)
		{
			compressed = new MemoryStream();
			CompressionLevel compressionLevel = level <= 0 ? CompressionLevel.NoCompression : level < 6 ? CompressionLevel.Fastest : level < 9 ? CompressionLevel.Optimal : CompressionLevel.SmallestSize;
			compressor = new ZLibStream(compressed, compressionLevel, true);
		}

		internal void SetDecompression()
		{
			decompressorInput = new InputQueue();
			decompressor = new ZLibStream(decompressorInput, CompressionMode.Decompress);
		}

		/// <summary>
		/// Builds the wire form of a payload into output and returns its length.
		/// </summary>
		public int Protect(byte[] payload, int length, byte[] output)
		{
			if (compressor != null)
			{
				compressed.SetLength(0);
				compressor.Write(payload, 0, length);
				compressor.Flush();
				payload = compressed.ToArray();
				length = payload.Length;
			}
			int aligned = 1 + length + (lengthOutsideBlocks ? 0 : 4);
			int padding = blockSize - aligned % blockSize;
			if (padding < 4)
				padding += blockSize;
			int packetLength = 1 + length + padding;
			SshEncoding.WriteInt32(output, 0, packetLength);
			output[4] = (byte)padding;
			Buffer.BlockCopy(payload, 0, output, 5, length);
			RandomNumberGenerator.Fill(output.AsSpan(5 + length, padding));
			int total = Seal(output, 4 + packetLength, sequence);
			sequence++;
			return total;
		}

		/// <summary>
		/// Encrypts and authenticates packet[0..length) in place and returns the wire length.
		/// </summary>
		protected abstract int Seal(byte[] packet, int length, uint sequenceNumber);

		/// <summary>
		/// Reads what hides the packet length from the first count bytes.
		/// </summary>
		public abstract int DecryptHeader(byte[] buffer, int offset, int count);

		/// <summary>
		/// The whole wire length of the packet, MAC included.
		/// </summary>
		public abstract int GetPacketLength(byte[] buffer, int offset, int header);

		/// <summary>
		/// Checks and decrypts a whole packet in place and returns its packet length.
		/// </summary>
		protected abstract int Open(byte[] buffer, int offset, int count, uint sequenceNumber);

		/// <summary>
		/// Checks, decrypts and decompresses one packet and gives its payload.
		/// </summary>
		public int Unprotect(ArraySegment<byte> packet, out byte[] payload)
		{
			int packetLength = Open(packet.Array, packet.Offset, packet.Count, sequence);
			lastSequence = (int)sequence;
			sequence++;
			int padding = packet.Array[packet.Offset + 4];
			int length = packetLength - padding - 1;
			if (padding < 4 || length < 0)
				throw new SshException(true, DisconnectReason.ProtocolError, "Invalid packet padding.");
			payload = new byte[length];
			Buffer.BlockCopy(packet.Array, packet.Offset + 5, payload, 0, length);
			if (decompressor != null)
			{
				decompressorInput.Add(payload);
				MemoryStream output = new MemoryStream();
				decompressor.CopyTo(output);
				payload = output.ToArray();
			}
			return payload.Length;
		}

		protected static int ReadLength(byte[] buffer, int offset)
		{
			return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
		}

		protected static SshException MacError()
		{
			return new SshException(true, DisconnectReason.ProtocolError, "Message authentication code is not valid.");
		}

		/// <summary>
		/// The compressed bytes received so far, read by the decompressor.
		/// </summary>
		private class InputQueue : Stream
		{
			private byte[] data = new byte[0];
			private int position;

			public void Add(byte[] bytes)
			{
				data = bytes;
				position = 0;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int n = Math.Min(count, data.Length - position);
				Buffer.BlockCopy(data, position, buffer, offset, n);
				position += n;
				return n;
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
			public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		}
	}

	/// <summary>
	/// No encryption and no MAC, as before the first NEWKEYS.
	/// </summary>
	internal class NoneProtector : PacketProtector
	{
		public NoneProtector()
			: base(null, 8, false)
		{
		}

		public override int HeaderSize { get { return 4; } }

		protected override int Seal(byte[] packet, int length, uint sequenceNumber)
		{
			return length;
		}

		public override int DecryptHeader(byte[] buffer, int offset, int count)
		{
			return 4;
		}

		public override int GetPacketLength(byte[] buffer, int offset, int header)
		{
			return 4 + ReadLength(buffer, offset);
		}

		protected override int Open(byte[] buffer, int offset, int count, uint sequenceNumber)
		{
			return ReadLength(buffer, offset);
		}
	}

	/// <summary>
	/// AES in counter mode (RFC 4344) with an HMAC, either over the plain packet or, for the
	/// -etm@openssh.com MACs, over the encrypted one.
	/// </summary>
	internal class CtrProtector : PacketProtector
	{
		private readonly ICryptoTransform aes;
		private readonly byte[] counter;
		private readonly byte[] keyStream = new byte[16];
		private int keyStreamUsed = 16;
		private readonly MacAlgorithm mac;

		public CtrProtector(PacketProtector previous, byte[] key, byte[] iv, MacAlgorithm mac)
			: base(previous, 16, mac.IsEncryptThenMac)
		{
			using (Aes cipher = Aes.Create())
			{
				cipher.Key = key;
				cipher.Mode = CipherMode.ECB;
				cipher.Padding = PaddingMode.None;
				aes = cipher.CreateEncryptor();
			}
			counter = (byte[])iv.Clone();
			this.mac = mac;
		}

		public override int HeaderSize { get { return mac.IsEncryptThenMac ? 4 : 16; } }

		private void Transform(byte[] buffer, int offset, int count)
		{
			for (int i = 0; i < count; i++)
			{
				if (keyStreamUsed == 16)
				{
					aes.TransformBlock(counter, 0, 16, keyStream, 0);
					for (int j = 15; j >= 0 && ++counter[j] == 0; j--)
					{
					}
					keyStreamUsed = 0;
				}
				buffer[offset + i] ^= keyStream[keyStreamUsed++];
			}
		}

		protected override int Seal(byte[] packet, int length, uint sequenceNumber)
		{
			if (mac.IsEncryptThenMac)
			{
				Transform(packet, 4, length - 4);
				mac.Compute(sequenceNumber, packet, 0, length, packet, length);
			}
			else
			{
				mac.Compute(sequenceNumber, packet, 0, length, packet, length);
				Transform(packet, 0, length);
			}
			return length + mac.Length;
		}

		public override int DecryptHeader(byte[] buffer, int offset, int count)
		{
			if (mac.IsEncryptThenMac)
				return 4;
			Transform(buffer, offset, 16);
			return 16;
		}

		public override int GetPacketLength(byte[] buffer, int offset, int header)
		{
			return 4 + ReadLength(buffer, offset) + mac.Length;
		}

		protected override int Open(byte[] buffer, int offset, int count, uint sequenceNumber)
		{
			int length = count - mac.Length;
			byte[] expected = new byte[mac.Length];
			if (mac.IsEncryptThenMac)
			{
				mac.Compute(sequenceNumber, buffer, offset, length, expected, 0);
				if (!CryptographicOperations.FixedTimeEquals(expected, buffer.AsSpan(offset + length, mac.Length)))
					throw MacError();
				Transform(buffer, offset + 4, length - 4);
			}
			else
			{
				Transform(buffer, offset + 16, length - 16);
				mac.Compute(sequenceNumber, buffer, offset, length, expected, 0);
				if (!CryptographicOperations.FixedTimeEquals(expected, buffer.AsSpan(offset + length, mac.Length)))
					throw MacError();
			}
			return length - 4;
		}
	}

	/// <summary>
	/// AES-GCM as aes128-gcm@openssh.com and aes256-gcm@openssh.com (RFC 5647 §7): the packet
	/// length is authenticated but not encrypted, and the nonce counter moves on per packet.
	/// </summary>
	internal class GcmProtector : PacketProtector
	{
		private readonly AesGcm aes;
		private readonly byte[] nonce;

		public GcmProtector(PacketProtector previous, byte[] key, byte[] iv)
			: base(previous, 16, true)
		{
			aes = new AesGcm(key, 16);
			nonce = (byte[])iv.Clone();
		}

		public override int HeaderSize { get { return 4; } }

		private void NextNonce()
		{
			for (int j = 11; j >= 4 && ++nonce[j] == 0; j--)
			{
			}
		}

		protected override int Seal(byte[] packet, int length, uint sequenceNumber)
		{
			byte[] plain = packet.AsSpan(4, length - 4).ToArray();
			aes.Encrypt(nonce, plain, packet.AsSpan(4, length - 4), packet.AsSpan(length, 16), packet.AsSpan(0, 4));
			NextNonce();
			return length + 16;
		}

		public override int DecryptHeader(byte[] buffer, int offset, int count)
		{
			return 4;
		}

		public override int GetPacketLength(byte[] buffer, int offset, int header)
		{
			return 4 + ReadLength(buffer, offset) + 16;
		}

		protected override int Open(byte[] buffer, int offset, int count, uint sequenceNumber)
		{
			int length = count - 16;
			byte[] encrypted = buffer.AsSpan(offset + 4, length - 4).ToArray();
			try
			{
				aes.Decrypt(nonce, encrypted, buffer.AsSpan(offset + length, 16), buffer.AsSpan(offset + 4, length - 4), buffer.AsSpan(offset, 4));
			}
			catch (AuthenticationTagMismatchException)
			{
				throw MacError();
			}
			NextNonce();
			return length - 4;
		}
	}

	/// <summary>
	/// chacha20-poly1305@openssh.com: K_2 (the first 32 key bytes) encrypts the payload and makes
	/// the Poly1305 key, K_1 (the last 32) encrypts the packet length; the nonce is the sequence
	/// number.
	/// </summary>
	internal class ChaChaProtector : PacketProtector
	{
		private readonly byte[] payloadKey;
		private readonly byte[] lengthKey;
		private int pendingLength;

		public ChaChaProtector(PacketProtector previous, byte[] key)
			: base(previous, 8, true)
		{
			payloadKey = key.AsSpan(0, 32).ToArray();
			lengthKey = key.AsSpan(32, 32).ToArray();
		}

		public override int HeaderSize { get { return 4; } }

		private static ChaChaEngine Start(byte[] key, uint sequenceNumber)
		{
			byte[] nonce = new byte[8];
			SshEncoding.WriteInt32(nonce, 4, (int)sequenceNumber);
			ChaChaEngine engine = new ChaChaEngine(20);
			engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
			return engine;
		}

		/// <summary>
		/// Starts the payload cipher: block 0 gives the Poly1305 key, the payload begins at
		/// block 1.
		/// </summary>
		private ChaChaEngine StartPayload(uint sequenceNumber, out byte[] polyKey)
		{
			ChaChaEngine engine = Start(payloadKey, sequenceNumber);
			byte[] block = new byte[64];
			engine.ProcessBytes(block, 0, 64, block, 0);
			polyKey = block.AsSpan(0, 32).ToArray();
			return engine;
		}

		private static byte[] Tag(byte[] polyKey, byte[] data, int offset, int count)
		{
			Poly1305 poly = new Poly1305();
			poly.Init(new KeyParameter(polyKey));
			poly.BlockUpdate(data, offset, count);
			byte[] tag = new byte[16];
			poly.DoFinal(tag, 0);
			return tag;
		}

		protected override int Seal(byte[] packet, int length, uint sequenceNumber)
		{
			Start(lengthKey, sequenceNumber).ProcessBytes(packet, 0, 4, packet, 0);
			byte[] polyKey;
			StartPayload(sequenceNumber, out polyKey).ProcessBytes(packet, 4, length - 4, packet, 4);
			Buffer.BlockCopy(Tag(polyKey, packet, 0, length), 0, packet, length, 16);
			return length + 16;
		}

		public override int DecryptHeader(byte[] buffer, int offset, int count)
		{
			byte[] length = new byte[4];
			Start(lengthKey, NextSequence).ProcessBytes(buffer, offset, 4, length, 0);
			pendingLength = ReadLength(length, 0);
			return 4;
		}

		public override int GetPacketLength(byte[] buffer, int offset, int header)
		{
			return 4 + pendingLength + 16;
		}

		protected override int Open(byte[] buffer, int offset, int count, uint sequenceNumber)
		{
			int length = count - 16;
			byte[] polyKey;
			ChaChaEngine engine = StartPayload(sequenceNumber, out polyKey);
			if (!CryptographicOperations.FixedTimeEquals(Tag(polyKey, buffer, offset, length), buffer.AsSpan(offset + length, 16)))
				throw MacError();
			SshEncoding.WriteInt32(buffer, offset, pendingLength);
			engine.ProcessBytes(buffer, offset + 4, length - 4, buffer, offset + 4);
			return pendingLength;
		}
	}
}
