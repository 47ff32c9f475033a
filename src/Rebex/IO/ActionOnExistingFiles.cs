namespace Rebex.IO
{
	/// <summary>
	/// Describes the action to take against existing files in file transfer methods.
	/// </summary>
	internal enum ActionOnExistingFiles
	{
		/// <summary>
		/// The file is not overwritten and the method throws an exception.
		/// </summary>
		ThrowException,
		/// <summary>
		/// The file is not overwritten and the transfer continues on the next file.
		/// </summary>
		SkipAll,
		/// <summary>
		/// The file is always overwritten.
		/// </summary>
		OverwriteAll,
		/// <summary>
		/// The file is overwritten only if its file time (last write time) is older
		/// than time specified in source item.
		/// </summary>
		OverwriteOlder,
		/// <summary>
		/// The file is overwritten only if its size differs from size specified
		/// in source item.
		/// </summary>
		OverwriteDifferentSize,
		/// <summary>
		/// The transfer resumes the process that was interrupted earlier if both files are of the same type and the destination file is smaller than the source file.
		/// Smaller files are skipped, and files of a different type or files that are same size or larger are overwritten.
		/// </summary>
		ResumeIfPossible,
		/// <summary>
		/// If a file with same name exists, the new file is renamed using the Rename event.
		/// </summary>
		Rename,
		/// <summary>
		/// The file is overwritten only if its checksum differs from the checksum specified
		/// in source item. Works only with NetList objects and servers supporting the
		/// particular checksums.
		/// </summary>
		OverwriteDifferentChecksum
	}
}
