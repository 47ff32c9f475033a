/*
 * Wraps a RootedFileSystem so that file system calls run with the session attached, are checked
 * with the file server's path access authorization, and log their outcome at debug level in a
 * finally block. OpenFile and OpenDirectory return nested wrappers, FileWrapper and
 * DirectoryLister, which reach back through their owner to attach the same session and log.
 * FileWrapper counts the bytes read and written and, on Close, raises the download and upload
 * notifications. DirectoryLister hides hidden items unless the settings allow them and counts what
 * it enumerates. Exceptions thrown by custom event handlers are logged; during authorization they
 * count as a denial.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using Rebex;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers;

namespace ojexk
{
	/// <summary>
	/// Wraps a file system provider, authorizing each operation with the file server and logging its outcome.
	/// </summary>
	internal class SessionFileSystem : IFileSystem
	{
		#region FileSystemProvider
		private readonly FileServer fileServer;
		private readonly ServerSession session;
		private readonly RootedFileSystem provider;
		private readonly FileServerUser user;
		private readonly ISubsystemContext logger;
		/// <summary>
		/// Read once from the server settings when the instance is built, so a later change to the
		/// setting does not affect this instance.
		/// </summary>
		private readonly bool showHiddenItems;
		/// <summary>
		/// Chosen once: List when the setting requires list permission for item info, otherwise
		/// Read; GetItemInfo authorizes with this operation.
		/// </summary>
		private readonly FileSystemOperation itemInfoOperation;

		/// <summary>
		/// Initializes a new instance that serves the files of the specified root directory.
		/// </summary>
		/// <param name="fileServer">The file server that authorizes the operations.</param>
		/// <param name="session">Current client session instance.</param>
		/// <param name="fsp">The underlying file system provider.</param>
		/// <param name="rootDirectory">The path to the root directory.</param>
		/// <param name="user">The user of the session.</param>
		/// <param name="logger">The logger of the session.</param>
		public SessionFileSystem(FileServer fileServer, ServerSession session, IFileSystem fsp, string rootDirectory, FileServerUser user, ISubsystemContext logger)
		{
			this.fileServer = fileServer;
			this.session = session;
			this.user = user;
			this.logger = logger;
			this.showHiddenItems = fileServer.Settings.ShowHiddenItems;
			this.itemInfoOperation = fileServer.Settings.GetItemInfoRequiresListPermission ? FileSystemOperation.List : FileSystemOperation.Read;

			// The rooted provider is created while the session is attached, so any work its
			// constructor does runs in this session's context.
			using (this.session.AttachCurrent())
			{
				this.provider = new RootedFileSystem(rootDirectory, fsp);
			}
		}

		internal static string FormatResult(bool success)
		{
			if (success) return "success";
			return "failure";
		}

		/// <summary>
		/// Resolves the path and asks the server whether the access is allowed. An exception from
		/// resolving or from the handler is logged and treated as a denial. A denial is reported by
		/// throwing AccessDenied, so the caller's finally block logs a failure and the operation
		/// never reaches the provider.
		/// </summary>
		private void Authorize(string path, FileSystemOperation operation, FileServerAction action)
		{
			ResolvedPath resolvedPath;
			bool allowed;
			try
			{
				resolvedPath = provider.Resolve(path);
				allowed = fileServer.OnPathAccessAuthorization(session, user, resolvedPath, operation, action);
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
				allowed = false;
			}

			if (!allowed)
			{
				throw new FileSystemException(FileSystemError.AccessDenied);
			}
		}

		/// <summary>
		/// Exceptions from resolving or from the handler are logged and swallowed, so a failing
		/// handler cannot break FileWrapper.Close after the file is already closed.
		/// </summary>
		private void NotifyFileDownloaded(string path, long bytesRead, bool failed)
		{
			try
			{
				ResolvedPath resolvedPath = provider.Resolve(path);
				fileServer.OnFileDownloaded(session, user, resolvedPath, bytesRead, failed);
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
			}
		}

		private void NotifyFileUploaded(string path, long bytesWritten, bool failed)
		{
			try
			{
				ResolvedPath resolvedPath = provider.Resolve(path);
				fileServer.OnFileUploaded(session, user, resolvedPath, bytesWritten, failed);
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
			}
		}

		IDirectoryLister IFileSystem.OpenDirectory(string path, string pattern)
		{
			using (session.AttachCurrent())
			{
				// If Authorize or the provider throws, success stays false, the finally block logs
				// the failure and the exception still propagates.
				bool success = false;
				try
				{
					Authorize(path, FileSystemOperation.List, FileServerAction.OpenDirectory);

					IDirectoryLister lister = provider.OpenDirectory(path, pattern);
					success = true;
					// The returned lister keeps the path for its log lines and filters hidden
					// items.
					return new DirectoryLister(this, lister, path);
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Opening directory '{0}': {1}.", path, FormatResult(success));
				}
			}
		}

		IFileHandle IFileSystem.OpenFile(string path, FileMode mode, FileAccess access)
		{
			using (session.AttachCurrent())
			{
				// Operation starts empty; an access value that is not matched adds no Read or
				// Write bit.
				FileSystemOperation operation = 0;
				switch (access)
				{
					case FileAccess.Read: operation = FileSystemOperation.Read; break;
					case FileAccess.Write: operation = FileSystemOperation.Write; break;
					case FileAccess.ReadWrite: operation = FileSystemOperation.Read | FileSystemOperation.Write; break;
				}

				bool? created;
				created = default(bool?);
				// Mode adds bits and sets created: true where the file is always new or emptied,
				// false for Open, left null for OpenOrCreate and for modes not listed. Example:
				// Create with FileAccess.Write gives Write|Create and created = true.
				switch (mode)
				{
					case FileMode.CreateNew: operation |= FileSystemOperation.Create; created = true; break;
					case FileMode.Create: operation |= FileSystemOperation.Write | FileSystemOperation.Create; created = true; break;
					case FileMode.Open: created = false; break;
					case FileMode.OpenOrCreate: operation |= FileSystemOperation.Create; break;
					case FileMode.Truncate: operation |= FileSystemOperation.Write; created = true; break;
				}

				bool success = false;
				try
				{
					Authorize(path, operation, FileServerAction.OpenFile);

					// determine whether file exists
					if (fileServer.HasFileUploadedHandler && !created.HasValue)
					{
						// Existence is probed after authorization but before opening, and only
						// when an upload handler exists and the mode left created unknown; a null
						// item info means the file is new.
						ItemInfo existing = provider.GetItemInfo(path);
						created = (existing == null);
					}

					IFileHandle file = provider.OpenFile(path, mode, access);
					success = true;

					// Without the probe an unknown created becomes false, so an upload is then
					// reported only if bytes are written.
					return new FileWrapper(this, file, path, created ?? false);
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Opening file '{0}' ({1}, {2}): {3}.", path, mode, access, FormatResult(success));
				}
			}
		}

		void IFileSystem.CreateDirectory(string path)
		{
			using (session.AttachCurrent())
			{
				bool success = false;
				try
				{
					Authorize(path, FileSystemOperation.Create, FileServerAction.CreateDirectory);

					provider.CreateDirectory(path);
					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Creating directory '{0}': {1}.", path, FormatResult(success));
				}
			}
		}

		void IFileSystem.DeleteDirectory(string path)
		{
			using (session.AttachCurrent())
			{
				bool success = false;
				try
				{
					Authorize(path, FileSystemOperation.Delete, FileServerAction.DeleteDirectory);

					provider.DeleteDirectory(path);
					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Removing directory '{0}': {1}.", path, FormatResult(success));
				}
			}
		}

		void IFileSystem.DeleteFile(string path)
		{
			using (session.AttachCurrent())
			{
				bool success = false;
				try
				{
					Authorize(path, FileSystemOperation.Delete, FileServerAction.DeleteFile);

					provider.DeleteFile(path);
					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Deleting file '{0}': {1}.", path, FormatResult(success));
				}
			}
		}

		ItemInfo IFileSystem.GetItemInfo(string path)
		{
			using (session.AttachCurrent())
			{
				ItemInfo info = null;
				bool success = false;
				try
				{
					Authorize(path, itemInfoOperation, FileServerAction.GetItemInfo);

					info = provider.GetItemInfo(path);
					success = true;
				}
				finally
				{
					// A successful call that returns null is logged as "not found" rather than
					// "success".
					string s = (success && info == null) ? "not found" : FormatResult(success);
					logger.Log(LogLevel.Debug, "Getting item info on '{0}': {1}.", path, s);
				}
				return info;
			}
		}

		void IFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			using (session.AttachCurrent())
			{
				// Authorize sits outside the try, so a denied SetItemInfo throws without writing
				// the "Setting item info" log line.
				Authorize(path, FileSystemOperation.Write, FileServerAction.SetItemInfo);
				bool success = false;
				try
				{
					provider.SetItemInfo(path, info);
					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, FormatResult(success));
				}
			}
		}

		void IFileSystem.CopyFile(string sourcePath, string targetPath)
		{
			using (session.AttachCurrent())
			{
				bool success = false;
				try
				{
					// The target is checked before the source, both as OpenFile actions; a denial
					// of either stops the copy before the provider is called.
					Authorize(targetPath, FileSystemOperation.Write | FileSystemOperation.Create, FileServerAction.OpenFile);
					Authorize(sourcePath, FileSystemOperation.Read, FileServerAction.OpenFile);

					provider.CopyFile(sourcePath, targetPath);

					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Copying '{0}' to '{1}': {2}.", sourcePath, targetPath, FormatResult(success));
				}
			}
		}

		void IFileSystem.Move(string sourcePath, string targetPath)
		{
			using (session.AttachCurrent())
			{
				bool success = false;
				try
				{
					// With no authorization handler registered, both the item info lookup and the
					// authorization checks are skipped.
					if (fileServer.HasPathAccessAuthorizationHandler)
					{
						// determine whether source is a directory
						ItemInfo info = provider.GetItemInfo(sourcePath);
						// A missing source (null info) takes the file branch.
						if (info != null && info.Type == Rebex.IO.ItemType.Directory)
						{
							// rename directory -> requires creating the target and deleting the source directory
							Authorize(targetPath, FileSystemOperation.Create, FileServerAction.CreateDirectory);
							Authorize(sourcePath, FileSystemOperation.Delete, FileServerAction.DeleteDirectory);
						}
						else
						{
							// rename file -> requires writing the target and reading and deleting the source file
							Authorize(targetPath, FileSystemOperation.Write | FileSystemOperation.Create, FileServerAction.OpenFile);
							Authorize(sourcePath, FileSystemOperation.Read | FileSystemOperation.Delete, FileServerAction.DeleteFile);
						}
					}

					provider.Move(sourcePath, targetPath);
					success = true;
				}
				finally
				{
					logger.Log(LogLevel.Debug, "Renaming '{0}' to '{1}': {2}.", sourcePath, targetPath, FormatResult(success));
				}
			}
		}
		/// <summary>
		/// Passed straight through: no session attach, no authorization, no logging.
		/// </summary>
		PathRules IFileSystem.GetPathRules()
		{
			return provider.GetPathRules();
		}
		#endregion

		#region Privates
		/// <summary>
		/// EnterSession and Log let the nested wrappers reach the private session and logger.
		/// </summary>
		private IDisposable EnterSession()
		{
			return session.AttachCurrent();
		}
		private void Log(LogLevel level, string format, params object[] args)
		{
			logger.Log(level, format, args);
		}
		#endregion

		#region FileWrapper
		private class FileWrapper : IFileHandle, IHandle
		{
			private SessionFileSystem owner;
			private readonly IFileHandle inner;
			private readonly string path;
			private long bytesWritten;
			/// <summary>
			/// Stays null until Read is first called, so Close can tell a file that was read, even
			/// for zero bytes, from one that was never read.
			/// </summary>
			private long? bytesRead;
			private readonly bool created;

			public IFileHandle fggot
			{
				get { return inner; }
			}

			public string woctx
			{
				get { return path; }
			}


			public FileWrapper(SessionFileSystem owner, IFileHandle inner, string path, bool created)
			{
				this.owner = owner;
				this.inner = inner;
				this.path = path;
				this.created = created;
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				using (owner.EnterSession())
				{
					count = inner.Read(buffer, offset, count);
					// Example: reads returning 4096 and then 0 leave bytesRead at 4096; a first
					// read returning 0 sets it to 0, which still triggers the download
					// notification.
					bytesRead = bytesRead.GetValueOrDefault() + count;
					return count;
				}
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				using (owner.EnterSession())
				{
					inner.Write(buffer, offset, count);
					bytesWritten += count;
				}
			}

			public long Seek(SeekOrigin origin, long offset)
			{
				using (owner.EnterSession())
				{
					return inner.Seek(origin, offset);
				}
			}

			public void SetInfo(ItemInfo info)
			{
				using (owner.EnterSession())
				{
					bool success = false;
					try
					{
						inner.SetInfo(info);
						success = true;
					}
					finally
					{
						owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, FormatResult(success));
					}
				}
			}

			/// <summary>
			/// The caller's success flag is passed to the inner handle and its negation is reported
			/// as failed. If inner.Close throws, the exception leaves before the notifications run.
			/// Both notifications can fire for one handle, for example a file opened for ReadWrite
			/// that was both read and written.
			/// </summary>
			public void Close(bool success)
			{
				bool closed = false;

				try
				{
					using (owner.EnterSession())
					{
						inner.Close(success);
					}
					closed = true;
				}
				finally
				{
					owner.Log(LogLevel.Debug, "Closing file '{0}': {1}.", path, FormatResult(closed));
				}

				// report transferred data
				if (bytesRead != null)
					owner.NotifyFileDownloaded(path, (long)bytesRead, !success);
				// A newly created file is reported as uploaded even when no bytes were written.
				if (created || bytesWritten > 0)
					owner.NotifyFileUploaded(path, bytesWritten, !success);
			}

			public void Flush()
			{
				// Unlike the other members, runs without attaching the session.
				inner.Flush();
			}
		}
		#endregion

		#region DirectoryLister
		private class DirectoryLister : IDirectoryLister, IHandle
		{
			private readonly SessionFileSystem owner;
			private readonly IDirectoryLister inner;
			private readonly string path;
			/// <summary>
			/// Counts every item returned by the inner lister, hidden items that were skipped
			/// included.
			/// </summary>
			private int itemCount;

			public string ommst
			{
				get { return path; }
			}


			public DirectoryLister(SessionFileSystem fileSystemProvider, IDirectoryLister realDirectoryLister, string path)
			{
				owner = fileSystemProvider;
				inner = realDirectoryLister;
				this.path = path;
			}

			public void SetInfo(ItemInfo info)
			{
				using (owner.EnterSession())
				{
					bool success = false;
					try
					{
						inner.SetInfo(info);
						success = true;
					}
					finally
					{
						owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, FormatResult(success));
					}
				}
			}

			public ItemInfo ReadNext()
			{
				// Loops past hidden items unless they are shown; a null from the inner lister ends
				// the enumeration. Example: inner yields hidden A, then visible B; with hiding on,
				// B is returned and itemCount grows by 2.
				bool showHidden = owner.showHiddenItems;
				using (owner.EnterSession())
				{
					ItemInfo info;
					do
					{
						info = inner.ReadNext();
						if (info == null)
						{
							return null;
						}
						itemCount++;
					}
					while (!showHidden && ((info.Attributes & FileAttributes.Hidden) != 0));
					return info;
				}
			}

			public void Close(bool success)
			{
				bool closed = false;
				try
				{
					using (owner.EnterSession())
					{
						inner.Close(success);
					}
					closed = true;
				}
				finally
				{
					// Example: itemCount 1 gives "1 item"; 0 or 2 give "0 items" or "2 items".
					owner.Log(LogLevel.Debug, "Closing directory '{0}': {1} ({2} item{3} enumerated).", path, FormatResult(closed),
										 itemCount, itemCount == 1 ? "" : "s");
				}
			}
		}
		#endregion
	}
}
