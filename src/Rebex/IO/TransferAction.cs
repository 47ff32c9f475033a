namespace Rebex.IO
{
	/// <summary>
	/// Specifies the transfer action for directory transfer events.
	/// </summary>
	internal enum TransferAction
	{
		/// <summary>
		/// The transfer is uploading data.
		/// </summary>
		Uploading = 1,
		/// <summary>
		/// The transfer is downloading data.
		/// </summary>
		Downloading,
		/// <summary>
		/// The transfer is deleting data.
		/// </summary>
		Deleting,
		/// <summary>
		/// The transfer is enumerating items.
		/// </summary>
		Listing
	}
}
