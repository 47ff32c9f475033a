namespace Rebex.IO
{
	/// <summary>
	/// Defines possible actions when file set callback can accept
	/// a file system item.
	/// </summary>
	internal enum FileSetMatchMode
	{
		/// <summary>
		/// The file set will consider specified item a file, item's
		/// type must be file.
		/// </summary>
		MatchFile = 1,
		/// <summary>
		/// The file set will consider specified item a directory, item's type must
		/// be directory.
		/// </summary>
		MatchDirectory,
		/// <summary>
		/// The file set will enumerate child items of specified item,
		/// item's type must be directory. The filter method is not called for child items.
		/// </summary>
		TraverseDirectory
	}
}
