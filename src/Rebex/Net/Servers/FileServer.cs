using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides a file server that supports the SFTP, SCP, shell and TCP/IP tunneling modules.
	/// </summary>
	public class FileServer : Server
	{
		private readonly FileServerSettings fileServerSettings;
		private readonly FileServerUserCollection users;
		private EventHandler<FileTransferredEventArgs> downloadingEvent; // File has been downloaded.
		private EventHandler<FileTransferredEventArgs> uploadingEvent; // File has been uploaded.
		private EventHandler<PathAccessAuthorizationEventArgs> pathAccessAuthorizationEvent;
		private EventHandler<ShellCommandEventArgs> shellCommandEvent;
		private EventHandler<TunnelRequestedEventArgs> tunnelRequestedEvent;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServer"/> class.
		/// </summary>
		public FileServer()
		{
			ojexk.axzia.uvpfn();
			fileServerSettings = new FileServerSettings(this);
			base.Settings = fileServerSettings;
			users = new FileServerUserCollection(InternalUsers);
		}

		/// <summary>
		/// Gets a reference to the <see cref="FileServerSettings"/> object that represents the server settings.
		/// </summary>
		public FileServerSettings Settings => fileServerSettings;

		/// <summary>
		/// Gets a reference to the collection of users managed by this server.
		/// </summary>
		public FileServerUserCollection Users => users;

		private static ServerModule CreateModule(FileServerProtocol module)
		{
			switch (module)
			{
				case FileServerProtocol.Sftp:
					return new SftpModule();
				case FileServerProtocol.Scp:
					return new ScpModule();
				case FileServerProtocol.Shell:
					return new ShellModule();
				case FileServerProtocol.Tunneling:
					return new TunnelingModule();
				default:
					// Unknown enum values, including casts from integers, fail here instead of
					// creating an empty module.
					throw new ArgumentOutOfRangeException("module", module, "Invalid module.");
			}
		}

		/// <summary>
		/// Creates the server module host.
		/// </summary>
		/// <param name="modules">The modules.</param>
		/// <exception cref="ArgumentException">Collection cannot be empty.</exception>
		protected ServerModuleHost CreateModuleHost(params FileServerProtocol[] modules)
		{
			// Only a null array is rejected; an empty array passes and yields a host with no
			// modules, despite the message.
			if (modules == null)
				throw new ArgumentException("Collection cannot be empty.");

			var moduleHost = new ojexk.SshServerHost(this);
			// Settings are applied before modules are added, so each module joins a host that
			// already has its SSH parameters.
			AddModuleHost(moduleHost);

			foreach (var module in modules)
			{
				ServerModule serverModule = CreateModule(module);
				moduleHost.Add(serverModule);
			}

			// The host reports back through this callback; the lambda keeps a reference to both
			// server and host for as long as the host holds it.
			moduleHost.Disposing += () => RemoveModuleHost(moduleHost);

			return moduleHost;
		}

		public void Bind(FileServerProtocol module) => Bind(CreateModule(module));

		public void Bind(int port, FileServerProtocol module) => Bind(port, CreateModule(module));

		public void Bind(IPEndPoint endPoint, FileServerProtocol module) => Bind(endPoint, CreateModule(module));

		/// <summary>
		/// Non-SSH hosts get only the base setup; SSH hosts also share the server's current SSH
		/// parameters and Diffie-Hellman cache objects.
		/// </summary>
		internal override void AddModuleHost(ServerModuleHost host)
		{
			base.AddModuleHost(host);
			if (host is ojexk.SshServerHost sshModuleHost)
			{
				sshModuleHost.SshParameters = fileServerSettings.SshParameters;
				sshModuleHost.DiffieHellmanParametersCache = fileServerSettings.DiffieHellmanParametersCache;
			}
		}

		/// <summary>
		/// Occurs after a file has been downloaded from the server.
		/// </summary>
		public event EventHandler<FileTransferredEventArgs> FileDownloaded
		{
			// Lock-free add: the combined delegate is swapped in only if the field still holds the
			// value it was built from; otherwise the loop retries with the fresh value, so
			// concurrent subscribers are not lost. The other events' accessors follow the same
			// pattern.
			add
			{
				EventHandler<FileTransferredEventArgs> original, comparand;

				original = downloadingEvent;
				do
				{
					comparand = original;
					EventHandler<FileTransferredEventArgs> combined = (EventHandler<FileTransferredEventArgs>)MulticastDelegate.Combine(comparand, value);
					original = Interlocked.CompareExchange(ref downloadingEvent, combined, comparand);
				} while (original != comparand);
			}
			remove
			{
				EventHandler<FileTransferredEventArgs> original, comparand;

				original = downloadingEvent;
				do
				{
					comparand = original;
					EventHandler<FileTransferredEventArgs> remaining = (EventHandler<FileTransferredEventArgs>)MulticastDelegate.Remove(comparand, value);
					original = Interlocked.CompareExchange(ref downloadingEvent, remaining, comparand);
				} while (original != comparand);
			}
		}

		internal virtual void OnFileDownloaded(ServerSession session, FileServerUser user, ojexk.ResolvedPath remotePath, long length, bool failed)
		{
			// Failed transfers raise no event unless the settings enable it; successful ones
			// always do when a handler exists.
			if (!fileServerSettings.EnableEventsForFailedTransfers && failed)
				return;

			// The handler is copied once so a concurrent unsubscribe between the null check and
			// the call cannot cause a null invoke.
			EventHandler<FileTransferredEventArgs> fileTransferredEvent = downloadingEvent;
			if (fileTransferredEvent != null)
			{
				var args = new FileTransferredEventArgs(session, user, remotePath, length, failed);
				using (session.AttachCurrent())
				{
					try
					{
						// Handler exceptions are passed to OnCustomEventHandlerException and do not reach the transfer
						// code; a failing download handler does not fail the transfer.
						fileTransferredEvent(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
					}
				}
			}
		}

		/// <summary>
		/// Occurs after a file has been uploaded to the server.
		/// </summary>
		public event EventHandler<FileTransferredEventArgs> FileUploaded
		{
			add
			{
				EventHandler<FileTransferredEventArgs> original, comparand;

				original = uploadingEvent;
				do
				{
					comparand = original;
					EventHandler<FileTransferredEventArgs> combined = (EventHandler<FileTransferredEventArgs>)MulticastDelegate.Combine(comparand, value);
					original = Interlocked.CompareExchange(ref uploadingEvent, combined, comparand);
				} while (original != comparand);
			}
			remove
			{
				EventHandler<FileTransferredEventArgs> original, comparand;

				original = uploadingEvent;
				do
				{
					comparand = original;
					EventHandler<FileTransferredEventArgs> remaining = (EventHandler<FileTransferredEventArgs>)MulticastDelegate.Remove(comparand, value);
					original = Interlocked.CompareExchange(ref uploadingEvent, remaining, comparand);
				} while (original != comparand);
			}
		}

		internal virtual void OnFileUploaded(ServerSession session, FileServerUser user, ojexk.ResolvedPath remotePath, long length, bool failed)
		{
			if (!fileServerSettings.EnableEventsForFailedTransfers && failed)
				return;

			EventHandler<FileTransferredEventArgs> fileTransferredEvent = uploadingEvent;
			if (fileTransferredEvent != null)
			{
				var args = new FileTransferredEventArgs(session, user, remotePath, length, failed);
				using (session.AttachCurrent())
				{
					try
					{
						fileTransferredEvent(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
					}
				}
			}
		}

		/// <summary>
		/// Lets callers skip work that only the upload event needs when nobody subscribed.
		/// </summary>
		internal bool HasFileUploadedHandler => uploadingEvent != null;

		/// <summary>
		/// Occurs when a user attempts to read or write a file, or any directory operation occurs.
		/// </summary>
		/// <remarks>
		/// The event handler allows you to determine whether operations referring to resources on a server are allowed or not for a specific user
		/// account.
		/// </remarks>
		public event EventHandler<PathAccessAuthorizationEventArgs> PathAccessAuthorization
		{
			add
			{
				EventHandler<PathAccessAuthorizationEventArgs> original, comparand;

				original = pathAccessAuthorizationEvent;
				do
				{
					comparand = original;
					EventHandler<PathAccessAuthorizationEventArgs> combined = (EventHandler<PathAccessAuthorizationEventArgs>)MulticastDelegate.Combine(comparand, value);
					original = Interlocked.CompareExchange(ref pathAccessAuthorizationEvent, combined, comparand);
				} while (original != comparand);
			}
			remove
			{
				EventHandler<PathAccessAuthorizationEventArgs> original, comparand;

				original = pathAccessAuthorizationEvent;
				do
				{
					comparand = original;
					EventHandler<PathAccessAuthorizationEventArgs> remaining = (EventHandler<PathAccessAuthorizationEventArgs>)MulticastDelegate.Remove(comparand, value);
					original = Interlocked.CompareExchange(ref pathAccessAuthorizationEvent, remaining, comparand);
				} while (original != comparand);
			}
		}

		internal virtual bool OnPathAccessAuthorization(ServerSession session, FileServerUser user, ojexk.ResolvedPath path, FileSystemOperation operation, FileServerAction action)
		{
			EventHandler<PathAccessAuthorizationEventArgs> onPathAuthorization = pathAccessAuthorizationEvent;
			if (onPathAuthorization != null)
			{
				var args = new PathAccessAuthorizationEventArgs(session, user, path, operation, action);
				using (session.AttachCurrent())
				{
					try
					{
						// With no handler every access is allowed; with one, the decision comes
						// from the args, and a throwing handler denies access.
						onPathAuthorization(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						return false;
					}
					return args.IsAllowed;
				}
			}
			return true;
		}

		internal bool HasPathAccessAuthorizationHandler => pathAccessAuthorizationEvent != null;

		/// <summary>
		/// Occurs when a user enters a command in shell subsystem on client.
		/// </summary>
		public event EventHandler<ShellCommandEventArgs> ShellCommand
		{
			add
			{
				EventHandler<ShellCommandEventArgs> original, comparand;

				original = shellCommandEvent;
				do
				{
					comparand = original;
					EventHandler<ShellCommandEventArgs> combined = (EventHandler<ShellCommandEventArgs>)MulticastDelegate.Combine(comparand, value);
					original = Interlocked.CompareExchange(ref shellCommandEvent, combined, comparand);
				} while (original != comparand);
			}
			remove
			{
				EventHandler<ShellCommandEventArgs> original, comparand;

				original = shellCommandEvent;
				do
				{
					comparand = original;
					EventHandler<ShellCommandEventArgs> remaining = (EventHandler<ShellCommandEventArgs>)MulticastDelegate.Remove(comparand, value);
					original = Interlocked.CompareExchange(ref shellCommandEvent, remaining, comparand);
				} while (original != comparand);
			}
		}

		/// <summary>
		/// Returns true only if a handler ran and finished; no handler or an exception both give
		/// false, so callers cannot tell them apart.
		/// </summary>
		internal virtual bool OnShellCommand(ServerSession session, ShellCommandEventArgs args)
		{
			EventHandler<ShellCommandEventArgs> shellCmdEvent = shellCommandEvent;
			if (shellCmdEvent != null)
			{
				using (session.AttachCurrent())
				{
					try
					{
						shellCmdEvent(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						return false;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Occurs when a user dynamically requests to create a new TCP/IP tunnel.
		/// </summary>
		public event EventHandler<TunnelRequestedEventArgs> TunnelRequested
		{
			add
			{
				EventHandler<TunnelRequestedEventArgs> original, comparand;

				original = tunnelRequestedEvent;
				do
				{
					comparand = original;
					EventHandler<TunnelRequestedEventArgs> combined = (EventHandler<TunnelRequestedEventArgs>)MulticastDelegate.Combine(comparand, value);
					original = Interlocked.CompareExchange(ref tunnelRequestedEvent, combined, comparand);
				} while (original != comparand);
			}
			remove
			{
				EventHandler<TunnelRequestedEventArgs> original, comparand;

				original = tunnelRequestedEvent;
				do
				{
					comparand = original;
					EventHandler<TunnelRequestedEventArgs> remaining = (EventHandler<TunnelRequestedEventArgs>)MulticastDelegate.Remove(comparand, value);
					original = Interlocked.CompareExchange(ref tunnelRequestedEvent, remaining, comparand);
				} while (original != comparand);
			}
		}

		/// <summary>
		/// Unlike the shell event, tunnels are allowed when no handler is attached; only a throwing
		/// handler gives false. Acceptance by a handler is left in the args, not in this result.
		/// </summary>
		internal bool OnTunnelRequested(ServerSession session, TunnelRequestedEventArgs args)
		{
			EventHandler<TunnelRequestedEventArgs> onReceive = tunnelRequestedEvent;
			if (onReceive != null)
			{
				using (session.AttachCurrent())
				{
					try
					{
						onReceive(this, args);
					}
					catch (Exception exception)
					{
						OnCustomEventHandlerException(exception);
						return false;
					}
					return true;
				}
			}
			return true;
		}

		/// <summary>
		/// Re-pushes settings to all existing SSH hosts so changes apply to hosts already bound,
		/// not just future ones; it mirrors AddModuleHost and both must stay in step.
		/// </summary>
		internal void UpdateHostSettings()
		{
			SshParameters sshParameters = fileServerSettings.SshParameters;
			DiffieHellmanParametersCache diffieHellmanParametersCache = fileServerSettings.DiffieHellmanParametersCache;
			foreach (ServerModuleHost host in GetModuleHosts())
				if (host is ojexk.SshServerHost sshModuleHost)
				{
					sshModuleHost.SshParameters = sshParameters;
					sshModuleHost.DiffieHellmanParametersCache = diffieHellmanParametersCache;
				}
		}

		internal string GetShellSetting(ojexk.ShellSetting property)
		{
			switch (property)
			{
				case ojexk.ShellSetting.Name:
					return fileServerSettings.ShellName;
				case ojexk.ShellSetting.HostName:
					// Null settings fall back to computed values; other properties return the
					// setting as is, possibly null.
					return fileServerSettings.ShellHostName ?? System.Net.Dns.GetHostName();
				case ojexk.ShellSetting.SystemType:
					return fileServerSettings.ShellSystemType;
				case ojexk.ShellSetting.SystemVersion:
					return fileServerSettings.ShellSystemVersion ?? GetType().Assembly.GetName().Version.ToString();
				case ojexk.ShellSetting.WelcomeMessage:
					return fileServerSettings.ShellWelcomeMessage;
				case ojexk.ShellSetting.ForcedWelcomeMessage:
					// Yields the welcome message only when forcing is on, otherwise an empty
					// string rather than null.
					return fileServerSettings.ForceShellWelcomeMessage ? fileServerSettings.ShellWelcomeMessage : string.Empty;
				case ojexk.ShellSetting.Prompt:
					return fileServerSettings.ShellPrompt;
			}
			// Unrecognized properties return null.
			return null;
		}

		internal ojexk.IFileSystem CreateFileSystem()
		{
			// The native file system is used only when both platform flags are false and the
			// setting asks for it; otherwise the other implementation is chosen.
			return !ojexk.axzia.IsNotWindows && !ojexk.axzia.IsBrowser && fileServerSettings.UseNativeFilesystem ?
					(ojexk.IFileSystem)new ojexk.NativeFileSystem(fileServerSettings.FileShareMode, fileServerSettings.FileShareMode_Private) :
					new ojexk.DiskFileSystem(fileServerSettings.FileShareMode, fileServerSettings.FileShareMode_Private);
		}

		internal Encoding GetEncoding(ServerModule module)
		{
			// Non-subsystem modules always use UTF-8; subsystem protocols other than SFTP, SCP and
			// shell fall back to ISO-8859-1.
			if (!(module is SshSubsystemModule submodule))
				return EncodingTools.UTF8;
			switch (submodule.Protocol)
			{
				case FileServerProtocol.Sftp:
					return fileServerSettings.SftpEncoding;
				case FileServerProtocol.Scp:
				// SCP shares the shell encoding, so changing ShellEncoding affects SCP file names
				// too.
				case FileServerProtocol.Shell:
					return fileServerSettings.ShellEncoding;
			}
			return EncodingTools.GetEncoding("iso-8859-1");
		}
	}

	/// <summary>
	/// Represents a strongly typed collection of <see cref="FileServerUser"/> objects.
	/// </summary>
	public class FileServerUserCollection : UserCollection<FileServerUser>
	{
		internal FileServerUserCollection(IDictionary<string, ServerUser> users) : base(users) { }

		internal override FileServerUser ConvertToUser(ServerUser user) => FileServerUser.FromUser(user);

		/// <summary>
		/// Adds a user with a specified name and password to a collection.
		/// </summary>
		/// <param name="userName">The user name to be added.</param>
		/// <param name="password">The password to be added.</param>
		public FileServerUser Add(string userName, string password) => Add(userName, password, null, null);

		/// <summary>
		/// Adds a user with a specified name, password and root path to a collection.
		/// </summary>
		/// <param name="userName">The user name to be added.</param>
		/// <param name="password">The password to be added.</param>
		/// <param name="physicalRootPath">
		/// The root path of the virtual file system. Alternatively, you can set <c>null</c>.
		/// </param>
		public FileServerUser Add(string userName, string password, string physicalRootPath) => AddUser(userName, password, physicalRootPath, null, ShellType.Default);

		/// <summary>
		/// Adds a user with a specified name, password and shell type to a collection.
		/// </summary>
		/// <param name="userName">The user name to be added.</param>
		/// <param name="password">The password to be added.</param>
		/// <param name="shellType">The shell type.</param>
		public FileServerUser Add(string userName, string password, ShellType shellType) => AddUser(userName, password, null, null, shellType);

		/// <summary>
		/// Adds a user with a specified name, password, root path and shell type to a collection.
		/// </summary>
		/// <param name="userName">The user name to be added.</param>
		/// <param name="password">The password to be added.</param>
		/// <param name="physicalRootPath">
		/// The root path of the virtual file system. Alternatively, you can set <c>null</c>.
		/// </param>
		/// <param name="shellType">The shell type.</param>
		public FileServerUser Add(string userName, string password, string physicalRootPath, ShellType shellType) => AddUser(userName, password, physicalRootPath, null, shellType);

		/// <summary>
		/// Adds a user with a specified name, password, root path and initial virtual path to a collection
		/// </summary>
		/// <param name="userName">The user name to be added.</param>
		/// <param name="password">The password to be added.</param>
		/// <param name="physicalRootPath">The root path of the virtual file system. Alternatively, you can set <c>null</c>.</param>
		/// <param name="initialVirtualPath">
		/// The initial path of the virtual file system. Alternatively, you can set <c>null</c>.
		/// </param>
		public FileServerUser Add(string userName, string password, string physicalRootPath, string initialVirtualPath) => AddUser(userName, password, physicalRootPath, initialVirtualPath, ShellType.Default);

		/// <summary>
		/// All Add overloads go through here; the plain two-argument one calls a four-argument Add
		/// with two nulls, which resolves to the string overload and so reaches this with
		/// ShellType.Default.
		/// </summary>
		internal FileServerUser AddUser(string userName, string password, string physicalRootPath, string initialVirtualPath, ShellType shellType)
		{
			var user = new FileServerUser(userName, password, physicalRootPath, initialVirtualPath, shellType);
			Add(user);
			return user;
		}
	}
}
