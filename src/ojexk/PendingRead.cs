using System;
using System.Threading;

namespace ojexk
{
	/// <summary>
	/// Reusable async result for one read at a time. ended starts true so the first Begin is
	/// allowed.
	/// </summary>
	internal class PendingRead : IAsyncResult
	{
		private readonly object syncRoot;

		private readonly ManualResetEvent completedEvent;

		private byte[] buffer;

		private int offset;

		private int remaining;

		private int bytesRead;

		private object state;

		private AsyncCallback callback;

		private bool ended;

		private bool waitingForData;

		object IAsyncResult.AsyncState
		{
			get
			{
				return this.state;
			}
		}

		WaitHandle IAsyncResult.AsyncWaitHandle
		{
			get
			{
				return this.completedEvent;
			}
		}

		bool IAsyncResult.CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		bool IAsyncResult.IsCompleted
		{
			get
			{
				// Complete once data has been delivered, even before the end method is called.
				return this.ended || this.completedEvent.WaitOne(0);
			}
		}

		public PendingRead()
		{
			this.ended = true;
			this.syncRoot = new object();
			this.completedEvent = new ManualResetEvent(false);
		}

		public void Begin(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			lock (this.syncRoot)
			{
				if (!this.ended)
				{
					throw new InvalidOperationException("Another read operation is pending.");
				}
				// The event is reset before the read is armed, so a waiter cannot see the previous
				// completion.
				this.completedEvent.Reset();
				this.ended = false;
				this.buffer = buffer;
				this.offset = offset;
				this.remaining = count;
				this.bytesRead = 0;
				this.callback = callback;
				this.state = state;
				this.waitingForData = true;
			}
		}

		public int Deliver(byte[] data, int offset, int count)
		{
			lock (this.syncRoot)
			{
				// Returns 0 when no read is armed or the current one already got data. Each read
				// is filled by at most one delivery.
				if (!this.waitingForData)
				{
					return 0;
				}
				// The read is claimed under the lock, so a concurrent delivery finds it taken.
				this.waitingForData = false;
			}
			// Copies at most the space left. Example: a 100-byte read and a 250-byte delivery copy
			// 100 and return 100, so the sender still holds 150.
			int num = Math.Min(this.remaining, count);
			Array.Copy(data, offset, this.buffer, this.offset, num);
			this.offset += num;
			this.remaining -= num;
			this.bytesRead += num;
			this.completedEvent.Set();
			// The callback runs on the delivering thread.
			if (this.callback != null)
			{
				this.callback(this);
			}
			return num;
		}

		public int End()
		{
			// A second end without a new begin throws. WaitOne blocks until Deliver sets the event.
			if (this.ended)
			{
				throw new InvalidOperationException("EndReceive already called.");
			}
			this.completedEvent.WaitOne();
			this.ended = true;
			return this.bytesRead;
		}
	}
}
