/*
 * Base class for modules that serve an SSH subsystem under a given subsystem name and protocol.
 * Subclasses supply CreateServer, which returns a server, or null together with an optional error
 * message. Hosting goes through SshServerHost on default port 22. GetSubsystem runs a subsystem
 * without a network connection and wraps the created server in a stream that the caller reads and
 * writes.
 */
using System;
using System.ComponentModel;
using System.IO;
using ojexk;

namespace Rebex.Net.Servers.Core
{
	internal abstract class SshSubsystemModule : ServerModule
	{
		private string subsystemName;

		private FileServerProtocol protocol;

		public string SubsystemName
		{
			get
			{
				return this.subsystemName;
			}
			private set
			{
				this.subsystemName = value;
			}
		}

		public FileServerProtocol Protocol
		{
			get
			{
				return this.protocol;
			}
			private set
			{
				this.protocol = value;
			}
		}

		/// <summary>
		/// The protocol here is the default value of FileServerProtocol.
		/// </summary>
		public SshSubsystemModule(string name, string subsystemName) : this(name, subsystemName, default(FileServerProtocol))
		{
		}

		internal SshSubsystemModule(string name, string subsystemName, FileServerProtocol protocol) : base(name)
		{
			this.SubsystemName = subsystemName;
			this.Protocol = protocol;
		}

		public override int GetDefaultPort()
		{
			return 22;
		}

		internal static ShellType GetShellType(ISubsystemContext context)
		{
			// Users that are not FileServerUser instances get ShellType.Empty.
			FileServerUser fileServerUser = context.User as FileServerUser;
			if (fileServerUser == null)
			{
				return ShellType.Empty;
			}
			return fileServerUser.EffectiveShellType;
		}

		protected internal override ServerModuleHost CreateHost(Server server)
		{
			return new SshServerHost(server);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public Stream GetSubsystem(FileServer server, FileServerUser user, string argument = null, string clientSoftwareIdentifier = null)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			if (server == null)
			{
				// A null server is replaced by a new FileServer, so the context built below has a
				// server to read settings and file systems from.
				server = new FileServer();
			}
			// This context has no host, and its session has no connection behind it.
			SshSubsystemParameters context = new SshSubsystemParameters(server, this, null, new ServerSession(null), user);
			string errorMessage;
			IExtensionServer subsystem = this.CreateServer(context, out errorMessage);
			if (subsystem == null)
			{
				// When an error message is present it is appended after a space, for example
				// "Unable to create subsystem. Virtual root directory does not exist." from
				// SftpModule. TunnelingModule always ends up here.
				throw new InvalidOperationException("Unable to create subsystem." + ((errorMessage == null) ? "" : (" " + errorMessage)));
			}
			// The stream exists before Attach, which receives it together with the argument; Start
			// runs only after that.
			SubsystemStream stream = new SubsystemStream(subsystem, clientSoftwareIdentifier);
			subsystem.Attach(stream, argument);
			subsystem.Start();
			return stream;
		}

		internal abstract IExtensionServer CreateServer(ISubsystemContext context, out string errorMessage);
	}
}
