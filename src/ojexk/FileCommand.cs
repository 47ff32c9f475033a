/*
 * Runs a small set of shell file commands (ls/dir, rm, mv, cp, mkdir, rmdir, passwd) against the
 * session's file system, resolving every argument against the session's current directory. The
 * constructor captures the directory, file system and path rules once, and Execute dispatches on
 * the command name to one handler. Handlers report failure by setting errorMessage and exitCode
 * and returning. Execute then prints the message behind the command name and makes the exit code
 * nonzero. Wildcards in the last segment of an rm or ls argument are split off by SplitPattern and
 * expanded through a directory listing.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

using Rebex;
using Rebex.IO;


namespace ojexk
{
	internal class FileCommand : ProcessBase
	{
		private readonly IShell session;
		private readonly string command;
		private readonly ConsoleParameters arguments;
		private readonly ISubsystemContext listingSettings;

		private readonly string currentDirectory;
		private readonly IFileSystem fileSystem;
		private readonly PathRules pathHelper;

		private string errorMessage;
		private int exitCode;



		#region utils

		/// <summary>
		/// Only these two characters mark a segment as a pattern; they are looked for after the
		/// last separator only.
		/// </summary>
		private static readonly char[] WildcardChars = new char[] { '*', '?', };


		/// <summary>
		/// Holds one character when the path rules use the same primary and alternative separator,
		/// otherwise both.
		/// </summary>
		private readonly char[] separators;

		private string SplitPattern(string path, out string pattern)
		{
			int index = path.LastIndexOfAny(separators);
			// IndexOfAny yields -1 when no wildcard follows, and -1 is never above index, so this
			// also covers the case of no wildcard at all.
			if (path.IndexOfAny(WildcardChars, index + 1) <= index)
			{
				pattern = null;
				return path;
			}

			pattern = path.Substring(index + 1);
			path = path.Substring(0, index);

			return path;
		}

		#endregion



		public FileCommand(IShell context, string name, ConsoleParameters args)
			: base(context)
		{
			session = context;
			command = name;
			arguments = args;
			listingSettings = context.Server;

			currentDirectory = context.CurrentDirectory;
			fileSystem = context.FileSystem;
			pathHelper = fileSystem.GetPathRules();

			if (pathHelper.Separator == pathHelper.AlternativeSeparator)
				separators = new char[] { pathHelper.Separator };
			else
				separators = new char[] { pathHelper.Separator, pathHelper.AlternativeSeparator };
		}

		protected override void Execute()
		{
			try
			{
				switch (command)
				{
					case "ls":
					case "dir":
						List();
						break;

					case "rm":
						Remove();
						break;

					case "mv":
						Move();
						break;

					case "cp":
						Copy();
						break;

					case "mkdir":
						MakeDirectories();
						break;

					case "rmdir":
						RemoveDirectories();
						break;

					case "passwd":
						ChangePassword();
						break;
				}
			}
			catch (Exception ex)
			{
				// Any exception from a handler becomes the message, with trailing spaces, newlines
				// and periods trimmed, and exit code 127.
				errorMessage = "error in `" + command + "': " + ex.Message.TrimEnd(new char[] { ' ', '\n', '.' });
				exitCode = 127;
			}

			if (errorMessage != null)
			{
				WriteLine("{0}: {1}", command, errorMessage);
				// Some handlers set only errorMessage, such as passwd or the "same file" case of
				// cp, so a zero code is raised to 127 here.
				if (exitCode == 0)
					exitCode = 127;
			}

			SetExitCode(exitCode);
		}

		private void ChangePassword()
		{
			errorMessage = "Password changing not supported yet.";
		}

		private void MakeDirectories()
		{
			// The flag is read with Options.Contains, while the other handlers test flags with
			// GetOption.
			bool createParents = arguments.Options.Contains("p") || arguments.Options.Contains("parents");
			foreach (string path in arguments.Arguments)
			{
				string fullPath = pathHelper.Combine(currentDirectory, path);
				// Trailing separators are trimmed so that "a/b/" does not end in an empty segment;
				// a path that trims to nothing is skipped.
				fullPath = fullPath.TrimEnd(separators);
				if (fullPath.Length == 0)
					continue;

				if (!createParents)
				{
					fileSystem.CreateDirectory(fullPath);
					continue;
				}

				// The search starts at index + 1, so a leading separator at position 0 never
				// yields an empty parent. For "/a/b" the parent "/a" is created if missing, then
				// the final "/a/b".
				int index = 0;
				do
				{
					index = fullPath.IndexOfAny(separators, index + 1);
					if (index == -1)
					{
						// The full path goes through CreateDirectoryIfMissing too, so with -p an
						// existing final directory is not an error.
						CreateDirectoryIfMissing(fullPath);
						break;
					}

					string parent = fullPath.Substring(0, index);
					if (fileSystem.GetItemInfo(parent) == null)
						CreateDirectoryIfMissing(parent);

				} while (true);
			}
		}

		/// <summary>
		/// Only the failure code AlreadyExists is swallowed, so an item that was already present does not
		/// abort "mkdir -p"; other errors still propagate.
		/// </summary>
		private void CreateDirectoryIfMissing(string path)
		{
			try
			{
				fileSystem.CreateDirectory(path);
			}
			catch (FileSystemException ex) when (ex.Kind == FileSystemError.AlreadyExists)
			{
			}
		}

		private void RemoveDirectories()
		{
			// Arguments are deleted one by one without pattern expansion; the first failure throws
			// and leaves later arguments untouched.
			foreach (string path in arguments.Arguments)
			{
				string fullPath = pathHelper.Combine(currentDirectory, path);
				fileSystem.DeleteDirectory(fullPath);
			}
		}

		private void Copy()
		{
			CopyOrMove(move: false);
		}

		private void Move()
		{
			CopyOrMove(move: true);
		}

		private void CopyOrMove(bool move)
		{
			// At least one source and one target are needed in every form of the command.
			if (arguments.Arguments.Count < 2)
			{
				errorMessage = "missing operand";
				exitCode = 1;
				return;
			}

			string operation = (move ? "move" : "copy");
			// The target comes from --target-directory, or with -t from the first argument, or
			// else from the last argument; each choice removes it from the source list.
			string target = arguments.GetOption("target-directory");
			if (arguments.GetOption("t") != null)
			{
				if (target != null)
				{
					errorMessage = "duplicate target";
					exitCode = 1;
					return;
				}

				target = arguments.Arguments[0];
				arguments.Arguments.RemoveAt(0);
			}

			if (target == null)
			{
				int index = arguments.Arguments.Count - 1;
				target = arguments.Arguments[index];
				arguments.Arguments.RemoveAt(index);
			}

			bool verbose = arguments.GetOption("v") != null || arguments.GetOption("verbose") != null;
			bool force = arguments.GetOption("f") != null || arguments.GetOption("force") != null;
			bool interactive = arguments.GetOption("i") != null || arguments.GetOption("interactive") != null;
			string originalTarget = target;
			target = pathHelper.Combine(currentDirectory, target);
			ItemInfo targetInfo = fileSystem.GetItemInfo(target);
			// Several sources can only go into an existing directory.
			if (arguments.Arguments.Count > 1 && (targetInfo == null || targetInfo.Type != Rebex.IO.ItemType.Directory))
			{
				errorMessage = Invariant.Format("cannot {0}: Target `{1}' is not a directory", operation, target);
				exitCode = 1;
				return;
			}

			// An existing target of any type other than Directory or the zero value is refused,
			// with its type name lowercased in the message.
			if (targetInfo != null && targetInfo.Type != Rebex.IO.ItemType.Directory && targetInfo.Type != 0)
			{
				errorMessage = Invariant.Format("cannot {0}: Target `{1}' is {2}", operation, target, targetInfo.Type.ToString().ToLower(CultureInfo.InvariantCulture));
				exitCode = 1;
				return;
			}

			foreach (string item in arguments.Arguments)
			{
				string source = pathHelper.Combine(currentDirectory, item);
				ItemInfo sourceInfo = fileSystem.GetItemInfo(source);
				if (sourceInfo == null)
				{
					errorMessage = Invariant.Format("cannot {0} `{1}': No such file or directory", operation, source);
					exitCode = 1;
					return;
				}

				string destination = target;
				switch (sourceInfo.Type)
				{
					case Rebex.IO.ItemType.File:
						// A file copied into an existing directory keeps its name there; otherwise
						// the target path itself is the destination.
						if (targetInfo != null && targetInfo.Type == Rebex.IO.ItemType.Directory)
							destination = pathHelper.Combine(target, sourceInfo.Name);

						if (source == destination)
						{
							errorMessage = Invariant.Format("`{1}' and `{2}' are the same file", operation, item, originalTarget);
							return;
						}

						break;

					case Rebex.IO.ItemType.Directory:
						// A directory going to a missing target takes the target path as its new
						// name; an existing target must be a directory and receives it by name.
						if (targetInfo != null)
						{
							if (targetInfo.Type != Rebex.IO.ItemType.Directory)
							{
								errorMessage = Invariant.Format("cannot {0} `{1}': Target is a file", operation, source);
								exitCode = 1;
								return;
							}

							destination = pathHelper.Combine(target, sourceInfo.Name);
						}

						if (source == destination || source == target)
						{
							errorMessage = Invariant.Format("cannot {0} a directory `{1}' into itself `{2}'", operation, item, originalTarget);
							return;
						}

						break;

					default:
						errorMessage = Invariant.Format("cannot {0} `{1}': Is {2}", operation, source, sourceInfo.Type.ToString().ToLower(CultureInfo.InvariantCulture));
						exitCode = 1;
						return;
				}

				// A false result stops the loop; PrepareTarget has already set errorMessage for
				// Execute to print.
				if (!PrepareTarget(operation, source, destination, verbose, force, interactive))
					break;

				if (move)
					fileSystem.Move(source, destination);
				else
					fileSystem.CopyFile(source, destination);

				if (verbose)
					WriteLine(Invariant.Format("`{1}' -> `{2}'", operation, source, destination));
			}
		}

		/// <summary>
		/// Returns true when the destination is free. An existing item blocks the operation unless
		/// force is set and interactive is not. With force it is deleted, recursively and with
		/// force, before the copy or move.
		/// </summary>
		private bool PrepareTarget(string operation, string source, string target, bool verbose, bool force, bool interactive)
		{
			ItemInfo existing = fileSystem.GetItemInfo(target);
			if (existing == null)
				return true;

			if (interactive || !force)
			{
				errorMessage = Invariant.Format("cannot {0} `{1}': Target `{2}' already exists", operation, source, target);
				return false;
			}

			return RemoveItem(target, existing, verbose, true, true);
		}

		private void Remove()
		{
			bool verbose = arguments.GetOption("v") != null || arguments.GetOption("verbose") != null;
			bool force = arguments.GetOption("f") != null || arguments.GetOption("force") != null;
			// -r, -R and --recursive are equivalent.
			bool recursive = arguments.GetOption("r") != null || arguments.GetOption("R") != null || arguments.GetOption("recursive") != null;
			if (arguments.Arguments.Count == 0)
			{
				errorMessage = "missing operand";
				exitCode = 1;
				return;
			}

			foreach (string item in arguments.Arguments)
			{
				string path = pathHelper.Combine(currentDirectory, item);
				// The first failing argument stops the loop; its message is already set by
				// RemoveItem.
				if (!RemoveItem(path, null, verbose, force, recursive))
				{
					exitCode = 1;
					break;
				}
			}
		}

		/// <summary>
		/// Deletes one item, or every match when the last segment is a pattern. The info argument
		/// lets listed entries skip a second lookup. Directories are emptied through a recursive
		/// call with a "*" pattern before DeleteDirectory.
		/// </summary>
		private bool RemoveItem(string path, ItemInfo info, bool verbose, bool force, bool recursive)
		{
			path = SplitPattern(path, out string pattern);
			if (pattern != null)
			{
				ItemInfo skippedDirectory = null;
				IDirectoryLister list = fileSystem.OpenDirectory(path, pattern);
				try
				{
					while (true)
					{
						ItemInfo entry = list.ReadNext();
						if (entry == null)
							break;

						string name = entry.Name;
						if (name == "." || name == "..")
							continue;

						// Without recursion, matched directories are left in place and the first
						// one is remembered so the call can still fail after the files are gone.
						if (!recursive && entry.Type == Rebex.IO.ItemType.Directory)
						{
							if (skippedDirectory == null)
								skippedDirectory = entry;

							continue;
						}

						string entryPath = pathHelper.Combine(path, name);
						if (!RemoveItem(entryPath, entry, verbose, force, recursive))
							return false;
					}
				}
				finally
				{
					// The lister is closed even when a recursive call returns false or throws.
					list.Close(true);
				}

				// When a directory was skipped, control falls through to the single-item path with
				// recursive false, which sets the "Is a directory" error.
				if (recursive || skippedDirectory == null)
					return true;

				// Listed entries are named relative to the listed directory.
				path = pathHelper.Combine(path, skippedDirectory.Name);
				info = skippedDirectory;
			}

			if (info == null)
				info = fileSystem.GetItemInfo(path);

			if (info == null)
			{
				// With force, a missing item is ignored.
				if (force)
					return true;

				errorMessage = "cannot remove `" + path + "': No such file or directory";
				return false;
			}

			// Reparse points and read-only items are refused rather than removed, even with force.
			if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
			{
				errorMessage = "cannot remove `" + path + "': Is a reparse point";
				return false;
			}

			if ((info.Attributes & FileAttributes.ReadOnly) != 0)
			{
				errorMessage = "cannot remove `" + path + "': Is read-only";
				return false;
			}

			switch (info.Type)
			{
				case Rebex.IO.ItemType.File:
					fileSystem.DeleteFile(path);
					if (verbose)
						WriteLine("removed `" + path + "'");

					break;

				case Rebex.IO.ItemType.Directory:
					if (!recursive)
					{
						errorMessage = "cannot remove `" + path + "': Is a directory";
						return false;
					}

					// The contents are removed first through a "*" pattern, because the directory
					// must be empty before DeleteDirectory can remove it.
					if (!RemoveItem(pathHelper.Combine(path, "") + pathHelper.Separator + "*", null, verbose, force, recursive))
						return false;

					fileSystem.DeleteDirectory(path);
					if (verbose)
						WriteLine("removed `" + path + "'");

					break;

				default:
					errorMessage = "cannot remove `" + path + "': Is " + info.Type.ToString().ToLower(CultureInfo.InvariantCulture);
					return false;
			}

			return true;
		}

		private void List()
		{
			// A client is treated as WinSCP when the SSH_CLIENT environment value starts with
			// "WinSCP"; the flag is handed to the listing formatter.
			session.Environment.TryGetValue("SSH_CLIENT", out string client);
			bool isWinScp;
			if (client != null && client.StartsWith("WinSCP"))
				isWinScp = true;
			else
				isWinScp = false;

			// 0 is the short form, 1 comes from -l, and 2 from --full-time, which wins when both
			// are given.
			int listingMode = 0;
			if (arguments.GetOption("full-time") != null)
				listingMode = 2;
			else if (arguments.GetOption("l") != null)
				listingMode = 1;

			IEnumerable<string> paths;
			if (arguments.Arguments.Count == 0)
				paths = new string[1] { currentDirectory };
			else
				paths = arguments.Arguments;

			// The time is taken once so every line of the listing is formatted against the same
			// moment.
			DateTime now = DateTime.Now;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (string item in paths)
			{
				string path = pathHelper.Combine(currentDirectory, item);
				path = SplitPattern(path, out string pattern);
				ItemInfo info;
				if (pattern == null)
				{
					info = fileSystem.GetItemInfo(path);
					// Paths that do not exist are skipped without any message.
					if (info == null)
						continue;

					// A single non-directory item is printed as one line; a directory falls
					// through and is listed with the "*" pattern.
					if (info.Type != Rebex.IO.ItemType.Directory)
					{
						sb.Length = 0;
						ServerPathHelper.AppendListing(sb, info, now, isWinScp, listingSettings, listingMode);
						sb.Append('\n');
						Write(sb.ToString());
						continue;
					}

					pattern = "*";
				}

				IDirectoryLister list = fileSystem.OpenDirectory(path, pattern);
				try
				{
					while (true)
					{
						ItemInfo entry = list.ReadNext();
						if (entry == null)
							break;

						// Only the short form hides "." and ".."; the long forms print them.
						if (listingMode == 0)
						{
							string name = entry.Name;
							if (name == "." || name == "..")
								continue;
						}

						sb.Length = 0;
						ServerPathHelper.AppendListing(sb, entry, now, isWinScp, listingSettings, listingMode);
						sb.Append('\n');
						Write(sb.ToString());
					}

				}
				finally
				{
					list.Close(true);
				}

			}
		}
	}
}
