using System;
using System.Text;
using Rebex.IO;

namespace ojexk
{
	/// <summary>
	/// A user's file system, addressed by path strings.
	/// </summary>
	internal interface tcqfe
	{
		/// <summary>
		/// Opens a directory listing of the items matching the pattern.
		/// </summary>
		jvkxd uwjub(string path, string pattern);

		fflvo obvik(string path, nupfh mode, szjgn access);

		void sxvir(string path);

		void rpsqu(string path);

		void ubynl(string path);

		/// <summary>
		/// The item's information, or null when there is no such item.
		/// </summary>
		gmree eqawq(string path);

		/// <summary>
		/// Sets the length and times the information carries.
		/// </summary>
		void lgoak(string path, gmree info);

		void ddldj(string sourcePath, string targetPath);

		void nound(string sourcePath, string targetPath);

		tdyrg zhlxi();
	}

	/// <summary>
	/// Item attributes, numbered as System.IO.FileAttributes.
	/// </summary>
	[Flags]
	internal enum mesmu
	{
		bifia = 0x1,
		zgoxe = 0x2,

		/// <summary>
		/// A device, which is never copied.
		/// </summary>
		pfvyt = 0x40,

		wqvoy = 0x400,
	}

	/// <summary>
	/// The fields an item's information carries.
	/// </summary>
	[Flags]
	internal enum actbm
	{
		Type = 0x1,
		Attributes = 0x2,
		Name = 0x4,
		zkfte = 0x8,
		Created = 0x10,
		Modified = 0x20,
		Accessed = 0x40,
	}

	/// <summary>
	/// How a file is opened, numbered as System.IO.FileMode.
	/// </summary>
	internal enum nupfh
	{
		gandp = 1,
		htkgw = 2,
		qqekb = 3,
		yuoup = 4,
		navta = 5,
	}

	/// <summary>
	/// Access to a file, numbered as System.IO.FileAccess.
	/// </summary>
	[Flags]
	internal enum szjgn
	{
		defxb = 1,
		nqqkf = 2,
		dcnqc = 3,
	}

	/// <summary>
	/// Information about one item; the fields not given stay unset, as fcnuo tells.
	/// </summary>
	internal class gmree
	{
		public gmree(ItemType? type, mesmu? attributes, string name, long? length, DateTime? created, DateTime? modified, DateTime? accessed)
		{
			if (type != null) { mgebt = type.Value; fcnuo |= actbm.Type; }
			if (attributes != null) { gbpgu = attributes.Value; fcnuo |= actbm.Attributes; }
			if (name != null) { jifgb = name; fcnuo |= actbm.Name; }
			if (length != null) { rcxeg = length.Value; fcnuo |= actbm.zkfte; }
			if (created != null) { ygzwc = created.Value; fcnuo |= actbm.Created; }
			if (modified != null) { ottkf = modified.Value; fcnuo |= actbm.Modified; }
			if (accessed != null) { efdks = accessed.Value; fcnuo |= actbm.Accessed; }
		}

		public ItemType mgebt { get; private set; }
		public mesmu gbpgu { get; private set; }
		public string jifgb { get; private set; }
		public long rcxeg { get; private set; }
		public DateTime ygzwc { get; private set; }
		public DateTime ottkf { get; private set; }
		public DateTime efdks { get; private set; }
		public actbm fcnuo { get; private set; }
	}

	/// <summary>
	/// The path rules of a file system.
	/// </summary>
	internal class tdyrg
	{
		private readonly char root;
		private readonly char[] invalidCharacters;

		public tdyrg(char separator, char alternativeSeparator, char root, bool caseSensitive, bool driveLetters, char[] invalidCharacters, bool supportsFsync)
		{
			qlkrz = separator;
			rsmrs = alternativeSeparator;
			this.root = root;
			this.invalidCharacters = invalidCharacters;
			xgtsy = supportsFsync;
		}

		public char qlkrz { get; private set; }

		public char rsmrs { get; private set; }

		/// <summary>
		/// The file system can flush a file to disk (fsync@openssh.com).
		/// </summary>
		public bool xgtsy { get; private set; }

		/// <summary>
		/// True for a path with a character the file system does not allow.
		/// </summary>
		public bool bweip(string path)
		{
			return path.IndexOf('\0') >= 0 || path.IndexOfAny(invalidCharacters) >= 0;
		}

		/// <summary>
		/// Resolves a path against a base path into an absolute one without "." and ".." parts;
		/// ".." never climbs above the root.
		/// </summary>
		public string fogyx(string basePath, string path)
		{
			if (bweip(path) || bweip(basePath))
				throw new ArgumentException("Invalid path.", "path");
			string combined = path.Length > 0 && (path[0] == qlkrz || path[0] == rsmrs) ? path : basePath + qlkrz + path;
			StringBuilder result = new StringBuilder();
			System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
			foreach (string part in combined.Split(qlkrz, rsmrs))
			{
				if (part.Length == 0 || part == ".")
					continue;
				if (part == "..")
				{
					if (parts.Count > 0)
						parts.RemoveAt(parts.Count - 1);
					continue;
				}
				parts.Add(part);
			}
			foreach (string part in parts)
				result.Append(qlkrz).Append(part);
			return result.Length == 0 ? root.ToString() : result.ToString();
		}

		/// <summary>
		/// The name part of a path.
		/// </summary>
		public string iaozq(string path)
		{
			int index = path.LastIndexOfAny(new char[] { qlkrz, rsmrs });
			return path.Substring(index + 1);
		}
	}

	/// <summary>
	/// A file system error of a kind.
	/// </summary>
	internal class ahrwb : Exception
	{
		public ahrwb(dhdts kind)
			: this(kind, null)
		{
		}

		public ahrwb(dhdts kind, Exception innerException)
			: base(GetMessage(kind), innerException)
		{
			fglyj = kind;
			if (innerException != null)
				dljdc = innerException.HResult;
		}

		public dhdts fglyj { get; private set; }

		/// <summary>
		/// The system's error code, when a system error caused it.
		/// </summary>
		public int dljdc { get; private set; }

		private static string GetMessage(dhdts kind)
		{
			switch (kind)
			{
				case dhdts.apyzn: return "File not found.";
				case dhdts.htjfw: return "Directory not found.";
				case dhdts.mqwcp: return "Invalid path.";
				case dhdts.xhzzc: return "Access denied.";
				case dhdts.frvoo: return "Operation not available.";
				case dhdts.hxjvk: return "Invalid handle.";
				case dhdts.ntzkq: return "Item already exists.";
				case dhdts.uobiw: return "Not enough space.";
				default: return "File system error.";
			}
		}
	}

	/// <summary>
	/// A path the root mapping resolved: the virtual path and the path in the file system under
	/// it.
	/// </summary>
	internal class rgnty
	{
		public rgnty(string path, string fullPath)
		{
			rjjpn = path;
			yhawj = fullPath;
		}

		public string rjjpn { get; private set; }

		public string yhawj { get; private set; }
	}

	/// <summary>
	/// A request that could not be parsed.
	/// </summary>
	internal class rxfle : Exception
	{
		public rxfle(string message)
			: base(message)
		{
		}
	}
}
