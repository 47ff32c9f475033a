/*
 * Holds a server host key loaded from a PEM file, and builds the SSH public key blob and signature
 * blobs that key exchange sends. The constructor chooses the key kind from the PEM label, or, for
 * PKCS #8, from the algorithm identifier inside it. It then fills exactly one of three key
 * objects, and every later method branches on which one is set. SshKeyFormat maps curves and
 * algorithm names to SSH curve names, OIDs and hashes, and SshPublicKey reuses it on the verifying
 * side.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ojexk;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// A host key: RSA, ECDSA (NIST P-256, P-384, P-521 or secp256k1) or Ed25519, loaded from a
	/// PEM file (PKCS #8, or the RSA or EC PEM that 'ssh-keygen -m PEM' writes).
	/// </summary>
	public class SshPrivateKey
	{
		/// <summary>
		/// Exactly one of these three fields is non-null after construction; Pack and Sign test
		/// rsa, then ecdsa, and otherwise assume ed25519.
		/// </summary>
		private readonly RSA rsa;
		private readonly ECDsa ecdsa;
		private readonly Ed25519PrivateKeyParameters ed25519;
		private readonly SshHostKeyAlgorithm algorithm;

		/// <summary>
		/// Loads the key from a PEM file.
		/// </summary>
		public SshPrivateKey(string path)
		{
			string pem = File.ReadAllText(path);
			// PemEncoding.Find takes the first PEM block in the text and throws if there is none.
			PemFields fields = PemEncoding.Find(pem);
			string label = pem[fields.Label];
			if (label == "RSA PRIVATE KEY")
			{
				rsa = RSA.Create();
			}
			else if (label == "EC PRIVATE KEY")
			{
				ecdsa = ECDsa.Create();
			}
			else if (label == "PRIVATE KEY")
			{
				byte[] der = Convert.FromBase64String(pem[fields.Base64Data]);
				// The case that creates an RSA object and the case that creates an ECDsa object
				// are only marked here and imported further down; the third case is Ed25519, which
				// the system key classes do not import.
				switch (PrivateKeyInfo.GetInstance(der).PrivateKeyAlgorithm.Algorithm.Id)
				{
					case "1.2.840.113549.1.1.1":
						rsa = RSA.Create();
						break;
					case "1.2.840.10045.2.1":
						ecdsa = ECDsa.Create();
						break;
					case "1.3.101.112":
						// The Ed25519 key is fully decoded at this point, so the import step below
						// skips it.
						ed25519 = (Ed25519PrivateKeyParameters)PrivateKeyFactory.CreateKey(der);
						break;
					default:
						throw new NotSupportedException("Unsupported private key algorithm.");
				}
			}
			else
			{
				// Any other label, including an encrypted private key, is rejected.
				throw new NotSupportedException("Unsupported private key format.");
			}

			if (rsa != null)
			{
				// ImportFromPem parses the PEM text again, so the same file content serves both
				// the label check and the import.
				rsa.ImportFromPem(pem);
				algorithm = SshHostKeyAlgorithm.RSA;
			}
			else if (ecdsa != null)
			{
				ecdsa.ImportFromPem(pem);
				// The SSH algorithm follows the key's curve; a curve outside SshKeyFormat's table
				// throws NotSupportedException.
				algorithm = SshKeyFormat.GetCurveAlgorithm(ecdsa.ExportParameters(false).Curve);
			}
			else
			{
				algorithm = SshHostKeyAlgorithm.ED25519;
			}
		}

		public SshHostKeyAlgorithm KeyAlgorithm
		{
			get { return algorithm; }
		}

		/// <summary>
		/// The certificate of a certificate key; keys loaded from PEM have none.
		/// </summary>
		public Certificate Certificate
		{
			get { return null; }
		}

		/// <summary>
		/// The SSH public key blob (RFC 4253 §6.6, RFC 5656 §3.1, RFC 8709 §4).
		/// </summary>
		internal byte[] Pack(string hostKeyAlgorithm)
		{
			SshBuffer writer = new SshBuffer();
			if (rsa != null)
			{
				RSAParameters parameters = rsa.ExportParameters(false);
				// The SSH RSA key blob puts the exponent before the modulus.
				writer.WriteString("ssh-rsa");
				writer.WriteMpint(parameters.Exponent);
				writer.WriteMpint(parameters.Modulus);
			}
			else if (ecdsa != null)
			{
				ECParameters parameters = ecdsa.ExportParameters(false);
				string curve = SshKeyFormat.GetCurveName(algorithm);
				writer.WriteString("ecdsa-sha2-" + curve);
				writer.WriteString(curve);
				// Coordinates are left-padded to the curve's byte width. For P-521, (521 + 7) / 8
				// = 66, so the point is 1 + 2 × 66 = 133 bytes.
				writer.WriteByteString(AsymmetricKeyAlgorithm.EncodePoint(parameters.Q, (ecdsa.KeySize + 7) / 8));
			}
			else
			{
				writer.WriteString("ssh-ed25519");
				writer.WriteByteString(ed25519.GeneratePublicKey().GetEncoded());
			}
			return writer.ToArray();
		}

		/// <summary>
		/// Signs the data and returns the SSH signature blob: the algorithm name, then the
		/// signature (RFC 4253 §6.6, RFC 8332 §3, RFC 5656 §3.1.2, RFC 8709 §6).
		/// </summary>
		internal byte[] Sign(byte[] data, string hostKeyAlgorithm, bool flag)
		{
			SshBuffer writer = new SshBuffer();
			// The caller's algorithm name is written as given; for RSA it also selects the hash,
			// so "rsa-sha2-512" signs with SHA-512.
			writer.WriteString(hostKeyAlgorithm);
			if (rsa != null)
			{
				writer.WriteByteString(rsa.SignData(data, SshKeyFormat.GetRsaHash(hostKeyAlgorithm), RSASignaturePadding.Pkcs1));
			}
			else if (ecdsa != null)
			{
				// The ECDSA hash follows the curve, not the name. The fixed-field form is r
				// followed by s at equal widths; P-256 gives 64 bytes, split into two 32-byte
				// halves, and each half is written as an mpint inside one byte string.
				byte[] signature = ecdsa.SignData(data, SshKeyFormat.GetCurveHash(algorithm), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
				int half = signature.Length / 2;
				SshBuffer numbers = new SshBuffer();
				numbers.WriteMpint(signature.AsSpan(0, half).ToArray());
				numbers.WriteMpint(signature.AsSpan(half).ToArray());
				writer.WriteByteString(numbers.ToArray());
			}
			else
			{
				Ed25519Signer signer = new Ed25519Signer();
				signer.Init(true, ed25519);
				signer.BlockUpdate(data, 0, data.Length);
				writer.WriteByteString(signer.GenerateSignature());
			}
			return writer.ToArray();
		}
	}

	/// <summary>
	/// Names and hashes that SSH ties to each key type.
	/// </summary>
	internal static class SshKeyFormat
	{
		/// <summary>
		/// Named curves can carry only a friendly name, so the switch falls back to it when the
		/// dotted value is null; both dotted and friendly spellings are accepted.
		/// </summary>
		public static SshHostKeyAlgorithm GetCurveAlgorithm(ECCurve curve)
		{
			switch (curve.Oid.Value ?? curve.Oid.FriendlyName)
			{
				case "1.2.840.10045.3.1.7": case "nistP256": case "ECDSA_P256": return SshHostKeyAlgorithm.ECDsaNistP256;
				case "1.3.132.0.34": case "nistP384": case "ECDSA_P384": return SshHostKeyAlgorithm.ECDsaNistP384;
				case "1.3.132.0.35": case "nistP521": case "ECDSA_P521": return SshHostKeyAlgorithm.ECDsaNistP521;
				case "1.3.132.0.10": case "secp256k1": return SshHostKeyAlgorithm.ECDsaSecp256k1;
				default: throw new NotSupportedException("Unsupported elliptic curve.");
			}
		}

		/// <summary>
		/// The curve's name in SSH key and algorithm names.
		/// </summary>
		public static string GetCurveName(SshHostKeyAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.ECDsaNistP256: return "nistp256";
				case SshHostKeyAlgorithm.ECDsaNistP384: return "nistp384";
				case SshHostKeyAlgorithm.ECDsaNistP521: return "nistp521";
				// secp256k1 has no short SSH name here, so its dotted OID serves as the name,
				// giving the key type "ecdsa-sha2-1.3.132.0.10" that SshPublicKey.GetKeyAlgorithm
				// recognises.
				case SshHostKeyAlgorithm.ECDsaSecp256k1: return "1.3.132.0.10";
				default: throw new NotSupportedException("Unsupported elliptic curve.");
			}
		}

		/// <summary>
		/// This is the inverse of GetCurveName; for secp256k1 the name is already the OID and is
		/// returned unchanged.
		/// </summary>
		public static string GetCurveOid(string curveName)
		{
			switch (curveName)
			{
				case "nistp256": return "1.2.840.10045.3.1.7";
				case "nistp384": return "1.3.132.0.34";
				case "nistp521": return "1.3.132.0.35";
				case "1.3.132.0.10": return "1.3.132.0.10";
				default: throw new NotSupportedException("Unsupported elliptic curve.");
			}
		}

		public static HashAlgorithmName GetCurveHash(SshHostKeyAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.ECDsaNistP384: return HashAlgorithmName.SHA384;
				case SshHostKeyAlgorithm.ECDsaNistP521: return HashAlgorithmName.SHA512;
				// P-256, secp256k1 and any other value get SHA-256.
				default: return HashAlgorithmName.SHA256;
			}
		}

		public static HashAlgorithmName GetRsaHash(string signatureAlgorithm)
		{
			switch (signatureAlgorithm)
			{
				case "rsa-sha2-256": case "ssh-rsa-sha256@ssh.com": return HashAlgorithmName.SHA256;
				case "rsa-sha2-512": case "ssh-rsa-sha512@ssh.com": return HashAlgorithmName.SHA512;
				case "ssh-rsa-sha384@ssh.com": return HashAlgorithmName.SHA384;
				case "ssh-rsa": return HashAlgorithmName.SHA1;
				default: throw new NotSupportedException("Unsupported RSA signature algorithm.");
			}
		}
	}
}
