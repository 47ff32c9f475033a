using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

using Rebex;
using Rebex.IO;


namespace ojexk
{
	/// <summary>
	/// Runs one shell-like command for a session and reports its result through an exit code; any
	/// exception becomes exit code 127.
	/// </summary>
	internal class ziiyh : wahsp
	{
		private readonly mmslx session;
		private readonly string command;
		private readonly ufeha arguments;
		private readonly ISubsystemContext listingSettings;

		private readonly string currentDirectory;
		private readonly tcqfe fileSystem;
		private readonly tdyrg pathHelper;

		private string errorMessage;
		private int exitCode;



		#region utils

		private static readonly char[] WildcardChars = new char[] { '*', '?', };


		private readonly char[] separators;

		private string SplitPattern(string path, out string pattern)
		{
			int index = path.LastIndexOfAny(separators);
			// IndexOfAny returns -1 when nothing is found, which is never above index, so this
			// also covers "no wildcard at all".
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



		public ziiyh(mmslx context, string name, ufeha args)
			: base(context)
		{
			session = context;
			command = name;
			arguments = args;
			listingSettings = context.sjqnr;

			currentDirectory = context.gfpmm;
			fileSystem = context.atimx;
			pathHelper = fileSystem.zhlxi();

			// When both separator characters are the same, the array holds it once.
			if (pathHelper.qlkrz == pathHelper.rsmrs)
				separators = new char[] { pathHelper.qlkrz };
			else
				separators = new char[] { pathHelper.qlkrz, pathHelper.rsmrs };
		}

		/// <summary>
		/// Dispatches the command name; unknown names do nothing and end with exit code 0.
		/// </summary>
		protected override void ccubs()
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
				// Trailing spaces, newlines and periods are trimmed so the message fits the "error
				// in `cmd': ..." line.
				errorMessage = "error in `" + command + "': " + ex.Message.TrimEnd(new char[] { ' ', '\n', '.' });
				exitCode = 127;
			}

			if (errorMessage != null)
			{
				WriteLine("{0}: {1}", command, errorMessage);
				// A message set without an explicit code still makes the command fail, so every
				// error ends with a nonzero exit.
				if (exitCode == 0)
					exitCode = 127;
			}

			eniuj(exitCode);
		}

		private void ChangePassword()
		{
			errorMessage = "Password changing not supported yet.";
		}

		private void MakeDirectories()
		{
			// Option names are matched without their dashes, so both "-p" and "--parents" set
			// this.
			bool createParents = arguments.bpjpu.Contains("p") || arguments.bpjpu.Contains("parents");
			foreach (string path in arguments.qqzdg)
			{
				string fullPath = pathHelper.fogyx(currentDirectory, path);
				// Trailing separators are trimmed so "a/b/" names the same directory as "a/b"; a
				// path made only of separators is skipped.
				fullPath = fullPath.TrimEnd(separators);
				if (fullPath.Length == 0)
					continue;

				if (!createParents)
				{
					fileSystem.sxvir(fullPath);
					continue;
				}

				// Starting the search at index + 1 skips a leading separator, so the root itself
				// is never created. For "/a/b/c" the parents "/a" and "/a/b" are checked before
				// "/a/b/c".
				int index = 0;
				do
				{
					index = fullPath.IndexOfAny(separators, index + 1);
					if (index == -1)
					{
						CreateDirectoryIfMissing(fullPath);
						break;
					}

					string parent = fullPath.Substring(0, index);
					if (fileSystem.eqawq(parent) == null)
						CreateDirectoryIfMissing(parent);

				} while (true);
			}
		}

		/// <summary>
		/// Only the failure code ntzkq is swallowed, so an item that was already present does not
		/// abort "mkdir -p"; other errors still propagate.
		/// </summary>
		private void CreateDirectoryIfMissing(string path)
		{
			try
			{
				fileSystem.sxvir(path);
			}
			catch (ahrwb ex) when (ex.fglyj == dhdts.ntzkq)
			{
			}
		}

