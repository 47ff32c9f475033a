using System;

namespace Rebex.IO
{
	/// <summary>
	/// Represents the possible actions during the transfer operation problem, used as a return value of the <see cref="E:Rebex.IO.DirectoryTransfer.TransferProblem"/> event.
	/// </summary>
	internal enum TransferProblemReaction
	{
		/// <summary>
		/// Cancel transferring. The transfer method will throw an exception.
		/// </summary>
		Cancel = 1,
		/// <summary>
		/// The transfer method will throw the Exception passed to <see cref="E:Rebex.IO.DirectoryTransfer.TransferProblem"/> event.
		/// </summary>
		Fail = 2,
		/// <summary>
		/// Skip transferring a file and continue with next file or directory.
		/// </summary>
		Skip = 4,
		/// <summary>
		/// Retry to list or transfer a file. Resets the <see cref="E:Rebex.IO.DirectoryTransfer.TransferProblem"/> event arguments.
		/// </summary>
		Retry = 8,
		/// <summary>
		/// Overwrite existing files.
		/// </summary>
		Overwrite = 16,
		/// <summary>
		/// Automatically rename (change) target file if it already exists.
		/// </summary>
		Rename = 32,
		/// <summary>
		/// Resume interrupted transfer.
		/// </summary>
		Resume = 64,
		/// <summary>
		/// Follow symbolic link or hard link. Applicable to either source or target file.
		/// </summary>
		FollowLink = 128
	}
}
