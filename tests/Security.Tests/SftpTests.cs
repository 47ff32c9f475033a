/*
 * Covers SFTP: SftpClient operations acting on files under the user's root, paths kept inside that
 * root, status codes turned into client exceptions, transfer events, and the
 * PathAccessAuthorization veto. Send and Receive frame raw SFTP packets as a four-byte big-endian
 * length followed by the body. SessionTests and the subsystem test use them to speak SFTP to a
 * module's stream with no SSH connection at all.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Security.Tests
{
	public class SftpTests
	{
		[Fact]
		public void SftpClientManagesFilesInTheUsersRoot()
		{
			using (TestServer server = new TestServer().Listen())
			using (SftpClient client = new SftpClient(server.Connection()))
			{
				client.Connect();
				Assert.Equal("/", client.WorkingDirectory);
				// Random bytes, so a partial or misordered copy cannot match.
				byte[] data = RandomNumberGenerator.GetBytes(300000);
				client.CreateDirectory("dir");
				client.UploadFile(new MemoryStream(data), "dir/file.bin");
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.Root, "dir", "file.bin")));
				// The listing may include . and .., so only real entries are compared.
				Assert.Equal(new[] { "file.bin" }, client.ListDirectory("dir").Select(f => f.Name).Where(n => n != "." && n != "..").ToArray());
				Assert.Equal(300000, client.GetAttributes("dir/file.bin").Size);
				client.RenameFile("dir/file.bin", "moved.bin");
				MemoryStream downloaded = new MemoryStream();
				client.DownloadFile("moved.bin", downloaded);
				Assert.Equal(data, downloaded.ToArray());
				DateTime written = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
				DateTime accessed = new DateTime(2002, 2, 3, 4, 5, 6, DateTimeKind.Utc);
				client.SetLastWriteTimeUtc("moved.bin", written);
				client.SetLastAccessTimeUtc("moved.bin", accessed);
				Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(server.Root, "moved.bin")));
				Assert.Equal(accessed, File.GetLastAccessTimeUtc(Path.Combine(server.Root, "moved.bin")));
				client.DeleteFile("moved.bin");
				client.DeleteDirectory("dir");
				// After the deletes the root must be empty, which also shows the rename moved the
				// file out of dir.
				Assert.Empty(Directory.GetFileSystemEntries(server.Root));
			}
		}

		[Fact]
		public void PathsStayInsideTheRootAndErrorsMapToStatusCodes()
		{
			using (TestServer server = new TestServer().Listen())
			using (SftpClient client = new SftpClient(server.Connection()))
			{
				client.Connect();
				// Climbing above the root stays at /, since the user's root is the top of the
				// tree.
				client.ChangeDirectory("../..");
				Assert.Equal("/", client.WorkingDirectory);
				client.UploadFile(new MemoryStream(new byte[] { 1 }), "../../escape.txt");
				Assert.True(File.Exists(Path.Combine(server.Root, "escape.txt")));
				// The file lands in the root and not in the root's real parent folder.
				Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(server.Root), "escape.txt")));
				Assert.Throws<SftpPathNotFoundException>(() => client.DownloadFile("missing.txt", new MemoryStream()));
				// Making a directory over an existing file and removing a file as a directory both
				// fail, and each comes back as an SshException.
				Assert.ThrowsAny<SshException>(() => client.CreateDirectory("escape.txt"));
				Assert.ThrowsAny<SshException>(() => client.DeleteDirectory("escape.txt"));
			}
		}

		[Fact]
		public void TransferEventsFireAndPathAccessAuthorizationRefusesAPath()
		{
			using (TestServer server = new TestServer().Listen())
			using (SftpClient client = new SftpClient(server.Connection()))
			{
				string uploaded = null;
				long downloadedBytes = -1;
				// Records the client-side path, the byte count and the real path. The assertion
				// shows Path is the path as the client named it and FullPath is the file under the
				// server root.
				server.FileUploaded += (sender, e) => uploaded = e.Path + " " + e.BytesTransferred + " " + e.FullPath;
				server.FileDownloaded += (sender, e) => downloadedBytes = e.BytesTransferred;
				server.PathAccessAuthorization += (sender, e) =>
				{
					// Any path starting with /secret is denied, which covers secret.txt for both
					// download and delete.
					if (e.Path.StartsWith("/secret"))
						e.Deny();
				};
				File.WriteAllText(Path.Combine(server.Root, "secret.txt"), "x");
				client.Connect();
				client.UploadFile(new MemoryStream(new byte[10]), "up.bin");
				client.DownloadFile("up.bin", new MemoryStream());
				Assert.Equal("/up.bin 10 " + Path.Combine(server.Root, "up.bin"), uploaded);
				Assert.Equal(10, downloadedBytes);
				Assert.Throws<SftpPermissionDeniedException>(() => client.DownloadFile("secret.txt", new MemoryStream()));
				Assert.Throws<SftpPermissionDeniedException>(() => client.DeleteFile("secret.txt"));
			}
		}

		/// <summary>
		/// Runs the parts in order into one body, so the message type comes first, then the request
		/// id and the fields. The body is then written as a length-prefixed byte string, which
		/// gives the four-byte length SFTP framing expects.
		/// </summary>
		internal static void Send(Stream stream, params Action<ojexk.SshBuffer>[] parts)
		{
			ojexk.SshBuffer body = new ojexk.SshBuffer();
			foreach (Action<ojexk.SshBuffer> part in parts)
				part(body);
			ojexk.SshBuffer packet = new ojexk.SshBuffer();
			packet.WriteByteString(body.ToArray());
			stream.Write(packet.ToArray());
		}

		internal static ojexk.SshBuffer Receive(Stream stream)
		{
			byte[] length = new byte[4];
			stream.ReadExactly(length);
			// The length is read big-endian: bytes 00 00 01 02 give a body of 258 bytes.
			byte[] body = new byte[length[0] << 24 | length[1] << 16 | length[2] << 8 | length[3]];
			// ReadExactly throws if the stream ends before the whole body has arrived.
			stream.ReadExactly(body);
			return new ojexk.SshBuffer(body);
		}

		/// <summary>
		/// The subsystem stream of SshSubsystemModule.GetSubsystem answers SFTP without SSH, here
		/// INIT (capped at SftpMaxVersion) and a check-file-name request relative to the home folder;
		/// the shell's stream ends when the shell exits.
		/// </summary>
		[Fact]
		public void GetSubsystemStreamSpeaksSftp()
		{
			string root = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(root, "home"));
			File.WriteAllText(Path.Combine(root, "home", "a.txt"), "hello");
			using (FileServer server = new FileServer())
			{
				server.Settings.SftpMaxVersion = 4;
				Stream stream = new SftpModule().GetSubsystem(server, new FileServerUser("user", "pass", root, "home"));
				// Init offering version 6. With SftpMaxVersion at 4, the server answers with a
				// version message (2) carrying 4.
				Send(stream, w => w.WriteByte(1), w => w.WriteInt32(6));
				ojexk.SshBuffer version = Receive(stream);
				Assert.Equal(2, version.ReadByte());
				Assert.Equal(4, version.ReadInt32());
				// Extended request 200, id 7: check-file-name on a.txt, resolved against home,
				// with hashes md5,sha256, start 0, length 0 and block size 0. The reply names md5
				// and carries the MD5 of the whole content.
				Send(stream, w => w.WriteByte(200), w => w.WriteInt32(7), w => w.WriteString("check-file-name"), w => w.WriteString("a.txt"), w => w.WriteString("md5,sha256"), w => w.WriteInt64(0L), w => w.WriteInt64(0L), w => w.WriteInt32(0));
				ojexk.SshBuffer reply = Receive(stream);
				Assert.Equal(201, reply.ReadByte());
				Assert.Equal(7, reply.ReadInt32());
				Assert.Equal("md5", reply.ReadUtf8String());
				Assert.Equal(MD5.HashData(Encoding.ASCII.GetBytes("hello")), reply.ReadRemaining());
				Stream shell = new ShellModule().GetSubsystem(server, new FileServerUser("user", "pass", root));
				byte[] first = new byte[1];
				// The read starts before the command is written, so its completion shows that
				// output arrived. It takes a single byte and leaves the rest for ReadToEnd.
				IAsyncResult pending = shell.BeginRead(first, 0, 1, null, null);
				shell.Write(Encoding.ASCII.GetBytes("echo hi\n"));
				Assert.True(System.Threading.SpinWait.SpinUntil(() => pending.IsCompleted, TimeSpan.FromSeconds(10)));
				Assert.Equal(1, shell.EndRead(pending));
				System.Threading.Tasks.Task<string> output = System.Threading.Tasks.Task.Run(() => new StreamReader(shell).ReadToEnd());
				shell.Write(Encoding.ASCII.GetBytes("exit\n"));
				Assert.True(output.Wait(TimeSpan.FromSeconds(10)));
				// The earlier read already took the first byte, so the echoed hi is seen from its
				// second character. ReadToEnd finishes because exit ends the stream.
				Assert.StartsWith("i\n", output.Result);
			}
		}

		/// <summary>
		/// A provider type the server does not handle. FileServerUser refuses it whatever the start
		/// path, null included.
		/// </summary>
		private class OtherProvider : Rebex.IO.FileSystem.FileSystemProvider
		{
		}

		[Fact]
		public void AnUnsupportedFileSystemProviderIsRefused()
		{
			Assert.Throws<InvalidOperationException>(() => new FileServerUser("user", "pass", new OtherProvider(), "/"));
			Assert.Throws<InvalidOperationException>(() => new FileServerUser("user", "pass", new OtherProvider(), null));
		}
	}
}
