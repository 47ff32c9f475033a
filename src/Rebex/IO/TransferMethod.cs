namespace Rebex.IO
{
	/// <summary>
	/// Specifies the file transfer method.
	/// </summary>
	internal enum TransferMethod
	{
		/// <summary>
		/// Copy - source data are left intact.
		/// </summary>
		Copy,
		/// <summary>
		/// Move - source data will be moved (deleted).
		/// </summary>
		Move
	}
}
