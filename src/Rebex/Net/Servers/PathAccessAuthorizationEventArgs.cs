using System;
using ojexk;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for authorizing access to a path of the file system.
	/// </summary>
	public class PathAccessAuthorizationEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly FileServerUser user;
		private readonly ResolvedPath resolvedPath;
		private readonly FileSystemOperation requestedOperations;
		private readonly FileServerAction action;
		private bool allowed;

		/// <summary>
		/// Gets the server session.
		/// </summary>
		public ServerSession Session
		{
			get { return this.session; }
		}

		/// <summary>
		/// Gets the requested path.
		/// </summary>
		public string Path
		{
			get { return this.resolvedPath.Path; }
		}

		/// <summary>
		/// Gets the full path of the requested item.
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

		internal bool IsAllowed
		{
			get { return this.allowed; }
		}

		/// <summary>
		/// Gets the action that requested the access.
		/// </summary>
		public FileServerAction Action
		{
			get { return this.action; }
		}

		/// <summary>
		/// Gets the operations requested on the path.
		/// </summary>
		public FileSystemOperation RequestedOperations
		{
			get { return this.requestedOperations; }
		}

		internal PathAccessAuthorizationEventArgs(ServerSession session, FileServerUser user, ResolvedPath resolvedPath, FileSystemOperation requestedOperations, FileServerAction action)
		{
			this.session = session;
			this.user = user;
			this.resolvedPath = resolvedPath;
			// Access starts out allowed, so a handler that calls neither Allow nor Deny leaves the
			// operation permitted.
			this.allowed = true;
			this.requestedOperations = requestedOperations;
			this.action = action;
		}

		/// <summary>
		/// Allows all requested operations.
		/// </summary>
		public void Allow()
		{
			this.allowed = true;
		}

		/// <summary>
		/// Allows the access only if all requested operations are among the specified ones.
		/// </summary>
		public void Allow(FileSystemOperation operation)
		{
			// Allowed only when no requested bit lies outside the given set. Example: requesting
			// Read|Write with Allow(Read) leaves Write set in ~Read & requested, so access is
			// denied.
			this.allowed = (~operation & this.requestedOperations) == 0;
		}

		/// <summary>
		/// Denies the access.
		/// </summary>
		public void Deny()
		{
			this.allowed = false;
		}

		/// <summary>
		/// Denies the access if any of the specified operations is requested.
		/// </summary>
		public void Deny(FileSystemOperation operation)
		{
			// Replaces any earlier decision instead of combining with it: after Deny(Delete), a
			// request without Delete becomes allowed again even if Deny() ran before.
			this.allowed = (operation & this.requestedOperations) == 0;
		}
	}
}
