namespace Rebex
{
	/// <summary>
	/// Specifies whether an interval bound is part of the interval.
	/// </summary>
	internal enum IntervalBoundMode
	{
		/// <summary>
		/// The bound is included.
		/// </summary>
		Include = 0,
		/// <summary>
		/// The bound is excluded.
		/// </summary>
		Exclude = 1
	}
}
