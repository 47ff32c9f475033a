namespace Rebex.IO
{
	/// <summary>
	/// Describes the behavior of a file system method if it encounters a symbolic or hard link.
	/// </summary>
	internal enum LinkProcessingMode
	{
		/// <summary>
		/// The link will be processed depending on the operation. For example, if moving,
		/// the link is deleted, but if deleting, the item the link points to is deleted.
		/// </summary>
		FollowLinks,
		/// <summary>
		/// The link will be skipped, and the operation will resume without the link.
		/// </summary>
		SkipLinks,
		/// <summary>
		/// The method will throw an exception if it encounters a link.
		/// </summary>
		ThrowExceptionOnLinks
	}
}
