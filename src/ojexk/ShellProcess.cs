/*
 * Runs one shell session in one of three ways: a single command passed with the request, a
 * server-supplied "sh" handler, or an interactive read-and-execute loop with prompts and backslash
 * line continuation. Each command line is split on unquoted ';' into a name and raw argument text.
 * The server's TryRunShellCommand gets the first chance at each command; built-in commands run
 * otherwise. scp, rcp and the file commands are handed to the session as ICommand objects. After
 * each command its exit code is stored in the environment variable "?".
 */
using System;

namespace ojexk
{
	internal class ShellProcess : ProcessBase
	{
		private readonly IShell session;

		private readonly string command;

		private readonly ISubsystemContext server;

		private readonly IFileSystem fileSystem;

		private readonly PathRules pathHelper;

		private readonly string hostName;

		private readonly string shellName;

		private readonly string promptFormat;

		private readonly string welcomeMessage;

		private bool isWinScp;

		public ShellProcess(IShell session, string command) : base(session)
		{
			this.session = session;
			this.command = command;
			this.server = session.Server;
			this.fileSystem = session.FileSystem;
			this.pathHelper = this.fileSystem.GetPathRules();
			this.hostName = this.server.GetSetting<string>(ShellSetting.HostName, "localhost");
			this.shellName = this.server.GetSetting<string>(ShellSetting.SystemType, "Rebex Virtual Shell");
			// Placeholders become format slots for Write's arguments. The default becomes
			// "{0}@{1}:{2}$ ", filled with the user name, host name and shortened current path.
			this.promptFormat = this.server.GetSetting<string>(ShellSetting.Prompt, "{USERNAME}@{HOSTNAME}:{CURRENTPATH}$ ").Replace("{USERNAME}", "{0}").Replace("{HOSTNAME}", "{1}").Replace("{CURRENTPATH}", "{2}");
			// The help hint is added to the default welcome only when the session permits help.
			string str = session.IsCommandAllowed("help") ? "\nFor a list of supported commands, type 'help'." : "";
			ShellSetting id = session.HasTerminal ? ShellSetting.WelcomeMessage : ShellSetting.ForcedWelcomeMessage;
			this.welcomeMessage = this.server.GetSetting<string>(id, Invariant.Format("Welcome to {0}!{1}", this.shellName, str));
			// An empty configured message means none is printed; Execute checks for null.
			if (this.welcomeMessage == string.Empty)
			{
				this.welcomeMessage = null;
			}
			string client;
			session.Environment.TryGetValue("SSH_CLIENT", out client);
			// This client wraps each command in begin and end markers, which are stripped in the log
			// only: the client reads their output, the end marker's with the exit status.
			if (client != null && client.StartsWith("WinSCP"))
			{
				this.isWinScp = true;
			}
		}

		protected override void Execute()
		{
			try
			{
				this.session.Environment["?"] = "0";
				this.session.Environment["0"] = "-sh";
				if (this.command != null)
				{
					int exitCode;
					// A single command string runs once, and the exit code of its last command
					// becomes the process's exit code.
					this.ExecuteCommandLine(this.command, out exitCode);
					this.SetExitCode(exitCode);
				}
				else
				{
					int num;
					ICommand exitCommand;
					// A server-supplied "sh" handler replaces the built-in loop; when it returns a
					// command, that command's result becomes the exit code instead of num.
					if (this.server.TryRunShellCommand(this.session, this, "sh", null, out num, out exitCommand))
					{
						if (exitCommand != null)
						{
							this.SetExitCode(this.session.RunCommand(exitCommand));
						}
						else
						{
							this.SetExitCode(num);
						}
					}
					else
					{
						if (this.welcomeMessage != null)
						{
							this.WriteLine(this.welcomeMessage, new object[0]);
						}
						System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
						do
						{
							this.WritePrompt();
							stringBuilder.Length = 0;
							for (; ; )
							{
								string text = this.ReadLine();
								if (text == null)
								{
									// End of input ends the session without printing
									// "Disconnecting...".
									return;
								}
								if (text.Length == 0)
								{
									// An empty line stops reading; if nothing was collected, the
									// prompt is shown again.
									break;
								}
								stringBuilder.Append(text);
								// A trailing backslash continues the line: it is removed and "> "
								// asks for more, so "ls \" followed by "-l" gives "ls -l".
								if (stringBuilder[stringBuilder.Length - 1] != '\\')
								{
									break;
								}
								stringBuilder.Remove(stringBuilder.Length - 1, 1);
								this.Write("> ", new object[0]);
							}
						}
						while (stringBuilder.Length == 0 || this.ExecuteCommandLine(stringBuilder.ToString(), out num));
						// Reached only when ExecuteCommandLine returns false, which only "exit"
						// causes.
						this.WriteLine("Disconnecting...", new object[0]);
					}
				}
			}
			catch (FileSystemException ex)
			{
				// A file system error ends the session and is logged at Debug level only.
				this.server.Log(Rebex.LogLevel.Debug, "Filesystem access error: {0}", ex.Message);
			}
		}

