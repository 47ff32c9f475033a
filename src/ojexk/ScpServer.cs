/*
 * Serves the SCP protocol over the shell's input and output streams, using the session file
 * system. Execute reads the options -t (receive), -f (send), -p, -d and -r, checks the single path
 * argument, and resolves it against the current directory. It then runs either the sink loop or
 * the source walk. The sink reads T, D, C and E control lines, answers each with a status byte,
 * and follows directory nesting through currentPath and depth; times from a T line wait for the
 * next received file. The source writes the same lines and waits for an acknowledgement byte after
 * each; a nonzero reply throws SinkErrorException and ends the transfer.
 */
using System;
using System.IO;
using System.Linq;

using Rebex;
using Rebex.IO;


namespace ojexk
{
	internal class ScpServer : ProcessBase
	{
		private readonly IFileSystem fileSystem;
		private readonly PathRules pathHelper;

		private readonly char[] separators;
		private readonly char[] wildcards;

		/// <summary>
		/// Kept as given by the client, for use in error messages.
		/// </summary>
		private string requestedPath;

		/// <summary>
		/// The directory the transfer currently works in; D and E lines move it down and up in the
		/// sink.
		/// </summary>
		private string currentPath;
		private string pattern;
		/// <summary>
		/// Set when the sink target names a file rather than an existing directory; items arriving
		/// at depth 0 take this name.
		/// </summary>
		private string targetName;

		/// <summary>
		/// Set when a recursive sink had to create its target directory, so the first D line maps
		/// onto that directory instead of a new child.
		/// </summary>
		private bool createdTarget;
		/// <summary>
		/// Shared by receiving, sending and zero padding; 8192 bytes.
		/// </summary>
		private readonly byte[] buffer;
		/// <summary>
		/// Nesting level of D lines; an E line at depth 0 ends the sink session.
		/// </summary>
		private int depth;

		private readonly ConsoleParameters arguments;
		private bool preserveTimes;
		private bool targetIsDirectory;
		private bool recursive;
		private bool hasTimes;
		private DateTime modifiedTime;
		private DateTime accessedTime;

		private bool isWinScp;


		/// <summary>
		/// Accepts one plain path segment: not empty, not "..", not rejected by HasInvalidCharacters, and free of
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

			if (pathHelper.HasInvalidCharacters(name))
				return false;

			if (name.IndexOfAny(separators) >= 0)
				return false;

			return true;
		}

		public ScpServer(IShell context, ConsoleParameters args)
			: base(context)
		{
			fileSystem = context.FileSystem;
			pathHelper = fileSystem.GetPathRules();
			currentPath = context.CurrentDirectory;

			buffer = new byte[8192];
			arguments = args;

			context.Environment.TryGetValue("SSH_CLIENT", out string client);
			if (client != null && client.StartsWith("WinSCP"))
				isWinScp = true;

			// Always two entries, even when both characters are the same.
			separators = new char[]
			{
				pathHelper.Separator,
				pathHelper.AlternativeSeparator,
			};

			wildcards = new char[]
			{
				'?',
				'*',
			};
		}

