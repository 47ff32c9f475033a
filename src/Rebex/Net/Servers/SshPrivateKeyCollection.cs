using System;
using System.Collections.Generic;
using System.Collections;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Collection of <see cref="SshPrivateKey"/> objects.
	/// </summary>
	/// <remarks>
	/// Only one instance of RSA key is supported. The same applies for DSS key and certificates.
	/// <para>The collection is read-only while the server is running.</para>
	/// </remarks>
	internal class SshPrivateKeyCollection : ICollection<SshPrivateKey>
	{
		/// <summary>
		/// Keyed by algorithm plus the Certificate flag, so each kind holds at most one key. A
		/// plain RSA key and an RSA certificate key can coexist.
		/// </summary>
		private readonly Dictionary<SshHostKeyAlgorithm, SshPrivateKey> _keys;
		private bool _readOnly;

		/// <summary>
		/// Initializes a new instance of <see cref="SshPrivateKeyCollection"/>.
		/// </summary>
		internal SshPrivateKeyCollection()
		{
			_keys = new Dictionary<SshHostKeyAlgorithm, SshPrivateKey>();
		}

		/// <summary>
		/// Adds <see cref="SshPrivateKey"/> to collection.
		/// Only one instance of RSA key or DSS key or both is supported.
		/// All key formats can be used.
		/// </summary>
		public void Add(SshPrivateKey sshPrivateKey)
		{
			if (sshPrivateKey == null)
				throw new ArgumentNullException("sshPrivateKey");

			// Key is either certificate, or just key
			Certificate certificate = null;
			var keyType = GetKeyType(sshPrivateKey);

			switch (keyType)
			{
				case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate:
				case SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
				case SshHostKeyAlgorithm.ECDsaNistP256 | SshHostKeyAlgorithm.Certificate:
				case SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.Certificate:
				case SshHostKeyAlgorithm.ECDsaNistP521 | SshHostKeyAlgorithm.Certificate:
					certificate = sshPrivateKey.Certificate;
					// A supported certificate shares the plain RSA/DSS path, which has no platform
					// check. Its certificate is remembered so the private key check can run below.
					goto case SshHostKeyAlgorithm.RSA;

				// GetKeyType returns only the bare Certificate flag when the certificate's
				// algorithm or curve is not recognized.
				case SshHostKeyAlgorithm.Certificate:
					// unknown certificate
					throw new ArgumentException("Unsupported certificate type.");

				case SshHostKeyAlgorithm.RSA:
				case SshHostKeyAlgorithm.DSS:
					// OK
					break;

				case SshHostKeyAlgorithm.ECDsaNistP256:
					// Each NIST curve case passes its own curve OID to the support check.
					if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0))
						throw new NotSupportedException("NIST P-256 ECDSA keys are not supported on this platform.");
					goto case SshHostKeyAlgorithm.RSA;

				case SshHostKeyAlgorithm.ECDsaNistP384:
					if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0))
						throw new NotSupportedException("NIST P-384 ECDSA keys are not supported on this platform.");
					goto case SshHostKeyAlgorithm.RSA;

				case SshHostKeyAlgorithm.ECDsaNistP521:
					if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0))
						throw new NotSupportedException("NIST P-521 ECDSA keys are not supported on this platform.");
					goto case SshHostKeyAlgorithm.RSA;

				case SshHostKeyAlgorithm.ECDsaSecp256k1:
					if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.10", 0))
						throw new NotSupportedException("Secp256k1 ECDSA keys are not supported on this platform.");
					goto case SshHostKeyAlgorithm.RSA;

				case SshHostKeyAlgorithm.ED25519:
					if (!AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0))
						throw new NotSupportedException("ED25519 keys are only supported with a plugin.");
					goto case SshHostKeyAlgorithm.RSA;

				default:
					// unsupported pair
					throw new ArgumentException("Only RSA keys, DSS keys and certificates are supported.");
			}

			// add key to collection
			if (_readOnly)
				throw new InvalidOperationException("Collection is read-only while the server is running.");
			if (_keys.ContainsKey(keyType))
				throw new InvalidOperationException($"Already contains a {keyType} key.");
			// A certificate without an accessible private key could not sign during key exchange,
			// so it is refused at Add.
			if (certificate != null && !certificate.HasPrivateKey())
				throw new InvalidOperationException("Unable to acquire the private key associated with the certificate.");

			_keys.Add(keyType, sshPrivateKey);
		}

		/// <summary>
		/// Removes <see cref="SshPrivateKey"/> from collection.
		/// </summary>
		public bool Remove(SshPrivateKey sshPrivateKey)
		{
			if (sshPrivateKey == null)
				throw new ArgumentNullException("sshPrivateKey");

			if (_readOnly)
				throw new InvalidOperationException("Collection is read-only while the server is running.");

			// get key type
			var keyType = GetKeyType(sshPrivateKey);

			// get existing private key with the same type
			if (!_keys.TryGetValue(keyType, out var privateKey))
				return false;

			// check if the same key
			if (!ReferenceEquals(sshPrivateKey, privateKey))
				return false;

			// remove from collection
			return _keys.Remove(keyType);
		}

		/// <summary>
		/// Produces the dictionary key. It must agree with SshServerHost.GetSshPrivateKey, or
		/// stored keys will never be found for the algorithm names that map to them.
		/// </summary>
		private static SshHostKeyAlgorithm GetKeyType(SshPrivateKey sshPrivateKey)
		{
			// get certificate if any
			Certificate certificate = sshPrivateKey.Certificate;
			if (certificate == null)
			{
				// no cert => only key expected
				return sshPrivateKey.KeyAlgorithm;
			}
			else
			{
				// cert => key and cert expected
				switch (certificate.KeyAlgorithm)
				{
					case KeyAlgorithm.RSA:
						return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
					case KeyAlgorithm.DSA:
						return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
					case KeyAlgorithm.ECDsa:
						switch (certificate.GetCurveOid())
						{
							case "1.2.840.10045.3.1.7":
								return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP256;
							case "1.3.132.0.34":
								return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP384;
							case "1.3.132.0.35":
								return SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP521;
						}
						// An ECDSA certificate on another curve, like any other certificate
						// algorithm, falls through to the bare Certificate flag.
						break;
				}

				// unrecognized key type
				return SshHostKeyAlgorithm.Certificate;
			}
		}

		/// <summary>
		/// Clears all elements in collection.
		/// </summary>
		public void Clear()
		{
			if (_readOnly)
				throw new InvalidOperationException("Collection is read-only while the server is running.");

			_keys.Clear();
		}

		/// <summary>
		/// Gets value whether instance of <see cref="SshPrivateKey"/> is contained in collection.
		/// </summary>
		public bool Contains(SshPrivateKey sshPrivateKey)
		{
			if (sshPrivateKey == null)
				throw new ArgumentNullException("sshPrivateKey");

			// ContainsValue is a linear scan, which is acceptable with at most one key per type.
			return _keys.ContainsValue(sshPrivateKey);
		}

		void ICollection<SshPrivateKey>.CopyTo(SshPrivateKey[] array, int arrayIndex)
		{
			_keys.Values.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Gets the number of elements actually contained in collection.
		/// </summary>
		public int Count => _keys.Count;

		/// <summary>
		/// Gets a value indicating whether the collection is read-only.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _readOnly; }
			// Only the server toggles this; the setter is internal.
			internal set { _readOnly = value; }
		}

		/// <summary>
		/// Gets an enumerator that can iterate through the collection.
		/// </summary>
		public IEnumerator<SshPrivateKey> GetEnumerator() => _keys.Values.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
