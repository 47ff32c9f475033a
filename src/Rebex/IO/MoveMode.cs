namespace Rebex.IO
{
	/// <summary>
	/// Describes how to move a file set if the destination directory exists.
	/// </summary>
	internal enum MoveMode
	{
		/// <summary>
		/// All matching items will be moved, files and directories. An exception will be thrown if the destination directory exists.
		/// </summary>
		All,
		/// <summary>
		/// Files will be moved, but directories will not be moved if the destination contains a directory with the same name.
		/// </summary>
		FilesOnly
	}
}
