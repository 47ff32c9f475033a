using System.Collections.Generic;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents the server users collection.
	/// </summary>
	public class ServerUserCollection : UserCollection<ServerUser>
	{
		internal ServerUserCollection(IDictionary<string, ServerUser> source)
			: base(source)
		{
		}

		/// <summary>
		/// The collection already holds ServerUser values, so no conversion is needed.
		/// </summary>
		internal override ServerUser ConvertToUser(ServerUser user)
		{
			return user;
		}

		/// <summary>
		/// Adds the new <see cref="ServerUser"/> instance to the server users collection.
		/// </summary>
		public ServerUser Add(string userName, string password)
		{
			// The user is created with a hashed password and added in the same call. A duplicate
			// name is handled by the base Add.
			var user = new ServerUser(userName, password);
			Add(user);
			return user;
		}
	}
}
