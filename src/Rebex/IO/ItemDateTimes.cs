using System;

namespace Rebex.IO
{
	/// <summary>
	/// Defines time properties.
	/// </summary>
	[Flags]
	internal enum ItemDateTimes
	{
		/// <summary>
		/// None of time properties.
		/// </summary>
		None = 0,
		/// <summary>
		/// Creation time.
		/// </summary>
		CreationTime = 1,
		/// <summary>
		/// Last write time.
		/// </summary>
		LastWriteTime = 2,
		/// <summary>
		/// Last access time.
		/// </summary>
		LastAccessTime = 4,
		/// <summary>
		/// Creation time, last write time and last access time.
		/// </summary>
		All = 7
	}
}
