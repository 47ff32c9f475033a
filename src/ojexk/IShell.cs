using System;
using System.Collections.Generic;
using System.IO;

namespace ojexk
{
	/// <summary>
	/// The shell session as a command sees it.
	/// </summary>
	internal interface IShell
	{
		ISubsystemContext Server { get; }

		/// <summary>
		/// The shell's name.
		/// </summary>
		string Name { get; }

		IChannel Channel { get; }

		Stream GetInputStream();
		Stream GetOutputStream();
		Stream GetErrorStream();

		/// <summary>
		/// The current directory; setting it also sets PWD.
		/// </summary>
		string CurrentDirectory { get; set; }

		IFileSystem FileSystem { get; }

		Dictionary<string, string> Environment { get; }

		Terminal Terminal { get; }

		/// <summary>
		/// A terminal was requested.
		/// </summary>
		bool HasTerminal { get; }

		/// <summary>
		/// Whether the shell type lets the command run.
		/// </summary>
		bool IsCommandAllowed(string commandName);

		/// <summary>
		/// Runs a child command, waits for it and returns its exit code.
		/// </summary>
		int RunCommand(ICommand command);
	}

	/// <summary>
	/// A command that runs on a thread of its own.
	/// </summary>
	internal interface ICommand
	{
		int ExitCode { get; }

		bool IsRunning { get; }

		void Start();

		/// <summary>
		/// Asks the command to close.
		/// </summary>
		void Close();

		/// <summary>
		/// Shuts the command down.
		/// </summary>
		void Shutdown();

		bool WaitForExit(int timeout);

		event EventHandler Exited;
	}

	/// <summary>
	/// A stream whose OnClosing runs when it is closed.
	/// </summary>
	internal abstract class ClosingStream : Stream
	{
		protected virtual void OnClosing()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				OnClosing();
			base.Dispose(disposing);
		}
	}
}
