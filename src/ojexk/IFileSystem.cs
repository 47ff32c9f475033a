using System;
using System.IO;
using System.Text;
using Rebex.IO;

namespace ojexk
{
	/// <summary>
	/// A user's file system, addressed by path strings.
	/// </summary>
	internal interface IFileSystem
	{
		/// <summary>
		/// Opens a directory listing of the items matching the pattern.
		/// </summary>
		IDirectoryLister OpenDirectory(string path, string pattern);

		IFileHandle OpenFile(string path, FileMode mode, FileAccess access);

		void CreateDirectory(string path);

		void DeleteDirectory(string path);

		void DeleteFile(string path);

		/// <summary>
		/// The item's information, or null when there is no such item.
		/// </summary>
		ItemInfo GetItemInfo(string path);

		/// <summary>
		/// Sets the length and times the information carries.
		/// </summary>
		void SetItemInfo(string path, ItemInfo info);

		void CopyFile(string sourcePath, string targetPath);

		void Move(string sourcePath, string targetPath);

		PathRules GetPathRules();
	}


	/// <summary>
	/// The fields an item's information carries.
	/// </summary>
	[Flags]
	internal enum ItemInfoFields
	{
		Type = 0x1,
		Attributes = 0x2,
		Name = 0x4,
		Length = 0x8,
		Created = 0x10,
		Modified = 0x20,
		Accessed = 0x40,
	}



	/// <summary>
	/// Information about one item; the fields not given stay unset, as Fields tells.
	/// </summary>
	internal class ItemInfo
	{
		public ItemInfo(ItemType? type, FileAttributes? attributes, string name, long? length, DateTime? created, DateTime? modified, DateTime? accessed)
		{
			if (type != null) { Type = type.Value; Fields |= ItemInfoFields.Type; }
			if (attributes != null) { Attributes = attributes.Value; Fields |= ItemInfoFields.Attributes; }
			if (name != null) { Name = name; Fields |= ItemInfoFields.Name; }
			if (length != null) { Length = length.Value; Fields |= ItemInfoFields.Length; }
			if (created != null) { Created = created.Value; Fields |= ItemInfoFields.Created; }
			if (modified != null) { Modified = modified.Value; Fields |= ItemInfoFields.Modified; }
			if (accessed != null) { Accessed = accessed.Value; Fields |= ItemInfoFields.Accessed; }
		}

		public ItemType Type { get; private set; }
		public FileAttributes Attributes { get; private set; }
		public string Name { get; private set; }
		public long Length { get; private set; }
		public DateTime Created { get; private set; }
		public DateTime Modified { get; private set; }
		public DateTime Accessed { get; private set; }
		public ItemInfoFields Fields { get; private set; }
	}

	/// <summary>
	/// The path rules of a file system.
	/// </summary>
	internal class PathRules
	{
		private readonly char root;
		private readonly char[] invalidCharacters;

		public PathRules(char separator, char alternativeSeparator, char root, bool caseSensitive, bool driveLetters, char[] invalidCharacters, bool supportsFsync)
		{
			Separator = separator;
			AlternativeSeparator = alternativeSeparator;
			this.root = root;
			this.invalidCharacters = invalidCharacters;
			SupportsFsync = supportsFsync;
		}

		public char Separator { get; private set; }

		public char AlternativeSeparator { get; private set; }

		/// <summary>
		/// The file system can flush a file to disk (fsync@openssh.com).
		/// </summary>
		public bool SupportsFsync { get; private set; }

		/// <summary>
		/// True for a path with a character the file system does not allow.
		/// </summary>
		public bool HasInvalidCharacters(string path)
		{
			return path.IndexOf('\0') >= 0 || path.IndexOfAny(invalidCharacters) >= 0;
		}

		/// <summary>
		/// Resolves a path against a base path into an absolute one without "." and ".." parts;
		/// ".." never climbs above the root.
		/// </summary>
		public string Combine(string basePath, string path)
		{
			if (HasInvalidCharacters(path) || HasInvalidCharacters(basePath))
				throw new ArgumentException("Invalid path.", "path");
			string combined = path.Length > 0 && (path[0] == Separator || path[0] == AlternativeSeparator) ? path : basePath + Separator + path;
			StringBuilder result = new StringBuilder();
			System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
			foreach (string part in combined.Split(Separator, AlternativeSeparator))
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
				result.Append(Separator).Append(part);
			return result.Length == 0 ? root.ToString() : result.ToString();
		}

		/// <summary>
		/// The name part of a path.
		/// </summary>
		public string GetFileName(string path)
		{
			int index = path.LastIndexOfAny(new char[] { Separator, AlternativeSeparator });
			return path.Substring(index + 1);
		}
	}

	/// <summary>
	/// A file system error of a kind.
	/// </summary>
	internal class FileSystemException : Exception
	{
		public FileSystemException(FileSystemError kind)
			: this(kind, null)
		{
		}

		public FileSystemException(FileSystemError kind, Exception innerException)
			: base(GetMessage(kind), innerException)
		{
			Kind = kind;
			if (innerException != null)
				SystemErrorCode = innerException.HResult;
		}

		public FileSystemError Kind { get; private set; }

		/// <summary>
		/// The system's error code, when a system error caused it.
		/// </summary>
		public int SystemErrorCode { get; private set; }

		private static string GetMessage(FileSystemError kind)
		{
			switch (kind)
			{
				case FileSystemError.FileNotFound: return "File not found.";
				case FileSystemError.DirectoryNotFound: return "Directory not found.";
				case FileSystemError.InvalidPath: return "Invalid path.";
				case FileSystemError.AccessDenied: return "Access denied.";
				case FileSystemError.NotAvailable: return "Operation not available.";
				case FileSystemError.InvalidHandle: return "Invalid handle.";
				case FileSystemError.AlreadyExists: return "Item already exists.";
				case FileSystemError.NotEnoughSpace: return "Not enough space.";
				default: return "File system error.";
			}
		}
	}

	/// <summary>
	/// A path the root mapping resolved: the virtual path and the path in the file system under
	/// it.
	/// </summary>
	internal class ResolvedPath
	{
		public ResolvedPath(string path, string fullPath)
		{
			Path = path;
			FullPath = fullPath;
		}

		public string Path { get; private set; }

		public string FullPath { get; private set; }
	}

	/// <summary>
	/// A request that could not be parsed.
	/// </summary>
	internal class MalformedDataException : Exception
	{
		public MalformedDataException(string message)
			: base(message)
		{
		}
	}
}
