namespace Rebex.IO
{
	/// <summary>
	/// Defines the file system item type.
	/// </summary>
	internal enum ItemType
	{
		/// <summary>
		/// The file system item is a regular file.
		/// </summary>
		File,
		/// <summary>
		/// The file system item is a directory.
		/// </summary>
		Directory,
		/// <summary>
		/// The file system item is a device.
		/// </summary>
		Device,
		/// <summary>
		/// The file system item is an offline store.
		/// </summary>
		Offline
	}
}
