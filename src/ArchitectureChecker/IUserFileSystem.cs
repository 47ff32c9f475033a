/*
 * Runs file-system operations on an inner IFileSystem through a caller-supplied delegate that
 * receives each operation as a callback and returns its result. UserFileSystemRunAs forwards each
 * call inside that delegate and casts the returned object back to the expected type. Directory
 * listers it opens are wrapped in UserDirectoryRunAs, so each later ReadNext call also goes
 * through the same delegate, not just the opening call.
 */
using System;
using System.IO;
using ojexk;

namespace ArchitectureChecker
{
	internal class UserFileSystemRunAs : IFileSystem
	{
		private readonly IFileSystem m_innerFileSystem;
		/// <summary>
		/// The delegate must invoke the callback it receives and return its value; a different
		/// object would make the casts in the methods below throw InvalidCastException.
		/// </summary>
		private Func<Func<object>, object> m_impersonateFunc;

		public UserFileSystemRunAs(IFileSystem innerFileSystem, Func<Func<object>, object> impersonateFunc)
		{
			m_innerFileSystem = innerFileSystem;
			m_impersonateFunc = impersonateFunc;
		}

		IDirectoryLister IFileSystem.OpenDirectory(string path, string pattern)
		{
			// Opening the directory runs inside the delegate, and the lister is then wrapped so
			// each entry read is run the same way.
			return new UserDirectoryRunAs(
				(IDirectoryLister)m_impersonateFunc(() => m_innerFileSystem.OpenDirectory(path, pattern)),
				m_impersonateFunc);
		}

		IFileHandle IFileSystem.OpenFile(string path, FileMode mode, FileAccess access)
		{
			return ((IFileHandle)m_impersonateFunc(() => m_innerFileSystem.OpenFile(path, mode, access)));
		}

		void IFileSystem.CreateDirectory(string path)
		{
			// Void operations return null only to fit the Func<object> shape; the delegate's
			// return value is discarded.
			m_impersonateFunc(() => { m_innerFileSystem.CreateDirectory(path); return null; });
		}

		void IFileSystem.DeleteDirectory(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.DeleteDirectory(path); return null; });
		}

		void IFileSystem.DeleteFile(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.DeleteFile(path); return null; });
		}

		ItemInfo IFileSystem.GetItemInfo(string path)
		{
			return ((ItemInfo)m_impersonateFunc(() => m_innerFileSystem.GetItemInfo(path)));
		}

		void IFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			m_impersonateFunc(() => { m_innerFileSystem.SetItemInfo(path, info); return null; });
		}

		void IFileSystem.Move(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.Move(sourcePath, destinationPath); return null; });
		}

		void IFileSystem.CopyFile(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.CopyFile(sourcePath, destinationPath); return null; });
		}

		PathRules IFileSystem.GetPathRules()
		{
			// Path rules are read directly from the inner file system without going through the
			// delegate.
			return m_innerFileSystem.GetPathRules();
		}
	}

	internal class UserDirectoryRunAs : IDirectoryLister, IHandle
	{
		private readonly Func<Func<object>, object> m_impersonateFunc;
		private readonly IDirectoryLister m_innerDirectory;

		public UserDirectoryRunAs(IDirectoryLister innerDirectory, Func<Func<object>, object> impersonateFunc)
		{
			// Checking here makes a null argument fail at construction rather than at the first
			// ReadNext call.
			if (innerDirectory == null)
				throw new ArgumentNullException("innerDirectory");
			if (impersonateFunc == null)
				throw new ArgumentNullException("impersonateFunc");

			m_innerDirectory = innerDirectory;
			m_impersonateFunc = impersonateFunc;
		}

		public void Close(bool waitForScheduledOperations)
		{
			// Closing is passed straight to the inner lister, outside the delegate.
			m_innerDirectory.Close(waitForScheduledOperations);
		}

		public void SetInfo(ItemInfo info)
		{
		}

		public ItemInfo ReadNext()
		{
			return ((ItemInfo)m_impersonateFunc(GetInfo_Private));
		}

		/// <summary>
		/// Fits ReadNext to the Func&lt;object&gt; signature so it can be passed to the delegate as
		/// a method group.
		/// </summary>
		private object GetInfo_Private()
		{
			return m_innerDirectory.ReadNext();
		}
	}
}
