/*
 * Runs one shell command by calling a handler delegate with the command's arguments and an
 * SshConsole built over the channel, and then reports the handler's return value as the exit code.
 * If the handler throws, the exception text is written to output and the exit code becomes 127.
 */
using System;
using System.IO;

namespace ojexk
{
	internal class ShellCommandProcess : ProcessBase
	{
		private readonly IShell channel;
		private readonly string commandName;
		private readonly string[] arguments;
		private readonly ISubsystemContext connection;
		private readonly string terminal;
		private readonly IFileSystem options;
		private string errorMessage;
		private int exitCode;
		private Rebex.Net.Servers.SshConsole console;
		private Func<string[], Rebex.Net.Servers.SshConsole, int> handler;

		public ShellCommandProcess(IShell channel, string commandName, string[] arguments, Func<string[], Rebex.Net.Servers.SshConsole, int> handler) : base(channel)
		{
			this.channel = channel;
			this.commandName = commandName;
			this.arguments = arguments;
			connection = channel.Server;
			this.handler = handler;
			terminal = channel.CurrentDirectory;
			options = channel.FileSystem;
			console = new Rebex.Net.Servers.SshConsole(this, connection, channel.HasTerminal, terminal);
		}

		protected override void Execute()
		{
			try
			{
				exitCode = handler(arguments, console);
			}
			catch(Exception ex)
			{
				// Trailing spaces, newlines and dots are trimmed from the exception message. For
				// example, a command "ls" that throws "Not found.\n" yields "error in `ls': Not
				// found", which is then printed as "ls: error in `ls': Not found".
				errorMessage = "error in `" + commandName + "': " + ex.Message.TrimEnd(' ', '\n', '.');
				exitCode = 127;
			}
			if (errorMessage != null)
			{
				WriteLine("{0}: {1}", commandName, errorMessage);
				if (exitCode == 0)
					exitCode = 127;
			}

			// The exit code is set after any error line has been written, on both the normal and
			// the exception path.
			SetExitCode(exitCode);
		}

		/// <summary>
		/// Gets a value for reading application's standard input.
		/// </summary>
		public Stream InputStream => Input;

		/// <summary>
		/// Gets a value for reading application's standard output.
		/// </summary>
		public Stream OutputStream => Output;

		/// <summary>
		/// Gets a value for reading application's standard error output.
		/// </summary>
		public Stream ErrorStream => Error;
	}
}
