/*
 * Parses a client's SSH public key blob into system or BouncyCastle key parameters and checks SSH
 * signature blobs against it. The constructor reads the type name and then that type's fields in
 * wire order, stripping mpint sign bytes so the system classes get plain unsigned numbers. Verify
 * confirms the blob's algorithm name, converts ECDSA's two mpints into the fixed-width r|s form,
 * and reports any parse or crypto failure as false rather than throwing.
 */
using System;
using System.Security.Cryptography;
using ojexk;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// A client's public key, read from its SSH key blob: ssh-rsa, ssh-dss, ecdsa-sha2-* or
	/// ssh-ed25519.
	/// </summary>
	public class SshPublicKey
	{
		/// <summary>
		/// This is the caller's bytes as first given; GetPublicKey hands out copies of it.
		/// </summary>
		private readonly byte[] blob;
		private readonly SshHostKeyAlgorithm algorithm;
		private readonly RSAParameters rsa;
		private readonly DSAParameters dsa;
		private readonly ECParameters ecdsa;
		private readonly byte[] ed25519;

		public SshPublicKey(byte[] blob)
		{
			// The clone keeps later changes to the caller's array from altering the stored blob.
			this.blob = (byte[])blob.Clone();
			SshBuffer reader = new SshBuffer(this.blob);
			string type = reader.ReadUtf8String();
			switch (type)
			{
				case "ssh-rsa":
					algorithm = SshHostKeyAlgorithm.RSA;
					// The wire order is e, then n; the struct fields are written in place because
					// the key fields are structs.
					rsa.Exponent = Unsigned(reader.ReadByteString());
					rsa.Modulus = Unsigned(reader.ReadByteString());
					break;
				case "ssh-dss":
					algorithm = SshHostKeyAlgorithm.DSS;
					dsa.P = Unsigned(reader.ReadByteString());
					dsa.Q = Unsigned(reader.ReadByteString());
					dsa.G = Unsigned(reader.ReadByteString());
					dsa.Y = Unsigned(reader.ReadByteString());
					break;
				case "ssh-ed25519":
					algorithm = SshHostKeyAlgorithm.ED25519;
					ed25519 = reader.ReadByteString();
					break;
				default:
					if (!type.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
						throw new NotSupportedException("Unsupported key algorithm.");
					string curve = reader.ReadUtf8String();
					// The curve string inside the blob must repeat the curve in the type name, so
					// "ecdsa-sha2-nistp256" with curve "nistp384" is rejected. An unknown curve
					// already throws in GetCurveOid, so GetKeyAlgorithm below always finds a
					// match.
					if (type != "ecdsa-sha2-" + curve)
						throw new FormatException("Key curve does not match its algorithm.");
					ecdsa.Curve = ECCurve.CreateFromValue(SshKeyFormat.GetCurveOid(curve));
					algorithm = GetKeyAlgorithm(type);
					byte[] point = reader.ReadByteString();
					// The coordinate width comes from the point length: a 65-byte P-256 point
					// gives (65 − 1) / 2 = 32. DecodePoint rejects lengths that do not fit that
					// width exactly, or a first byte other than 4.
					ecdsa.Q = AsymmetricKeyAlgorithm.DecodePoint(point, (point.Length - 1) / 2);
					break;
			}
		}

		/// <summary>
		/// Strips leading zero bytes but always keeps at least one byte. For example, {00, C3, 01}
		/// gives {C3, 01}, and {00} stays {00}.
		/// </summary>
		private static byte[] Unsigned(byte[] mpint)
		{
			int start = 0;
			while (start < mpint.Length - 1 && mpint[start] == 0)
				start++;
			return mpint.AsSpan(start).ToArray();
		}

		public SshHostKeyAlgorithm KeyAlgorithm
		{
			get { return algorithm; }
		}

		/// <summary>
		/// The SSH public key blob.
		/// </summary>
		public byte[] GetPublicKey()
		{
			return (byte[])blob.Clone();
		}

		/// <summary>
		/// The certificate of an X.509 key; plain keys have none.
		/// </summary>
		public Certificate GetCertificate()
		{
			return null;
		}

		/// <summary>
		/// The key kind that a public key algorithm name stands for. X.509 key names are not
		/// served here and give None.
		/// </summary>
		internal static SshHostKeyAlgorithm GetKeyAlgorithm(string algorithmName)
		{
			switch (algorithmName)
			{
				case "ssh-rsa":
				case "rsa-sha2-256":
				case "rsa-sha2-512":
				case "ssh-rsa-sha256@ssh.com":
				case "ssh-rsa-sha384@ssh.com":
				case "ssh-rsa-sha512@ssh.com":
					return SshHostKeyAlgorithm.RSA;
				case "ssh-dss":
					return SshHostKeyAlgorithm.DSS;
				case "ecdsa-sha2-nistp256":
					return SshHostKeyAlgorithm.ECDsaNistP256;
				case "ecdsa-sha2-nistp384":
					return SshHostKeyAlgorithm.ECDsaNistP384;
				case "ecdsa-sha2-nistp521":
					return SshHostKeyAlgorithm.ECDsaNistP521;
				case "ecdsa-sha2-1.3.132.0.10":
					return SshHostKeyAlgorithm.ECDsaSecp256k1;
				case "ssh-ed25519":
					return SshHostKeyAlgorithm.ED25519;
				default:
					return SshHostKeyAlgorithm.None;
			}
		}

		/// <summary>
		/// Reads an X.509 key blob. X.509 keys are not served here, so there is none to read.
		/// </summary>
		internal static SshPublicKey FromCertificateBlob(byte[] blob, string algorithmName)
		{
			return null;
		}

		/// <summary>
		/// Checks an SSH signature blob (algorithm name, then signature) over the data. The blob
		/// must name the algorithm the client announced.
		/// </summary>
		internal bool Verify(byte[] data, byte[] signatureBlob, string algorithmName)
		{
			try
			{
				SshBuffer reader = new SshBuffer(signatureBlob);
				// The blob's name must equal the announced name, and that name must map to this
				// key's kind. An "rsa-sha2-256" signature passes for an RSA key, but any ECDSA
				// name fails for it.
				if (reader.ReadUtf8String() != algorithmName || GetKeyAlgorithm(algorithmName) != algorithm)
					return false;
				byte[] signature = reader.ReadByteString();
				switch (algorithm)
				{
					case SshHostKeyAlgorithm.RSA:
						using (RSA key = RSA.Create(rsa))
							return key.VerifyData(data, signature, SshKeyFormat.GetRsaHash(algorithmName), RSASignaturePadding.Pkcs1);
					case SshHostKeyAlgorithm.DSS:
						// The ssh-dss signature is used directly as the fixed r|s field.
						using (DSA key = DSA.Create(dsa))
							return key.VerifyData(data, signature, HashAlgorithmName.SHA1, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
					case SshHostKeyAlgorithm.ED25519:
						Ed25519Signer signer = new Ed25519Signer();
						signer.Init(false, new Ed25519PublicKeyParameters(ed25519));
						signer.BlockUpdate(data, 0, data.Length);
						return signer.VerifySignature(signature);
					default:
						SshBuffer numbers = new SshBuffer(signature);
						// The width is the length of the decoded X coordinate, which is the
						// curve's byte width.
						int size = ecdsa.Q.X.Length;
						byte[] fixedField = new byte[2 * size];
						byte[] r = Unsigned(numbers.ReadByteString());
						byte[] s = Unsigned(numbers.ReadByteString());
						if (r.Length > size || s.Length > size)
							return false;
						// r and s are right-aligned into their halves. For P-256, a 31-byte r
						// lands at offset 1, and s starts at 32 plus its own padding.
						Buffer.BlockCopy(r, 0, fixedField, size - r.Length, r.Length);
						Buffer.BlockCopy(s, 0, fixedField, 2 * size - s.Length, s.Length);
						using (ECDsa key = ECDsa.Create(ecdsa))
							return key.VerifyData(data, fixedField, SshKeyFormat.GetCurveHash(algorithm), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
				}
			}
			catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException || ex is Rebex.Net.Protocols.Ssh.SshException)
			{
				return false;
			}
		}
	}
}
