/*
 * Serves the SFTP protocol over an SSH channel and maps each request onto an IFileSystem rooted at
 * a home directory. ProcessPacket accepts only an init packet until a version is agreed, then
 * reads a request id and routes each packet type to a handler. Open files and directories live in
 * a shared, locked list whose slot index becomes the 4-byte handle string sent to the client.
 * Handlers answer either through SendStatus/SendResponse, which serialize an SftpResponse into a
 * pooled buffer, or through hand-built packets for handles, OK status and read data. Closing the
 * subsystem marks the list closed and closes every handle still open.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace ojexk
{
	internal class SftpServer : PacketSubsystem
	{
		/// <summary>
		/// Carries a message that ProcessPacket sends back unchanged as a Failure status, so its
		/// text must be fit for the client to see.
		/// </summary>
		private class SftpProtocolException : Exception
		{
			public SftpProtocolException(string message)
				: base(message)
			{
			}
		}

		/// <summary>
		/// Per-handle state; Id equals the handle's slot in the handles list, and Path is the full
		/// resolved path used later by Fstat.
		/// </summary>
		private class HandleInfo
		{
			public readonly int Id;

			public readonly bool IsFile;

			public readonly string Path;

			public readonly IHandle Handle;

			public readonly bool IsAppend;

			public readonly bool IsTextMode;

			/// <summary>
			/// Tracked offset of the underlying handle, so sequential reads and writes that arrive
			/// at this offset skip a Seek.
			/// </summary>
			public long Position;

			public HandleInfo(int id, bool isFile, string path, IHandle handle, bool isAppend, bool isTextMode)
			{
				Id = id;
				IsFile = isFile;
				Path = path;
				Handle = handle;
				IsAppend = isAppend;
				IsTextMode = isTextMode;
			}
		}

		private const int MaxReadLength = 65536;

		public const int ictvt = 524288;

		private const string FsyncExtension = "fsync@openssh.com";

		private const string CheckFileExtension = "check-file";

		private const string CheckFileNameExtension = "check-file-name";

		private const string CheckFileHandleExtension = "check-file-handle";

		private const uint RenameOverwriteFlag = 1u;

		private const uint RenameNativeFlag = 4u;

		private const uint UnsupportedRenameFlags = uint.MaxValue - 5;

		private const int MaxCharsetVersion = 3;

		private const int ReadDataAccess = 1;

		private const int WriteDataAccess = 2;

		private const int AppendDataAccess = 4;

		private const int ReadAttributesAccess = 128;

		private const int WriteAttributesAccess = 256;

		private const int OpenDispositionMask = 7;

		private const int AppendDataFlag = 8;

		private const int AppendDataAtomicFlag = 16;

		private const int TextModeFlag = 32;

		private const int BlockReadFlag = 64;

		private const int BlockWriteFlag = 128;

		private const int BlockDeleteFlag = 256;

		private const int SupportedAttributeMask = 47;

		/// <summary>
		/// Sized 65549 = 65536 read bytes plus the 13-byte data reply header that ProcessRead
		/// writes in place.
		/// </summary>
		private readonly BufferPool largePacketPool;

		private readonly BufferPool smallPacketPool;

		private readonly string homeDirectory;

		/// <summary>
		/// Passed to path normalization to decide whether Windows-style client paths are accepted.
		/// </summary>
		private readonly bool pathOption;

		private readonly int maxProtocolVersion;

		private readonly uint filePermissions;

		private readonly uint writePermissions;

		private readonly uint directoryPermissions;

		private readonly IFileSystem fileSystem;

		private readonly PathRules pathHelper;

		private readonly ISubsystemContext server;

		private IChannel session;

		/// <summary>
		/// Set from the client version string and passed on when long listing names are formatted.
		/// </summary>
		private bool isWinScp;

		/// <summary>
		/// Stays 0 until ProcessInit runs; ProcessPacket treats 0 as not yet initialized.
		/// </summary>
		private int protocolVersion;

		/// <summary>
		/// Starts as the configured encoding and is replaced by UTF-8 when version 4 or higher is
		/// negotiated.
		/// </summary>
		private Encoding encoding;

		private readonly List<HandleInfo> handles;

		/// <summary>
		/// Once true, no handle can be added or freed in the list, because OnClosed has already
		/// emptied it.
		/// </summary>
		private bool handlesClosed;

		public SftpServer(ISubsystemContext server, IFileSystem fileSystem)
			: base("sftp", GetReceiveBufferSize(server), server)
		{
			largePacketPool = new BufferPool(65549, 16);
			smallPacketPool = new BufferPool(256, 16);
			handles = new List<HandleInfo>();
			this.server = server;
			encoding = server.GetEncoding();
			homeDirectory = server.GetInitialPath();
			pathOption = server.AcceptWindowsPaths;
			maxProtocolVersion = server.SftpMaxVersion;
			filePermissions = (uint)server.SftpReadPermissions;
			writePermissions = (uint)server.SftpWritePermissions;
			directoryPermissions = (uint)server.SftpDirectoryPermissions;
			this.fileSystem = fileSystem;
			pathHelper = this.fileSystem.GetPathRules();
		}

		/// <summary>
		/// Static because it runs inside the base constructor call, before instance fields exist;
		/// only a size other than 524288 is logged.
		/// </summary>
		private static int GetReceiveBufferSize(ISubsystemContext server)
		{
			int size = server.SftpChannelBufferSize;
			if (size != 524288)
			{
				server.Log(LogLevel.Verbose, "Receive buffer size: {0}", size);
			}
			return size;
		}

		protected override void OnStart(IChannel channel)
		{
			session = channel;
			isWinScp = channel.ClientVersion.StartsWith("WinSCP");
		}

		protected override void OnError(Exception error)
		{
			server.ReportError(session, error);
		}

		/// <summary>
		/// Takes a snapshot and sets handlesClosed under the lock, then closes handles outside it,
		/// so a slow Close cannot block request threads and no new handle can slip in afterward.
		/// </summary>
		protected override void OnClosed()
		{
			try
			{
				HandleInfo[] array;
				lock (handles)
				{
					handlesClosed = true;
					array = handles.ToArray();
					handles.Clear();
				}
				foreach (HandleInfo info in array)
				{
					if (info == null)
					{
						continue;
					}
					IHandle handle = info.Handle;
					if (handle != null)
					{
						CloseHandleQuietly(handle);
					}
				}
			}
			catch (Exception ex)
			{
				server.Log(LogLevel.Error, "Error while closing abandoned handles: {0}", ex);
			}
		}

		/// <summary>
		/// Reports and logs a failing Close but does not rethrow, so one bad handle does not stop
		/// the remaining handles from being closed.
		/// </summary>
		private void CloseHandleQuietly(IHandle handle)
		{
			try
			{
				handle.Close(false);
			}
			catch (Exception ex)
			{
				OnError(ex);
				server.Log(LogLevel.Error, "Error while closing file system handle: {0}", ex);
			}
		}

		/// <summary>
		/// An empty path resolves to the home directory; anything else is combined with it, and a
		/// combining ArgumentException becomes an "Invalid path." Failure status.
		/// </summary>
		private string GetFullPath(string path)
		{
			if (path.Length == 0)
			{
				return homeDirectory;
			}
			try
			{
				return pathHelper.Combine(homeDirectory, path);
			}
			catch (ArgumentException)
			{
				throw new SftpProtocolException("Invalid path.");
			}
		}

		/// <summary>
		/// Reuses the lowest free slot before growing the list; for example, with slots [A, null,
		/// C] the new handle gets id 1. After shutdown the fresh handle is closed at once and the
		/// request fails.
		/// </summary>
		private HandleInfo AddHandle(bool isFile, string path, IHandle handle, bool isAppend, bool isTextMode)
		{
			lock (handles)
			{
				if (!handlesClosed)
				{
					int id = -1;
					for (int i = 0; i < handles.Count; i++)
					{
						if (handles[i] == null)
						{
							id = i;
							break;
						}
					}
					if (id < 0)
					{
						id = handles.Count;
						handles.Add(null);
					}
					HandleInfo info = new HandleInfo(id, isFile, path, handle, isAppend, isTextMode);
					handles[id] = info;
					return info;
				}
			}
			CloseHandleQuietly(handle);
			throw new SftpProtocolException("SFTP subsystem already closed.");
		}

		/// <summary>
		/// A valid handle string is exactly 4 bytes holding a slot index; a wrong length, an
		/// out-of-range index or a freed slot sends "Invalid handle." and returns null, so callers
		/// must simply return on null.
		/// </summary>
		private HandleInfo GetHandle(SshBuffer packet, int requestId, out IHandle handle)
		{
			if (packet.ReadInt32() == 4)
			{
				int id = packet.ReadInt32();
				lock (handles)
				{
					if (id >= 0 && id < handles.Count)
					{
						HandleInfo info = handles[id];
						if (info != null)
						{
							handle = info.Handle;
							return info;
						}
					}
				}
			}
			SendStatus(requestId, SftpStatusCode.Failure, "Invalid handle.");
			handle = null;
			return null;
		}

		/// <summary>
		/// Returns null after a status has already been sent, both for an invalid handle and for a
		/// file handle used as a directory.
		/// </summary>
		private IDirectoryLister GetDirectoryHandle(SshBuffer packet, int requestId)
		{
			IHandle handle;
			HandleInfo info = GetHandle(packet, requestId, out handle);
			if (info == null)
			{
				return null;
			}
			IDirectoryLister directory = handle as IDirectoryLister;
			if (directory == null)
			{
				SendStatus(requestId, SftpStatusCode.Failure, "Not a directory handle.");
			}
			return directory;
		}

		/// <summary>
		/// Like GetDirectoryHandle, but for file handles; info is still set when the handle is a
		/// directory, while the returned file is null.
		/// </summary>
		private IFileHandle GetFileHandle(SshBuffer packet, int requestId, out HandleInfo info)
		{
			IHandle handle;
			info = GetHandle(packet, requestId, out handle);
			if (info == null)
			{
				return null;
			}
			IFileHandle file = handle as IFileHandle;
			if (file == null)
			{
				SendStatus(requestId, SftpStatusCode.Failure, "Not a file handle.");
			}
			return file;
		}

		/// <summary>
		/// Write permissions are included only when the item is not read-only. For devices and
		/// unknown types the assignment replaces them, so only the read permissions remain; from
		/// version 4 on a different set of time flags is reported.
		/// </summary>
		private SftpAttributes ToAttributes(ItemInfo item)
		{
			SftpAttributeFlags flags = (SftpAttributeFlags)5u;
			flags |= ((protocolVersion >= 4) ? ((SftpAttributeFlags)56u) : SftpAttributeFlags.AccessTime);
			uint permissions = (((item.Attributes & FileAttributes.ReadOnly) == 0) ? writePermissions : 0u);
			SftpFileType type;
			switch (item.Type)
			{
			case ItemType.Directory:
				permissions |= 16384u;
				permissions |= directoryPermissions;
				type = SftpFileType.Directory;
				break;
			case ItemType.File:
				permissions |= 32768u;
				permissions |= filePermissions;
				type = SftpFileType.Regular;
				break;
			case ItemType.Device:
				permissions = 24576u;
				permissions |= filePermissions;
				type = SftpFileType.Special;
				break;
			default:
				permissions = 0u;
				permissions |= filePermissions;
				type = SftpFileType.Unknown;
				break;
			}
			DateTime lastAccessTime = item.Accessed;
			DateTime lastWriteTime = item.Modified;
			DateTime creationTime = item.Created;
			return new SftpAttributes(protocolVersion, flags, item.Length, 0, 0, null, null, permissions, type, creationTime, lastAccessTime, lastWriteTime);
		}

		/// <summary>
		/// Versions 4 and up have no long-name field, so the ls-style listing text is built only
		/// for older clients.
		/// </summary>
		private SftpNameEntry ToNameEntry(ItemInfo item, DateTime now)
		{
			string longName = ((protocolVersion >= 4) ? null : ServerPathHelper.FormatListing(item, now, isWinScp, server, 1));
			return new SftpNameEntry(item.Name, longName, ToAttributes(item));
		}

		/// <summary>
		/// Attributes the client did not flag stay null in the returned ItemInfo, so only the sent
		/// size and times reach the file system.
		/// </summary>
		private static ItemInfo FromAttributes(SftpAttributes attributes)
		{
			SftpAttributeFlags flags = attributes.Flags;
			DateTime? creationTime = null;
			DateTime? lastAccessTime = null;
			DateTime? lastWriteTime = null;
			long? fileSize = null;
			// Before version 4 the one time flag carries two values, which fill last-access and
			// last-write time.
			if (attributes.Version < 4)
			{
				if ((flags & SftpAttributeFlags.AccessTime) != 0)
				{
					lastAccessTime = new DateTime?(attributes.Accessed);
					lastWriteTime = new DateTime?(attributes.Modified);
				}
			}
			else
			{
				if ((flags & SftpAttributeFlags.AccessTime) != 0)
				{
					lastAccessTime = new DateTime?(attributes.Accessed);
				}
				if ((flags & SftpAttributeFlags.CreateTime) != 0)
				{
					creationTime = new DateTime?(attributes.Created);
				}
				if ((flags & SftpAttributeFlags.ModifyTime) != 0)
				{
					lastWriteTime = new DateTime?(attributes.Modified);
				}
			}
			if ((flags & SftpAttributeFlags.Size) != 0)
			{
				fileSize = new long?(attributes.Size);
			}
			return new ItemInfo(null, null, null, fileSize, creationTime, lastWriteTime, lastAccessTime);
		}

		/// <summary>
		/// Returns (FileMode)0 as an invalid marker when Exclusive or Truncate appear without
		/// Create; ProcessOpen rejects that value.
		/// </summary>
		private static FileMode GetOpenMode(SftpOpenFlags flags)
		{
			if ((flags & SftpOpenFlags.Create) != 0)
			{
				if ((flags & SftpOpenFlags.Exclusive) != 0)
				{
					return FileMode.CreateNew;
				}
				if ((flags & SftpOpenFlags.Truncate) != 0)
				{
					return FileMode.Create;
				}
				return FileMode.OpenOrCreate;
			}
			if ((flags & SftpOpenFlags.Exclusive) != 0)
			{
				return (FileMode)0;
			}
			if ((flags & SftpOpenFlags.Truncate) != 0)
			{
				return (FileMode)0;
			}
			return FileMode.Open;
		}

		/// <summary>
		/// Yields 0 when neither Read nor Write is set, which ProcessOpen refuses as an invalid
		/// access mode.
		/// </summary>
		private static FileAccess GetAccessMode(SftpOpenFlags flags)
		{
			FileAccess access = (FileAccess)0;
			if ((flags & SftpOpenFlags.Read) != 0)
			{
				access |= FileAccess.Read;
			}
			if ((flags & SftpOpenFlags.Write) != 0)
			{
				access |= FileAccess.Write;
			}
			return access;
		}

		/// <summary>
		/// Before init any other packet type makes this return false; after init every handler
		/// error is turned into a status reply, and false is returned only if even that reply
		/// cannot be sent.
		/// </summary>
		protected override bool ProcessPacket(SshBuffer packet)
		{
			SftpPacketType packetType = (SftpPacketType)packet.ReadByte();
			if (protocolVersion == 0)
			{
				if (packetType != SftpPacketType.Init)
				{
					return false;
				}
				ProcessInit(packet);
				return true;
			}
			int requestId = packet.ReadInt32();
			try
			{
				switch (packetType)
				{
				case SftpPacketType.Write:
					ProcessWrite(packet, requestId);
					break;
				case SftpPacketType.Stat:
				case SftpPacketType.Fstat:
				case SftpPacketType.Lstat:
					ProcessStat(packet, requestId, packetType);
					break;
				case SftpPacketType.Fsetstat:
					ProcessSetHandleAttributes(packet, requestId);
					break;
				case SftpPacketType.Open:
					ProcessOpen(packet, requestId);
					break;
				case SftpPacketType.Close:
					ProcessClose(packet, requestId);
					break;
				case SftpPacketType.Read:
					ProcessRead(packet, requestId);
					break;
				case SftpPacketType.Opendir:
					ProcessOpenDirectory(packet, requestId);
					break;
				case SftpPacketType.Readdir:
					ProcessReadDirectory(packet, requestId);
					break;
				case SftpPacketType.Rename:
					if (protocolVersion >= 2)
					{
						ProcessPathRequest(packet, requestId, packetType);
					}
					else
					{
						SendStatus(requestId, SftpStatusCode.OpUnsupported, "Request not supported.");
					}
					break;
				case SftpPacketType.Setstat:
				case SftpPacketType.Remove:
				case SftpPacketType.Mkdir:
				case SftpPacketType.Rmdir:
				case SftpPacketType.Realpath:
					ProcessPathRequest(packet, requestId, packetType);
					break;
				case SftpPacketType.Readlink:
				case SftpPacketType.Symlink:
					if (protocolVersion >= 3)
					{
						ProcessPathRequest(packet, requestId, packetType);
					}
					else
					{
						SendStatus(requestId, SftpStatusCode.OpUnsupported, "Request not supported.");
					}
					break;
				case SftpPacketType.Extended:
					ProcessExtended(packet, requestId, packetType);
					break;
				default:
					SendStatus(requestId, SftpStatusCode.OpUnsupported, "Request not supported.");
					break;
				}
			}
			catch (MalformedDataException parserError)
			{
				server.Log(LogLevel.Debug, "SFTP packet parser error: {0}", parserError.Message);
				SendStatus(requestId, SftpStatusCode.BadMessage, "Error while parsing request.");
			}
			catch (SftpProtocolException protocolError)
			{
				server.Log(LogLevel.Debug, "SFTP protocol error: {0}", protocolError.Message);
				SendStatus(requestId, SftpStatusCode.Failure, protocolError.Message);
			}
			catch (FileSystemException fileSystemError)
			{
				// With an inner exception the messages are joined; e.g. "Access denied." with
				// inner "In use.\r\n" logs "Access denied: In use.".
				string text = fileSystemError.Message;
				string text2;
				if (fileSystemError.InnerException != null)
				{
					text = fileSystemError.Message.TrimEnd('.');
					text2 = ": " + fileSystemError.InnerException.Message.TrimEnd('\r', '\n', '.') + ".";
				}
				else
				{
					text2 = string.Empty;
				}
				if (fileSystemError.SystemErrorCode != 0 && fileSystemError.Kind == FileSystemError.SystemError)
				{
					server.Log(LogLevel.Verbose, "Filesystem access error: {0} (0x{1:X8}){2}", text, fileSystemError.SystemErrorCode, text2);
				}
				else
				{
					server.Log(LogLevel.Verbose, "Filesystem access error: {0}{1}", text, text2);
				}
				SendFileSystemError(requestId, fileSystemError);
			}
			catch (Exception ex)
			{
				OnError(ex);
				try
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Internal server error.");
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only the -name and -handle forms of the checksum request are dispatched; any other
		/// extension name gets OpUnsupported.
		/// </summary>
		private void ProcessExtended(SshBuffer packet, int requestId, SftpPacketType packetType)
		{
			string text = packet.ReadUtf8String();
			if (text == "fsync@openssh.com")
			{
				ProcessFsync(packet, requestId);
			}
			else if (text == "check-file-name")
			{
				ProcessCheckFileName(packet, requestId);
			}
			else if (text == "check-file-handle")
			{
				ProcessCheckFileHandle(packet, requestId);
			}
			else
			{
				SendStatus(requestId, SftpStatusCode.OpUnsupported, "Extended request not supported.");
			}
		}

		private void ProcessCheckFileHandle(SshBuffer packet, int requestId)
		{
			IHandle handle;
			HandleInfo info = GetHandle(packet, requestId, out handle);
			if (info == null)
			{
				return;
			}
			IFileHandle file = handle as IFileHandle;
			if (file == null)
			{
				SendStatus(requestId, SftpStatusCode.Failure, "Handle does not belong to a file");
			}
			else
			{
				ProcessCheckFile(packet, requestId, file);
			}
		}

		/// <summary>
		/// Opens the named file read-only just for this request and closes it in finally, even when
		/// hashing fails.
		/// </summary>
		private void ProcessCheckFileName(SshBuffer packet, int requestId)
		{
			string path = ReadPath(packet);
			path = GetFullPath(path);
			IFileHandle file = fileSystem.OpenFile(path, FileMode.Open, FileAccess.Read);
			try
			{
				ProcessCheckFile(packet, requestId, file);
			}
			finally
			{
				file.Close(true);
			}
		}

		/// <summary>
		/// A block size of zero is allowed and 1 to 255 is refused. The first algorithm in the
		/// client's comma-separated list that is supported wins, so client order decides the
		/// choice.
		/// </summary>
		private void ProcessCheckFile(SshBuffer packet, int requestId, IFileHandle file)
		{
			string text = packet.ReadUtf8String();
			ulong offset = packet.ReadUInt64();
			ulong length = packet.ReadUInt64();
			uint blockSize = packet.ReadUInt32();
			if (blockSize > 0 && blockSize < 256)
			{
				SendStatus(requestId, SftpStatusCode.Failure, "Block size must be at least 256 bytes");
				return;
			}
			HashingAlgorithmId hashingAlgorithmId = (from name in text.Split(',')
				select ChecksumNames.Parse(name) into id
				where HashingAlgorithm.IsSupported(id, true)
				select id).FirstOrDefault();
			if (hashingAlgorithmId == default(HashingAlgorithmId))
			{
				SendStatus(requestId, SftpStatusCode.Failure, "No common hashing algorithms");
				return;
			}
			if (offset > long.MaxValue)
			{
				throw new NotSupportedException("Offsets higher than " + long.MaxValue + " are not supported.");
			}
			ChecksumAlgorithm checksumAlgorithm = (ChecksumAlgorithm)hashingAlgorithmId;
			long? startOffset = (long)offset;
			byte[] hash = Checksum.Compute(file, checksumAlgorithm, startOffset, length, blockSize);
			string algorithmName = ChecksumNames.GetName(hashingAlgorithmId);
			SftpExtendedReply response = new SftpExtendedReply(algorithmName, hash);
			SendResponse(requestId, response);
		}

		/// <summary>
		/// The version is clamped to the range 1..maxProtocolVersion; a client offering 6 with a
		/// maximum of 4 gets 4, and one offering 0 gets 1.
		/// </summary>
		private void ProcessInit(SshBuffer packet)
		{
			int clientVersion = packet.ReadInt32();
			protocolVersion = Math.Max(1, Math.Min(clientVersion, maxProtocolVersion));
			// Holds extension name/value pairs in order, so each Add of a name is followed by its
			// value.
			List<string> list = new List<string>();
			if (protocolVersion <= 3)
			{
				list.Add("newline@sftp.ws");
				list.Add(axzia.NewLine);
				list.Add("charset@sftp.ws");
				list.Add(encoding.WebName);
			}
			else
			{
				encoding = Encoding.UTF8;
				list.Add("newline");
				list.Add(axzia.NewLine);
			}
			if (pathHelper.SupportsFsync)
			{
				list.Add("fsync@openssh.com");
				list.Add("1");
			}
			byte[] supported = null;
			// Version 5 carries an extra supported-features block; its maximum read size of 65536
			// matches the cap in ProcessRead.
			if (protocolVersion == 5)
			{
				SshBuffer supportedPacket = new SshBuffer();
				supportedPacket.WriteUInt32(445u);
				supportedPacket.WriteUInt32(0u);
				supportedPacket.WriteUInt32(47u);
				supportedPacket.WriteUInt32(3u);
				supportedPacket.WriteUInt32(65536u);
				supportedPacket.WriteString("check-file");
				supported = supportedPacket.ToArray();
			}
			SftpVersionResponse versionResponse = new SftpVersionResponse(protocolVersion, list.ToArray(), supported);
			// Switches the incoming buffer to the negotiated encoding for later string reads.
			packet.Encoding = encoding;
			SendResponse(null, versionResponse);
		}

		private void ProcessOpenDirectory(SshBuffer packet, int requestId)
		{
			string path = ReadPath(packet);
			path = GetFullPath(path);
			IDirectoryLister directory = fileSystem.OpenDirectory(path, "*");
			HandleInfo info = AddHandle(false, path, directory, false, false);
			SendHandle(requestId, info.Id);
		}

		/// <summary>
		/// Two flag formats are parsed: version 4 and below uses a single open-flags word, version
		/// 5 and up separate access and flags words. Attributes are read to advance the packet but
		/// are not applied to the new file.
		/// </summary>
		private void ProcessOpen(SshBuffer packet, int requestId)
		{
			string path = ReadPath(packet);
			FileAccess access;
			FileMode mode;
			bool append;
			bool textMode;
			if (protocolVersion <= 4)
			{
				SftpOpenFlags flags = (SftpOpenFlags)packet.ReadUInt32();
				// Any open-flag bit at 0x80 or above is refused.
				if ((flags & (SftpOpenFlags)0xFFFFFF80u) != 0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Unsupported file open mode.");
					return;
				}
				mode = GetOpenMode(flags);
				if (mode == (FileMode)0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Invalid file open mode.");
					return;
				}
				access = GetAccessMode(flags);
				if (access == (FileAccess)0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Invalid file access mode.");
					return;
				}
				append = (flags & SftpOpenFlags.Append) != 0;
				textMode = (flags & SftpOpenFlags.Text) != 0;
			}
			else
			{
				access = (FileAccess)packet.ReadInt32();
				int flags = packet.ReadInt32();
				append = (flags & 8) != 0;
				textMode = (flags & 0x20) != 0;
				// Clears the append-data and attribute access bits, which need no separate check,
				// so that only plain read and write bits may remain.
				access &= (FileAccess)(-5);
				access &= (FileAccess)(-385);
				if ((access & (FileAccess)(-4)) != 0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Unsupported file access mode.");
					return;
				}
				// The 3-bit disposition maps 0..4 onto FileMode CreateNew, Create, Open,
				// OpenOrCreate and Truncate (1..5); dispositions 5 to 7 fall outside and are
				// rejected.
				mode = (FileMode)(1 + (flags & 7));
				if ((int)mode < 1 || (int)mode > 5)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Invalid file open mode.");
					return;
				}
				// Atomic append is accepted only together with plain append; any block-lock bit
				// fails the request.
				if ((flags & 0x10) != 0 && (flags & 8) == 0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Atomic append not supported.");
					return;
				}
				if ((flags & 0x1C0) != 0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "File locks not supported.");
					return;
				}
			}
			new SftpAttributes(packet, protocolVersion);
			string fullPath = GetFullPath(path);
			IFileHandle file = fileSystem.OpenFile(fullPath, mode, access);
			HandleInfo info = AddHandle(true, fullPath, file, append, textMode);
			SendHandle(requestId, info.Id);
		}

		/// <summary>
		/// The slot is freed in finally even when Close throws, whose exception then goes to
		/// ProcessPacket's error handling. The handlesClosed check is needed because OnClosed has
		/// already emptied the list, so the index would be out of range.
		/// </summary>
		private void ProcessClose(SshBuffer packet, int requestId)
		{
			IHandle handle;
			HandleInfo info = GetHandle(packet, requestId, out handle);
			if (info == null)
			{
				return;
			}
			try
			{
				handle.Close(true);
			}
			finally
			{
				lock (handles)
				{
					if (!handlesClosed)
					{
						handles[info.Id] = null;
					}
				}
			}
			SendOk(requestId);
		}

		/// <summary>
		/// Builds the data reply straight into a pooled buffer: 4-byte length, type byte, request
		/// id, data length, then data from offset 13.
		/// </summary>
		private void ProcessRead(SshBuffer packet, int requestId)
		{
			HandleInfo info;
			IFileHandle file = GetFileHandle(packet, requestId, out info);
			if (file == null)
			{
				return;
			}
			if (info.IsAppend)
			{
				SendStatus(requestId, SftpStatusCode.Failure, "Cannot read in append mode.");
				return;
			}
			long offset = packet.ReadInt64();
			// Text-mode handles ignore the client offset and read on from the current position.
			if (!info.IsTextMode && offset != info.Position)
			{
				info.Position = file.Seek(SeekOrigin.Begin, offset);
			}
			// Requests larger than 65536 bytes are cut to 65536, so a large buffer never needs
			// more than 65549 bytes.
			int remaining = Math.Min(packet.ReadInt32(), 65536);
			SshBuffer response = largePacketPool.Rent();
			response.EnsureCapacity(13 + remaining);
			byte[] array = response.GetBuffer();
			int total = 0;
			bool endOfFile = false;
			// Keeps reading until the request is filled; a zero read means end of file, and
			// whatever was read so far is still sent.
			while (remaining > 0)
			{
				int read = file.Read(array, 13 + total, remaining);
				if (read == 0)
				{
					endOfFile = true;
					break;
				}
				remaining -= read;
				total += read;
				info.Position += read;
			}
			if (endOfFile && total == 0)
			{
				response.Dispose();
				SendStatus(requestId, SftpStatusCode.Eof, "End of file.");
				return;
			}
			// The length field excludes itself: type 1 + id 4 + data length 4 = 9, so 100 data
			// bytes give 109 and a 113-byte packet.
			SshEncoding.WriteInt32(array, 0, total + 9);
			array[4] = 103;
			SshEncoding.WriteInt32(array, 5, requestId);
			SshEncoding.WriteInt32(array, 9, total);
			response.Length = 13 + total;
			SendPacket(response);
		}

		private void ProcessWrite(SshBuffer packet, int requestId)
		{
			HandleInfo info;
			IFileHandle file = GetFileHandle(packet, requestId, out info);
			if (file == null)
			{
				return;
			}
			long offset = packet.ReadInt64();
			// Append handles ignore the client offset and seek to the end before every write.
			if (info.IsAppend)
			{
				info.Position = file.Seek(SeekOrigin.End, 0L);
			}
			else if (!info.IsTextMode && offset != info.Position)
			{
				info.Position = file.Seek(SeekOrigin.Begin, offset);
			}
			int length = packet.ReadInt32();
			byte[] buffer = packet.GetBuffer();
			int start = packet.Position;
			int end = packet.Length;
			int available = end - start;
			// The declared length must equal exactly the bytes left in the packet; the data is
			// then written straight from the packet buffer.
			if (length < 0 || length != available)
			{
				SendStatus(requestId, SftpStatusCode.BadMessage, "Badly formed packet received.");
				return;
			}
			file.Write(buffer, start, length);
			info.Position += length;
			SendOk(requestId);
		}

		/// <summary>
		/// Fills one reply until the list exceeds 64 entries or the estimated size reaches 16384,
		/// so a batch holds at most 65 entries. An empty batch means the listing is finished.
		/// </summary>
		private void ProcessReadDirectory(SshBuffer packet, int requestId)
		{
			IDirectoryLister directory = GetDirectoryHandle(packet, requestId);
			if (directory == null)
			{
				return;
			}
			// One timestamp for the whole batch keeps the long-name formatting of all entries
			// consistent.
			DateTime now = DateTime.Now;
			List<SftpNameEntry> list = new List<SftpNameEntry>();
			SftpNameResponse response = new SftpNameResponse(list);
			int size = 0;
			do
			{
				ItemInfo item = directory.ReadNext();
				if (item == null)
				{
					break;
				}
				SftpNameEntry entry = ToNameEntry(item, now);
				list.Add(entry);
				size += entry.EstimatedSize;
			}
			while (list.Count <= 64 && size < 16384);
			if (list.Count > 0)
			{
				SendResponse(requestId, response);
			}
			else
			{
				SendStatus(requestId, SftpStatusCode.Eof, "End of directory.");
			}
		}

		/// <summary>
		/// The first path is always read and resolved, even for request types that only answer with
		/// a fixed failure.
		/// </summary>
		private void ProcessPathRequest(SshBuffer packet, int requestId, SftpPacketType packetType)
		{
			string path = ReadPath(packet);
			path = GetFullPath(path);
			switch (packetType)
			{
			case SftpPacketType.Readlink:
				SendStatus(requestId, SftpStatusCode.Failure, "Not a symlink.");
				return;
			case SftpPacketType.Symlink:
				SendStatus(requestId, SftpStatusCode.Failure, "Symlinks not supported.");
				return;
			case SftpPacketType.Remove:
				fileSystem.DeleteFile(path);
				break;
			case SftpPacketType.Mkdir:
			{
				// Directory attributes are parsed, but only a size is refused; other attributes
				// are not applied to the new directory.
				ItemInfo attributes = FromAttributes(new SftpAttributes(packet, protocolVersion));
				if ((attributes.Fields & ItemInfoFields.Length) != 0)
				{
					SendStatus(requestId, SftpStatusCode.Failure, "Cannot set specified flags.");
					return;
				}
				fileSystem.CreateDirectory(path);
				break;
			}
			case SftpPacketType.Rmdir:
				fileSystem.DeleteDirectory(path);
				break;
			case SftpPacketType.Realpath:
				SendResponse(requestId, new SftpNameResponse(new SftpNameEntry(protocolVersion, path)));
				return;
			case SftpPacketType.Rename:
			{
				// Below version 5 no flags word is read and the move proceeds directly.
				string newPath = ReadPath(packet);
				newPath = GetFullPath(newPath);
				if (protocolVersion >= 5)
				{
					uint flags = packet.ReadUInt32();
					// With the native flag set, no flag checks are made. Otherwise only the
					// overwrite and native bits are allowed, and without overwrite an existing
					// target gives FileAlreadyExists.
					if ((flags & 4u) == 0)
					{
						if ((flags & 0xFFFFFFFAu) != 0)
						{
							SendStatus(requestId, SftpStatusCode.OpUnsupported, "Unsupported rename flag.");
							return;
						}
						if ((flags & 1u) == 0 && fileSystem.GetItemInfo(newPath) != null)
						{
							SendStatus(requestId, SftpStatusCode.FileAlreadyExists, "Already exists.");
							return;
						}
					}
				}
				fileSystem.Move(path, newPath);
				break;
			}
			case SftpPacketType.Setstat:
			{
				ItemInfo attributes = FromAttributes(new SftpAttributes(packet, protocolVersion));
				fileSystem.SetItemInfo(path, attributes);
				break;
			}
			default:
				SendStatus(requestId, SftpStatusCode.Failure, "Bad packet type.");
				return;
			}
			SendOk(requestId);
		}

		private void ProcessStat(SshBuffer packet, int requestId, SftpPacketType packetType)
		{
			string path;
			switch (packetType)
			{
			case SftpPacketType.Fstat:
			{
				IHandle handle;
				HandleInfo info = GetHandle(packet, requestId, out handle);
				if (info == null)
				{
					return;
				}
				// Fstat looks the item up by the path stored at open time, not through the handle
				// itself.
				path = info.Path;
				break;
			}
			case SftpPacketType.Stat:
			case SftpPacketType.Lstat:
				path = ReadPath(packet);
				path = GetFullPath(path);
				break;
			default:
				SendStatus(requestId, SftpStatusCode.Failure, "Bad packet type.");
				return;
			}
			// Version 4 and up append a requested-attributes word, which is read and ignored.
			if (protocolVersion >= 4)
			{
				packet.ReadUInt32();
			}
			ItemInfo item = fileSystem.GetItemInfo(path);
			if (item == null)
			{
				SendStatus(requestId, SftpStatusCode.NoSuchFile, "File not found.");
				return;
			}
			SftpAttributes attributes = ToAttributes(item);
			SftpAttrsResponse response = new SftpAttrsResponse(attributes);
			SendResponse(requestId, response);
		}

		private void ProcessSetHandleAttributes(SshBuffer packet, int requestId)
		{
			IHandle handle;
			HandleInfo info = GetHandle(packet, requestId, out handle);
			if (info == null)
			{
				return;
			}
			SftpAttributes attributes = new SftpAttributes(packet, protocolVersion);
			ItemInfo item = FromAttributes(attributes);
			handle.SetInfo(item);
			SendOk(requestId);
		}

		/// <summary>
		/// A file system whose Flush throws NotSupportedException is reported as an unsupported
		/// extension rather than an error.
		/// </summary>
		public void ProcessFsync(SshBuffer packet, int requestId)
		{
			HandleInfo info;
			IFileHandle file = GetFileHandle(packet, requestId, out info);
			if (file == null)
			{
				return;
			}
			try
			{
				file.Flush();
			}
			catch (NotSupportedException)
			{
				SendStatus(requestId, SftpStatusCode.OpUnsupported, "Extended request not supported on this file system.");
				return;
			}
			SendOk(requestId);
		}

		/// <summary>
		/// Logs the raw path before normalization, which applies the path rules and the
		/// Windows-path option.
		/// </summary>
		private string ReadPath(SshBuffer packet)
		{
			string text = packet.ReadString();
			server.Log(LogLevel.Verbose, "Resolving path: {0}", text);
			text = ServerPathHelper.NormalizePath(text, pathHelper, pathOption);
			return text;
		}

		/// <summary>
		/// NoSuchPath is used only from version 4 and NoSpaceOnFilesystem only from version 5;
		/// SendStatus may narrow these further.
		/// </summary>
		private void SendFileSystemError(int requestId, FileSystemException error)
		{
			SftpStatusCode status;
			switch (error.Kind)
			{
			case FileSystemError.InvalidPath:
			case FileSystemError.DirectoryNotFound:
				status = ((protocolVersion >= 4) ? SftpStatusCode.NoSuchPath : SftpStatusCode.NoSuchFile);
				break;
			case FileSystemError.FileNotFound:
				status = SftpStatusCode.NoSuchFile;
				break;
			case FileSystemError.AccessDenied:
			case FileSystemError.NotAvailable:
				status = SftpStatusCode.PermissionDenied;
				break;
			case FileSystemError.InvalidHandle:
				status = SftpStatusCode.InvalidHandle;
				break;
			case FileSystemError.AlreadyExists:
				status = SftpStatusCode.FileAlreadyExists;
				break;
			case FileSystemError.NotEnoughSpace:
				status = ((protocolVersion >= 5) ? SftpStatusCode.NoSpaceOnFilesystem : SftpStatusCode.Failure);
				break;
			default:
				status = SftpStatusCode.Failure;
				break;
			}
			SendStatus(requestId, status, error.Message);
		}

		private void SendStatus(int requestId, SftpStatusCode status, string message)
		{
			// Versions below 4 define no status codes from InvalidHandle upward, so those are sent
			// as a plain Failure.
			if (protocolVersion < 4 && status >= SftpStatusCode.InvalidHandle)
			{
				status = SftpStatusCode.Failure;
			}
			SendResponse(requestId, new SftpStatusResponse(status, message));
		}

		/// <summary>
		/// Length 13 = type 1 + request id 4 + handle string length 4 + the 4-byte slot index,
		/// making a 17-byte packet.
		/// </summary>
		private void SendHandle(int requestId, int handleId)
		{
			SshBuffer packet = smallPacketPool.Rent();
			byte[] array = packet.GetBuffer();
			SshEncoding.WriteInt32(array, 0, 13);
			array[4] = 102;
			SshEncoding.WriteInt32(array, 5, requestId);
			SshEncoding.WriteInt32(array, 9, 4);
			SshEncoding.WriteInt32(array, 13, handleId);
			packet.Length = 17;
			SendPacket(packet);
		}

		/// <summary>
		/// Fixed status reply with code zero, which the SFTP standard defines as success, a
		/// two-byte message and an empty language tag; length 19 gives a 23-byte packet.
		/// </summary>
		private void SendOk(int requestId)
		{
			SshBuffer packet = smallPacketPool.Rent();
			byte[] array = packet.GetBuffer();
			SshEncoding.WriteInt32(array, 0, 19);
			array[4] = (byte)SftpPacketType.Status;
			SshEncoding.WriteInt32(array, 5, requestId);
			SshEncoding.WriteInt32(array, 9, 0);
			SshEncoding.WriteInt32(array, 13, 2);
			array[17] = 79;
			array[18] = 75;
			SshEncoding.WriteInt32(array, 19, 0);
			packet.Length = 23;
			SendPacket(packet);
		}

		/// <summary>
		/// Writes a zero length placeholder, serializes the response, then patches bytes 1 to 3;
		/// byte 0 keeps the placeholder's zero, so the length is held in three bytes.
		/// </summary>
		private void SendResponse(int? requestId, SftpResponse response)
		{
			SshBuffer packet = largePacketPool.Rent();
			packet.Encoding = encoding;
			byte[] array = packet.GetBuffer();
			packet.Length = 0;
			packet.WriteInt32(0);
			packet.WriteByte((byte)response.PacketType);
			if (requestId.HasValue)
			{
				packet.WriteInt32(requestId.Value);
			}
			response.Write(packet);
			int length = packet.Length;
			length -= 4;
			array[1] = (byte)((uint)(length >> 16) & 0xFFu);
			array[2] = (byte)((uint)(length >> 8) & 0xFFu);
			array[3] = (byte)((uint)length & 0xFFu);
			length += 4;
			packet.Length = length;
			SendPacket(packet);
		}

		/// <summary>
		/// The completion callback disposes the pooled buffer and reports a send error on a
		/// thread-pool thread; any exception inside the callback is swallowed.
		/// </summary>
		private void SendPacket(SshBuffer packet)
		{
			byte[] array = packet.GetBuffer();
			SendPacket(new ArraySegment<byte>(array, 0, packet.Length), delegate(Exception error)
			{
				try
				{
					packet.Dispose();
					if (error != null)
					{
						ThreadPool.QueueUserWorkItem(delegate
						{
							OnError(error);
						});
					}
				}
				catch
				{
				}
			});
		}
	}
}
