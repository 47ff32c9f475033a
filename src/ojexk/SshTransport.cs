/*
 * Server-side SSH transport that defers its configuration to an ISshServerCallbacks provider. The
 * provider decides strict key exchange, supplies algorithm restrictions and host keys, and is
 * handed to the authentication object. Key exchange method objects are chosen by negotiated
 * algorithm name, authentication receives the stored banner, and only the connection service can
 * be created.
 */
using System;
using System.Net.Sockets;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	/// <summary>
	/// SSH worker.
	/// </summary>
	internal class SshTransport : ServerTransport
	{
		/// <summary>
		/// Required; the constructor rejects null, and every key exchange and authentication object
		/// reads from it.
		/// </summary>
		private readonly ISshServerCallbacks provider;

		private int maxAuthenticationAttempts;
		public int MaxAuthenticationAttempts
		{
			get { return maxAuthenticationAttempts; }
			set { maxAuthenticationAttempts = value; }
		}

		private string banner;
		public string Banner
		{
			get { return banner; }
			set { banner = value; }
		}

		internal SshTransport(Socket socket, Type logSourceType, int objectId, int option, ISshServerCallbacks provider)
			: base(socket, logSourceType, objectId, option, ConnectionSide.Server)
		{
			if (socket == null) throw new ArgumentNullException("socket");
			if (provider == null) throw new ArgumentNullException("provider");

			this.provider = provider;
		}

		internal override bool UseStrictKeyExchange
		{
			get { return provider.UseStrictKeyExchange; }
		}

		internal override KeyExchange CreateKeyExchange(string name, bool flag)
		{
			return new KeyExchange(provider.GetAlgorithmRestrictions(), this, ConnectionSide.Server, name, flag);
		}

		internal override KeyExchangeMethod CreateKeyExchangeMethod(string keyExchangeAlgorithm, string hostKeyAlgorithm)
		{
			// Restrictions are fetched from the provider on each call rather than kept, so the
			// host key lookup reflects the provider's current answer.
			IServerAlgorithms keys = provider.GetAlgorithmRestrictions();
			IPrivateKey serverKey = keys.GetHostIdentity(hostKeyAlgorithm);
			// The host key is checked before the algorithm name, so a missing key throws even for
			// an exchange algorithm that is not supported.
			if (serverKey == null)
				throw new SshException(false, DisconnectReason.ByApplication, "Server key not found.");

			switch (keyExchangeAlgorithm)
			{
				// Each elliptic-curve case passes a curve identifier string and a bit size; the
				// two curve25519 names share one entry.
				case "ecdh-sha2-nistp256":
					return new EcdhKeyExchange(this, keys, serverKey, "1.2.840.10045.3.1.7", 256);
				case "ecdh-sha2-nistp384":
					return new EcdhKeyExchange(this, keys, serverKey, "1.3.132.0.34", 384);
				case "ecdh-sha2-nistp521":
					return new EcdhKeyExchange(this, keys, serverKey, "1.3.132.0.35", 521);
				case "ecdh-sha2-1.3.132.0.10":
					return new EcdhKeyExchange(this, keys, serverKey, "1.3.132.0.10", 256);
				case "curve25519-sha256":
				case "curve25519-sha256@libssh.org":
					return new EcdhKeyExchange(this, keys, serverKey, "1.3.101.110", 256);
				// Group-exchange names use the constructor without a group number, while
				// fixed-group names pass the number shown to it.
				case "diffie-hellman-group-exchange-sha256":
				case "diffie-hellman-group-exchange-sha1":
					return new DiffieHellmanKeyExchange(this, keys, serverKey);
				case "diffie-hellman-group1-sha1":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 2);
				case "diffie-hellman-group14-sha256":
				case "diffie-hellman-group14-sha1":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 14);
				case "diffie-hellman-group15-sha512":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 15);
				case "diffie-hellman-group16-sha512":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 16);
				case "diffie-hellman-group17-sha512":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 17);
				case "diffie-hellman-group18-sha512":
					return new DiffieHellmanKeyExchange(this, keys, serverKey, 18);
				// Unknown names yield null instead of throwing, so the caller must handle a null
				// result.
				default:
					return null;
			}
		}

		/// <summary>
		/// The stored Banner text is passed to the authentication object before it is returned.
		/// </summary>
		internal override UserAuthentication CreateAuthentication()
		{
			ServerUserAuthentication authentication = new ServerUserAuthentication(this, provider, null);
			authentication.SetBanner(banner);
			return authentication;
		}

		internal SshService CreateService(string serviceName, IChannelProvider session)
		{
			// Any other service name fails with a public exception carrying ServiceNotAvailable.
			if (serviceName != "ssh-connection")
				throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Service not supported by the server.");

			return new ServerConnectionService(session);
		}
	}
}
