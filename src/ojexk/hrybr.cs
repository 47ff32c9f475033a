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
	internal class hrybr : tcqfe
	{
		private readonly FileShare readShare;
		private readonly FileShare writeShare;

		public hrybr(FileShare readShare, FileShare writeShare)
		{
			this.readShare = readShare;
			this.writeShare = writeShare;
		}

		internal static ahrwb Map(Exception error)
		{
			if (error is ahrwb)
				return (ahrwb)error;
			if (error is FileNotFoundException)
				return new ahrwb(dhdts.apyzn, error);
			if (error is DirectoryNotFoundException)
				return new ahrwb(dhdts.htjfw, error);
			if (error is UnauthorizedAccessException)
				return new ahrwb(dhdts.xhzzc, error);
			if (error is PathTooLongException || error is ArgumentException)
				return new ahrwb(dhdts.mqwcp, error);
			return new ahrwb(dhdts.vogsa, error);
		}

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
			Run<object>(() => { action(); return null; });
		}

		internal static gmree GetInfo(FileSystemInfo item)
		{
			bool directory = (item.Attributes & FileAttributes.Directory) != 0;
			mesmu attributes = (mesmu)((int)item.Attributes & (int)(mesmu.bifia | mesmu.zgoxe | mesmu.pfvyt | mesmu.wqvoy));
			long length = directory ? 0 : ((FileInfo)item).Length;
			return new gmree(directory ? ItemType.Directory : ItemType.File, attributes, item.Name, length, item.CreationTimeUtc, item.LastWriteTimeUtc, item.LastAccessTimeUtc);
		}

		private static void SetInfo(string path, gmree info, FileStream stream)
		{
			if ((info.fcnuo & actbm.zkfte) != 0)
			{
				if (stream != null)
					stream.SetLength(info.rcxeg);
				else
					using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
						file.SetLength(info.rcxeg);
			}
			if (stream != null)
				stream.Flush();
			FileSystemInfo item = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			if ((info.fcnuo & actbm.Created) != 0)
				item.CreationTimeUtc = info.ygzwc;
			if ((info.fcnuo & actbm.Modified) != 0)
				item.LastWriteTimeUtc = info.ottkf;
			if ((info.fcnuo & actbm.Accessed) != 0)
				item.LastAccessTimeUtc = info.efdks;
		}

		public jvkxd uwjub(string path, string pattern)
		{
			return Run(() =>
			{
				if (!Directory.Exists(path))
					throw new ahrwb(dhdts.htjfw);
				return (jvkxd)new DirectoryLister(path, new DirectoryInfo(path).EnumerateFileSystemInfos(pattern).GetEnumerator());
			});
		}

		public fflvo obvik(string path, nupfh mode, szjgn access)
		{
			return Run(() =>
			{
				if (Directory.Exists(path))
					throw new ahrwb(dhdts.xhzzc);
				FileShare share = access == szjgn.defxb ? readShare : writeShare;
				return (fflvo)new FileHandle(path, new FileStream(path, (FileMode)mode, (FileAccess)access, share));
			});
		}

		public void sxvir(string path)
		{
			Run(() =>
			{
				if (Directory.Exists(path) || File.Exists(path))
					throw new ahrwb(dhdts.ntzkq);
				if (!Directory.Exists(Path.GetDirectoryName(path)))
					throw new ahrwb(dhdts.htjfw);
				Directory.CreateDirectory(path);
			});
		}

		public void rpsqu(string path)
		{
			Run(() =>
			{
				if (!Directory.Exists(path))
					throw new ahrwb(dhdts.htjfw);
				Directory.Delete(path, false);
			});
		}

		public void ubynl(string path)
		{
			Run(() =>
			{
				if (!File.Exists(path))
					throw new ahrwb(dhdts.apyzn);
				File.Delete(path);
			});
		}

		public gmree eqawq(string path)
		{
			return Run(() =>
			{
				if (Directory.Exists(path))
					return GetInfo(new DirectoryInfo(path));
				if (File.Exists(path))
					return GetInfo(new FileInfo(path));
				return null;
			});
		}

		public void lgoak(string path, gmree info)
		{
			Run(() =>
			{
				if (!Directory.Exists(path) && !File.Exists(path))
					throw new ahrwb(dhdts.apyzn);
				SetInfo(path, info, null);
			});
		}

		public void ddldj(string sourcePath, string targetPath)
		{
			Run(() =>
			{
				if (Directory.Exists(targetPath) || File.Exists(targetPath))
					throw new ahrwb(dhdts.ntzkq);
				File.Copy(sourcePath, targetPath, false);
			});
		}

		public void nound(string sourcePath, string targetPath)
		{
			Run(() =>
			{
				if (Directory.Exists(targetPath) || File.Exists(targetPath))
					throw new ahrwb(dhdts.ntzkq);
				if (Directory.Exists(sourcePath))
					Directory.Move(sourcePath, targetPath);
				else if (File.Exists(sourcePath))
					File.Move(sourcePath, targetPath);
				else
					throw new ahrwb(dhdts.apyzn);
			});
		}

		public tdyrg zhlxi()
		{
			return new tdyrg(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar, true, false, Path.GetInvalidPathChars(), true);
		}

		private class FileHandle : fflvo
		{
			private readonly string path;
			private readonly FileStream stream;

			public FileHandle(string path, FileStream stream)
			{
				this.path = path;
				this.stream = stream;
			}

			public int fwxyt(byte[] buffer, int offset, int count)
			{
				return Run(() => stream.Read(buffer, offset, count));
			}

			public void yvpbe(byte[] buffer, int offset, int count)
			{
				Run(() => stream.Write(buffer, offset, count));
			}

			public long jiddb(vfisf origin, long offset)
			{
				return Run(() => stream.Seek(offset, (SeekOrigin)origin));
			}

			public void wqnel()
			{
				Run(() => stream.Flush(true));
			}

			public void csmqj(gmree info)
			{
				Run(() => SetInfo(path, info, stream));
			}

			public void mxgbx(bool success)
			{
				Run(() => stream.Dispose());
			}
		}

		private class DirectoryLister : jvkxd
		{
			private readonly string path;
			private readonly IEnumerator<FileSystemInfo> items;

			public DirectoryLister(string path, IEnumerator<FileSystemInfo> items)
			{
				this.path = path;
				this.items = items;
			}

			public gmree mnoqv()
			{
				return Run(() => items.MoveNext() ? GetInfo(items.Current) : null);
			}

			public void csmqj(gmree info)
			{
				Run(() => SetInfo(path, info, null));
			}

			public void mxgbx(bool success)
			{
				items.Dispose();
			}
		}
	}

	/// <summary>
	/// The native file system. On this platform it works as the managed one does.
	/// </summary>
	internal class wheqd : hrybr
	{
		public wheqd(FileShare readShare, FileShare writeShare)
			: base(readShare, writeShare)
		{
		}
	}

	/// <summary>
	/// Serves a file system's folder as the root of a virtual tree: every virtual path resolves
	/// below the folder, and ".." stops at the root.
	/// </summary>
	internal class zwtux : tcqfe
	{
		private readonly string root;
		private readonly tcqfe inner;
		private readonly tdyrg innerRules;
		private readonly tdyrg rules;

		public zwtux(string rootDirectory, tcqfe inner)
		{
			this.inner = inner;
			innerRules = inner.zhlxi();
			root = rootDirectory.TrimEnd(innerRules.qlkrz, innerRules.rsmrs);
			rules = new tdyrg('/', '/', '/', true, false, new char[0], innerRules.xgtsy);
		}

		private string ToInner(string path)
		{
			string virtualPath = rules.fogyx("/", path);
			if (virtualPath == "/")
				return root + innerRules.qlkrz;
			return root + virtualPath.Replace('/', innerRules.qlkrz);
		}

		public rgnty xcoow(string path)
		{
			return new rgnty(rules.fogyx("/", path), ToInner(path));
		}

		public jvkxd uwjub(string path, string pattern) { return inner.uwjub(ToInner(path), pattern); }
		public fflvo obvik(string path, nupfh mode, szjgn access) { return inner.obvik(ToInner(path), mode, access); }
		public void sxvir(string path) { inner.sxvir(ToInner(path)); }
		public void rpsqu(string path) { inner.rpsqu(ToInner(path)); }
		public void ubynl(string path) { inner.ubynl(ToInner(path)); }
		public gmree eqawq(string path)
		{
			gmree item = inner.eqawq(ToInner(path));
			if (item == null || rules.fogyx("/", path) != "/")
				return item;
			// The virtual root has no name of its own: it is named "/", as a disk's root is.
			return new gmree(item.mgebt, item.gbpgu, "/", item.rcxeg, item.ygzwc, item.ottkf, item.efdks);
		}

		public void lgoak(string path, gmree info) { inner.lgoak(ToInner(path), info); }
		public void ddldj(string sourcePath, string targetPath) { inner.ddldj(ToInner(sourcePath), ToInner(targetPath)); }
		public void nound(string sourcePath, string targetPath) { inner.nound(ToInner(sourcePath), ToInner(targetPath)); }
		public tdyrg zhlxi() { return rules; }
	}
}
