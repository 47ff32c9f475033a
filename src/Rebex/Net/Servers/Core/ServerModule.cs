using System;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	///		Server module.
	/// </summary>
	public abstract class ServerModule
	{
		/// <summary>
		/// 	Gets module name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; private set; }

		/// <summary>
		/// 	Initializes a new instance of the ServerModule class.
		/// </summary>
		protected ServerModule(string name)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			Name = name;
		}

		/// <summary>
		///		Gets default port.
		/// </summary>
		public virtual int GetDefaultPort()
		{
			// Modules without a well-known port must be bound with an explicit port or endpoint.
			throw new InvalidOperationException("This module does not have a default port.");
		}

		/// <summary>
		/// 	Creates module host.
		/// </summary>
		protected internal virtual ServerModuleHost CreateHost(Server server)
		{
			// Bind calls this for every new endpoint, so a module must override it to be bindable
			// at all.
			throw new NotSupportedException("Host-less modules are not supported yet.");
		}
	}

}
