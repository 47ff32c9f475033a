using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// The cipher negotiated for one direction: aes128/192/256-ctr, aes128/256-gcm@openssh.com or
	/// chacha20-poly1305@openssh.com. It takes its IV and key from the key exchange and then
	/// makes the packet protector.
	/// </summary>
	internal class CipherServer
	{
		private readonly string name;
		private readonly int keyLength;
		private readonly int ivLength;
		private readonly bool aead;
		private byte[] iv;
		private byte[] key;

		public CipherServer(string name, bool encrypt, SshParameters parameters)
		{
			this.name = name;
			switch (name)
			{
				case "aes128-ctr": keyLength = 16; ivLength = 16; break;
				case "aes192-ctr": keyLength = 24; ivLength = 16; break;
				case "aes256-ctr": keyLength = 32; ivLength = 16; break;
				case "aes128-gcm@openssh.com": keyLength = 16; ivLength = 12; aead = true; break;
				case "aes256-gcm@openssh.com": keyLength = 32; ivLength = 12; aead = true; break;
				case "chacha20-poly1305@openssh.com": keyLength = 64; ivLength = 0; aead = true; break;
				default: throw new NotSupportedException("Unsupported cipher '" + name + "'.");
			}
		}

		/// <summary>
		/// The cipher authenticates the packets itself, so no MAC is negotiated for it.
		/// </summary>
		public bool IsAead
		{
			get { return aead; }
		}

		public int IvLength
		{
			get { return ivLength; }
		}

		public int KeyLength
		{
			get { return keyLength; }
		}

		public void SetIV(byte[] iv)
		{
			this.iv = iv;
		}

		public void SetKey(byte[] key)
		{
			this.key = key;
		}

		private PacketProtector Create(PacketProtector previous, MacAlgorithm mac)
		{
			if (name.StartsWith("chacha20", StringComparison.Ordinal))
				return new ChaChaProtector(previous, key);
			if (aead)
				return new GcmProtector(previous, key, iv);
			return new CtrProtector(previous, key, iv, mac);
		}

		/// <summary>
		/// The protector for outgoing packets, compressed at the given zlib level unless it is
		/// null.
		/// </summary>
		public PacketProtector CreateEncryptor(PacketProtector previous, MacAlgorithm mac, int? compressionLevel)
		{
			PacketProtector protector = Create(previous, mac);
			if (compressionLevel != null)
				protector.SetCompression(compressionLevel.Value);
			return protector;
		}

		/// <summary>
		/// The protector for incoming packets.
		/// </summary>
		public PacketProtector CreateDecryptor(PacketProtector previous, MacAlgorithm mac, bool decompress)
		{
			PacketProtector protector = Create(previous, mac);
			if (decompress)
				protector.SetDecompression();
			return protector;
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// The HMAC negotiated for one direction (RFC 4253 §6.4, RFC 6668), or its -etm@openssh.com
	/// form, which authenticates the encrypted packet.
	/// </summary>
	internal class MacAlgorithm
	{
		private readonly string name;
		private readonly HashAlgorithmName hash;
		private readonly int length;
		private IncrementalHash hmac;

		public MacAlgorithm(string name)
		{
			this.name = name;
			IsEncryptThenMac = name.EndsWith("-etm@openssh.com", StringComparison.Ordinal);
			switch (IsEncryptThenMac ? name.Substring(0, name.Length - "-etm@openssh.com".Length) : name)
			{
				case "hmac-sha1": hash = HashAlgorithmName.SHA1; length = 20; break;
				case "hmac-sha2-256": hash = HashAlgorithmName.SHA256; length = 32; break;
				case "hmac-sha2-512": hash = HashAlgorithmName.SHA512; length = 64; break;
				default: throw new NotSupportedException("Unsupported MAC '" + name + "'.");
			}
		}

		internal bool IsEncryptThenMac { get; private set; }

		internal int Length
		{
			get { return length; }
		}

		public int KeyLength
		{
			get { return length; }
		}

		public byte[] Key { get; set; }

		/// <summary>
		/// MAC(key, sequence_number || data) into output.
		/// </summary>
		internal void Compute(uint sequenceNumber, byte[] data, int offset, int count, byte[] output, int outputOffset)
		{
			if (hmac == null)
				hmac = IncrementalHash.CreateHMAC(hash, Key);
			byte[] sequence = new byte[4];
			SshEncoding.WriteInt32(sequence, 0, (int)sequenceNumber);
			hmac.AppendData(sequence);
			hmac.AppendData(data, offset, count);
			hmac.GetHashAndReset(output.AsSpan(outputOffset, length));
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// The exchange hash function together with the shared secret K, already encoded as an
	/// mpint.
	/// </summary>
	internal class KeyExchangeSecret
	{
		public KeyExchangeSecret(HashingAlgorithmId algorithm, byte[] encodedSecret)
		{
			Algorithm = algorithm;
			Secret = encodedSecret;
		}

		internal HashingAlgorithmId Algorithm { get; private set; }

		internal byte[] Secret { get; private set; }
	}

	/// <summary>
	/// Key derivation (RFC 4253 §7.2): HASH(K || H || letter || session_id), extended by
	/// HASH(K || H || K1 || ... ) until long enough.
	/// </summary>
	internal class KeyDerivation
	{
		private readonly KeyExchangeSecret secret;
		private readonly byte[] exchangeHash;
		private readonly byte[] sessionId;

		public KeyDerivation(KeyExchangeSecret secret, byte[] exchangeHash, byte[] sessionId)
		{
			this.secret = secret;
			this.exchangeHash = exchangeHash;
			this.sessionId = sessionId;
		}

		public byte[] DeriveKey(char letter, int length)
		{
			HashAlgorithmName name = HashingAlgorithm.GetName(secret.Algorithm);
			MemoryStream key = new MemoryStream();
			using (IncrementalHash hash = IncrementalHash.CreateHash(name))
			{
				hash.AppendData(secret.Secret);
				hash.AppendData(exchangeHash);
				hash.AppendData(new byte[] { (byte)letter });
				hash.AppendData(sessionId);
				key.Write(hash.GetHashAndReset());
				while (key.Length < length)
				{
					hash.AppendData(secret.Secret);
					hash.AppendData(exchangeHash);
					hash.AppendData(key.ToArray());
					key.Write(hash.GetHashAndReset());
				}
			}
			byte[] result = new byte[length];
			Array.Copy(key.ToArray(), result, length);
			return result;
		}
	}
}
