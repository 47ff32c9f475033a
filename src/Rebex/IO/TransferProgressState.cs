namespace Rebex.IO
{
	/// <summary>
	/// Defines the state of directory transfer operation.
	/// </summary>
	internal enum TransferProgressState
	{
		/// <summary>
		/// New directory is created.
		/// </summary>
		DirectoryProcessing = 1,
		/// <summary>
		/// New file is transferring.
		/// </summary>
		FileTransferring,
		/// <summary>
		/// File was transferred.
		/// </summary>
		FileTransferred,
		/// <summary>
		/// Block of data was written to target.
		/// </summary>
		DataBlockProcessed,
		/// <summary>
		/// Transfer was completed.
		/// </summary>
		TransferCompleted
	}
}
