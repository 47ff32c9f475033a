using System;
using System.Linq;

using Rebex;
using Rebex.IO;


namespace ojexk
{
	/// <summary>
	/// Server side of the SCP protocol: "-t" receives files (sink) and "-f" sends them (source).
	/// Status byte 0 means OK, 1 a warning the peer may continue after, 2 a fatal error.
	/// </summary>
	internal class fkgkb : wahsp
	{
		private readonly tcqfe fileSystem;
		private readonly tdyrg pathHelper;

		private readonly char[] separators;
		private readonly char[] wildcards;

		private string requestedPath;

		private string currentPath;
		private string pattern;
		private string targetName;

		private bool createdTarget;
		private readonly byte[] buffer;
		private int depth;

		private readonly ufeha arguments;
		private bool preserveTimes;
		private bool targetIsDirectory;
		private bool recursive;
		private bool hasTimes;
		private DateTime modifiedTime;
		private DateTime accessedTime;

		private bool isWinScp;


		/// <summary>
		/// Accepts one plain path segment: not empty, not "..", not rejected by bweip, and free of
		/// separators. "." is allowed only when allowCurrent is set.
		/// </summary>
		private bool IsValidName(string name, bool allowCurrent)
		{
			if (name == null || name.Length == 0)
				return false;

			if (name == ".")
				return allowCurrent;

			if (name == "..")
				return false;

			if (pathHelper.bweip(name))
				return false;

			if (name.IndexOfAny(separators) >= 0)
				return false;

			return true;
		}

		public fkgkb(mmslx context, ufeha args)
			: base(context)
		{
			fileSystem = context.atimx;
			pathHelper = fileSystem.zhlxi();
			currentPath = context.gfpmm;

			buffer = new byte[8192];
			arguments = args;

			context.qhfge.TryGetValue("SSH_CLIENT", out string client);
			if (client != null && client.StartsWith("WinSCP"))
				isWinScp = true;

			separators = new char[]
			{
				pathHelper.qlkrz,
				pathHelper.rsmrs,
			};

			wildcards = new char[]
			{
				'?',
				'*',
			};
		}

		protected override void ccubs()
		{
			try
			{
				bool isSink = arguments.eablk("t") != null;
				bool isSource = arguments.eablk("f") != null;
				preserveTimes = arguments.eablk("p") != null;
				targetIsDirectory = arguments.eablk("d") != null;
				recursive = arguments.eablk("r") != null;
				// Exactly one of "-t" or "-f" must be given; neither means client mode.
				if (isSink == isSource)
				{
					eniuj(1);
					if (!isSink)
						SendStatus(2, null, "Client mode is not currently supported.");
					else
						SendStatus(2, null, "Cannot act both as the source and the sink.");

					return;
				}

				if (arguments.qqzdg.Count > 1)
				{
					eniuj(1);
					SendStatus(2, null, "More than one target or source specified.");
					return;
				}

				if (arguments.qqzdg.Count == 0)
				{
					eniuj(1);
					SendStatus(2, null, "No target or source specified.");
					return;
				}

				string path = arguments.qqzdg[0];
				if (pathHelper.bweip(path))
				{
					eniuj(1);
					SendStatus(2, null, "Invalid path.");
					return;
				}

				requestedPath = path;
				currentPath = pathHelper.fogyx(currentPath, path);

				if (isSink)
				{
					gmree info = fileSystem.eqawq(currentPath);
					if (!recursive)
					{
						if (info == null)
						{
							// A missing target written with a trailing "/", "/." or "/.." must be
							// a directory and cannot be created as a file.
							if (requestedPath.EndsWith("/", StringComparison.Ordinal) || requestedPath.EndsWith("/.", StringComparison.Ordinal) || requestedPath.EndsWith("/..", StringComparison.Ordinal))
							{
								eniuj(1);
								SendStatus(2, requestedPath, "Is a directory.");
								return;
							}

							// The target is a new file name: keep its name and receive into its
							// parent, which must be an existing directory.
							targetName = pathHelper.iaozq(currentPath);
							currentPath = pathHelper.fogyx(currentPath, "..");
							info = fileSystem.eqawq(currentPath);
							if (info == null)
							{
								eniuj(1);
								SendStatus(2, requestedPath, "No such file or directory.");
								return;
							}

							if (info.mgebt != Rebex.IO.ItemType.Directory)
							{
								eniuj(1);
								SendStatus(2, requestedPath, "Not a directory.");
								return;
							}
						}
						else if (info.mgebt != Rebex.IO.ItemType.Directory)
						{
							if (targetIsDirectory)
							{
								eniuj(1);
								SendStatus(2, requestedPath, "Not a directory.");
								return;
							}

							// An existing non-directory target is overwritten; received files land
							// in its parent under the target's name.
							targetName = pathHelper.iaozq(currentPath);
							currentPath = pathHelper.fogyx(currentPath, "..");
						}
					}
					else
					{
						if (info == null)
						{
							if (targetIsDirectory)
							{
								eniuj(1);
								SendStatus(2, requestedPath, "No such file or directory.");
								return;
							}

							try
							{
								// A missing recursive target is created, and the top-level
								// directory received later is merged into it.
								fileSystem.sxvir(currentPath);
								createdTarget = true;
							}
							catch (ahrwb ex)
							{
								eniuj(1);
								SendStatus(2, requestedPath, ex.Message);
								return;
							}
						}
						else if (info.mgebt != Rebex.IO.ItemType.Directory)
						{
							eniuj(1);
							SendStatus(2, requestedPath, "Target is a file.");
							return;
						}
					}

					RunSink();
				}
				else
				{
					// A trailing "/." is kept so the directory's contents are sent under the name
					// ".".
					if (path.EndsWith("/.") || path.EndsWith("/./"))
						currentPath += "/.";

					int index = currentPath.LastIndexOfAny(wildcards);
					if (index >= 0)
					{
						// Everything after the last '/' becomes the pattern, and only the contents
						// of the remaining directory are sent.
						index = currentPath.LastIndexOf('/');
						pattern = currentPath.Substring(index + 1);
						currentPath = currentPath.Substring(0, index);
						targetIsDirectory = true;
					}
					else
					{
						pattern = null;
					}

					RunSource();
				}
			}
			catch (Exception ex2)
			{
				oufps(ex2);
				eniuj(1);
				SendStatus(2, null, "Internal server error.");
			}
		}

