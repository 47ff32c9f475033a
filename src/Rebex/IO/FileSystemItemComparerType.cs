namespace Rebex.IO
{
	/// <summary>
	/// Describes the file system item comparer.
	/// </summary>
	internal enum FileSystemItemComparerType
	{
		/// <summary>
		/// Compares items by item name.
		/// </summary>
		Name,
		/// <summary>
		/// Compares items by item length.
		/// </summary>
		Length,
		/// <summary>
		/// Compares items by item creation time.
		/// </summary>
		CreationTime,
		/// <summary>
		/// Compares items by item last write time.
		/// </summary>
		LastWriteTime,
		/// <summary>
		/// Compares items by item last access time.
		/// </summary>
		LastAccessTime,
		/// <summary>
		/// Compares items by item type.
		/// File items is less than directory item.
		/// </summary>
		FileType
	}
}
