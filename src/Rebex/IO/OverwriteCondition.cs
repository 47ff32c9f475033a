using System;

namespace Rebex.IO
{
	/// <summary>
	/// Defines when a file item will be overwritten during the transfer.
	/// </summary>
	[Flags]
	internal enum OverwriteCondition
	{
		/// <summary>
		/// Always overwrites.
		/// </summary>
		None = 0,
		/// <summary>
		/// Overwrites the target file only if its size differs.
		/// </summary>
		SizeDiffers = 1,
		/// <summary>
		/// Overwrites the target file only if its last-write-time is older.
		/// </summary>
		Older = 2,
		/// <summary>
		/// Overwrites the target file only if its checksum differs.
		/// </summary>
		ChecksumDiffers = 4
	}
}
