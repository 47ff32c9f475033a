using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents a collection of server's bindings.
	/// </summary>
	public class BindingCollection : ICollection<Binding>
	{
		/// <summary>
		/// Bindings are added or removed only through the internal methods; the public ICollection
		/// mutators throw.
		/// </summary>
		private readonly List<Binding> items;

		internal BindingCollection()
		{
			items = new List<Binding>();
		}

		internal void Add(EndPoint endPoint, Core.ServerModule module)
		{
			items.Add(new Binding(endPoint, module));
		}

		internal bool Remove(Binding binding)
		{
			return items.Remove(binding);
		}

		/// <summary>
		/// Gets the number of bindings in the collection. This property cannot be set.
		/// </summary>
		public int Count => items.Count;

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>An enumerator.</returns>
		public IEnumerator<Binding> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		/// <summary>
		/// Gets the bindings that match the specified <see cref="EndPoint">endpoint</see>.
		/// </summary>
		/// <param name="endPoint">The <see cref="EndPoint">endpoint</see> to find.</param>
		/// <returns>A <see cref="BindingCollection">collection</see> of bindings.</returns>
		public BindingCollection GetBindings(EndPoint endPoint)
		{
			if (endPoint == null)
				throw new ArgumentNullException("endPoint");

			var endPoint2 = endPoint as IPEndPoint;
			// An endpoint that is not an IP endpoint matches no binding, so the result is an empty
			// collection, not an exception.
			if (endPoint2 == null)
				return new BindingCollection();
			return Filter(endPoint2.Address, endPoint2.Port, null);
		}

		/// <summary>
		/// Gets the bindings that match the specified port.
		/// </summary>
		/// <param name="port">The port to find.</param>
		/// <returns>A <see cref="BindingCollection">collection</see> of bindings.</returns>
		public BindingCollection GetBindings(int port)
		{
			// Valid ports run from 1 to 65535. Filter treats -1 as "any port", so negative values
			// must not get through here.
			if (port <= 0 || port > 65535)
				throw new ArgumentOutOfRangeException("port", port, "Invalid port.");

			return Filter(null, port, null);
		}

		/// <summary>
		/// Gets the bindings that match the specified IP address.
		/// </summary>
		/// <param name="address">The IP address to find.</param>
		/// <returns>A <see cref="BindingCollection">collection</see> of bindings.</returns>
		public BindingCollection GetBindings(System.Net.IPAddress address)
		{
			if (address == null)
				throw new ArgumentNullException("address");

			return Filter(address, -1, null);
		}

		/// <summary>
		/// Gets the bindings that match the specified <see cref="ServerModule">module</see>.
		/// </summary>
		/// <param name="module">The <see cref="ServerModule">module</see> to find.</param>
		/// <returns>A <see cref="BindingCollection">collection</see> of bindings.</returns>
		public BindingCollection GetBindings(Core.ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			return Filter(null, -1, module);
		}

		internal BindingCollection GetAllBindings()
		{
			// This is a new list holding the same Binding instances, so later Bind or Unbind calls
			// leave the copy as it was.
			var copy = new BindingCollection();
			foreach (var binding in items)
				copy.items.Add(binding);

			return copy;
		}

		private BindingCollection Filter(System.Net.IPAddress address, int port, Core.ServerModule module)
		{
			var result = new BindingCollection();
			foreach (var binding in items)
			{
				// A null module, a null address or a negative port each act as a wildcard; all the
				// given criteria must match.
				if (module == null || binding.Module == module)
					if (address == null || address.Equals(binding.Address))
						if (port < 0 || binding.Port == port)
							result.items.Add(binding);
			}

			return result;
		}

		private static void ThrowReadOnly()
		{
			throw new NotSupportedException("The Bindings collection is read-only. " +
				"Use Server object's Bind and Unbind methods to modify server bindings.");
		}

		void ICollection<Binding>.Add(Binding item)
		{
			ThrowReadOnly();
		}

		void ICollection<Binding>.Clear()
		{
			ThrowReadOnly();
		}

		bool ICollection<Binding>.Contains(Binding item)
		{
			return items.Contains(item);
		}

		void ICollection<Binding>.CopyTo(Binding[] array, int arrayIndex)
		{
			items.CopyTo(array, arrayIndex);
		}

		bool ICollection<Binding>.IsReadOnly => true;

		bool ICollection<Binding>.Remove(Binding item)
		{
			// This line is never reached, because ThrowReadOnly always throws; it is there only to
			// satisfy the return type.
			ThrowReadOnly();
			return false;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
