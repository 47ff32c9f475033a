using System;

namespace ojexk
{
	/// <summary>
	/// The licence key this copy of the product was given. None was: no key exists.
	/// </summary>
	internal static class ucdug
	{
		public static string fcsnl()
		{
			return null;
		}
	}

	/// <summary>
	/// The product's licence check. It has no key to accept, so it refuses.
	/// </summary>
	internal static class koupc
	{
		public static void jrkst(string key)
		{
			if (key == null)
				throw new vtcsk("No licence key was found. The server cannot be started.");
			throw new vtcsk("The licence key is not valid. The server cannot be started.");
		}
	}

	/// <summary>
	/// A refused licence check.
	/// </summary>
	internal class vtcsk : Exception
	{
		public vtcsk(string message)
			: base(message)
		{
		}
	}
}
