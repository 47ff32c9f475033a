namespace Rebex.IO
{
	/// <summary>
	/// Defines the type of a link.
	/// </summary>
	internal enum LinkType
	{
		/// <summary>
		/// The file item is a symbolic file link.
		/// </summary>
		Symbolic,
		/// <summary>
		/// The file item is a hard link.
		/// </summary>
		Hard
	}
}
