using System;

namespace Rebex.Net
{
	/// <summary>
	/// Kinds of SSH host and user keys.
	/// </summary>
	[Flags]
	public enum SshHostKeyAlgorithm
	{
		None = 0,
		RSA = 1,
		DSS = 2,
		DSA = DSS,
		ECDsaNistP256 = 4,
		ECDsaNistP384 = 8,
		ECDsaNistP521 = 16,
		ED25519 = 32,
		ECDsaSecp256k1 = 64,
		Certificate = 0x1000,
	}

	/// <summary>
	/// Kinds of SSH key exchange.
	/// </summary>
	public enum SshKeyExchangeAlgorithm
	{
		None = 0,
		DiffieHellman,
		DiffieHellmanGroupExchange,
		EllipticCurveDiffieHellman,
		Curve25519,
	}

	/// <summary>
	/// SSH user authentication methods.
	/// </summary>
	[Flags]
	public enum SshAuthenticationMethod
	{
		None = 0,
		Password = 1,
		KeyboardInteractive = 2,
		PublicKey = 4,
		GssapiWithMic = 8,
		Any = Password | KeyboardInteractive | PublicKey,
	}
}