		private void WritePrompt()
		{
			if (base.Terminal != null)
			{
				string text = this.session.CurrentDirectory;
				if (text.Length > 32)
				{
					// Paths over 32 characters keep their first 14 and last 15 characters around
					// "...", giving exactly 32; a 40-character path loses its middle 11.
					text = text.Substring(0, 14) + "..." + text.Substring(text.Length - 15);
				}
				this.Write(this.promptFormat, this.server.UserName, this.hostName, text);
			}
		}

		private bool ExecuteCommandLine(string text, out int result)
		{
			if (this.isWinScp)
			{
				string prefix = "echo \"WinSCP: this is begin-of-file\" ;";
				string suffix = " ; echo \"WinSCP: this is end-of-file:$?\"";
				// The suffix is removed first, then the prefix; what remains is both logged and
				// parsed, so only the inner command runs.
				if (text.EndsWith(suffix))
				{
					text = text.Substring(0, text.Length - suffix.Length);
				}
				if (text.StartsWith(prefix))
				{
					text = text.Substring(prefix.Length);
				}
				this.server.Log(Rebex.LogLevel.Debug, "Executing command (WinSCP): {0}", text);
			}
			else
			{
				this.server.Log(Rebex.LogLevel.Debug, "Executing command: {0}", text);
			}
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			int position = 0;
			result = 0;
			// Each pass handles one command up to an unquoted ';'. For example, "cd /a; pwd" runs
			// cd with "/a", then skips the space and runs pwd.
			while (position < text.Length)
			{
				while (position < text.Length && text[position] == ' ')
				{
					position++;
				}
				// The name ends at the first space or ';' after position.
				int end = text.IndexOfAny(new[] { ' ', ';' }, position);
				if (end < 0)
				{
					end = text.Length;
				}
				string commandName = text.Substring(position, end - position);
				bool quoted = false;
				stringBuilder.Length = 0;
				// Skips a space after the name; a ';' is left for the argument loop, which ends the
				// command there. If end is text.Length, the argument loop does not run.
				position = end < text.Length && text[end] == ' ' ? end + 1 : end;
				while (position < text.Length)
				{
					char c = text[position];
					position++;
					bool endOfCommand = false;
					switch (c)
					{
					// Quotes switch off the ';' split but stay in the argument text for
					// ConsoleParameters.
					case '\"':
						quoted = !quoted;
						stringBuilder.Append(c);
						break;
					case ';':
						endOfCommand = !quoted;
						break;
					default:
						stringBuilder.Append(c);
						break;
					}
					if (endOfCommand)
					{
						break;
					}
				}
				int exitCode = 0;
				// The server's handler receives the second form and built-in commands the first;
				// the two differ only in the flag passed.
				var arguments1 = new ConsoleParameters(stringBuilder, this.session.Environment, true);
				var arguments2 = new ConsoleParameters(stringBuilder, this.session.Environment, false);
				ICommand exitCommand = null;
				if (!this.server.TryRunShellCommand(this.session, this, commandName, arguments2, out exitCode, out exitCommand))
				{
					string requestedName = commandName;
					if (!this.session.IsCommandAllowed(commandName))
					{
						// A disallowed command is treated like an unknown one: null matches no
						// case, so default prints the requested name and sets 127.
						commandName = null;
					}
					switch (commandName)
					{
					// Empty names come from blank segments, such as the gap in "ls; ; pwd", and
					// leave the exit code at 0.
					case "":
						break;

					case "rcp":
					case "scp":
						exitCommand = new ScpServer(this.session, arguments1);
						break;

					case "set":
						this.ListVariables(arguments1);
						break;

					case "echo":
						this.Echo(arguments1);
						break;

					case "help":
						this.WriteLine("Supported commands:", new object[0]);
						this.WriteLine(" whoami  uname   hostname", new object[0]);
						this.WriteLine(" echo    mv      rm", new object[0]);
						this.WriteLine(" pwd     mkdir   rmdir", new object[0]);
						this.WriteLine(" dir     cp      ls", new object[0]);
						this.WriteLine(" groups  cd      set", new object[0]);
						this.WriteLine(" exit    help", new object[0]);
						break;

					case "pwd":
						this.WriteLine(this.session.CurrentDirectory, new object[0]);
						break;

					case "whoami":
						this.WriteLine(this.session.Server.UserName, new object[0]);
						break;

					case "groups":
						this.WriteLine("users", new object[0]);
						break;

					case "exit":
						// Returns at once: the rest of the line is skipped and "?" is not updated.
						return false;

					case "cd":
						exitCode = this.ChangeDirectory(arguments1);
						break;

					case "dir":
					case "passwd":
					case "ls":
					case "rm":
					case "mv":
					case "cp":
					case "mkdir":
					case "rmdir":
						exitCommand = new FileCommand(this.session, commandName, arguments1);
						break;

					case "uname":
						this.WriteLine(this.shellName, new object[0]);
						break;

					case "hostname":
						this.WriteLine(this.hostName, new object[0]);
						break;

					default:
						this.WriteLine("-sh: Command '{0}' not supported.", requestedName);
						exitCode = 127;
						break;
					}
				}
				if (exitCommand != null)
				{
					// Commands run as an ICommand (scp, file commands, or one returned by the
					// server) get their exit code from the session.
					exitCode = this.session.RunCommand(exitCommand);
				}
				result = exitCode;
				// Every command's code is stored, so result and "?" reflect the last command on
				// the line; an earlier failure does not stop later commands.
				this.session.Environment["?"] = exitCode.ToString();
			}
			return true;
		}

