namespace Rebex
{
	/// <summary>
	/// Specifies the sorting order.
	/// </summary>
	internal enum SortingOrder
	{
		/// <summary>
		/// Ascending order.
		/// </summary>
		Ascending = 0,
		/// <summary>
		/// Descending order.
		/// </summary>
		Descending = 1
	}
}
