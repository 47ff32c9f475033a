using Rebex.Net.Servers.Core;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents a server binding.
	/// </summary>
	public class Binding
	{
		#region Properties

		/// <summary>
		/// Gets the <b>EndPoint</b> assigned to this server.
		/// </summary>
		public EndPoint EndPoint { get; private set; }

		/// <summary>
		/// Gets the module holding this binding.
		/// </summary>
		public ServerModule Module { get; private set; }

		#endregion

		internal Binding(EndPoint endPoint, ServerModule module)
		{
			EndPoint = endPoint;
			Module = module;
		}

		internal IPAddress Address
		{
			get
			{
				// Endpoints that are not IP endpoints have no address here, and their port reads
				// as 0.
				var ipEndPoint = EndPoint as IPEndPoint;
				if (ipEndPoint == null)
					return null;

				return ipEndPoint.Address;
			}
		}

		internal int Port
		{
			get
			{
				var ipEndPoint = EndPoint as IPEndPoint;
				if (ipEndPoint == null)
					return 0;

				return ipEndPoint.Port;
			}
		}
	}
}
