#region Using Directives

using System;
using ojexk;
using Rebex.IO;

#endregion

namespace ArchitectureChecker
{
	/// <summary>
	/// Every operation throws "not available" except the root item info and the default settings,
	/// so this service can only present an empty root "/".
	/// </summary>
	internal class SystemFileServiceOnWindows : tcqfe
	{
		private static Exception CreateNotAvailableException()
		{
			return new ahrwb(dhdts.frvoo);
		}

		private static Exception CreateNotSupportedException()
		{
			return new ahrwb(dhdts.frvoo);
		}

		jvkxd tcqfe.uwjub(string path, string relativePath)
		{
			throw CreateNotAvailableException();
		}

		fflvo tcqfe.obvik(string path, nupfh access, szjgn services)
		{
			throw CreateNotAvailableException();
		}

		void tcqfe.sxvir(string path)
		{
			throw CreateNotAvailableException();
		}

		void tcqfe.rpsqu(string path)
		{
			throw CreateNotAvailableException();
		}

		void tcqfe.ubynl(string path)
		{
			throw CreateNotAvailableException();
		}

		gmree tcqfe.eqawq(string path)
		{
			// Only the exact string "/" counts as the root. Any other path, including an empty
			// one, throws.
			if (path == "/")
			{
				return new gmree(ItemType.Directory, null, ".", null, null, null, null);
			}

			throw CreateNotAvailableException();
		}

		void tcqfe.lgoak(string path, gmree info)
		{
			throw CreateNotAvailableException();
		}

		void tcqfe.nound(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		void tcqfe.ddldj(string sourcePath, string destinationPath)
		{
			throw CreateNotAvailableException();
		}

		tdyrg tcqfe.zhlxi()
		{
			return new tdyrg('/', '/', '/', true, false, new char[0], false);
		}
	}
}
