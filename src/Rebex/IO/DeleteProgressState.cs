namespace Rebex.IO
{
	/// <summary>
	/// Describes the state of the current recursive delete operation.
	/// </summary>
	internal enum DeleteProgressState
	{
		/// <summary>
		/// A file is about to be deleted.
		/// </summary>
		FileDeleting = 1,
		/// <summary>
		/// A file was deleted.
		/// </summary>
		FileDeleted,
		/// <summary>
		/// A directory is being processed.
		/// </summary>
		DirectoryProcessing,
		/// <summary>
		/// A directory was deleted.
		/// </summary>
		DirectoryDeleted,
		/// <summary>
		/// The delete operation has completed.
		/// </summary>
		DeleteCompleted
	}
}
