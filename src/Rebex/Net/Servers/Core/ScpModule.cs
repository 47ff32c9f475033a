/*
 * Sets up a shell module named SCP that answers the shell subsystem with the Scp protocol.
 */
using System.ComponentModel;
using ojexk;

namespace Rebex.Net.Servers.Core
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	internal class ScpModule : ShellModule
	{
		public ScpModule() : base("SCP", "shell", FileServerProtocol.Scp)
		{
		}
	}
}
