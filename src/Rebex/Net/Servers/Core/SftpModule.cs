/*
 * Builds SFTP servers for the sftp subsystem. A server is created only when the context yields a
 * file system in which the root path "/" exists.
 */
using ojexk;

namespace Rebex.Net.Servers.Core
{
	internal class SftpModule : SshSubsystemModule
	{
		public SftpModule() : base("SFTP", "sftp", FileServerProtocol.Sftp)
		{
		}

		internal override IExtensionServer CreateServer(ISubsystemContext context, out string errorMessage)
		{
			errorMessage = null;
			IFileSystem fileSystem = context.GetFileSystem();
			// A missing file system returns null with no error message, unlike a missing root.
			if (fileSystem == null)
			{
				return null;
			}
			if (fileSystem.GetItemInfo("/") == null)
			{
				errorMessage = "Virtual root directory does not exist.";
				return null;
			}
			return new SftpServer(context, fileSystem);
		}
	}
}
