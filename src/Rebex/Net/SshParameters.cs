using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	/// The algorithms and limits an SSH server offers.
	/// </summary>
	public class SshParameters
	{
		public SshParameters()
		{
			MinimumDiffieHellmanKeySize = 2048;
			UseStrictKeyExchange = true;
			Compression = true;
			CompressionLevel = 6;
			AuthenticationMethods = SshAuthenticationMethod.Any;
		}

		/// <summary>
		/// The smallest Diffie-Hellman group, in bits, that group exchange hands out.
		/// </summary>
		public int MinimumDiffieHellmanKeySize { get; set; }

		/// <summary>
		/// Whether the server offers strict key exchange (kex-strict-s-v00@openssh.com).
		/// </summary>
		public bool UseStrictKeyExchange { get; set; }

		/// <summary>
		/// Whether zlib compression is offered besides none.
		/// </summary>
		public bool Compression { get; set; }

		/// <summary>
		/// The zlib level (0 to 9) of what the server sends.
		/// </summary>
		public int? CompressionLevel { get; set; }

		/// <summary>
		/// The SSH authentication methods the server offers.
		/// </summary>
		public SshAuthenticationMethod AuthenticationMethods { get; set; }

		/// <summary>
		/// The version line this side sends (RFC 4253 §4.2).
		/// </summary>
		internal static string GetVersionString()
		{
			return "SSH-2.0-Security_1.0";
		}

		internal string[] GetKeyExchangeAlgorithms(string clientVersion)
		{
			List<string> list = new List<string>
			{
				"curve25519-sha256", "curve25519-sha256@libssh.org",
				"ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "ecdh-sha2-nistp521", "ecdh-sha2-1.3.132.0.10",
				"diffie-hellman-group-exchange-sha256",
				"diffie-hellman-group16-sha512", "diffie-hellman-group18-sha512", "diffie-hellman-group14-sha256",
				"diffie-hellman-group15-sha512", "diffie-hellman-group17-sha512",
				"diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1", "diffie-hellman-group1-sha1",
				"ext-info-s",
			};
			if (UseStrictKeyExchange)
				list.Add("kex-strict-s-v00@openssh.com");
			return list.ToArray();
		}

		internal string[] GetCipherAlgorithms(string keyExchangeAlgorithm)
		{
			return new string[] { "chacha20-poly1305@openssh.com", "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "aes256-ctr", "aes192-ctr", "aes128-ctr" };
		}

		internal string[] GetMacAlgorithms()
		{
			return new string[] { "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com", "hmac-sha1-etm@openssh.com", "hmac-sha2-256", "hmac-sha2-512", "hmac-sha1" };
		}

		/// <summary>
		/// The signature algorithms accepted for user keys.
		/// </summary>
		internal string[] GetPublicKeyAlgorithms(bool certificates, string algorithm)
		{
			return new string[] { "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa", "ssh-dss" };
		}

		/// <summary>
		/// The host key algorithms that the installed keys can serve.
		/// </summary>
		internal string[] GetHostKeyAlgorithms(SshHostKeyAlgorithm keys, SshHostKeyAlgorithm certificateKeys, int rsaKeySize)
		{
			List<string> list = new List<string>();
			if ((keys & SshHostKeyAlgorithm.ED25519) != 0)
				list.Add("ssh-ed25519");
			if ((keys & SshHostKeyAlgorithm.ECDsaNistP256) != 0)
				list.Add("ecdsa-sha2-nistp256");
			if ((keys & SshHostKeyAlgorithm.ECDsaNistP384) != 0)
				list.Add("ecdsa-sha2-nistp384");
			if ((keys & SshHostKeyAlgorithm.ECDsaNistP521) != 0)
				list.Add("ecdsa-sha2-nistp521");
			if ((keys & SshHostKeyAlgorithm.ECDsaSecp256k1) != 0)
				list.Add("ecdsa-sha2-1.3.132.0.10");
			if ((keys & SshHostKeyAlgorithm.RSA) != 0)
			{
				list.Add("rsa-sha2-512");
				list.Add("rsa-sha2-256");
				list.Add("ssh-rsa");
			}
			if ((keys & SshHostKeyAlgorithm.DSS) != 0)
				list.Add("ssh-dss");
			return list.ToArray();
		}
	}
}
