namespace Rebex
{
	/// <summary>
	/// Specifies the precision used when comparing times.
	/// </summary>
	internal enum TimeComparisonGranularity
	{
		/// <summary>
		/// Times are compared exactly.
		/// </summary>
		None = 0,
		/// <summary>
		/// Times are compared to the second.
		/// </summary>
		Seconds = 1,
		/// <summary>
		/// Times are compared to two seconds.
		/// </summary>
		TwoSeconds = 2,
		/// <summary>
		/// Times are compared to the day.
		/// </summary>
		Days = 5
	}
}
