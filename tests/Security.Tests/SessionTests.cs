/*
 * Covers the server's session-level hooks: the Connecting veto and the endpoints it sees, the live
 * Sessions list and the Disconnected event, ErrorOccurred for a failure inside an SFTP subsystem,
 * the LogWriter, and per-user settings such as shell type, initial path, prompt and welcome text.
 * Several of these take effect on server threads after the client call has returned, so Eventually
 * polls a condition instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net.Servers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Security.Tests
{
	public class SessionTests
	{
		/// <summary>
		/// Polls up to 100 times, 50 ms apart, which is about five seconds, then returns the
		/// condition's final value. A slow server therefore fails the assertion instead of hanging
		/// the test.
		/// </summary>
		private static bool Eventually(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(50);
			return condition();
		}

		[Fact]
		public void ConnectingCanRefuseAnAddressAndSeesBothEnds()
		{
			using (TestServer server = new TestServer().Listen())
			{
				EndPoint client = null;
				EndPoint local = null;
				server.Connecting += (sender, e) =>
				{
					client = e.ClientEndPoint;
					local = e.ServerEndPoint;
					// Every client in this test is on loopback, so Connect must fail. The handler
					// has already recorded both endpoints before refusing.
					e.Accept = !IPAddress.IsLoopback(e.ClientAddress);
				};
				using (SshClient ssh = new SshClient(server.Connection()))
					Assert.ThrowsAny<Exception>(() => ssh.Connect());
				Assert.Equal(server.Port, ((IPEndPoint)local).Port);
				// The client's endpoint uses its own source port, not the server's listening port.
				Assert.NotEqual(server.Port, ((IPEndPoint)client).Port);
			}
		}

		[Fact]
		public void SessionsListLiveSessionsAndDisconnectedFiresWhenTheClientLeaves()
		{
			using (TestServer server = new TestServer().Listen())
			{
				string disconnected = null;
				server.Disconnected += (sender, e) => disconnected = e.Session.UserName;
				using (SshClient client = new SshClient(server.Connection()))
				{
					client.Connect();
					// Polls because the session may show up on the server a little after Connect
					// returns.
					Assert.True(Eventually(() => server.Sessions.Single().UserName == "user"));
					ServerSession session = server.Sessions.Single();
					Assert.True(IPAddress.IsLoopback(session.ClientAddress));
					// The cipher description names the key exchange used, here expected to be
					// curve25519-sha256.
					Assert.Contains("curve25519-sha256", session.Cipher.ToString());
				}
				// Leaving the using block disposes the client. Disconnected fires later on the
				// server, and once it has fired the session is gone from the list.
				Assert.True(Eventually(() => disconnected == "user"));
				Assert.Empty(server.Sessions);
			}
		}

		/// <summary>
		/// A write to a file opened for reading fails inside the SFTP session, which goes on.
		/// </summary>
		[Fact]
		public void ErrorOccurredReportsAnErrorInsideASession()
		{
			using (TestServer server = new TestServer())
			{
				Exception error = null;
				server.ErrorOccurred += (sender, e) => error = e.Error;
				File.WriteAllText(Path.Combine(server.Root, "a.txt"), "text");
				// Talks SFTP straight to the subsystem stream, framed by SftpTests.Send and
				// Receive. The server never listens here.
				using (Stream stream = new Rebex.Net.Servers.Core.SftpModule().GetSubsystem(server, server.Users["user"]))
				{
					// SFTP init with version 3. The version reply is read and ignored.
					SftpTests.Send(stream, w => w.WriteByte(1), w => w.WriteInt32(3));
					SftpTests.Receive(stream);
					// Open request, id 1, for /a.txt with flags 1 and no attributes. The reply
					// must be a handle (102), and the write below uses its bytes.
					SftpTests.Send(stream, w => w.WriteByte(3), w => w.WriteInt32(1), w => w.WriteString("/a.txt"), w => w.WriteInt32(1), w => w.WriteInt32(0));
					ojexk.SshBuffer handle = SftpTests.Receive(stream);
					Assert.Equal(102, handle.ReadByte());
					handle.ReadInt32();
					byte[] id = handle.ReadByteString();
					// A one-byte write at offset 0 to the read-only handle, id 2. The reply is a
					// status (101) for id 2 with code 4, and the NotSupportedException behind it
					// is what reaches ErrorOccurred.
					SftpTests.Send(stream, w => w.WriteByte(6), w => w.WriteInt32(2), w => w.WriteByteString(id), w => w.WriteInt64(0L), w => w.WriteByteString(new byte[] { 1 }));
					ojexk.SshBuffer status = SftpTests.Receive(stream);
					Assert.Equal(101, status.ReadByte());
					Assert.Equal(2, status.ReadInt32());
					Assert.Equal(4, status.ReadInt32());
				}
				Assert.IsType<NotSupportedException>(error);
			}
		}

		/// <summary>
		/// Log sink that flattens each entry to "area: message". The buffer overload drops the
		/// bytes and reuses the plain one. Entries is locked on every add because sessions log from
		/// their own threads, and the test takes the same lock before it reads.
		/// </summary>
		private class Collector : ILogWriter
		{
			public readonly List<string> Entries = new List<string>();

			public LogLevel Level { get; set; }

			public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
			{
				lock (Entries)
					Entries.Add(area + ": " + message);
			}

			public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
			{
				Write(level, objectType, objectId, area, message);
			}
		}

		[Fact]
		public void LogWriterReceivesTheServersAndTheSessionsEntries()
		{
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				Collector log = new Collector { Level = LogLevel.Debug };
				// Set before Connect so the accept, key-exchange and authentication entries are
				// all captured.
				server.LogWriter = log;
				client.Connect();
				client.RunCommand("pwd");
				lock (log.Entries)
				{
					Assert.Contains(log.Entries, e => e.StartsWith("Server: Accepted connection from 127.0.0.1"));
					Assert.Contains(log.Entries, e => e.StartsWith("SSH: Session ") && e.Contains("Key exchange finished."));
					Assert.Contains(log.Entries, e => e.Contains("Authentication for 'user' succeeded."));
				}
			}
		}

		[Fact]
		public void UsersGetTheirInitialPathShellTypeAndShellSettings()
		{
			using (TestServer server = new TestServer().Listen())
			{
				Directory.CreateDirectory(Path.Combine(server.Root, "home"));
				// Three ways to add a user: a user whose shell type is FileSystem, a user starting
				// in home, and a user added through the base Server collection with only a name
				// and password. The last one must still appear in this server's list.
				server.Users.Add(new FileServerUser("limited", "pw", server.Root, ShellType.FileSystem));
				server.Users.Add("plain", "pw", server.Root, "home");
				((Rebex.Net.Servers.Core.Server)server).Users.Add("base", "pw");
				Assert.Contains("base", server.Users.ToArray().Select(u => u.Name));
				server.Settings.ShellPrompt = "[{USERNAME} {CURRENTPATH}] ";
				using (SshClient limited = new SshClient(server.Connection("pw", "limited")))
				using (SftpClient sftp = new SftpClient(server.Connection("pw", "plain")))
				{
					limited.Connect();
					// The FileSystem shell type does not offer ls, so it exits with 127, just like
					// an unknown command.
					Assert.Equal(127, limited.RunCommand("ls").ExitStatus);
					sftp.Connect();
					// plain starts in its initial path, home, which SFTP sees as /home.
					Assert.Equal("/home", sftp.WorkingDirectory);
				}
				server.Settings.ShellWelcomeMessage = "Hi there.";
				using (SshClient plain = new SshClient(server.Connection("pw", "plain")))
				{
					plain.Connect();
					using (ShellStream shell = plain.CreateShellStream("xterm", 80, 24, 800, 600, 1024))
					{
						Assert.NotNull(shell.Expect("Hi there.", TimeSpan.FromSeconds(10)));
						// {USERNAME} and {CURRENTPATH} in the prompt expand to plain and /home.
						Assert.NotNull(shell.Expect("[plain /home] ", TimeSpan.FromSeconds(10)));
						ShellTests.Exit(shell);
					}
				}
			}
		}
	}
}
