/*
 * Computes plain or HMAC digests with a fixed algorithm chosen at construction. A caller sets
 * KeyMode to HMAC and supplies a key with SetKey before ComputeHash when a keyed hash is wanted;
 * otherwise ComputeHash returns the plain digest. Each call is one-shot, using a fresh
 * IncrementalHash, so no state carries between calls. CryptoHelper exposes the system random
 * generator.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Hash algorithms, numbered as <see cref="Rebex.IO.ChecksumAlgorithm"/>; 0 is none.
	/// </summary>
	internal enum HashingAlgorithmId
	{
		None = 0,
		SHA1 = 1,
		SHA224 = 2,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
		MD5 = 7,
	}

	/// <summary>
	/// Whether a hash is keyed.
	/// </summary>
	internal enum HashingAlgorithmKeyMode
	{
		None = 0,
		HMAC = 1,
	}

	/// <summary>
	/// A hash or, with a key in HMAC mode, a keyed hash.
	/// </summary>
	internal class HashingAlgorithm : IDisposable
	{
		private readonly HashingAlgorithmId algorithm;
		/// <summary>
		/// The caller's array is kept by reference, not copied; it is read only when ComputeHash
		/// runs in HMAC mode.
		/// </summary>
		private byte[] key;

		public HashingAlgorithm(HashingAlgorithmId algorithm)
		{
			// SHA224 and None appear in the enum but are not supported here, so constructing with
			// them throws.
			if (!IsSupported(algorithm, true))
				throw new NotSupportedException("Hash algorithm is not supported.");
			this.algorithm = algorithm;
		}

		public HashingAlgorithmId Algorithm
		{
			get { return algorithm; }
		}

		/// <summary>
		/// Defaults to None. Switching it to HMAC without calling SetKey leaves a null key for
		/// CreateHMAC.
		/// </summary>
		public HashingAlgorithmKeyMode KeyMode { get; set; }

		public void SetKey(byte[] key)
		{
			this.key = key;
		}

		/// <summary>
		/// Whether the algorithm is available here.
		/// </summary>
		internal static bool IsSupported(HashingAlgorithmId algorithm, bool plain)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA1:
				case HashingAlgorithmId.SHA256:
				case HashingAlgorithmId.SHA384:
				case HashingAlgorithmId.SHA512:
				case HashingAlgorithmId.MD5:
					return true;
				default:
					return false;
			}
		}

		internal static HashAlgorithmName GetName(HashingAlgorithmId algorithm)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.SHA1: return HashAlgorithmName.SHA1;
				case HashingAlgorithmId.SHA256: return HashAlgorithmName.SHA256;
				case HashingAlgorithmId.SHA384: return HashAlgorithmName.SHA384;
				case HashingAlgorithmId.SHA512: return HashAlgorithmName.SHA512;
				case HashingAlgorithmId.MD5: return HashAlgorithmName.MD5;
				default: throw new NotSupportedException("Hash algorithm is not supported.");
			}
		}

		public byte[] ComputeHash(byte[] data)
		{
			// A new hasher is made and disposed on every call, so repeated calls on the same data
			// give the same result.
			if (KeyMode == HashingAlgorithmKeyMode.HMAC)
			{
				using (IncrementalHash hmac = IncrementalHash.CreateHMAC(GetName(algorithm), key))
				{
					hmac.AppendData(data);
					return hmac.GetHashAndReset();
				}
			}
			using (IncrementalHash hash = IncrementalHash.CreateHash(GetName(algorithm)))
			{
				hash.AppendData(data);
				return hash.GetHashAndReset();
			}
		}

		public void Dispose()
		{
		}
	}

	internal static class CryptoHelper
	{
		public static byte[] GetRandomBytes(int count)
		{
			// Uses the system cryptographic random generator; count must not be negative.
			return RandomNumberGenerator.GetBytes(count);
		}
	}
}
