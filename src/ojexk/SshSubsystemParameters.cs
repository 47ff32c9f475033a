/*
 * Context handed to a subsystem server. It ties one channel to its server, module, host, session
 * and user, and gives each instance an id from a shared static counter. The encoding and log
 * writer come from the server when it is a FileServer; otherwise the encoding is UTF-8 and no log
 * writer is set. Settings, file system and shell-command lookups return defaults, null or false
 * when there is no FileServer. The Sftp* and AcceptWindowsPaths properties and ReportError read
 * the server directly.
 */
using System;
using System.Text;
using System.Threading;
using Rebex;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

namespace ojexk
{
	internal class SshSubsystemParameters : ISubsystemContext
	{
		private readonly string userName;

		private readonly FileServer server;

		private readonly ServerModule module;

		private readonly ServerModuleHost host;

		private readonly ServerSession session;

		private readonly FileServerUser user;

		private readonly Encoding encoding;

		private readonly int id;

		private readonly ILogWriter logWriter;

		private static int lastId;

		public int ChannelId
		{
			get
			{
				return this.id;
			}
		}

		public SshSubsystemParameters(Server server, ServerModule module, ServerModuleHost host, ServerSession session, ServerUser user)
		{
			// Interlocked.Increment keeps ids distinct across threads: the first instance gets 1,
			// the next gets 2, and so on.
			this.id = GenerateSubsystemId();
			this.server = (server as FileServer);
			this.module = module;
			this.host = host;
			this.session = session;
			this.user = FileServerUser.FromUser(user);
			// The name is taken from the user as passed in, not from the converted FileServerUser.
			this.userName = user.Name;
			if (this.server != null)
			{
				this.encoding = this.server.GetEncoding(module);
				this.logWriter = this.server.LogWriter;
				return;
			}
			this.encoding = Encoding.UTF8;
		}

		public static int GenerateSubsystemId()
		{
			return Interlocked.Increment(ref lastId);
		}

		T ISubsystemContext.GetSetting<T>(ShellSetting key, T defaultValue)
		{
			T result = defaultValue;
			// Only string settings are looked up. For any other T, or when the server has no value
			// for the key, defaultValue is returned; for example, GetSetting<int>(key, 5) returns
			// 5 even when a string is configured.
			if (this.server != null && typeof(T) == typeof(string))
			{
				string text = this.server.GetShellSetting(key);
				if (text != null)
				{
					result = (T)((object)text);
				}
			}
			return result;
		}

		IFileSystem ISubsystemContext.GetFileSystem()
		{
			if (this.server == null)
			{
				return null;
			}
			// The context itself is passed on to the user's file system lookup.
			return this.user.GetFileSystem(this.server, this.session, this);
		}

		string ISubsystemContext.GetInitialPath()
		{
			return this.user.GetInitialPath();
		}

		string ISubsystemContext.UserName
		{
			get
			{
				return this.userName;
			}
		}

		object ISubsystemContext.User
		{
			get
			{
				// Subsystems see the original user object, which is what
				// SshSubsystemModule.GetShellType tests for being a FileServerUser.
				return this.user.ToOriginalUser();
			}
		}

		int ISubsystemContext.SftpMaxVersion
		{
			get
			{
				return this.server.Settings.SftpMaxVersion;
			}
		}

		int ISubsystemContext.SftpMaxSendQueueLength
		{
			get
			{
				return this.server.Settings.SftpMaxSendQueueLength;
			}
		}

		int ISubsystemContext.SftpChannelBufferSize
		{
			get
			{
				return this.server.Settings.SftpChannelBufferSize;
			}
		}

		bool ISubsystemContext.AcceptWindowsPaths
		{
			get
			{
				return this.server.Settings.AcceptWindowsPaths;
			}
		}

		int ISubsystemContext.SftpReadPermissions
		{
			get
			{
				return this.server.Settings.SftpReadPermissions;
			}
		}

		int ISubsystemContext.SftpWritePermissions
		{
			get
			{
				return this.server.Settings.SftpWritePermissions;
			}
		}

		int ISubsystemContext.SftpDirectoryPermissions
		{
			get
			{
				return this.server.Settings.SftpDirectoryPermissions;
			}
		}

		bool ISubsystemContext.TryRunShellCommand(IShell shell, IShellOutput console, string command, ConsoleParameters arguments, out int exitCode, out ICommand commandHandler)
		{
			exitCode = 0;
			commandHandler = null;
			if (this.server == null)
			{
				return false;
			}
			ShellCommandEventArgs shellCommandEventArgs = new ShellCommandEventArgs(this.user.ToOriginalUser(), command, arguments, this.session, console, shell.Name);
			// When OnShellCommand returns false, the command counts as not handled and exitCode stays 0.
			if (!this.server.OnShellCommand(this.session, shellCommandEventArgs))
			{
				return false;
			}
			// The exit code is copied before the Action check, so the out value is set even when
			// the method then returns false because HasOutput is false.
			exitCode = shellCommandEventArgs.ExitCode;
			// An Action supplied by the handler takes priority: it is wrapped in ShellCommandProcess and
			// reported as handled. Otherwise HasOutput decides.
			if (shellCommandEventArgs.Action != null)
			{
				// The process is built from shellCommandEventArgs.Arguments rather than the
				// arguments parameter, so it receives whatever the event arguments hold after the
				// handler ran.
				commandHandler = new ShellCommandProcess(shell, command, shellCommandEventArgs.Arguments, shellCommandEventArgs.Action);
				return true;
			}
			return shellCommandEventArgs.HasOutput;
		}

		Encoding ISubsystemContext.GetEncoding()
		{
			return this.encoding;
		}

		void ISubsystemContext.ReportError(IChannel channel, Exception error)
		{
			// Errors are reported under the module's runtime type together with this context's
			// session.
			this.server.OnErrorEvent(this.session, this.module.GetType(), error);
		}

		void ISubsystemContext.Log(LogLevel level, string format, params object[] args)
		{
			// Entries below the writer's level are skipped before formatting, so Format runs only
			// for entries that are written.
			if (this.logWriter != null && this.logWriter.Level <= level)
			{
				this.logWriter.Write(level, this.module.GetType(), this.session.Id, this.module.Name, Invariant.Format(format, args));
			}
		}
	}
}
