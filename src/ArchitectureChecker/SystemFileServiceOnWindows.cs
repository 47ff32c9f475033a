/*
 * Stands in as a file system that offers almost nothing: every operation throws
 * FileSystemException with FileSystemError.NotAvailable. The two exceptions are GetItemInfo, which
 * reports the exact path "/" as a directory named ".", and GetPathRules, which returns rules that
 * use '/' for each separator character.
 */
#region Using Directives

using System;
using System.IO;
using ojexk;
using Rebex.IO;

#endregion

namespace ArchitectureChecker
{
	internal class SystemFileServiceOnWindows : IFileSystem
	{
		private static Exception CreateNotAvailableException()
		{
			return new FileSystemException(FileSystemError.NotAvailable);
		}

		private static Exception CreateNotSupportedException()
		{
			return new FileSystemException(FileSystemError.NotAvailable);
		}

		IDirectoryLister IFileSystem.OpenDirectory(string path, string pattern)
		{
			throw CreateNotAvailableException();
		}

		IFileHandle IFileSystem.OpenFile(string path, FileMode mode, FileAccess access)
		{
			throw CreateNotAvailableException();
		}

		void IFileSystem.CreateDirectory(string path)
		{
			throw CreateNotAvailableException();
		}

		void IFileSystem.DeleteDirectory(string path)
		{
			throw CreateNotAvailableException();
		}

		void IFileSystem.DeleteFile(string path)
		{
			throw CreateNotAvailableException();
		}

		ItemInfo IFileSystem.GetItemInfo(string path)
		{
			// The comparison is exact, so "" or "//" throws like any other path.
			if (path == "/")
			{
				return new ItemInfo(ItemType.Directory, null, ".", null, null, null, null);
			}

			throw CreateNotAvailableException();
		}

		void IFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			throw CreateNotAvailableException();
		}

		void IFileSystem.Move(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		void IFileSystem.CopyFile(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		PathRules IFileSystem.GetPathRules()
		{
			// Every separator character is '/', and the character array is empty.
			return new PathRules('/', '/', '/', true, false, new char[0], false);
		}
	}
}
