using System;
using System.Linq;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the <see cref="FileServer.ShellCommand"/> event.
	/// </summary>
	public class ShellCommandEventArgs : EventArgs
	{
		private ServerUser user;
		private string command;
		private string[] commandArguments;
		private ojexk.ConsoleParameters input;
		/// <summary>
		/// Runs after the handler returns; the handler only stores it here and does not run it.
		/// </summary>
		private Func<string[], SshConsole, int> action;
		private ServerSession session;
		private ojexk.IShellOutput sshOutput;
		private string subsystemName;
		/// <summary>
		/// Stays zero unless the handler sets it.
		/// </summary>
		private int exitCode;
		private bool @out;

		/// <summary>
		/// Gets the name of the subsystem the user connects.
		/// </summary>
		public string SubsystemName
		{
			get => subsystemName;
			private set => subsystemName = value;
		}

		/// <summary>
		/// Gets a reference to the current session object.
		/// </summary>
		public ServerSession Session => session;

		/// <summary>
		/// Gets a reference to the current user account.
		/// </summary>
		public ServerUser User => user;

		/// <summary>
		/// Gets the command the user enters.
		/// </summary>
		public string Command => command;

		/// <summary>
		/// Gets the arguments entered by the user with the command.
		/// </summary>
		public string[] Arguments => commandArguments;

		/// <summary>
		/// Gets the arguments entered by the user with the command in a raw format.
		/// </summary>
		public string RawArguments => input.Input;

		/// <summary>
		/// Gets or sets the delegate to be executed after the event handler returns.
		/// </summary>
		/// <seealso cref="SshConsole"/>
		public Func<string[], SshConsole, int> Action
		{
			get => action;
			set => action = value;
		}

		/// <summary>
		/// Gets or sets the exit code of the command.
		/// </summary>
		public int ExitCode
		{
			get => exitCode;
			set => exitCode = value;
		}

		internal bool HasOutput
		{
			get => @out;
			private set => @out = value;
		}

		/// <summary>
		/// Writes the object that refers to the <paramref name="value"/> in a stream to the client.
		/// </summary>
		public void Write(object value)
		{
			// Every write sets this flag first, even if the write then fails, so the caller can
			// tell the handler produced output.
			HasOutput = true;
			try
			{
				sshOutput.Write(value);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the object that refers to the <paramref name="value"/> in a stream to the client, followed by the current newline
		/// terminator.
		/// </summary>
		public void WriteLine(object value)
		{
			HasOutput = true;
			try
			{
				sshOutput.WriteLine(value);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the objects that refer to specified arguments in a stream to the client, using the specified
		/// format information.
		/// </summary>
		public void Write(string format, params object[] args)
		{
			HasOutput = true;
			try
			{
				sshOutput.Write(format, args);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the objects that refer to specified arguments in a stream to the client, using the specified
		/// format information, followed by the current newline terminator.
		/// </summary>
		public void WriteLine(string format, params object[] args)
		{
			HasOutput = true;
			try
			{
				sshOutput.WriteLine(format, args);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes an empty line to the client.
		/// </summary>
		public void WriteLine()
		{
			HasOutput = true;
			try
			{
				sshOutput.WriteLine();
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.CreateShutDownException();
			}
		}

		internal ShellCommandEventArgs(ServerUser user, string command, ojexk.ConsoleParameters commandArguments, ServerSession session,
									   ojexk.IShellOutput sshOutput, string subsystemName)
		{
			this.user = user;
			this.command = command;
			input = commandArguments;
			// A null argument source becomes an empty array, so Arguments is never null;
			// RawArguments still reads from the source and needs it non-null.
			this.commandArguments = commandArguments == null ? new string[0] : commandArguments.Parameters.ToArray();
			this.session = session;
			this.sshOutput = sshOutput;
			SubsystemName = subsystemName;
		}
	}
}
