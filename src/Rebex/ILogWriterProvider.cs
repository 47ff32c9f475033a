namespace Rebex
{
	internal interface ILogWriterProvider
	{
		/// <summary>
		/// SshSubsystemParameters accepts a null writer and then writes no entries.
		/// </summary>
		ILogWriter LogWriter { get; }
	}
}
