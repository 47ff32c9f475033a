using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Contains event data for the <see cref="SshServer.Error">Error</see> event of the <see cref="SshServer"/> class.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the SSH session associated with the event.
		/// </summary>
		public ServerSession Session { get; private set; }

		/// <summary>
		/// Gets the session number associated with the event.
		/// </summary>
		public int SessionId { get; private set; }

		/// <summary>
		/// Gets the module producing the error.
		/// </summary>
		public Type ModuleType { get; private set; }

		/// <summary>
		/// Gets the actual error.
		/// </summary>
		public Exception Error { get; private set; }

		internal ErrorEventArgs(ServerSession session, Type moduleType, Exception error)
		{
			Session = session;
			// The Id is copied at construction, so a null session throws here.
			SessionId = session.Id;
			ModuleType = moduleType;
			Error = error;
		}
	}
}