		private void RemoveDirectories()
		{
			foreach (string path in arguments.qqzdg)
			{
				string fullPath = pathHelper.fogyx(currentDirectory, path);
				fileSystem.rpsqu(fullPath);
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

		/// <summary>
		/// With fewer than two operands there is no source/target pair. Without a target option,
		/// the last operand is the target and is taken out of the source list.
		/// </summary>
		private void CopyOrMove(bool move)
		{
			if (arguments.qqzdg.Count < 2)
			{
				errorMessage = "missing operand";
				exitCode = 1;
				return;
			}

			string operation = (move ? "move" : "copy");
			string target = arguments.eablk("target-directory");
			if (arguments.eablk("t") != null)
			{
				if (target != null)
				{
					errorMessage = "duplicate target";
					exitCode = 1;
					return;
				}

				// The "-t" option takes its value as the first operand, which is then removed from
				// the source list.
				target = arguments.qqzdg[0];
				arguments.qqzdg.RemoveAt(0);
			}

			if (target == null)
			{
				int index = arguments.qqzdg.Count - 1;
				target = arguments.qqzdg[index];
				arguments.qqzdg.RemoveAt(index);
			}

			bool verbose = arguments.eablk("v") != null || arguments.eablk("verbose") != null;
			bool force = arguments.eablk("f") != null || arguments.eablk("force") != null;
			bool interactive = arguments.eablk("i") != null || arguments.eablk("interactive") != null;
			string originalTarget = target;
			target = pathHelper.fogyx(currentDirectory, target);
			gmree targetInfo = fileSystem.eqawq(target);
			// Several sources can only go into an existing directory.
			if (arguments.qqzdg.Count > 1 && (targetInfo == null || targetInfo.mgebt != Rebex.IO.ItemType.Directory))
			{
				errorMessage = Invariant.Format("cannot {0}: Target `{1}' is not a directory", operation, target);
				exitCode = 1;
				return;
			}

			// An existing target that is neither a directory nor item type 0 (a special item) is
			// refused.
			if (targetInfo != null && targetInfo.mgebt != Rebex.IO.ItemType.Directory && targetInfo.mgebt != 0)
			{
				errorMessage = Invariant.Format("cannot {0}: Target `{1}' is {2}", operation, target, targetInfo.mgebt.ToString().ToLower(CultureInfo.InvariantCulture));
				exitCode = 1;
				return;
			}

			foreach (string item in arguments.qqzdg)
			{
				string source = pathHelper.fogyx(currentDirectory, item);
				gmree sourceInfo = fileSystem.eqawq(source);
				if (sourceInfo == null)
				{
					errorMessage = Invariant.Format("cannot {0} `{1}': No such file or directory", operation, source);
					exitCode = 1;
					return;
				}

				string destination = target;
				switch (sourceInfo.mgebt)
				{
					case Rebex.IO.ItemType.File:
						// A file copied into a directory keeps its own name there.
						if (targetInfo != null && targetInfo.mgebt == Rebex.IO.ItemType.Directory)
							destination = pathHelper.fogyx(target, sourceInfo.jifgb);

						// This error and the "into itself" one below set no exit code, so unless
						// one is set elsewhere the command exits with 127.
						if (source == destination)
						{
							errorMessage = Invariant.Format("`{1}' and `{2}' are the same file", operation, item, originalTarget);
							return;
						}

						break;

					case Rebex.IO.ItemType.Directory:
						if (targetInfo != null)
						{
							if (targetInfo.mgebt != Rebex.IO.ItemType.Directory)
							{
								errorMessage = Invariant.Format("cannot {0} `{1}': Target is a file", operation, source);
								exitCode = 1;
								return;
							}

							destination = pathHelper.fogyx(target, sourceInfo.jifgb);
						}

						// Comparing with target as well catches "mv dir dir", where the source is
						// the target directory itself.
						if (source == destination || source == target)
						{
							errorMessage = Invariant.Format("cannot {0} a directory `{1}' into itself `{2}'", operation, item, originalTarget);
							return;
						}

						break;

					default:
						errorMessage = Invariant.Format("cannot {0} `{1}': Is {2}", operation, source, sourceInfo.mgebt.ToString().ToLower(CultureInfo.InvariantCulture));
						exitCode = 1;
						return;
				}

				// Stops at the first target that cannot be prepared; earlier items stay copied or
				// moved.
				if (!PrepareTarget(operation, source, destination, verbose, force, interactive))
					break;

				if (move)
					fileSystem.nound(source, destination);
				else
					fileSystem.ddldj(source, destination);

				if (verbose)
					WriteLine(Invariant.Format("`{1}' -> `{2}'", operation, source, destination));
			}
		}

		/// <summary>
		/// An existing target is replaced only with force and without interactive; replacing it
		/// removes it recursively first.
		/// </summary>
		private bool PrepareTarget(string operation, string source, string target, bool verbose, bool force, bool interactive)
		{
			gmree existing = fileSystem.eqawq(target);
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
			bool verbose = arguments.eablk("v") != null || arguments.eablk("verbose") != null;
			bool force = arguments.eablk("f") != null || arguments.eablk("force") != null;
			bool recursive = arguments.eablk("r") != null || arguments.eablk("R") != null || arguments.eablk("recursive") != null;
			if (arguments.qqzdg.Count == 0)
			{
				errorMessage = "missing operand";
				exitCode = 1;
				return;
			}

			foreach (string item in arguments.qqzdg)
			{
				string path = pathHelper.fogyx(currentDirectory, item);
				if (!RemoveItem(path, null, verbose, force, recursive))
				{
					exitCode = 1;
					break;
				}
			}
		}

		/// <summary>
		/// Removes one path. A trailing wildcard removes every match. Without recursion, matched
		/// directories are skipped, and the first one then goes through the normal checks so that
		/// it reports "Is a directory".
		/// </summary>
		private bool RemoveItem(string path, gmree info, bool verbose, bool force, bool recursive)
		{
			path = SplitPattern(path, out string pattern);
			if (pattern != null)
			{
				gmree skippedDirectory = null;
				jvkxd list = fileSystem.uwjub(path, pattern);
				try
				{
					while (true)
					{
						gmree entry = list.mnoqv();
						if (entry == null)
							break;

						string name = entry.jifgb;
						if (name == "." || name == "..")
							continue;

						if (!recursive && entry.mgebt == Rebex.IO.ItemType.Directory)
						{
							if (skippedDirectory == null)
								skippedDirectory = entry;

							continue;
						}

						string entryPath = pathHelper.fogyx(path, name);
						if (!RemoveItem(entryPath, entry, verbose, force, recursive))
							return false;
					}
				}
				finally
				{
					list.mxgbx(true);
				}

				if (recursive || skippedDirectory == null)
					return true;

				// Listed entries are named relative to the listed directory.
				path = pathHelper.fogyx(path, skippedDirectory.jifgb);
				info = skippedDirectory;
			}

			if (info == null)
				info = fileSystem.eqawq(path);

			if (info == null)
			{
				// With force, a missing item is ignored.
				if (force)
					return true;

				errorMessage = "cannot remove `" + path + "': No such file or directory";
				return false;
			}

			// Reparse points and read-only items are refused even when force is given.
			if ((info.gbpgu & mesmu.wqvoy) != 0)
			{
				errorMessage = "cannot remove `" + path + "': Is a reparse point";
				return false;
			}

			if ((info.gbpgu & mesmu.bifia) != 0)
			{
				errorMessage = "cannot remove `" + path + "': Is read-only";
				return false;
			}

			switch (info.mgebt)
			{
				case Rebex.IO.ItemType.File:
					fileSystem.ubynl(path);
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
					// must be empty before rpsqu can remove it.
					if (!RemoveItem(pathHelper.fogyx(path, "") + pathHelper.qlkrz + "*", null, verbose, force, recursive))
						return false;

					fileSystem.rpsqu(path);
					if (verbose)
						WriteLine("removed `" + path + "'");

					break;

				default:
					errorMessage = "cannot remove `" + path + "': Is " + info.mgebt.ToString().ToLower(CultureInfo.InvariantCulture);
					return false;
			}

			return true;
		}

		private void List()
		{
			// A client whose SSH_CLIENT value starts with "WinSCP" gets a listing tailored for it.
			session.qhfge.TryGetValue("SSH_CLIENT", out string client);
			bool isWinScp;
			if (client != null && client.StartsWith("WinSCP"))
				isWinScp = true;
			else
				isWinScp = false;

			// Mode 0 is short, 1 is "-l" and 2 is "--full-time"; "--full-time" takes precedence.
			int listingMode = 0;
			if (arguments.eablk("full-time") != null)
				listingMode = 2;
			else if (arguments.eablk("l") != null)
				listingMode = 1;

			IEnumerable<string> paths;
			if (arguments.qqzdg.Count == 0)
				paths = new string[1] { currentDirectory };
			else
				paths = arguments.qqzdg;

			DateTime now = DateTime.Now;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (string item in paths)
			{
				string path = pathHelper.fogyx(currentDirectory, item);
				path = SplitPattern(path, out string pattern);
				gmree info;
				if (pattern == null)
				{
					info = fileSystem.eqawq(path);
					// Paths that do not exist are silently left out of the listing.
					if (info == null)
						continue;

					// A single non-directory is printed as one line; a directory is listed through
					// an implicit "*" pattern.
					if (info.mgebt != Rebex.IO.ItemType.Directory)
					{
						sb.Length = 0;
						xhxsd.jnsed(sb, info, now, isWinScp, listingSettings, listingMode);
						sb.Append('\n');
						Write(sb.ToString());
						continue;
					}

					pattern = "*";
				}

				jvkxd list = fileSystem.uwjub(path, pattern);
				try
				{
					while (true)
					{
						gmree entry = list.mnoqv();
						if (entry == null)
							break;

						// "." and ".." are hidden only in the short listing.
						if (listingMode == 0)
						{
							string name = entry.jifgb;
							if (name == "." || name == "..")
								continue;
						}

						sb.Length = 0;
						xhxsd.jnsed(sb, entry, now, isWinScp, listingSettings, listingMode);
						sb.Append('\n');
						Write(sb.ToString());
					}

				}
				finally
				{
					list.mxgbx(true);
				}

			}
		}
	}
}
