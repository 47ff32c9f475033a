/*
 * Covers command execution on the server: one-shot exec commands and their exit codes, an
 * interactive terminal shell with greeting, prompt and cd/pwd state, and ShellCommand handlers
 * that add commands. A handler either writes output directly or supplies an Action that works with
 * a console. Exit is shared with SessionTests so that every ShellStream ends in the same order.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renci.SshNet;
using Xunit;

namespace Security.Tests
{
	public class ShellTests
	{
		/// <summary>
		/// Ends the shell and waits until the server has closed the channel, since SSH.NET can
		/// deadlock when a ShellStream is disposed while the server closes it.
		/// </summary>
		internal static void Exit(ShellStream shell)
		{
			// Subscribed before exit is written, so the Closed event cannot be missed.
			ManualResetEventSlim closed = new ManualResetEventSlim();
			shell.Closed += (sender, e) => closed.Set();
			shell.WriteLine("exit");
			// Waits for the shell's "Disconnecting..." text and then for Closed, so the channel is
			// closed before the caller disposes the stream.
			Assert.NotNull(shell.Expect("Disconnecting...", TimeSpan.FromSeconds(10)));
			Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public void ExecRunsACommandAndAnUnknownOneExitsWith127()
		{
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				File.WriteAllText(Path.Combine(server.Root, "listed.txt"), "x");
				client.Connect();
				SshCommand ls = client.RunCommand("ls");
				Assert.Equal(0, ls.ExitStatus);
				Assert.Contains("listed.txt", ls.Result);
				SshCommand unknown = client.RunCommand("foo");
				// An unknown command exits with 127, and the output names the command.
				Assert.Equal(127, unknown.ExitStatus);
				Assert.Contains("Command 'foo' not supported.", unknown.Result);
				SshCommand two = client.RunCommand("pwd;echo x; echo y");
				// Commands separated by ; run in order, with or without spaces, and each output
				// ends with its own newline.
				Assert.Equal("/\nx\ny\n", two.Result);
				Assert.Equal(0, two.ExitStatus);
				// -f makes removing a missing file succeed; without it the exit status is 1.
				Assert.Equal(0, client.RunCommand("rm -f missing.txt").ExitStatus);
				Assert.Equal(1, client.RunCommand("rm missing.txt").ExitStatus);
			}
		}

		[Fact]
		public void InteractiveShellWithATerminalGreetsPromptsAndRunsCommands()
		{
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				server.Settings.ShellHostName = "testhost";
				server.ShellCommand += (sender, e) =>
				{
					if (e.Command == "wide")
						e.Action = (arguments, console) =>
						{
							console.Clear();
							console.Write(new string('x', 80));
							return 0;
						};
				};
				client.Connect();
				using (ShellStream shell = client.CreateShellStream("xterm", 80, 24, 800, 600, 1024))
				{
					// The greeting comes first, then a user@host:path$ prompt built from
					// ShellHostName.
					Assert.NotNull(shell.Expect(new Regex("Welcome to .*"), TimeSpan.FromSeconds(10)));
					Assert.NotNull(shell.Expect("user@testhost:/$ ", TimeSpan.FromSeconds(10)));
					// mkdir and cd are sent back to back, and only the prompt that first shows
					// /work is awaited.
					shell.WriteLine("mkdir work");
					shell.WriteLine("cd work");
					Assert.NotNull(shell.Expect("user@testhost:/work$ ", TimeSpan.FromSeconds(10)));
					shell.WriteLine("pwd");
					Assert.NotNull(shell.Expect("/work\r\n", TimeSpan.FromSeconds(10)));
					shell.WriteLine("cd ..");
					Assert.NotNull(shell.Expect("user@testhost:/$ ", TimeSpan.FromSeconds(10)));
					shell.WriteLine("cd work");
					shell.WriteLine("cd /");
					shell.WriteLine("pwd");
					// The leading newline requires a line holding only /, which tells pwd's answer
					// apart from a line that merely ends in /.
					Assert.NotNull(shell.Expect("\n/\r\n", TimeSpan.FromSeconds(10)));
					shell.WriteLine("echo home=$HOME");
					Assert.NotNull(shell.Expect("home=/\r\n", TimeSpan.FromSeconds(10)));
					// After a clear the cursor is at column 1, so 80 characters fill an 80-column line.
					shell.WriteLine("wide");
					// ESC [ H, the cursor-home sequence, is expected from Clear before the 80
					// characters.
					Assert.NotNull(shell.Expect("\u001B[H" + new string('x', 80) + "\r\n", TimeSpan.FromSeconds(10)));
					Exit(shell);
				}
				// The folder made inside the shell exists on disk under the server root.
				Assert.True(Directory.Exists(Path.Combine(server.Root, "work")));
			}
		}

		[Fact]
		public void AShellCommandHandlerServesACommandOfItsOwn()
		{
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				server.ShellCommand += (sender, e) =>
				{
					if (e.Command == "greet")
					{
						// Writing through e without setting Action answers the command directly,
						// and ExitCode becomes the exec exit status.
						e.WriteLine("hello {0}", string.Join(" ", e.Arguments));
						e.ExitCode = 5;
					}
					if (e.Command == "lines")
					{
						e.Action = (arguments, console) =>
						{
							string line;
							// Reads until the input ends (null), echoing each line followed by |.
							while ((line = console.ReadLine()) != null)
								console.Write(line + "|");
							return 0;
						};
					}
					if (e.Command == "warn")
					{
						e.Action = (arguments, console) =>
						{
							byte[] text = Encoding.ASCII.GetBytes("careful\n");
							// Bytes written to the error stream reach the client's stderr, seen in
							// warn.Error rather than in Result.
							console.GetErrorStream().Write(text, 0, text.Length);
							return 2;
						};
					}
				};
				client.Connect();
				SshCommand greet = client.RunCommand("greet big world");
				Assert.Equal("hello big world\n", greet.Result);
				Assert.Equal(5, greet.ExitStatus);
				// The handler leaves other commands alone, so the built-in pwd still runs.
				Assert.Equal(0, client.RunCommand("pwd").ExitStatus);
				SshCommand warn = client.RunCommand("warn");
				Assert.Equal("careful\n", warn.Error);
				Assert.Equal(2, warn.ExitStatus);
				// Multibyte characters decode whole, and a last line without a newline is read once.
				using (SshCommand lines = client.CreateCommand("lines"))
				{
					System.Threading.Tasks.Task run = lines.ExecuteAsync();
					using (Stream input = lines.CreateInputStream())
						input.Write(Encoding.UTF8.GetBytes("h\u00e9llo\ntwo"));
					Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
					Assert.Equal("h\u00e9llo|two|", lines.Result);
				}
			}
		}
	}
}
