/*
 * Records, for one session, which key exchange, host key, ciphers, MACs, compression and strict
 * key exchange were agreed, and keeps only a one-line text of them. The object is immutable and
 * exposes nothing but that text through ToString. The static helpers turn negotiated algorithm
 * names into enum kinds: key exchange names get their hash, key-size range and group, and host key
 * names are looked up through SshPublicKey.
 */
using ojexk;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// The algorithms a session negotiated.
	/// </summary>
	public class SshCipher
	{
		/// <summary>
		/// Built once in the constructor; ToString returns it unchanged.
		/// </summary>
		private readonly string summary;

		internal SshCipher(MacAlgorithm serverToClientMac, MacAlgorithm clientToServerMac, CipherServer serverToClientCipher, CipherServer clientToServerCipher,
			SshKeyExchangeAlgorithm keyExchange, string keyExchangeName, SshHostKeyAlgorithm hostKey, string hostKeyName,
			bool serverToClientCompression, bool clientToServerCompression, bool strictKeyExchange)
		{
			// Each pair lists client-to-server first; a null MAC prints as "aead", and one ",
			// zlib" appears if either direction compresses. For example, "curve25519-sha256" and
			// "ssh-ed25519" with null MACs, no compression and strict set give "curve25519-sha256,
			// ssh-ed25519, C/S, aead/aead, strict", where C and S are the ciphers' own text.
			summary = Invariant.Format("{0}, {1}, {2}/{3}, {4}/{5}{6}{7}", keyExchangeName, hostKeyName,
				clientToServerCipher, serverToClientCipher,
				(object)clientToServerMac ?? "aead", (object)serverToClientMac ?? "aead",
				clientToServerCompression || serverToClientCompression ? ", zlib" : "",
				strictKeyExchange ? ", strict" : "");
		}

		private SshCipher()
		{
			summary = "none";
		}

		/// <summary>
		/// Before the first key exchange.
		/// </summary>
		private static readonly SshCipher empty = new SshCipher();

		/// <summary>
		/// Every call returns the same shared instance, whose text is "none".
		/// </summary>
		public static SshCipher Empty
		{
			get { return empty; }
		}

		/// <summary>
		/// The kind of a key exchange method, its exchange hash, the key sizes it allows and its
		/// group or curve.
		/// </summary>
		internal static SshKeyExchangeAlgorithm GetKeyExchangeAlgorithm(string name, out HashingAlgorithmId hash, out int minimumKeySize, out int maximumKeySize, out string group)
		{
			// Names ending in sha1 get SHA1; names ending in sha512, or "ecdh-sha2-nistp521", get
			// SHA512; "ecdh-sha2-nistp384" gets SHA384; everything else, such as
			// "curve25519-sha256" or "ecdh-sha2-nistp256", gets SHA256.
			hash = name.EndsWith("sha1") ? HashingAlgorithmId.SHA1 : name.EndsWith("sha512") || name == "ecdh-sha2-nistp521" ? HashingAlgorithmId.SHA512 : name == "ecdh-sha2-nistp384" ? HashingAlgorithmId.SHA384 : HashingAlgorithmId.SHA256;
			minimumKeySize = 0;
			maximumKeySize = 0;
			group = null;
			if (name.StartsWith("curve25519"))
			{
				minimumKeySize = maximumKeySize = 256;
				group = "1.3.101.110";
				return SshKeyExchangeAlgorithm.Curve25519;
			}
			if (name.StartsWith("ecdh-sha2-"))
			{
				group = name.Substring("ecdh-sha2-".Length);
				minimumKeySize = maximumKeySize = group == "nistp384" ? 384 : group == "nistp521" ? 521 : 256;
				return SshKeyExchangeAlgorithm.EllipticCurveDiffieHellman;
			}
			// This test must come before the plain "diffie-hellman-group" prefix below, which
			// would also match these names.
			if (name.StartsWith("diffie-hellman-group-exchange-"))
			{
				minimumKeySize = 1024;
				maximumKeySize = 8192;
				return SshKeyExchangeAlgorithm.DiffieHellmanGroupExchange;
			}
			if (name.StartsWith("diffie-hellman-group"))
			{
				// The group is the text between the prefix and the next dash. For
				// "diffie-hellman-group14-sha256", 20 characters of prefix and a dash at index 22
				// give "14", so both sizes become 2048. A group not in the switch leaves both
				// sizes 0, and a name with no dash after the number makes Substring throw.
				group = name.Substring("diffie-hellman-group".Length, name.IndexOf('-', "diffie-hellman-group".Length) - "diffie-hellman-group".Length);
				switch (group)
				{
					case "1": minimumKeySize = 1024; break;
					case "14": minimumKeySize = 2048; break;
					case "15": minimumKeySize = 3072; break;
					case "16": minimumKeySize = 4096; break;
					case "17": minimumKeySize = 6144; break;
					case "18": minimumKeySize = 8192; break;
				}
				maximumKeySize = minimumKeySize;
				return SshKeyExchangeAlgorithm.DiffieHellman;
			}
			// Unknown names return None with both sizes 0 and a null group.
			return SshKeyExchangeAlgorithm.None;
		}

		internal static SshHostKeyAlgorithm GetHostKeyAlgorithm(string name)
		{
			// Uses SshPublicKey's name table, so unknown or X.509 names give None.
			return SshPublicKey.GetKeyAlgorithm(name);
		}

		public override string ToString()
		{
			return summary;
		}
	}
}
