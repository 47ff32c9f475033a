/*
 * Checks SCP against the server. Whole files, directory trees and wildcard downloads go up and
 * down through SSH.NET's ScpClient, and the last-write time set on the local file reaches the
 * server copy. The second test speaks the scp sink side by hand over an exec channel, to show that
 * an upload sending fewer bytes than it announced ends with an error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Renci.SshNet;
using Xunit;

namespace Security.Tests
{
	public class ScpTests
	{
		[Fact]
		public void ScpCopiesFilesAndFoldersUpAndDownWithTheirTimes()
		{
			using (TestServer server = new TestServer().Listen())
			using (ScpClient client = new ScpClient(server.Connection()))
			{
				// A fresh temp folder, so the local source tree never meets leftovers from another
				// run.
				string local = Directory.CreateTempSubdirectory().FullName;
				// Random content, so a truncated or reordered copy cannot compare equal by chance.
				byte[] data = RandomNumberGenerator.GetBytes(100000);
				string file = Path.Combine(local, "file.bin");
				File.WriteAllBytes(file, data);
				DateTime written = new DateTime(2005, 6, 7, 8, 9, 10, DateTimeKind.Utc);
				// A fixed UTC write time, so the check after upload shows the time was carried
				// over and is not just the time of the copy.
				File.SetLastWriteTimeUtc(file, written);
				Directory.CreateDirectory(Path.Combine(local, "tree", "sub"));
				File.WriteAllText(Path.Combine(local, "tree", "sub", "leaf.txt"), "leaf");
				client.Connect();
				client.Upload(new FileInfo(file), "/file.bin");
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.Root, "file.bin")));
				Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(server.Root, "file.bin")));
				MemoryStream back = new MemoryStream();
				client.Download("/file.bin", back);
				Assert.Equal(data, back.ToArray());
				// /tree is created on the server first. The upload then writes the tree's
				// contents, sub/leaf.txt, into it.
				Directory.CreateDirectory(Path.Combine(server.Root, "tree"));
				client.Upload(new DirectoryInfo(Path.Combine(local, "tree")), "/tree");
				Assert.Equal("leaf", File.ReadAllText(Path.Combine(server.Root, "tree", "sub", "leaf.txt")));
				string copy = Directory.CreateTempSubdirectory().FullName;
				client.Download("/tree", new DirectoryInfo(copy));
				Assert.Equal("leaf", File.ReadAllText(Path.Combine(copy, "sub", "leaf.txt")));
				MemoryStream matched = new MemoryStream();
				// A wildcard source that matches one file streams just that file's bytes.
				client.Download("/tree/sub/*.txt", matched);
				Assert.Equal("leaf", System.Text.Encoding.ASCII.GetString(matched.ToArray()));
			}
		}

		[Fact]
		public void AnUploadThatEndsEarlyIsRefused()
		{
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				client.Connect();
				using (SshCommand command = client.CreateCommand("scp -t /short.bin"))
				{
					System.Threading.Tasks.Task run = command.ExecuteAsync();
					using (Stream input = command.CreateInputStream())
					{
						// The header announces mode 0644, 100 bytes and the name short.bin, but
						// only 10 bytes follow before the input is closed.
						input.Write(System.Text.Encoding.ASCII.GetBytes("C0644 100 short.bin\n"));
						input.Write(new byte[10]);
					}
					// The bounded wait keeps the test from hanging on the missing bytes. The
					// output must then carry an "scp: " error line.
					Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
					Assert.Contains("scp: ", command.Result);
				}
			}
		}
	}
}
