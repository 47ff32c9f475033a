namespace Rebex
{
	/// <summary>
	/// Specifies a tracing and logging level.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Logs all debugging messages and information.
		/// </summary>
		Verbose = 10,
		/// <summary>
		/// Logs debugging information for developer.
		/// </summary>
		Debug = 20,
		/// <summary>
		/// Used to trace internal information.
		/// </summary>
		Info = 30,
		/// <summary>
		/// Used to trace error messages.
		/// </summary>
		Error = 40,
		/// <summary>
		/// Turns off logging.
		/// </summary>
		Off = 2147483647
	}
}
