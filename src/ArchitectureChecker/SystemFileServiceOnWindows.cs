#region Using Directives

using System;
using Rebex.IO;

#endregion

namespace ArchitectureChecker
{
	/// <summary>
	/// Every operation throws "not available" except the root item info and the default settings,
	/// so this service can only present an empty root "/".
	/// </summary>
	internal class SystemFileServiceOnWindows : ISystemFileService
	{
		private static Exception CreateNotAvailableException()
		{
			return new FileSystemException(FileSystemResources.NotAvailable);
		}

		private static Exception CreateNotSupportedException()
		{
			return new FileSystemException(FileSystemResources.NotSupported);
		}

		VirtualDirectory ISystemFileService.GetVirtualRootDirectory(string path, string relativePath)
		{
			throw CreateNotAvailableException();
		}

		VirtualFile ISystemFileService.GetVirtualFile(string path, FileAccess access, FileServerServices services)
		{
			throw CreateNotAvailableException();
		}

		void ISystemFileService.CreateVirtualDirectory(string path)
		{
			throw CreateNotAvailableException();
		}

		void ISystemFileService.DeleteVirtualDirectory(string path)
		{
			throw CreateNotAvailableException();
		}

		void ISystemFileService.DeleteVirtualFile(string path)
		{
			throw CreateNotAvailableException();
		}

		FileMetadata ISystemFileService.GetVirtualItemInfo(string path)
		{
			// Only the exact string "/" counts as the root. Any other path, including an empty
			// one, throws.
			if (path == "/")
			{
				return new FileMetadata(ItemType.Directory, null, ".", null, null, null, null);
			}

			throw CreateNotAvailableException();
		}

		void ISystemFileService.SetVirtualItemInfo(string path, FileMetadata info)
		{
			throw CreateNotAvailableException();
		}

		void ISystemFileService.MoveFile(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		void ISystemFileService.CopyFile(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		FileSystemSettings ISystemFileService.GetDefaultSettings()
		{
			return new FileSystemSettings('/', '/', '/', true, false, new char[0], false);
		}
	}
}
