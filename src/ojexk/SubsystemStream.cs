using System;
using System.IO;

namespace ojexk
{
	/// <summary>
	/// Stream view of a subsystem. Data the subsystem sends through IChannel becomes readable through
	/// Read, and Write passes bytes to the subsystem.
	/// </summary>
	internal class SubsystemStream : Stream, IChannel
	{
		private readonly IExtensionServer subsystem;

		private readonly string clientSoftwareIdentifier;

		private bool closed;

		private PendingRead pendingRead;

		int IChannel.Id
		{
			get
			{
				return 0;
			}
		}

		bool IChannel.IsClosed
		{
			get
			{
				return this.closed;
			}
		}

		public SubsystemStream(IExtensionServer subsystem, string clientSoftwareIdentifier)
		{
			this.subsystem = subsystem;
			// A null identifier is stored as a string, so ClientVersion never returns null.
			this.clientSoftwareIdentifier = (clientSoftwareIdentifier ?? "");
			this.pendingRead = new PendingRead();
		}

		int IChannel.Send(byte[] data, int offset, int count)
		{
			if (this.closed)
			{
				throw new InvalidOperationException("Unable to send data over a closed channel.");
			}
			// Data goes only into a pending read. The return value is how many bytes were taken,
			// and it is 0 when no read is waiting.
			return this.pendingRead.Deliver(data, offset, count);
		}

		int IChannel.SendData(int dataType, byte[] data, int offset, int count)
		{
			// Only data type -1 is accepted; any other type throws even while open.
			if (dataType != -1)
			{
				throw new InvalidOperationException("Unable to send this data type.");
			}
			if (this.closed)
			{
				throw new InvalidOperationException("Unable to send data over a closed channel.");
			}
			return this.pendingRead.Deliver(data, offset, count);
		}

		void IChannel.AdjustWindow()
		{
		}

		void IChannel.Close(int? status)
		{
			this.MarkClosed();
		}

		void IChannel.SendEof()
		{
			this.MarkClosed();
		}

		public override void Close()
		{
			// Close notifies the subsystem first. The channel-side paths Close and SendEof only mark
			// the stream closed and do not call back into the subsystem.
			this.subsystem.OnClose();
			this.MarkClosed();
		}

		private void MarkClosed()
		{
			this.closed = true;
			// A pending read ends with no data, as at the end of the stream.
			this.pendingRead.Deliver(Array.Empty<byte>(), 0, 0);
			base.Close();
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// One PendingRead is reused for every read, so only one read can be outstanding; a second
			// BeginRead throws.
			this.pendingRead.Begin(buffer, offset, count, callback, state);
			// A read begun after the close ends at once with no data.
			if (this.closed)
			{
				this.pendingRead.Deliver(Array.Empty<byte>(), 0, 0);
			}
			return this.pendingRead;
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			// Only the object that BeginRead returned is accepted.
			if (asyncResult != this.pendingRead)
			{
				throw new InvalidOperationException("Invalid asynchronous request.");
			}
			return this.pendingRead.End();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Read blocks until a single delivery arrives and returns at most count bytes from it.
			this.BeginRead(buffer, offset, count, null, null);
			return this.EndRead(this.pendingRead);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Writes go straight to the subsystem without buffering, so Flush has nothing to do.
			this.subsystem.OnData(buffer, offset, count);
		}

		string IChannel.ClientVersion
		{
			get
			{
				return this.clientSoftwareIdentifier;
			}
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
