/*
 * Unit tests for the SSH transport rules in ojexk, building the library types directly with no
 * socket. They cover algorithm choice from two KEXINIT messages and exact re-serialisation of a
 * parsed KEXINIT. They also cover the mpint and name-list encodings, key derivation, and the
 * packet protectors that seal and open packets. Expected values are worked out from RFC 4251 and
 * RFC 4253.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using ojexk;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
	public class TransportRulesTests
	{
		private static KexInitMessage Init(string[] keyExchange, string[] ciphers)
		{
			return new KexInitMessage(keyExchange, ciphers, new[] { "hmac-sha2-256" }, new[] { "ssh-ed25519" }, new[] { "none" });
		}

		[Fact]
		public void KexInitChoiceFollowsTheClientAndSkipsMarkers()
		{
			// The server lists group14 first but the client lists curve25519 first, and the
			// expected picks follow the client's order. The ext-info and kex-strict markers are
			// not algorithms: ext-info-c heads both lists yet is not chosen.
			KexInitMessage server = Init(new[] { "ext-info-c", "diffie-hellman-group14-sha256", "curve25519-sha256", "kex-strict-s-v00@openssh.com" }, new[] { "aes128-ctr", "aes256-ctr" });
			KexInitMessage client = Init(new[] { "ext-info-c", "kex-strict-c-v00@openssh.com", "curve25519-sha256", "diffie-hellman-group14-sha256" }, new[] { "aes256-ctr", "aes128-ctr" });
			Assert.Equal("curve25519-sha256", server.ChooseKeyExchange(client));
			Assert.Equal("aes256-ctr", server.ChooseCipherClientToServer(client));
			Assert.True(server.WantsExtInfo(client));
			Assert.True(server.BothOfferStrictKeyExchange(client));
			// This message shares no algorithm and carries no marker, so every choice is null and
			// both checks are false.
			KexInitMessage other = Init(new[] { "ecdh-sha2-nistp256" }, new[] { "aes128-cbc" });
			Assert.Null(server.ChooseKeyExchange(other));
			Assert.Null(server.ChooseCipherClientToServer(other));
			Assert.False(server.WantsExtInfo(other));
			Assert.False(server.BothOfferStrictKeyExchange(other));
		}

		[Fact]
		public void ParsedKexInitKeepsItsBytesForTheExchangeHash()
		{
			KexInitMessage sent = Init(new[] { "curve25519-sha256" }, new[] { "aes128-ctr" });
			SshBuffer first = new SshBuffer();
			first.WriteMessage(sent);
			SshBuffer reader = new SshBuffer(first.ToArray());
			// Skips the message-type byte that WriteMessage wrote first, since the parsing
			// constructor starts at the fields.
			reader.ReadByte();
			SshBuffer second = new SshBuffer();
			second.WriteMessage(new KexInitMessage(reader));
			// Byte-for-byte equality matters because the exchange hash covers the peer's KEXINIT
			// as received.
			Assert.Equal(first.ToArray(), second.ToArray());
		}

		private static string Hex(Action<SshBuffer> write)
		{
			SshBuffer writer = new SshBuffer();
			write(writer);
			return Convert.ToHexString(writer.ToArray());
		}

		/// <summary>
		/// The examples of RFC 4251 §5.
		/// </summary>
		[Fact]
		public void MpintAndNameListEncodeAsRfc4251Shows()
		{
			// Zero encodes as an empty string whether given no bytes or only zero bytes, which are
			// stripped.
			Assert.Equal("00000000", Hex(w => w.WriteMpint(new byte[0])));
			Assert.Equal("00000000", Hex(w => w.WriteMpint(new byte[] { 0, 0 })));
			Assert.Equal("0000000809A378F9B2E332A7", Hex(w => w.WriteMpint(Convert.FromHexString("09A378F9B2E332A7"))));
			// 0x80 has its top bit set, so a zero byte is prepended to keep the value positive:
			// length 2, bytes 00 80.
			Assert.Equal("000000020080", Hex(w => w.WriteMpint(new byte[] { 0x80 })));
			Assert.Equal("00000000", Hex(w => w.WriteNameList(new string[0])));
			Assert.Equal("000000047A6C6962", Hex(w => w.WriteNameList(new[] { "zlib" })));
			Assert.Equal("000000097A6C69622C6E6F6E65", Hex(w => w.WriteNameList(new[] { "zlib", "none" })));
			Assert.Equal(new[] { "zlib", "none" }, new SshBuffer(Convert.FromHexString("000000097A6C69622C6E6F6E65")).ReadNameList());
			// The length prefix claims 9 bytes but none follow, so reading must throw rather than
			// run past the end.
			Assert.Throws<MalformedDataException>(() => new SshBuffer(Convert.FromHexString("00000009")).ReadUtf8String());
		}

		/// <summary>
		/// RFC 4253 §7.2: HASH(K || H || letter || session_id), extended by HASH(K || H || K1).
		/// </summary>
		[Fact]
		public void KeyDerivationGivesEachLetterItsOwnKey()
		{
			// 0x81 has its top bit set, so the mpint gains a leading zero: 00000004 00 81 02 03,
			// as the last assertion checks. K enters every hash in this encoded form.
			byte[] k = SshEncoding.EncodeMpint(new byte[] { 0x81, 2, 3 });
			byte[] h = SHA256.HashData(new byte[] { 1 });
			byte[] session = SHA256.HashData(new byte[] { 2 });
			KeyDerivation derivation = new KeyDerivation(new KeyExchangeSecret(HashingAlgorithmId.SHA256, k), h, session);
			foreach (char letter in "ABCDEF")
			{
				// 40 bytes exceeds one 32-byte SHA-256 output. The expected key is therefore the
				// first block followed by 8 bytes of a second block, which hashes K, H and the
				// first block.
				byte[] first = SHA256.HashData(Concat(k, h, new[] { (byte)letter }, session));
				byte[] second = SHA256.HashData(Concat(k, h, first));
				Assert.Equal(Concat(first, second).AsSpan(0, 40).ToArray(), derivation.DeriveKey(letter, 40));
			}
			Assert.Equal("0000000400810203", Convert.ToHexString(k));
		}

		private static byte[] Concat(params byte[][] parts)
		{
			// Appends each part in turn by growing the array; it builds the expected hash inputs.
			byte[] all = new byte[0];
			foreach (byte[] part in parts)
			{
				int at = all.Length;
				Array.Resize(ref all, at + part.Length);
				part.CopyTo(all, at);
			}
			return all;
		}

		/// <summary>
		/// Rows cover no protection, CTR with a separate MAC, CTR with an encrypt-then-MAC, and the
		/// two AEAD ciphers with no MAC; the last row also turns on compression.
		/// </summary>
		[Theory]
		[InlineData(null, null, false)]
		[InlineData("aes128-ctr", "hmac-sha2-256", false)]
		[InlineData("aes256-ctr", "hmac-sha2-512-etm@openssh.com", false)]
		[InlineData("aes256-gcm@openssh.com", null, false)]
		[InlineData("chacha20-poly1305@openssh.com", null, true)]
		public void APacketSealedOneWayOpensTheOtherAndNotAfterTampering(string cipher, string mac, bool compress)
		{
			PacketProtector sender = Protector(cipher, mac, true, compress);
			PacketProtector receiver = Protector(cipher, mac, false, compress);
			// Two rounds with different lengths show the receiver's sequence advancing:
			// LastSequence is 0 after the first packet and 1 after the second.
			for (int round = 0; round < 2; round++)
			{
				byte[] payload = RandomNumberGenerator.GetBytes(100 + round);
				byte[] wire = new byte[400];
				int length = sender.Protect(payload, payload.Length, wire);
				Assert.Equal(payload, Open(receiver, wire, length));
				Assert.Equal(round, receiver.LastSequence);
			}
			// The none protector has no key, so tampering is only tested for the cipher rows.
			if (cipher == null)
				return;
			byte[] last = RandomNumberGenerator.GetBytes(50);
			byte[] tampered = new byte[400];
			int size = sender.Protect(last, last.Length, tampered);
			// Flips one bit near the end of the packet, in data the cipher or MAC covers, so
			// opening must throw.
			tampered[size - 20] ^= 1;
			Assert.ThrowsAny<Exception>(() => Open(receiver, tampered, size));
		}

		private static PacketProtector Protector(string cipher, string mac, bool outgoing, bool compress)
		{
			// Both ends get identical IV and key arrays sized from IvLength and KeyLength, so what
			// one seals the other can open.
			if (cipher == null)
				return new NoneProtector();
			CipherServer algorithm = new CipherServer(cipher, outgoing, new SshParameters());
			algorithm.SetIV(new byte[algorithm.IvLength]);
			algorithm.SetKey(new byte[algorithm.KeyLength]);
			MacAlgorithm authentication = mac == null ? null : new MacAlgorithm(mac) { Key = new byte[32] };
			// Compression is requested with a level of 6 when sending and with a flag when
			// receiving.
			return outgoing ? algorithm.CreateEncryptor(new NoneProtector(), authentication, compress ? 6 : default(int?)) : algorithm.CreateDecryptor(new NoneProtector(), authentication, compress);
		}

		private static byte[] Open(PacketProtector receiver, byte[] wire, int length)
		{
			// Follows the receive path: decrypt the header block, check that the packet length
			// read from it matches what was sent, then unprotect the whole packet to get the
			// payload buffer and its byte count.
			int header = receiver.DecryptHeader(wire, 0, receiver.HeaderSize);
			Assert.Equal(length, receiver.GetPacketLength(wire, 0, header));
			byte[] payload;
			int count = receiver.Unprotect(new ArraySegment<byte>(wire, 0, length), out payload);
			return payload.AsSpan(0, count).ToArray();
		}
	}
}
