using System;

namespace ArchitectureChecker
{
	/// <summary>
	/// This wraps another file service so each call runs inside the supplied impersonation
	/// delegate. The delegate returns object, so results are cast back.
	/// </summary>
	internal class UserFileSystemRunAs : ISystemFileService
	{
		private readonly ISystemFileService m_innerFileSystem;
		private Func<Func<object>, object> m_impersonateFunc;

		public UserFileSystemRunAs(ISystemFileService innerFileSystem, Func<Func<object>, object> impersonateFunc)
		{
			m_innerFileSystem = innerFileSystem;
			m_impersonateFunc = impersonateFunc;
		}

		VirtualDirectory ISystemFileService.GetVirtualRootDirectory(string path, string relativePath)
		{
			// The root directory is fetched under impersonation and then wrapped, so its own later
			// calls are impersonated too.
			return new UserDirectoryRunAs(
				(VirtualDirectory)m_impersonateFunc(() => m_innerFileSystem.GetVirtualRootDirectory(path, relativePath)),
				m_impersonateFunc);
		}

		VirtualFile ISystemFileService.GetVirtualFile(string path, FileAccess access, FileServerServices services)
		{
			return ((VirtualFile)m_impersonateFunc(() => m_innerFileSystem.GetVirtualFile(path, access, services)));
		}

		void ISystemFileService.CreateVirtualDirectory(string path)
		{
			// Methods that return void hand back null so they fit the Func<object> shape the
			// delegate requires.
			m_impersonateFunc(() => { m_innerFileSystem.CreateVirtualDirectory(path); return null; });
		}

		void ISystemFileService.DeleteVirtualDirectory(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.DeleteVirtualDirectory(path); return null; });
		}

		void ISystemFileService.DeleteVirtualFile(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.DeleteVirtualFile(path); return null; });
		}

		FileMetadata ISystemFileService.GetVirtualItemInfo(string path)
		{
			return ((FileMetadata)m_impersonateFunc(() => m_innerFileSystem.GetVirtualItemInfo(path)));
		}

		void ISystemFileService.SetVirtualItemInfo(string path, FileMetadata info)
		{
			m_impersonateFunc(() => { m_innerFileSystem.SetVirtualItemInfo(path, info); return null; });
		}

		void ISystemFileService.MoveFile(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.MoveFile(sourcePath, destinationPath); return null; });
		}

		void ISystemFileService.CopyFile(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.CopyFile(sourcePath, destinationPath); return null; });
		}

		FileSystemSettings ISystemFileService.GetDefaultSettings()
		{
			// Default settings are read directly, without impersonation.
			return m_innerFileSystem.GetDefaultSettings();
		}
	}

	internal class UserDirectoryRunAs : VirtualDirectory, RunAs
	{
		private readonly Func<Func<object>, object> m_impersonateFunc;
		private readonly VirtualDirectory m_innerDirectory;

		public UserDirectoryRunAs(VirtualDirectory innerDirectory, Func<Func<object>, object> impersonateFunc)
		{
			if (innerDirectory == null)
				throw new ArgumentNullException("innerDirectory");
			if (impersonateFunc == null)
				throw new ArgumentNullException("impersonateFunc");

			m_innerDirectory = innerDirectory;
			m_impersonateFunc = impersonateFunc;
		}

		public void Close(bool waitForScheduledOperations)
		{
			// Close is forwarded without impersonation, unlike GetInfo.
			m_innerDirectory.Close(waitForScheduledOperations);
		}

		/// <summary>
		/// This method is empty, so the supplied info is not applied.
		/// </summary>
		public void SetInfo(FileMetadata info)
		{
		}

		public FileMetadata GetInfo()
		{
			return ((FileMetadata)m_impersonateFunc(GetInfo_Private));
		}

		private object GetInfo_Private()
		{
			return m_innerDirectory.GetInfo();
		}
	}
}
