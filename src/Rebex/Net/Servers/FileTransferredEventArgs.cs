using System;
using ojexk;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data about a finished file transfer.
	/// </summary>
	public class FileTransferredEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly FileServerUser user;
		private readonly ResolvedPath resolvedPath;
		private readonly long bytesTransferred;
		private readonly bool hasFailed;

		/// <summary>
		/// Gets the server session.
		/// </summary>
		public ServerSession Session
		{
			get { return this.session; }
		}

		/// <summary>
		/// Gets the path of the transferred file.
		/// </summary>
		public string Path
		{
			get { return this.resolvedPath.Path; }
		}

		/// <summary>
		/// Gets the full path of the transferred file.
		/// </summary>
		public string FullPath
		{
			get { return this.resolvedPath.FullPath; }
		}

		/// <summary>
		/// Gets the identity of the user associated with the session.
		/// </summary>
		public FileServerUser User
		{
			get { return this.user; }
		}

		/// <summary>
		/// Gets the number of bytes transferred.
		/// </summary>
		public long BytesTransferred
		{
			get { return this.bytesTransferred; }
		}

		/// <summary>
		/// Gets a value that indicates whether the transfer has failed.
		/// </summary>
		public bool HasFailed
		{
			get { return this.hasFailed; }
		}

		internal FileTransferredEventArgs(ServerSession session, FileServerUser user, ResolvedPath resolvedPath, long bytesTransferred, bool hasFailed)
		{
			this.session = session;
			this.user = user;
			this.resolvedPath = resolvedPath;
			this.bytesTransferred = bytesTransferred;
			// Set when the stream was closed with an unsuccessful result; BytesTransferred still
			// counts whatever moved before that.
			this.hasFailed = hasFailed;
		}
	}
}
