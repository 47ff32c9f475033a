namespace Rebex.IO
{
	/// <summary>
	/// Specifies the checksum algorithm.
	/// </summary>
	internal enum ChecksumAlgorithm
	{
		/// <summary>
		/// SHA-1.
		/// </summary>
		SHA1 = 1,
		/// <summary>
		/// SHA-256.
		/// </summary>
		SHA256 = 3,
		/// <summary>
		/// SHA-384.
		/// </summary>
		SHA384 = 4,
		/// <summary>
		/// SHA-512.
		/// </summary>
		SHA512 = 5,
		/// <summary>
		/// MD5.
		/// </summary>
		MD5 = 7,
		/// <summary>
		/// SHA-224.
		/// </summary>
		SHA224 = 2,
		/// <summary>
		/// CRC-32.
		/// </summary>
		CRC32 = 9
	}
}
