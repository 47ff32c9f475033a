namespace Rebex.IO
{
	/// <summary>
	/// Defines the directory enumeration mode.
	/// </summary>
	internal enum TraversalMode
	{
		/// <summary>
		/// The file enumeration is recursive starting from the root specified in a parameter of the enumeration method.
		/// All files and directories are returned.
		/// </summary>
		Recursive,
		/// <summary>
		/// The file enumeration starts from the root specified in a parameter of the enumeration method.
		/// All files and directories are returned but no deeper subdirectories are returned.
		/// </summary>
		NonRecursive,
		/// <summary>
		/// Only files are returned. Deeper subdirectories that do not match the specified filter criteria
		/// are made down the hierarchical tree.
		/// </summary>
		MatchFilesShallow,
		/// <summary>
		/// Only files are returned. Deeper subdirectories are unconditionally made down the hierarchical tree.
		/// </summary>
		MatchFilesDeep
	}
}
