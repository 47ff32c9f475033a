using System.Net;
using Rebex.Security.Authentication;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// The algorithms a server offers and the objects that serve them.
	/// </summary>
	internal interface bvsai
	{
		string[] ulipy(string clientVersion);
		string[] ayfhk();
		string[] sixpq();
		string[] uqdwk(string clientVersion);
		string[] bfydl();

		/// <summary>
		/// The SSH_MSG_EXT_INFO extensions, as alternating names and values.
		/// </summary>
		string[] nfwti();

		byamo cmkgx(string cipher, bool encrypt);
		lvxwv aispb(string mac);
		HashingAlgorithm clpuf(string keyExchange);
		int? vxtib(string compression);
		sdcih dbncp(string hostKeyAlgorithm);

		int[] krxwh();
		bool mccir(int keySize, out DiffieHellmanParameters parameters);
	}

	/// <summary>
	/// What one transport asks of the server that accepted it.
	/// </summary>
	internal interface kpqja
	{
		bool uesnj { get; }

		bvsai mahdd();

		wxhvw nimyi(cbriu session, EndPoint remoteEndPoint, string serviceName, string userName);
	}

	/// <summary>
	/// A host key for one host key algorithm.
	/// </summary>
	internal interface sdcih
	{
		/// <summary>
		/// The public key blob, K_S.
		/// </summary>
		byte[] jpphk();

		/// <summary>
		/// The signature blob of the exchange hash.
		/// </summary>
		byte[] ckflr(byte[] hash);
	}

	/// <summary>
	/// Gives the SSPI context that GSS-API key exchange runs through.
	/// </summary>
	internal interface xdyiq
	{
		SspiAuthentication xkcdo();
	}

	/// <summary>
	/// Named options.
	/// </summary>
	internal interface snqpe
	{
		object nrozt(string name);
		void jpgar(string name, object value);
	}
}