		/// <summary>
		/// Sends the initial ready byte, then handles one control line after another until one ends
		/// the transfer or the input ends.
		/// </summary>
		private void RunSink()
		{
			SendStatus(0, null, null);

			string line;
			do
			{
				line = kwmnu();
			}
			while (line != null && ProcessCommand(line));
		}

		/// <summary>
		/// Parses "Xmmmm length name". For "C0644 12 a.txt" it returns "0644", "12" and "a.txt".
		/// Index 5 must be a space, and the length must be non-empty.
		/// </summary>
		private string[] ParseCommand(string line)
		{
			if (line.Length < 6 || line[5] != ' ')
			{
				SendStatus(2, null, "Invalid command.");
				return null;
			}

			int index = line.IndexOf(' ', 6);
			if (index <= 6)
			{
				SendStatus(2, null, "Invalid length.");
				return null;
			}

			return new string[]
			{
				line.Substring(1, 4),
				line.Substring(6, index - 6),
				line.Substring(index + 1),
			};
		}

		private bool ProcessCommand(string line)
		{
			if (line.Length == 0)
			{
				SendStatus(2, null, "Invalid line received.");
				return false;
			}

			char kind = line[0];
			string path = currentPath;
			try
			{
				string[] parts;
				string name;
				switch (kind)
				{
					// The default case comes first but handles 'T'; any other unknown kind falls
					// through to the "Unsupported" reply.
					default:
						if (kind != 'T')
							break;

						// "T" carries "mtime 0 atime 0", which is four space-separated fields.
						parts = line.Substring(1).Split(new char[1] { ' ' });
						if (parts.Length != 4)
						{
							SendStatus(2, null, "Invalid number of arguments.");
							return false;
						}

						if (!dxwjf.vqylk(parts[0], out modifiedTime) || !dxwjf.vqylk(parts[2], out accessedTime))
						{
							SendStatus(2, null, "Invalid time.");
							return false;
						}

						// The times are shifted one hour forward when the local time is in
						// daylight saving, which matches the one-hour backward shift SendFile
						// makes for the same client.
						if (isWinScp)
						{
							DateTime localTime = modifiedTime.ToLocalTime();
							if (localTime.IsDaylightSavingTime())
								modifiedTime = modifiedTime.AddHours(1.0);

							localTime = accessedTime.ToLocalTime();
							if (localTime.IsDaylightSavingTime())
								accessedTime = accessedTime.AddHours(1.0);
						}

						hasTimes = true;
						SendStatus(0, null, null);
						return true;

					case 'D':
						{
							parts = ParseCommand(line);
							if (parts == null)
								return false;

							name = parts[2];
							if (!IsValidName(name, allowCurrent: true))
							{
								SendStatus(1, name, "Invalid directory name.");
								return true;
							}

							if (name == "..")
							{
								SendStatus(1, name, "Unexpected directory name.");
								return true;
							}

							// At depth 0, a directory created for the transfer takes the place of
							// the first received directory; otherwise the received name is placed
							// under the named target.
							if (depth == 0)
							{
								if (recursive && createdTarget)
									name = ".";
								else if (targetName != null)
									name = targetName + "/" + name;
							}

							path = pathHelper.fogyx(currentPath, name);
							gmree existing = fileSystem.eqawq(path);
							if (existing == null)
							{
								fileSystem.sxvir(path);
							}
							else if (existing.mgebt != Rebex.IO.ItemType.Directory)
							{
								SendStatus(1, path, "A file with an identical name already exists.");
								return true;
							}

							currentPath = path;
							depth++;
							SendStatus(0, null, null);
							return true;
						}

					case 'C':
						{
							parts = ParseCommand(line);
							if (parts == null)
								return false;

							if (!long.TryParse(parts[1], out var length) || length < 0)
							{
								SendStatus(2, null, "Invalid file length.");
								return false;
							}

							name = parts[2];
							if (!IsValidName(name, allowCurrent: false))
							{
								SendStatus(1, name, "Invalid file name.");
								return true;
							}

							// A single file sent to a target file name is stored under that name.
							if (depth == 0 && !recursive && targetName != null)
								name = targetName;

							path = pathHelper.fogyx(currentPath, name);
							gmree existing = fileSystem.eqawq(path);
							// A nonzero item type is anything that is not a plain file, so the
							// file cannot be created over it.
							if (existing != null && existing.mgebt != 0)
							{
								SendStatus(1, path, "Cannot create a file because a directory with an identical name already exists.");
								return true;
							}

							return ReceiveFile(path, length);
						}

					case 'E':
						SendStatus(0, null, null);
						// An "E" at depth 0 closes the whole transfer.
						if (depth == 0)
							return false;

						if (depth > 0)
							currentPath = pathHelper.fogyx(currentPath, "..");

						depth--;
						return true;
				}

				SendStatus(1, null, "Unsupported SCP command.");
				return true;
			}
			catch (ahrwb ex)
			{
				SendStatus(1, path, ex.Message);
				return true;
			}
		}

