using System;
using System.Collections.Generic;
using System.IO;

namespace ojexk
{
	/// <summary>
	/// The shell session as a command sees it.
	/// </summary>
	internal interface mmslx
	{
		ISubsystemContext sjqnr { get; }

		/// <summary>
		/// The shell's name.
		/// </summary>
		string xdufn { get; }

		IChannel ftozj { get; }

		Stream ksbeu();
		Stream oaxjl();
		Stream mxjff();

		/// <summary>
		/// The current directory; setting it also sets PWD.
		/// </summary>
		string gfpmm { get; set; }

		tcqfe atimx { get; }

		Dictionary<string, string> qhfge { get; }

		pswqc gsvsl { get; }

		/// <summary>
		/// A terminal was requested.
		/// </summary>
		bool zyqdt { get; }

		/// <summary>
		/// Whether the shell type lets the command run.
		/// </summary>
		bool buvgi(string commandName);

		/// <summary>
		/// Runs a child command, waits for it and returns its exit code.
		/// </summary>
		int lfmot(knrdc command);
	}

	/// <summary>
	/// A command that runs on a thread of its own.
	/// </summary>
	internal interface knrdc
	{
		int yrmkm { get; }

		bool ywspu { get; }

		void zkwjp();

		/// <summary>
		/// Asks the command to close.
		/// </summary>
		void zcphm();

		/// <summary>
		/// Shuts the command down.
		/// </summary>
		void schof();

		bool dzcbu(int timeout);

		event EventHandler tyfux;
	}

	/// <summary>
	/// A stream whose dksey runs when it is closed.
	/// </summary>
	internal abstract class dkjgt : Stream
	{
		protected virtual void dksey()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				dksey();
			base.Dispose(disposing);
		}
	}
}
