using System.Net;
using Rebex.Security.Authentication;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// The algorithms a server offers and the objects that serve them.
	/// </summary>
	internal interface IServerAlgorithms
	{
		string[] GetKeyExchangeAlgorithms(string clientVersion);
		string[] GetCipherAlgorithms();
		string[] GetMacAlgorithms();
		string[] GetHostIdentitiesAlgorithms(string clientVersion);
		string[] GetCompressionAlgorithms();

		/// <summary>
		/// The SSH_MSG_EXT_INFO extensions, as alternating names and values.
		/// </summary>
		string[] GetExtensions();

		CipherServer GetCipherServer(string cipher, bool encrypt);
		MacAlgorithm GetMac(string mac);
		HashingAlgorithm GetHashingAlgorithm(string keyExchange);
		int? GetCompressionLevel(string compression);
		IPrivateKey GetHostIdentity(string hostKeyAlgorithm);

		int[] GetSupportedKeySizes();
		bool GetDiffieHellmanParameters(int keySize, out DiffieHellmanParameters parameters);
	}

	/// <summary>
	/// What one transport asks of the server that accepted it.
	/// </summary>
	internal interface ISshServerCallbacks
	{
		bool UseStrictKeyExchange { get; }

		IServerAlgorithms GetAlgorithmRestrictions();

		IUserAuthenticationServer CreateAuthenticationServer(SshTransport session, EndPoint remoteEndPoint, string serviceName, string userName);
	}

	/// <summary>
	/// A host key for one host key algorithm.
	/// </summary>
	internal interface IPrivateKey
	{
		/// <summary>
		/// The public key blob, K_S.
		/// </summary>
		byte[] Pack();

		/// <summary>
		/// The signature blob of the exchange hash.
		/// </summary>
		byte[] Sign(byte[] hash);
	}

	/// <summary>
	/// Gives the SSPI context that GSS-API key exchange runs through.
	/// </summary>
	internal interface ISspiProvider
	{
		SspiAuthentication GetSspi();
	}

	/// <summary>
	/// Named options.
	/// </summary>
	internal interface INamedOptions
	{
		object GetOption(string name);
		void SetOption(string name, object value);
	}
}
