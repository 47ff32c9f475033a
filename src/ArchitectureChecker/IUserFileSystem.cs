using System;
using ojexk;

namespace ArchitectureChecker
{
	/// <summary>
	/// This wraps another file service so each call runs inside the supplied impersonation
	/// delegate. The delegate returns object, so results are cast back.
	/// </summary>
	internal class UserFileSystemRunAs : tcqfe
	{
		private readonly tcqfe m_innerFileSystem;
		private Func<Func<object>, object> m_impersonateFunc;

		public UserFileSystemRunAs(tcqfe innerFileSystem, Func<Func<object>, object> impersonateFunc)
		{
			m_innerFileSystem = innerFileSystem;
			m_impersonateFunc = impersonateFunc;
		}

		jvkxd tcqfe.uwjub(string path, string relativePath)
		{
			// The root directory is fetched under impersonation and then wrapped, so its own later
			// calls are impersonated too.
			return new UserDirectoryRunAs(
				(jvkxd)m_impersonateFunc(() => m_innerFileSystem.uwjub(path, relativePath)),
				m_impersonateFunc);
		}

		fflvo tcqfe.obvik(string path, nupfh access, szjgn services)
		{
			return ((fflvo)m_impersonateFunc(() => m_innerFileSystem.obvik(path, access, services)));
		}

		void tcqfe.sxvir(string path)
		{
			// Methods that return void hand back null so they fit the Func<object> shape the
			// delegate requires.
			m_impersonateFunc(() => { m_innerFileSystem.sxvir(path); return null; });
		}

		void tcqfe.rpsqu(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.rpsqu(path); return null; });
		}

		void tcqfe.ubynl(string path)
		{
			m_impersonateFunc(() => { m_innerFileSystem.ubynl(path); return null; });
		}

		gmree tcqfe.eqawq(string path)
		{
			return ((gmree)m_impersonateFunc(() => m_innerFileSystem.eqawq(path)));
		}

		void tcqfe.lgoak(string path, gmree info)
		{
			m_impersonateFunc(() => { m_innerFileSystem.lgoak(path, info); return null; });
		}

		void tcqfe.nound(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.nound(sourcePath, destinationPath); return null; });
		}

		void tcqfe.ddldj(string sourcePath, string destinationPath)
		{
			m_impersonateFunc(() => { m_innerFileSystem.ddldj(sourcePath, destinationPath); return null; });
		}

		tdyrg tcqfe.zhlxi()
		{
			// Default settings are read directly, without impersonation.
			return m_innerFileSystem.zhlxi();
		}
	}

	internal class UserDirectoryRunAs : jvkxd, emyjj
	{
		private readonly Func<Func<object>, object> m_impersonateFunc;
		private readonly jvkxd m_innerDirectory;

		public UserDirectoryRunAs(jvkxd innerDirectory, Func<Func<object>, object> impersonateFunc)
		{
			if (innerDirectory == null)
				throw new ArgumentNullException("innerDirectory");
			if (impersonateFunc == null)
				throw new ArgumentNullException("impersonateFunc");

			m_innerDirectory = innerDirectory;
			m_impersonateFunc = impersonateFunc;
		}

		public void mxgbx(bool waitForScheduledOperations)
		{
			// Close is forwarded without impersonation, unlike GetInfo.
			m_innerDirectory.mxgbx(waitForScheduledOperations);
		}

		/// <summary>
		/// This method is empty, so the supplied info is not applied.
		/// </summary>
		public void csmqj(gmree info)
		{
		}

		public gmree mnoqv()
		{
			return ((gmree)m_impersonateFunc(GetInfo_Private));
		}

		private object GetInfo_Private()
		{
			return m_innerDirectory.mnoqv();
		}
	}
}
