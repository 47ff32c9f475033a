/*
 * Performs the server's side of a key agreement. A caller first calls either GenerateKey (ECDH or
 * X25519) or ImportKey (classic Diffie-Hellman), then sends GetPublicValue and passes the peer's
 * value to DeriveSharedSecret. Those calls check the private fields in the same order (x25519,
 * then ecdh, then the Diffie-Hellman numbers) to decide which kind is active. Static helpers
 * encode and decode uncompressed curve points, test curve support, generate Diffie-Hellman groups,
 * and build the fixed MODP groups from pi. The built groups are cached in a shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Rebex.Security.Cryptography
{
	internal enum AsymmetricKeyAlgorithmId
	{
		ECDH,
		ECDsa,
		EdDsa,
	}

	/// <summary>
	/// The prime P and generator G of a Diffie-Hellman group, as unsigned big-endian numbers.
	/// </summary>
	public struct DiffieHellmanParameters
	{
		public byte[] P;
		public byte[] G;
	}

	/// <summary>
	/// The built-in Diffie-Hellman groups, as P, G, P, G...
	/// </summary>
	internal static class ProductDataProvider
	{
		/// <summary>
		/// Each get builds a new array of 6 entries: P and G of group 14, then of 15, then of 16.
		/// The byte arrays themselves are the cached ones from GetGroup.
		/// </summary>
		public static byte[][] DiffieHellmanParameters
		{
			get
			{
				List<byte[]> list = new List<byte[]>();
				foreach (int group in new int[] { 14, 15, 16 })
				{
					DiffieHellmanParameters parameters = AsymmetricKeyAlgorithm.GetGroup(group);
					list.Add(parameters.P);
					list.Add(parameters.G);
				}
				return list.ToArray();
			}
		}
	}

	/// <summary>
	/// One side of a key agreement: classic Diffie-Hellman, ECDH on a NIST curve or secp256k1, or
	/// X25519.
	/// </summary>
	internal class AsymmetricKeyAlgorithm : IDisposable
	{
		private const string X25519Oid = "1.3.101.110";

		/// <summary>
		/// These three hold the Diffie-Hellman state that ImportKey sets; they are unused when a
		/// curve key is generated.
		/// </summary>
		private BigInteger prime;
		private BigInteger privateValue;
		private BigInteger publicValue;
		private ECDiffieHellman ecdh;
		private X25519PrivateKeyParameters x25519;
		private int keySize;

		public int KeySize
		{
			get { return keySize; }
		}

		/// <summary>
		/// Takes a Diffie-Hellman group and makes a fresh private value in it.
		/// </summary>
		public void ImportKey(DiffieHellmanParameters parameters)
		{
			if (parameters.P == null || parameters.G == null)
				throw new CryptographicException("Missing Diffie-Hellman parameters.");
			prime = new BigInteger(parameters.P, true, true);
			BigInteger generator = new BigInteger(parameters.G, true, true);
			// The generator must lie in 2..p−2, and primes below 7 are refused.
			if (prime < 7 || generator < 2 || generator >= prime - 1)
				throw new CryptographicException("Invalid Diffie-Hellman parameters.");
			keySize = (int)prime.GetBitLength();
			// The private exponent is capped at 512 bits, and its top bit is set so it always has
			// that length. A 2048-bit prime gives 512 bits, drawn from 64 random bytes.
			int exponentBits = Math.Min(keySize - 1, 512);
			byte[] random = RandomNumberGenerator.GetBytes((exponentBits + 7) / 8);
			privateValue = new BigInteger(random, true, true) | BigInteger.One << (exponentBits - 1);
			publicValue = BigInteger.ModPow(generator, privateValue, prime);
		}

		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, string curveOid)
		{
			if (algorithm != AsymmetricKeyAlgorithmId.ECDH)
				throw new NotSupportedException("Only key agreement keys can be generated.");
			// X25519 is chosen by its OID and handled by BouncyCastle. Every other OID is passed
			// to the system ECDH, which throws for curves it does not know.
			if (curveOid == X25519Oid)
			{
				x25519 = new X25519PrivateKeyParameters(new SecureRandom());
				keySize = 256;
				return;
			}
			ecdh = ECDiffieHellman.Create(ECCurve.CreateFromValue(curveOid));
			keySize = ecdh.KeySize;
		}

		/// <summary>
		/// This side's public value: f for Diffie-Hellman, the point 04|X|Y for ECDH, or the 32
		/// bytes of X25519.
		/// </summary>
		public byte[] GetPublicValue()
		{
			if (x25519 != null)
				return x25519.GeneratePublicKey().GetEncoded();
			if (ecdh != null)
				return EncodePoint(ecdh.ExportParameters(false).Q, (keySize + 7) / 8);
			return publicValue.ToByteArray(true, true);
		}

		/// <summary>
		/// The raw shared secret with the peer's public value, as an unsigned big-endian number.
		/// </summary>
		public byte[] DeriveSharedSecret(byte[] peerPublic)
		{
			if (x25519 != null)
			{
				// The peer value must be exactly 32 bytes; the secret fills a fresh array.
				if (peerPublic.Length != X25519PublicKeyParameters.KeySize)
					throw new CryptographicException("Invalid X25519 public key.");
				byte[] secret = new byte[X25519PrivateKeyParameters.SecretSize];
				x25519.GenerateSecret(new X25519PublicKeyParameters(peerPublic), secret, 0);
				return secret;
			}
			if (ecdh != null)
			{
				// The peer point must use this curve's width, and the curve is copied from our own
				// key.
				ECParameters parameters = new ECParameters { Curve = ecdh.ExportParameters(false).Curve, Q = DecodePoint(peerPublic, (keySize + 7) / 8) };
				using (ECDiffieHellman peer = ECDiffieHellman.Create(parameters))
					return ecdh.DeriveRawSecretAgreement(peer.PublicKey);
			}
			BigInteger peerValue = new BigInteger(peerPublic, true, true);
			// Peer values 0, 1, p−1 and anything at or above p are refused before exponentiation.
			if (peerValue <= 1 || peerValue >= prime - 1)
				throw new CryptographicException("Invalid Diffie-Hellman public value.");
			// The unsigned big-endian output drops leading zero bytes, so the secret can be
			// shorter than the prime.
			return BigInteger.ModPow(peerValue, privateValue, prime).ToByteArray(true, true);
		}

		internal static byte[] EncodePoint(ECPoint point, int size)
		{
			byte[] encoded = new byte[1 + 2 * size];
			encoded[0] = 4;
			// Each coordinate is right-aligned in its half with zero padding on the left; for size
			// 32, a 31-byte X starts at offset 2.
			Buffer.BlockCopy(point.X, 0, encoded, 1 + size - point.X.Length, point.X.Length);
			Buffer.BlockCopy(point.Y, 0, encoded, 1 + 2 * size - point.Y.Length, point.Y.Length);
			return encoded;
		}

		internal static ECPoint DecodePoint(byte[] encoded, int size)
		{
			// Only the uncompressed form, with first byte 4 and exactly two coordinates of the
			// given size, is accepted.
			if (encoded.Length != 1 + 2 * size || encoded[0] != 4)
				throw new CryptographicException("Invalid elliptic curve point.");
			return new ECPoint { X = encoded.AsSpan(1, size).ToArray(), Y = encoded.AsSpan(1 + size, size).ToArray() };
		}

		/// <summary>
		/// The key size argument is not consulted. For curves other than Ed25519 and X25519,
		/// support means the system can create an ECDSA key on that OID, and any exception counts
		/// as unsupported.
		/// </summary>
		public static bool IsSupported(AsymmetricKeyAlgorithmId algorithm, string curveOid, int keySize)
		{
			if (algorithm == AsymmetricKeyAlgorithmId.EdDsa)
				return curveOid == "1.3.101.112";
			if (algorithm == AsymmetricKeyAlgorithmId.ECDH && curveOid == X25519Oid)
				return true;
			try
			{
				using (ECDsa key = ECDsa.Create(ECCurve.CreateFromValue(curveOid)))
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static DiffieHellmanParameters GenerateDiffieHellmanParameters(int keySize)
		{
			DHParametersGenerator generator = new DHParametersGenerator();
			// BouncyCastle searches for a prime of the requested bit size; 20 is the certainty
			// passed to its primality testing.
			generator.Init(keySize, 20, new SecureRandom());
			DHParameters generated = generator.GenerateParameters();
			return new DiffieHellmanParameters { P = generated.P.ToByteArrayUnsigned(), G = generated.G.ToByteArrayUnsigned() };
		}

		private static readonly Dictionary<int, DiffieHellmanParameters> groups = new Dictionary<int, DiffieHellmanParameters>();

		/// <summary>
		/// The MODP group of that number from RFC 2409 (2) or RFC 3526 (14 to 18), g = 2. Each
		/// prime is 2^n - 2^(n-64) - 1 + 2^64 * (floor(2^(n-130) * pi) + k).
		/// </summary>
		public static DiffieHellmanParameters GetGroup(int group)
		{
			int bits;
			int k;
			switch (group)
			{
				case 2: bits = 1024; k = 129093; break;
				case 14: bits = 2048; k = 124476; break;
				case 15: bits = 3072; k = 1690314; break;
				case 16: bits = 4096; k = 240904; break;
				case 17: bits = 6144; k = 929484; break;
				case 18: bits = 8192; k = 4743158; break;
				default: throw new NotSupportedException("Unknown Diffie-Hellman group.");
			}
			// Each group is computed once under this lock and cached; later callers get the same P
			// and G arrays, so callers must not change them.
			lock (groups)
			{
				DiffieHellmanParameters parameters;
				if (!groups.TryGetValue(group, out parameters))
				{
					// The formula from the summary. For group 14, bits = 2048, so p = 2^2048 −
					// 2^1984 − 1 + 2^64 × (floor(2^1918 × pi) + 124476).
					BigInteger p = (BigInteger.One << bits) - (BigInteger.One << (bits - 64)) - 1 + ((ScaledPi(bits - 130) + k) << 64);
					parameters = new DiffieHellmanParameters { P = p.ToByteArray(true, true), G = new byte[] { 2 } };
					groups.Add(group, parameters);
				}
				return parameters;
			}
		}

		/// <summary>
		/// floor(2^bits * pi), by Machin's formula pi = 16 atan(1/5) - 4 atan(1/239).
		/// </summary>
		private static BigInteger ScaledPi(int bits)
		{
			// Scaling by 64 extra bits absorbs the rounding of each truncating division in the
			// series, and the shift right then removes them.
			int guard = 64;
			BigInteger one = BigInteger.One << (bits + guard);
			BigInteger pi = 16 * ArcTangentOfInverse(5, one) - 4 * ArcTangentOfInverse(239, one);
			return pi >> guard;
		}

		/// <summary>
		/// Sums atan(1/x) = 1/x − 1/(3x³) + 1/(5x⁵) − …, each term scaled by one. power holds one /
		/// x^(2n+1), so for x = 5 it shrinks 25-fold per step, and the loop ends once integer
		/// division makes it zero.
		/// </summary>
		private static BigInteger ArcTangentOfInverse(int x, BigInteger one)
		{
			BigInteger power = one / x;
			BigInteger sum = power;
			BigInteger square = x * x;
			for (int n = 1; !power.IsZero; n++)
			{
				power /= square;
				BigInteger term = power / (2 * n + 1);
				sum += (n % 2 == 1) ? -term : term;
			}
			return sum;
		}

		/// <summary>
		/// Only the system ECDH object is released; the X25519 and Diffie-Hellman state needs no
		/// disposal.
		/// </summary>
		public void Dispose()
		{
			if (ecdh != null)
				ecdh.Dispose();
		}
	}
}