		private bool ReceiveFile(string path, long length)
		{
			fflvo stream = fileSystem.obvik(path, nupfh.htkgw, szjgn.nqqkf);
			try
			{
				SendStatus(0, null, null);
				while (length > 0)
				{
					// Reads at most one buffer at a time. If the stream ends early, Read returns 0
					// and the transfer is refused.
					int count = (int)Math.Min(length, buffer.Length);
					count = srici.Read(buffer, 0, count);
					if (count == 0)
					{
						SendStatus(2, null, "Unexpected end of data.");
						return false;
					}
					stream.yvpbe(buffer, 0, count);
					length -= count;
				}

				stream.mxgbx(true);
				stream = null;

				if (hasTimes)
				{
					// Times from a preceding "T" line apply only to this file and are cleared
					// afterwards.
					fileSystem.lgoak(path, new gmree(null, null, null, null, null, modifiedTime, accessedTime));
					hasTimes = false;
				}

				// The sender ends each file's data with a single zero byte.
				if (srici.ReadByte() != 0)
				{
					SendStatus(2, null, "Zero byte expected.");
					return false;
				}

				SendStatus(0, null, null);
				return true;
			}
			catch (ahrwb ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
			finally
			{
				stream?.mxgbx(false);
			}
		}

		private void RunSource()
		{
			try
			{
				ReadAck();

				gmree info;
				try
				{
					info = fileSystem.eqawq(currentPath);
				}
				catch (ahrwb ex)
				{
					SendStatus(2, currentPath, ex.Message);
					return;
				}

				if (info == null)
				{
					SendStatus(2, currentPath, "No such file or directory.");
					return;
				}

				// With a pattern, a match that turns out to be a file is sent as a plain file.
				if (targetIsDirectory)
				{
					if (info.mgebt != Rebex.IO.ItemType.Directory)
					{
						targetIsDirectory = false;
						recursive = false;
					}
				}
				else if (info.mgebt != 0 && !recursive)
				{
					SendStatus(2, currentPath, "Not a regular file.");
					return;
				}

				SendItem(info, currentPath, pattern, pattern != null);
			}
			catch (SinkErrorException ex2)
			{
				oufps(ex2);
			}
		}

		private bool SendItem(gmree item, string path, string itemPattern, bool contentsOnly)
		{
			try
			{
				if (item.jifgb.Length == 0)
					return true;

				if (item.jifgb[0] == '.')
				{
					if (item.jifgb.Length == 1)
						return true;

					if (item.jifgb == "..")
						return true;
				}

				switch (item.mgebt)
				{
					case Rebex.IO.ItemType.File:
						return SendFile(item, path);

					default:
						return true;

					case Rebex.IO.ItemType.Directory:
						if (!contentsOnly)
						{
							// A path ending in "/." is announced as "." so the peer merges it into
							// its current directory.
							string name = (path.EndsWith("/.") ? "." : item.jifgb);
							depth++;
							WriteLine("D0700 0 {0}", name);
							ReadAck();
						}

						if (itemPattern == null)
							itemPattern = "*";

						// A pattern's matches are listed even without recursion.
						if (recursive || contentsOnly)
						{
							jvkxd list = fileSystem.uwjub(path, itemPattern);
							try
							{
								while (true)
								{
									item = list.mnoqv();
									if (item == null)
										break;

									// Items with flag pfvyt or reparse points are not descended
									// into, nor folders matched without recursion.
									if ((item.gbpgu & (mesmu.pfvyt | mesmu.wqvoy)) == 0 && (recursive || item.mgebt == Rebex.IO.ItemType.File) && !SendItem(item, pathHelper.fogyx(path, item.jifgb), null, contentsOnly: false))
										return false;
								}
							}
							finally
							{
								list.mxgbx(true);
							}
						}

						// contentsOnly sends only the matched items, without the surrounding
						// "D"/"E" pair.
						if (!contentsOnly)
						{
							WriteLine("E");
							ReadAck();
							depth--;
						}

						return true;
				}
			}
			catch (ahrwb ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
		}

		private bool SendFile(gmree item, string path)
		{
			try
			{
				if (preserveTimes)
				{
					modifiedTime = item.ottkf;
					accessedTime = item.efdks;
					if (isWinScp)
					{
						DateTime localTime = modifiedTime.ToLocalTime();
						if (localTime.IsDaylightSavingTime())
							modifiedTime = modifiedTime.AddHours(-1.0);

						localTime = accessedTime.ToLocalTime();
						if (localTime.IsDaylightSavingTime())
							accessedTime = accessedTime.AddHours(-1.0);
					}

					WriteLine("T{0} 0 {1} 0", dxwjf.sslle(modifiedTime), dxwjf.sslle(accessedTime));
					ReadAck();
				}

				fflvo stream = fileSystem.obvik(path, nupfh.qqekb, szjgn.defxb);
				long remaining;
				bool completed = false;
				try
				{
					remaining = item.rcxeg;
					WriteLine("C0700 {0} {1}", remaining, item.jifgb);
					ReadAck();
					while (remaining > 0)
					{
						// ttiid is called before each block is written.
						ttiid();
						int count = (int)Math.Min(remaining, buffer.Length);
						// If the file ends up shorter than its listed size, the rest is padded
						// with zero bytes below, so the byte count announced in the "C" line still
						// holds.
						count = stream.fwxyt(buffer, 0, count);
						if (count == 0)
							break;

						vbica.Write(buffer, 0, count);
						remaining -= count;
					}

					completed = true;
				}
				finally
				{
					stream.mxgbx(completed);
				}

				Array.Clear(buffer, 0, buffer.Length);
				while (remaining > 0)
				{
					ttiid();
					int padding = (int)Math.Min(remaining, buffer.Length);
					vbica.Write(buffer, 0, padding);
					remaining -= padding;
				}

				vbica.WriteByte(0);
				ReadAck();
				return true;
			}
			catch (ahrwb ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The peer answers each line with a zero byte; any other byte is followed by a message
		/// line and aborts the send.
		/// </summary>
		private void ReadAck()
		{
			int code = srici.ReadByte();
			if (code != 0)
			{
				string message = kwmnu();
				throw new SinkErrorException(Invariant.Format("Error {0} reported by the SCP sink ({1}).", code, message));
			}
		}

		private void SendStatus(byte code, string path, string message)
		{
			vbica.WriteByte(code);
			if (code != 0)
			{
				// Only nonzero codes print a message line; a code of 0 is sent as the bare byte.
				if (message == null)
					message = "Internal error";
				else
					message = message.TrimEnd('.');

				if (path != null)
					WriteLine("scp: {0}: {1}", path, message);
				else
					WriteLine("scp: {0}", message);
			}
		}

		private class SinkErrorException : Exception
		{
			public SinkErrorException(string message)
				: base(message)
			{
			}
		}
	}
}
