/*
 * Creates virtual shell channels for SSH sessions. The shell type comes from the session's user,
 * and the module's optional shell name is passed to each channel.
 */
using System;
using ojexk;

namespace Rebex.Net.Servers.Core
{
	internal class ShellModule : SshSubsystemModule
	{
		private readonly string shellName;

		/// <summary>
		/// The public constructor leaves the shell name null. The protected one validates the name
		/// first and then uses it as the subsystem name as well.
		/// </summary>
		public ShellModule() : base("SSH", "shell", FileServerProtocol.Shell)
		{
			this.shellName = null;
		}

		protected ShellModule(string name) : base("SSH", ValidateName(name), FileServerProtocol.Shell)
		{
			this.shellName = name;
		}

		/// <summary>
		/// Null throws ArgumentNullException. A name that is empty or only white space throws
		/// ArgumentException.
		/// </summary>
		private static string ValidateName(string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (string.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentException("Invalid argument.");
			}
			return name;
		}

		/// <summary>
		/// This constructor leaves shellName null, so channels get no shell name; ScpModule is
		/// built this way.
		/// </summary>
		internal ShellModule(string name, string subsystemName, FileServerProtocol protocol) : base(name, subsystemName, protocol)
		{
		}

		internal override IExtensionServer CreateServer(ISubsystemContext context, out string errorMessage)
		{
			errorMessage = null;
			ShellType shellType = SshSubsystemModule.GetShellType(context);
			return new VirtualShellChannel(context, shellType, this.shellName);
		}
	}
}
