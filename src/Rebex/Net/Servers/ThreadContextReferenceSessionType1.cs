using System;
using System.Threading;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Puts a value into a thread's slot and clears the slot when disposed.
	/// </summary>
	internal class ThreadContextReferenceSessionType1<T> : IDisposable where T : class
	{
		private readonly ThreadLocal<T> slot;

		public ThreadContextReferenceSessionType1(T value, ThreadLocal<T> slot)
		{
			this.slot = slot;
			slot.Value = value;
		}

		public void Dispose()
		{
			slot.Value = null;
		}
	}

	/// <summary>
	/// Disposing it does nothing.
	/// </summary>
	internal struct EmptyDisposable : IDisposable
	{
		public void Dispose()
		{
		}
	}
}
