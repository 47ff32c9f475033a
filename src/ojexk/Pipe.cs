/*
 * Implements a fixed-size ring buffer shared by two Stream ends. Writer copies bytes in and Reader
 * copies them out, both under one lock using Monitor wait and pulse. The start and count fields
 * mark the occupied region, and every change pulses all waiters so that blocked readers and
 * writers check again. Disposing the write end marks the end of data; Release aborts both ends at
 * once.
 */
using System;
using System.IO;
using System.Threading;

namespace ojexk
{
	/// <summary>
	/// A bounded in-memory pipe. Reads block until data comes and return 0 once the write end is
	/// closed and drained; writes block while the pipe is full. After Release both ends throw
	/// ObjectDisposedException.
	/// </summary>
	internal class Pipe
	{
		private readonly object sync = new object();
		private readonly byte[] buffer;
		/// <summary>
		/// Index of the oldest byte; count bytes from there, wrapping at the end of the array, are
		/// data.
		/// </summary>
		private int start;
		private int count;
		private bool writerClosed;
		private bool released;

		public Pipe(int capacity)
		{
			buffer = new byte[capacity];
			Writer = new End(this, true);
			Reader = new End(this, false);
		}

		/// <summary>
		/// The write end.
		/// </summary>
		public Stream Writer { get; private set; }

		/// <summary>
		/// The read end.
		/// </summary>
		public Stream Reader { get; private set; }

		/// <summary>
		/// Free space.
		/// </summary>
		public int FreeSpace
		{
			get
			{
				lock (sync)
					return buffer.Length - count;
			}
		}

		/// <summary>
		/// Raised after a read has made room.
		/// </summary>
		public event EventHandler SpaceAvailable;

		/// <summary>
		/// Releases the pipe and wakes every blocked reader and writer.
		/// </summary>
		public void Release()
		{
			lock (sync)
			{
				released = true;
				Monitor.PulseAll(sync);
			}
		}

		/// <summary>
		/// A blocking write, the same as writing to Writer.
		/// </summary>
		public void EnqueueCopy(byte[] data, int offset, int length)
		{
			Write(data, offset, length);
		}

		private int Read(byte[] data, int offset, int length)
		{
			int n;
			lock (sync)
			{
				while (count == 0 && !writerClosed && !released)
					Monitor.Wait(sync);
				// Release takes priority over buffered data: a released pipe throws even if bytes
				// remain.
				if (released)
					throw new ObjectDisposedException("Pipe");
				// An empty pipe with a closed writer means end of stream.
				if (count == 0)
					return 0;
				n = Math.Min(length, count);
				// The copy happens in up to two parts around the end of the array. Example:
				// capacity 8, start 6, count 4, read of 4: bytes 6–7 are copied, then 0–1, and
				// start becomes 2.
				int first = Math.Min(n, buffer.Length - start);
				Buffer.BlockCopy(buffer, start, data, offset, first);
				Buffer.BlockCopy(buffer, 0, data, offset + first, n - first);
				start = (start + n) % buffer.Length;
				count -= n;
				Monitor.PulseAll(sync);
			}
			// The event is raised outside the lock, so handlers can use the pipe without
			// deadlocking it.
			EventHandler handler = SpaceAvailable;
			if (handler != null)
				handler(this, EventArgs.Empty);
			return n;
		}

		private void Write(byte[] data, int offset, int length)
		{
			// Large writes go in chunks as space frees up. If the pipe is released part-way, the
			// bytes already queued stay queued and the rest of the write throws.
			while (length > 0)
			{
				lock (sync)
				{
					while (count == buffer.Length && !writerClosed && !released)
						Monitor.Wait(sync);
					if (writerClosed || released)
						throw new ObjectDisposedException("Pipe");
					int n = Math.Min(length, buffer.Length - count);
					// end is the first free slot after the data, found by wrapping start + count.
					int end = (start + count) % buffer.Length;
					int first = Math.Min(n, buffer.Length - end);
					Buffer.BlockCopy(data, offset, buffer, end, first);
					Buffer.BlockCopy(data, offset + first, buffer, 0, n - first);
					count += n;
					offset += n;
					length -= n;
					Monitor.PulseAll(sync);
				}
			}
		}

		private void CloseWriter()
		{
			lock (sync)
			{
				writerClosed = true;
				Monitor.PulseAll(sync);
			}
		}

		private class End : Stream
		{
			private readonly Pipe pipe;
			private readonly bool writer;

			public End(Pipe pipe, bool writer)
			{
				this.pipe = pipe;
				this.writer = writer;
			}

			public override bool CanRead { get { return !writer; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return writer; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }

			public override int Read(byte[] buffer, int offset, int count)
			{
				if (writer)
					throw new NotSupportedException();
				return pipe.Read(buffer, offset, count);
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				if (!writer)
					throw new NotSupportedException();
				pipe.Write(buffer, offset, count);
			}

			protected override void Dispose(bool disposing)
			{
				// Only disposing the write end affects the pipe; disposing the read end leaves it
				// open.
				if (disposing && writer)
					pipe.CloseWriter();
				base.Dispose(disposing);
			}
		}
	}
}
