using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.IO;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// Hash names of the SFTP check-file extension.
	/// </summary>
	internal static class ChecksumNames
	{
		public static HashingAlgorithmId Parse(string name)
		{
			switch (name)
			{
				case "md5": return HashingAlgorithmId.MD5;
				case "sha1": return HashingAlgorithmId.SHA1;
				case "sha224": return HashingAlgorithmId.SHA224;
				case "sha256": return HashingAlgorithmId.SHA256;
				case "sha384": return HashingAlgorithmId.SHA384;
				case "sha512": return HashingAlgorithmId.SHA512;
				default: return HashingAlgorithmId.None;
			}
		}

		public static string GetName(HashingAlgorithmId algorithm)
		{
			return algorithm.ToString().ToLowerInvariant();
		}
	}

	/// <summary>
	/// Checksums of a file's range, for the SFTP check-file extension.
	/// </summary>
	internal static class Checksum
	{
		/// <summary>
		/// Hashes length bytes from the offset (to the end of the file when length is 0), one
		/// hash per block of blockSize bytes, or one for the whole range when blockSize is 0.
		/// The hashes are returned one after the other.
		/// </summary>
		public static byte[] Compute(IFileHandle file, ChecksumAlgorithm algorithm, long? offset, ulong length, uint blockSize)
		{
			HashAlgorithmName name = HashingAlgorithm.GetName((HashingAlgorithmId)algorithm);
			if (offset != null)
				file.Seek(SeekOrigin.Begin, offset.Value);
			MemoryStream result = new MemoryStream();
			byte[] buffer = new byte[65536];
			ulong remaining = length == 0 ? ulong.MaxValue : length;
			bool end = false;
			while (!end && remaining > 0)
			{
				ulong block = blockSize == 0 ? remaining : Math.Min(blockSize, remaining);
				bool hashed = false;
				using (IncrementalHash hash = IncrementalHash.CreateHash(name))
				{
					while (block > 0)
					{
						int read = file.Read(buffer, 0, (int)Math.Min((ulong)buffer.Length, block));
						if (read == 0)
						{
							end = true;
							break;
						}
						hash.AppendData(buffer, 0, read);
						hashed = true;
						block -= (ulong)read;
						remaining -= (ulong)read;
					}
					if (hashed || result.Length == 0)
						result.Write(hash.GetHashAndReset());
				}
			}
			return result.ToArray();
		}
	}
}