		protected override void Execute()
		{
			try
			{
				bool isSink = arguments.GetOption("t") != null;
				bool isSource = arguments.GetOption("f") != null;
				preserveTimes = arguments.GetOption("p") != null;
				targetIsDirectory = arguments.GetOption("d") != null;
				recursive = arguments.GetOption("r") != null;
				// Exactly one of -t and -f is required; the message tells which way the check
				// failed.
				if (isSink == isSource)
				{
					SetExitCode(1);
					if (!isSink)
						SendStatus(2, null, "Client mode is not currently supported.");
					else
						SendStatus(2, null, "Cannot act both as the source and the sink.");

					return;
				}

				if (arguments.Arguments.Count > 1)
				{
					SetExitCode(1);
					SendStatus(2, null, "More than one target or source specified.");
					return;
				}

				if (arguments.Arguments.Count == 0)
				{
					SetExitCode(1);
					SendStatus(2, null, "No target or source specified.");
					return;
				}

				string path = arguments.Arguments[0];
				if (pathHelper.HasInvalidCharacters(path))
				{
					SetExitCode(1);
					SendStatus(2, null, "Invalid path.");
					return;
				}

				requestedPath = path;
				currentPath = pathHelper.Combine(currentPath, path);

				if (isSink)
				{
					ItemInfo info = fileSystem.GetItemInfo(currentPath);
					if (!recursive)
					{
						if (info == null)
						{
							// A missing target ending in "/", "/." or "/.." names a directory,
							// which a non-recursive sink cannot create.
							if (requestedPath.EndsWith("/", StringComparison.Ordinal) || requestedPath.EndsWith("/.", StringComparison.Ordinal) || requestedPath.EndsWith("/..", StringComparison.Ordinal))
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, "Is a directory.");
								return;
							}

							// Otherwise the last segment becomes the file name, and the parent
							// must be an existing directory.
							targetName = pathHelper.GetFileName(currentPath);
							currentPath = pathHelper.Combine(currentPath, "..");
							info = fileSystem.GetItemInfo(currentPath);
							if (info == null)
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, "No such file or directory.");
								return;
							}

							if (info.Type != Rebex.IO.ItemType.Directory)
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, "Not a directory.");
								return;
							}
						}
						else if (info.Type != Rebex.IO.ItemType.Directory)
						{
							if (targetIsDirectory)
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, "Not a directory.");
								return;
							}

							// An existing non-directory target is overwritten under its own name,
							// unless -d demanded a directory.
							targetName = pathHelper.GetFileName(currentPath);
							currentPath = pathHelper.Combine(currentPath, "..");
						}
					}
					else
					{
						if (info == null)
						{
							if (targetIsDirectory)
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, "No such file or directory.");
								return;
							}

							// In recursive mode a missing target is created, unless -d required it
							// to exist already.
							try
							{
								fileSystem.CreateDirectory(currentPath);
								createdTarget = true;
							}
							catch (FileSystemException ex)
							{
								SetExitCode(1);
								SendStatus(2, requestedPath, ex.Message);
								return;
							}
						}
						else if (info.Type != Rebex.IO.ItemType.Directory)
						{
							SetExitCode(1);
							SendStatus(2, requestedPath, "Target is a file.");
							return;
						}
					}

					RunSink();
				}
				else
				{
					// The "/." suffix is carried onto the resolved path so that SendItem announces
					// the top directory as ".".
					if (path.EndsWith("/.") || path.EndsWith("/./"))
						currentPath += "/.";

					// A wildcard anywhere in the path splits off everything after the last '/' as
					// a pattern. The part before it is sent as a directory whose matching contents
					// are transferred.
					int index = currentPath.LastIndexOfAny(wildcards);
					if (index >= 0)
					{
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
				// Any other exception gets reported, exit code 1, and a fatal status to the
				// client.
				ReportError(ex2);
				SetExitCode(1);
				SendStatus(2, null, "Internal server error.");
			}
		}

		private void RunSink()
		{
			// The first zero byte tells the source that the sink is ready for control lines.
			SendStatus(0, null, null);

			string line;
			do
			{
				line = ReadLine();
			}
			while (line != null && ProcessCommand(line));
		}

		/// <summary>
		/// Expects "Xmmmm length name": the kind at 0, four mode characters at 1-4, a space at 5,
		/// the length up to the next space, and the name after it. "C0644 12 a.txt" yields "0644",
		/// "12" and "a.txt". It returns null after sending a fatal status.
		/// </summary>
		private string[] ParseCommand(string line)
		{
			if (line.Length < 6 || line[5] != ' ')
			{
				SendStatus(2, null, "Invalid command.");
				return null;
			}

			int index = line.IndexOf(' ', 6);
			// An index of 6 or less means there is no second space or the length is empty.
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

		/// <summary>
		/// Handles one control line and returns false to end the sink loop. Status 1 is a warning
		/// after which the session goes on; status 2 is fatal and comes with false.
		/// </summary>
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
					default:
						if (kind != 'T')
							break;

						// A T line reads "T<mtime> 0 <atime> 0"; only the first and third fields
						// are used.
						parts = line.Substring(1).Split(new char[1] { ' ' });
						if (parts.Length != 4)
						{
							SendStatus(2, null, "Invalid number of arguments.");
							return false;
						}

						if (!UnixTime.TryParse(parts[0], out modifiedTime) || !UnixTime.TryParse(parts[2], out accessedTime))
						{
							SendStatus(2, null, "Invalid time.");
							return false;
						}

						// For WinSCP clients an hour is added when the time falls in daylight
						// saving locally, the inverse of the hour SendFile subtracts.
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

							// At depth 0 the incoming directory maps onto a target created by this
							// session, or goes under targetName when one was set.
							if (depth == 0)
							{
								if (recursive && createdTarget)
									name = ".";
								else if (targetName != null)
									name = targetName + "/" + name;
							}

							path = pathHelper.Combine(currentPath, name);
							ItemInfo existing = fileSystem.GetItemInfo(path);
							if (existing == null)
							{
								fileSystem.CreateDirectory(path);
							}
							else if (existing.Type != Rebex.IO.ItemType.Directory)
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

							// With a file target, the single incoming file takes the target's name
							// instead of the sender's.
							if (depth == 0 && !recursive && targetName != null)
								name = targetName;

							path = pathHelper.Combine(currentPath, name);
							ItemInfo existing = fileSystem.GetItemInfo(path);
							// An existing item of any type other than the zero value blocks the
							// file, with a warning only.
							if (existing != null && existing.Type != 0)
							{
								SendStatus(1, path, "Cannot create a file because a directory with an identical name already exists.");
								return true;
							}

							return ReceiveFile(path, length);
						}

					case 'E':
						SendStatus(0, null, null);
						// An E at depth 0 has nothing to close and ends the session after the
						// acknowledgement.
						if (depth == 0)
							return false;

						if (depth > 0)
							currentPath = pathHelper.Combine(currentPath, "..");

						depth--;
						return true;
				}

				SendStatus(1, null, "Unsupported SCP command.");
				return true;
			}
			catch (FileSystemException ex)
			{
				// File system errors are warnings tied to the path, so the session goes on with
				// the next line.
				SendStatus(1, path, ex.Message);
				return true;
			}
		}

		/// <summary>
		/// FileMode.Create replaces an existing file. Exactly length bytes are read, then the
		/// timestamps from a pending T line are applied and cleared. After that the sender's
		/// trailing zero byte must follow. Every early exit closes the handle with false through
		/// the finally block.
		/// </summary>
		private bool ReceiveFile(string path, long length)
		{
			IFileHandle stream = fileSystem.OpenFile(path, FileMode.Create, FileAccess.Write);
			try
			{
				SendStatus(0, null, null);
				while (length > 0)
				{
					// Reads at most one buffer at a time. If the stream ends early, Read returns 0
					// and the transfer is refused.
					int count = (int)Math.Min(length, buffer.Length);
					count = Input.Read(buffer, 0, count);
					if (count == 0)
					{
						SendStatus(2, null, "Unexpected end of data.");
						return false;
					}
					stream.Write(buffer, 0, count);
					length -= count;
				}

				stream.Close(true);
				stream = null;

				if (hasTimes)
				{
					fileSystem.SetItemInfo(path, new ItemInfo(null, null, null, null, null, modifiedTime, accessedTime));
					hasTimes = false;
				}

				if (Input.ReadByte() != 0)
				{
					SendStatus(2, null, "Zero byte expected.");
					return false;
				}

				SendStatus(0, null, null);
				return true;
			}
			catch (FileSystemException ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
			finally
			{
				stream?.Close(false);
			}
		}

		private void RunSource()
		{
			try
			{
				// The source may only start after the sink's initial zero byte.
				ReadAck();

				ItemInfo info;
				try
				{
					info = fileSystem.GetItemInfo(currentPath);
				}
				catch (FileSystemException ex)
				{
					SendStatus(2, currentPath, ex.Message);
					return;
				}

				if (info == null)
				{
					SendStatus(2, currentPath, "No such file or directory.");
					return;
				}

				// A -d or pattern request on a non-directory falls back to sending that one item
				// without recursion.
				if (targetIsDirectory)
				{
					if (info.Type != Rebex.IO.ItemType.Directory)
					{
						targetIsDirectory = false;
						recursive = false;
					}
				}
				else if (info.Type != 0 && !recursive)
				{
					SendStatus(2, currentPath, "Not a regular file.");
					return;
				}

				SendItem(info, currentPath, pattern, pattern != null);
			}
			catch (SinkErrorException ex2)
			{
				ReportError(ex2);
			}
		}

		/// <summary>
		/// Sends one item and returns false after a fatal status. Items named ".", ".." or with an
		/// empty name are skipped, and types other than File and Directory are skipped too. With
		/// contentsOnly the directory itself gets no D and E lines, so only its matching entries
		/// are sent.
		/// </summary>
		private bool SendItem(ItemInfo item, string path, string itemPattern, bool contentsOnly)
		{
			try
			{
				if (item.Name.Length == 0)
					return true;

				if (item.Name[0] == '.')
				{
					if (item.Name.Length == 1)
						return true;

					if (item.Name == "..")
						return true;
				}

				switch (item.Type)
				{
					case Rebex.IO.ItemType.File:
						return SendFile(item, path);

					default:
						return true;

					case Rebex.IO.ItemType.Directory:
						if (!contentsOnly)
						{
							string name = (path.EndsWith("/.") ? "." : item.Name);
							depth++;
							// Directories are always announced with mode 0700 and length 0.
							WriteLine("D0700 0 {0}", name);
							ReadAck();
						}

						if (itemPattern == null)
							itemPattern = "*";

						// A pattern's matches are listed even without recursion.
						if (recursive || contentsOnly)
						{
							IDirectoryLister list = fileSystem.OpenDirectory(path, itemPattern);
							try
							{
								while (true)
								{
									item = list.ReadNext();
									if (item == null)
										break;

									// Items with flag Device or reparse points are not descended
									// into, nor folders matched without recursion.
									if ((item.Attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) == 0 && (recursive || item.Type == Rebex.IO.ItemType.File) && !SendItem(item, pathHelper.Combine(path, item.Name), null, contentsOnly: false))
										return false;
								}
							}
							finally
							{
								list.Close(true);
							}
						}

						if (!contentsOnly)
						{
							WriteLine("E");
							ReadAck();
							depth--;
						}

						return true;
				}
			}
			catch (FileSystemException ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
		}

		private bool SendFile(ItemInfo item, string path)
		{
			try
			{
				if (preserveTimes)
				{
					modifiedTime = item.Modified;
					accessedTime = item.Accessed;
					if (isWinScp)
					{
						DateTime localTime = modifiedTime.ToLocalTime();
						if (localTime.IsDaylightSavingTime())
							modifiedTime = modifiedTime.AddHours(-1.0);

						localTime = accessedTime.ToLocalTime();
						if (localTime.IsDaylightSavingTime())
							accessedTime = accessedTime.AddHours(-1.0);
					}

					// Times go out as non-negative Unix seconds, and the sink must acknowledge
					// them before the C line.
					WriteLine("T{0} 0 {1} 0", UnixTime.ToNonNegativeSeconds(modifiedTime), UnixTime.ToNonNegativeSeconds(accessedTime));
					ReadAck();
				}

				IFileHandle stream = fileSystem.OpenFile(path, FileMode.Open, FileAccess.Read);
				long remaining;
				bool completed = false;
				try
				{
					remaining = item.Length;
					// The length announced is the one from the item info, not what the stream
					// turns out to hold.
					WriteLine("C0700 {0} {1}", remaining, item.Name);
					ReadAck();
					while (remaining > 0)
					{
						// CheckShutDown is called before each block is written.
						CheckShutDown();
						int count = (int)Math.Min(remaining, buffer.Length);
						count = stream.Read(buffer, 0, count);
						if (count == 0)
							break;

						Output.Write(buffer, 0, count);
						remaining -= count;
					}

					completed = true;
				}
				finally
				{
					stream.Close(completed);
				}

				// When the file yields fewer bytes than announced, the rest is sent as zeros so
				// the sink still gets the full count. An announced 10000 with 9000 read gives 1000
				// zero bytes. The buffer is cleared first because it still holds file data.
				Array.Clear(buffer, 0, buffer.Length);
				while (remaining > 0)
				{
					CheckShutDown();
					int padding = (int)Math.Min(remaining, buffer.Length);
					Output.Write(buffer, 0, padding);
					remaining -= padding;
				}

				// The zero byte ends the file data, and the sink's reply is awaited before the
				// next item.
				Output.WriteByte(0);
				ReadAck();
				return true;
			}
			catch (FileSystemException ex)
			{
				SendStatus(2, path, ex.Message);
				return false;
			}
		}

		private void ReadAck()
		{
			// A nonzero byte is followed by a message line from the sink, which goes into the
			// exception.
			int code = Input.ReadByte();
			if (code != 0)
			{
				string message = ReadLine();
				throw new SinkErrorException(Invariant.Format("Error {0} reported by the SCP sink ({1}).", code, message));
			}
		}

		/// <summary>
		/// Status 0 is only the byte. Other codes add a line "scp: path: message", with trailing
		/// periods trimmed and "Internal error" when there is no message.
		/// </summary>
		private void SendStatus(byte code, string path, string message)
		{
			Output.WriteByte(code);
			if (code != 0)
			{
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

		/// <summary>
		/// Marks errors reported by the sink, so RunSource logs them without writing any further
		/// status to the stream.
		/// </summary>
		private class SinkErrorException : Exception
		{
			public SinkErrorException(string message)
				: base(message)
			{
			}
		}
	}
}
