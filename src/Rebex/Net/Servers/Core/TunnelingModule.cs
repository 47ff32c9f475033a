/*
 * Registers the tunneling subsystem but creates no server: CreateServer returns null without an
 * error message.
 */
using ojexk;

namespace Rebex.Net.Servers.Core
{
	internal class TunnelingModule : SshSubsystemModule
	{
		public TunnelingModule() : base("Tunneling", "tunneling", FileServerProtocol.Tunneling)
		{
		}

		internal override IExtensionServer CreateServer(ISubsystemContext context, out string errorMessage)
		{
			errorMessage = null;
			return null;
		}
	}
}
