/*
 * Exposes the local disk, and a rooted virtual view of any file system, through IFileSystem. Every
 * DiskFileSystem operation passes through Run, and so does every read, write, seek or enumeration
 * step of its handles. Run turns platform IO, access and argument errors into FileSystemException
 * codes by way of Map. RootedFileSystem maps each virtual path with ToInner and forwards the call
 * to an inner file system, so the inner one only ever sees paths below its root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;

namespace ojexk
{
	/// <summary>
	/// The local disk, addressed by absolute system paths. Files open for reading share as the
	/// first share mode says, files open for writing as the second.
	/// </summary>
	internal class DiskFileSystem : IFileSystem
	{
		private readonly FileShare readShare;
		private readonly FileShare writeShare;

		public DiskFileSystem(FileShare readShare, FileShare writeShare)
		{
			this.readShare = readShare;
			this.writeShare = writeShare;
		}

		/// <summary>
		/// Checks run from most specific to least. The not-found and path-too-long exceptions all
		/// derive from IOException, so any other IOException ends as SystemError. Example: deleting
		/// a non-empty directory fails with an IOException and is reported as SystemError.
		/// </summary>
		internal static FileSystemException Map(Exception error)
		{
			if (error is FileSystemException)
				return (FileSystemException)error;
			if (error is FileNotFoundException)
				return new FileSystemException(FileSystemError.FileNotFound, error);
			if (error is DirectoryNotFoundException)
				return new FileSystemException(FileSystemError.DirectoryNotFound, error);
			if (error is UnauthorizedAccessException)
				return new FileSystemException(FileSystemError.AccessDenied, error);
			if (error is PathTooLongException || error is ArgumentException)
				return new FileSystemException(FileSystemError.InvalidPath, error);
			return new FileSystemException(FileSystemError.SystemError, error);
		}

		/// <summary>
		/// Only IO, access and argument errors are translated. A FileSystemException thrown by the
		/// action reaches the caller unchanged either way, because Map returns it as it is.
		/// </summary>
		private static T Run<T>(Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
			{
				throw Map(ex);
			}
		}

		private static void Run(Action action)
		{
			// The Action form reuses the typed form with a dummy null result.
			Run<object>(() => { action(); return null; });
		}

		internal static ItemInfo GetInfo(FileSystemInfo item)
		{
			// Only four attribute flags pass to ItemInfo. Directories report length 0, and
			// anything else is read as a file, so item must then be a FileInfo.
			bool directory = (item.Attributes & FileAttributes.Directory) != 0;
			FileAttributes attributes = item.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Device | FileAttributes.ReparsePoint);
			long length = directory ? 0 : ((FileInfo)item).Length;
			return new ItemInfo(directory ? ItemType.Directory : ItemType.File, attributes, item.Name, length, item.CreationTimeUtc, item.LastWriteTimeUtc, item.LastAccessTimeUtc);
		}

		/// <summary>
		/// Applies only the fields flagged in info.Fields. The length goes first: through the open
		/// stream when there is one, otherwise through a briefly opened write stream that shares
		/// read and write.
		/// </summary>
		private static void SetInfo(string path, ItemInfo info, FileStream stream)
		{
			if ((info.Fields & ItemInfoFields.Length) != 0)
			{
				if (stream != null)
					stream.SetLength(info.Length);
				else
					using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
						file.SetLength(info.Length);
			}
			// Flushing before the times are set keeps buffered data from being written afterwards,
			// which would move the last write time past the value set here.
			if (stream != null)
				stream.Flush();
			// Whether the path is a directory picks the info object; only the flagged times are
			// then assigned.
			FileSystemInfo item = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			if ((info.Fields & ItemInfoFields.Created) != 0)
				item.CreationTimeUtc = info.Created;
			if ((info.Fields & ItemInfoFields.Modified) != 0)
				item.LastWriteTimeUtc = info.Modified;
			if ((info.Fields & ItemInfoFields.Accessed) != 0)
				item.LastAccessTimeUtc = info.Accessed;
		}

		public IDirectoryLister OpenDirectory(string path, string pattern)
		{
			return Run(() =>
			{
				// Enumeration is lazy. Items are read one at a time in DirectoryLister.ReadNext,
				// where any later errors are translated too.
				if (!Directory.Exists(path))
					throw new FileSystemException(FileSystemError.DirectoryNotFound);
				return (IDirectoryLister)new DirectoryLister(path, new DirectoryInfo(path).EnumerateFileSystemInfos(pattern).GetEnumerator());
			});
		}

		public IFileHandle OpenFile(string path, FileMode mode, FileAccess access)
		{
			return Run(() =>
			{
				// A directory cannot be opened as a file and is reported as access denied.
				if (Directory.Exists(path))
					throw new FileSystemException(FileSystemError.AccessDenied);
				// Only pure Read access gets the read share mode; Write and ReadWrite both get the
				// write share mode.
				FileShare share = access == FileAccess.Read ? readShare : writeShare;
				return (IFileHandle)new FileHandle(path, new FileStream(path, mode, access, share));
			});
		}

		public void CreateDirectory(string path)
		{
			Run(() =>
			{
				if (Directory.Exists(path) || File.Exists(path))
					throw new FileSystemException(FileSystemError.AlreadyExists);
				// Directory.CreateDirectory would also create any missing parents, so a missing
				// parent is refused first.
				if (!Directory.Exists(Path.GetDirectoryName(path)))
					throw new FileSystemException(FileSystemError.DirectoryNotFound);
				Directory.CreateDirectory(path);
			});
		}

		public void DeleteDirectory(string path)
		{
			Run(() =>
			{
				if (!Directory.Exists(path))
					throw new FileSystemException(FileSystemError.DirectoryNotFound);
				// The delete is not recursive, so a directory with content fails.
				Directory.Delete(path, false);
			});
		}

		public void DeleteFile(string path)
		{
			Run(() =>
			{
				// File.Delete does not fail for a missing file, so this explicit check is what
				// produces FileNotFound.
				if (!File.Exists(path))
					throw new FileSystemException(FileSystemError.FileNotFound);
				File.Delete(path);
			});
		}

		public ItemInfo GetItemInfo(string path)
		{
			return Run(() =>
			{
				if (Directory.Exists(path))
					return GetInfo(new DirectoryInfo(path));
				if (File.Exists(path))
					return GetInfo(new FileInfo(path));
				// A missing item yields null instead of an error.
				return null;
			});
		}

		public void SetItemInfo(string path, ItemInfo info)
		{
			Run(() =>
			{
				if (!Directory.Exists(path) && !File.Exists(path))
					throw new FileSystemException(FileSystemError.FileNotFound);
				SetInfo(path, info, null);
			});
		}

		public void CopyFile(string sourcePath, string targetPath)
		{
			Run(() =>
			{
				// The target must not exist as either a file or a directory; a copy never
				// overwrites.
				if (Directory.Exists(targetPath) || File.Exists(targetPath))
					throw new FileSystemException(FileSystemError.AlreadyExists);
				File.Copy(sourcePath, targetPath, false);
			});
		}

		public void Move(string sourcePath, string targetPath)
		{
			Run(() =>
			{
				if (Directory.Exists(targetPath) || File.Exists(targetPath))
					throw new FileSystemException(FileSystemError.AlreadyExists);
				// The kind of the source picks the move call. A missing source is reported as
				// FileNotFound, but only after the target check has passed.
				if (Directory.Exists(sourcePath))
					Directory.Move(sourcePath, targetPath);
				else if (File.Exists(sourcePath))
					File.Move(sourcePath, targetPath);
				else
					throw new FileSystemException(FileSystemError.FileNotFound);
			});
		}

		public PathRules GetPathRules()
		{
			return new PathRules(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar, true, false, Path.GetInvalidPathChars(), true);
		}

		private class FileHandle : IFileHandle
		{
			private readonly string path;
			private readonly FileStream stream;

			public FileHandle(string path, FileStream stream)
			{
				this.path = path;
				this.stream = stream;
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				return Run(() => stream.Read(buffer, offset, count));
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				Run(() => stream.Write(buffer, offset, count));
			}

			public long Seek(SeekOrigin origin, long offset)
			{
				return Run(() => stream.Seek(offset, origin));
			}

			public void Flush()
			{
				// Flush(true) also asks the system to write its buffers through to disk.
				Run(() => stream.Flush(true));
			}

			public void SetInfo(ItemInfo info)
			{
                // Times and length are applied through this handle's open stream.
                Run(() => DiskFileSystem.SetInfo(path, info, stream));
			}

			public void Close(bool success)
			{
				Run(() => stream.Dispose());
			}
		}

		private class DirectoryLister : IDirectoryLister
		{
			private readonly string path;
			private readonly IEnumerator<FileSystemInfo> items;

			public DirectoryLister(string path, IEnumerator<FileSystemInfo> items)
			{
				this.path = path;
				this.items = items;
			}

			public ItemInfo ReadNext()
			{
				// Returns null once the enumeration is exhausted.
				return Run(() => items.MoveNext() ? GetInfo(items.Current) : null);
			}

			public void SetInfo(ItemInfo info)
			{
                Run(() => DiskFileSystem.SetInfo(path, info, null));
			}

			public void Close(bool success)
			{
				// The enumerator is disposed outside Run, so errors raised here are not
				// translated.
				items.Dispose();
			}
		}
	}

	/// <summary>
	/// The native file system. On this platform it works as the managed one does.
	/// </summary>
	internal class NativeFileSystem : DiskFileSystem
	{
		public NativeFileSystem(FileShare readShare, FileShare writeShare)
			: base(readShare, writeShare)
		{
		}
	}

	/// <summary>
	/// Serves a file system's folder as the root of a virtual tree: every virtual path resolves
	/// below the folder, and ".." stops at the root.
	/// </summary>
	internal class RootedFileSystem : IFileSystem
	{
		private readonly string root;
		private readonly IFileSystem inner;
		private readonly PathRules innerRules;
		private readonly PathRules rules;

		public RootedFileSystem(string rootDirectory, IFileSystem inner)
		{
			this.inner = inner;
			innerRules = inner.GetPathRules();
			// Trailing separators are cut so that the root plus a virtual path starting with a
			// separator gives exactly one separator between them.
			root = rootDirectory.TrimEnd(innerRules.Separator, innerRules.AlternativeSeparator);
			// The virtual tree always uses '/' and has no invalid characters; only fsync support
			// is taken from the inner rules.
			rules = new PathRules('/', '/', '/', true, false, new char[0], innerRules.SupportsFsync);
		}

		private string ToInner(string path)
		{
			// Combining with "/" makes the path absolute in the virtual tree. The root maps to the
			// folder plus one separator, and any other path has its '/' characters turned into the
			// inner separator. Example: root "data" with separator '\' and virtual path "/a/b"
			// gives "data\a\b".
			string virtualPath = rules.Combine("/", path);
			if (virtualPath == "/")
				return root + innerRules.Separator;
			return root + virtualPath.Replace('/', innerRules.Separator);
		}

		public ResolvedPath Resolve(string path)
		{
			// Returns both forms: the normalized virtual path and the inner path it maps to.
			return new ResolvedPath(rules.Combine("/", path), ToInner(path));
		}

		public IDirectoryLister OpenDirectory(string path, string pattern) { return inner.OpenDirectory(ToInner(path), pattern); }
		public IFileHandle OpenFile(string path, FileMode mode, FileAccess access) { return inner.OpenFile(ToInner(path), mode, access); }
		public void CreateDirectory(string path) { inner.CreateDirectory(ToInner(path)); }
		public void DeleteDirectory(string path) { inner.DeleteDirectory(ToInner(path)); }
		public void DeleteFile(string path) { inner.DeleteFile(ToInner(path)); }
		public ItemInfo GetItemInfo(string path)
		{
			ItemInfo item = inner.GetItemInfo(ToInner(path));
			// Items other than the root pass through unchanged, and so does a missing root.
			if (item == null || rules.Combine("/", path) != "/")
				return item;
			// The virtual root has no name of its own: it is named "/", as a disk's root is.
			return new ItemInfo(item.Type, item.Attributes, "/", item.Length, item.Created, item.Modified, item.Accessed);
		}

		public void SetItemInfo(string path, ItemInfo info) { inner.SetItemInfo(ToInner(path), info); }
		/// <summary>
		/// Both paths are mapped, so copies and moves stay below the root.
		/// </summary>
		public void CopyFile(string sourcePath, string targetPath) { inner.CopyFile(ToInner(sourcePath), ToInner(targetPath)); }
		public void Move(string sourcePath, string targetPath) { inner.Move(ToInner(sourcePath), ToInner(targetPath)); }
		public PathRules GetPathRules() { return rules; }
	}
}