		private void ListVariables(ConsoleParameters arguments)
		{
			// With any argument, set prints nothing.
			if (arguments.Arguments.Count != 0)
			{
				return;
			}
			foreach (string str in this.session.Environment.Keys)
			{
				this.WriteLine("{0}={1}", str, this.session.Environment[str]);
			}
		}

		private void Echo(ConsoleParameters arguments)
		{
			// Arguments are joined with single spaces and end with a newline, so "echo" alone
			// writes an empty line.
			int index = 0;
			while (index < arguments.Arguments.Count)
			{
				string text = arguments.Arguments[index];
				if (index > 0)
				{
					this.Write(" ", new object[0]);
				}
				this.Write(text, new object[0]);
				index++;
			}
			this.WriteLine("", new object[0]);
		}

		private int ChangeDirectory(ConsoleParameters arguments)
		{
			int result;
			try
			{
				string text;
				if (arguments.Arguments.Count == 0)
				{
					// cd with no argument returns to the initial path.
					text = this.server.GetInitialPath();
				}
				else
				{
					text = this.pathHelper.Combine(this.session.CurrentDirectory, arguments.Arguments[0]);
				}
				ItemInfo item = this.fileSystem.GetItemInfo(text);
				// A missing item and a file both give "cd: No such directory." and code 1.
				if (item == null || item.Type != Rebex.IO.ItemType.Directory)
				{
					this.WriteLine("cd: No such directory.", new object[0]);
					result = 1;
				}
				else
				{
					// Going up and back down through item.Name stores the path with the name as
					// the file system reports it.
					this.session.CurrentDirectory = this.pathHelper.Combine(text, "../" + item.Name);
					result = 0;
				}
			}
			catch (System.Exception ex)
			{
				// Errors from combining the path or from the lookup are printed and give code 127.
				this.WriteLine(ex.Message, new object[0]);
				result = 127;
			}
			return result;
		}
	}
}
