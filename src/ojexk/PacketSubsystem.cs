/*
 * Reassembles length-prefixed packets from an SSH channel's byte stream and hands each one to a
 * subclass's ProcessPacket on a thread-pool worker. Replies go out through a queue that throttles
 * input when it fills. OnData parses headers and appends payloads to one shared buffer under
 * receiveLock. It records each complete packet's length in pendingPackets and schedules
 * ProcessPackets only when no worker is already scheduled. Sends go straight out when the channel
 * accepts every byte; otherwise a SendOperation keeps pushing on the pool and drains queued
 * segments in order. When the queue reaches its limit, AvailableWindow drops to 0 and the worker
 * pauses until SendRemaining frees a slot and reschedules it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ojexk
{
	/// <summary>
	/// Channel base that splits incoming data into packets with a 4-byte length prefix, hands them
	/// to ProcessPacket on a worker thread, and queues outgoing data with back-pressure.
	/// </summary>
	internal abstract class PacketSubsystem : IExtensionServer
	{
		private readonly int maximumPacketSize;

		private readonly byte[] headerBuffer;

		/// <summary>
		/// Header bytes gathered so far, so a 4-byte prefix split across OnData calls is still read
		/// whole.
		/// </summary>
		private int headerLength;

		private int packetLength;

		/// <summary>
		/// Payload bytes still expected for the current packet; zero means the next input bytes
		/// belong to a header.
		/// </summary>
		private int remainingPacketBytes;

		private readonly SshBuffer packetBuffer;

		/// <summary>
		/// End of the data in packetBuffer: complete packets waiting to be processed, followed by
		/// any partial one still arriving.
		/// </summary>
		private int bufferedLength;

		private readonly object receiveLock;

		private readonly object sendLock;

		private readonly object throttleLock;

		/// <summary>
		/// Lengths of the complete packets in packetBuffer, in arrival order; their bytes sit back
		/// to back from Position.
		/// </summary>
		private readonly Queue<int> pendingPackets;

		private volatile bool closed;

		/// <summary>
		/// Set once a worker is queued and cleared only when it runs out of packets. It stays set
		/// while the worker pauses for a full send queue, so OnData queues no second worker and
		/// only SendRemaining restarts it.
		/// </summary>
		private volatile bool processingScheduled;

		private volatile bool processing;

		private volatile bool sendQueueFull;

		private volatile bool started;

		private readonly string name;

		private IChannel channel;

		/// <summary>
		/// True while a SendOperation is pushing on the pool; later sends go to sendQueue so
		/// segments leave in order. Guarded by sendLock.
		/// </summary>
		private bool sending;

		private readonly Queue<Tuple<ArraySegment<byte>, Action<Exception>>> sendQueue;

		private readonly int sendQueueLimit;

		private readonly ISubsystemContext server;

		protected abstract bool ProcessPacket(SshBuffer packet);

		protected virtual void OnStart(IChannel channel)
		{
		}

		protected virtual void OnClosed()
		{
		}

		protected virtual void OnError(Exception error)
		{
		}

		public PacketSubsystem(string name, int maximumPacketSize, ISubsystemContext server)
		{
			this.name = name;
			this.maximumPacketSize = maximumPacketSize;
			this.headerBuffer = new byte[4];
			this.packetBuffer = new SshBuffer(new byte[maximumPacketSize]);
			this.packetBuffer.Length = 0;
			this.receiveLock = new object();
			this.sendLock = new object();
			this.throttleLock = new object();
			this.pendingPackets = new Queue<int>();
			this.sendQueue = new Queue<Tuple<ArraySegment<byte>, Action<Exception>>>();
			this.server = server;
			this.sendQueueLimit = server.SftpMaxSendQueueLength;
			// A limit of 0 or less turns throttling off; values 1 to 7 are raised to 16, so 5
			// becomes 16 while 8 stays 8.
			if (this.sendQueueLimit > 0 && this.sendQueueLimit < 8)
			{
				this.sendQueueLimit = 16;
			}
		}

		public bool exzee
		{
			get
			{
				return this.closed;
			}
		}

		public bool owhen
		{
			get
			{
				return this.started;
			}
		}

		string IExtensionServer.Name
		{
			get
			{
				return this.name;
			}
		}

		int IExtensionServer.AvailableWindow
		{
			get
			{
				// Reporting no window while the send queue is full keeps further input from being
				// granted until replies drain. Otherwise, for example, a maximum of 32768 with
				// 10000 bytes buffered gives 22768.
				if (this.sendQueueFull)
				{
					return 0;
				}
				return this.maximumPacketSize - this.bufferedLength;
			}
		}

		void IExtensionServer.SetTerminal(string terminalType, int columns, int rows)
		{
		}

		void IExtensionServer.Attach(IChannel channel, string channelName)
		{
			this.channel = channel;
		}

		void IExtensionServer.Start()
		{
			this.OnStart(this.channel);
			this.started = true;
		}

		private void ProcessPackets(object state)
		{
			lock (this.receiveLock)
			{
				// Only one worker runs at a time; a second scheduled call returns here.
				if (this.processing)
				{
					return;
				}
				this.processing = true;
			}
			try
			{
				for (; ; )
				{
					int length;
					lock (this.receiveLock)
					{
						if (this.sendQueueLimit > 0)
						{
							lock (this.throttleLock)
							{
								// Pausing here leaves processingScheduled set; SendRemaining
								// clears sendQueueFull and queues a new worker.
								if (this.sendQueueFull)
								{
									this.processing = false;
									break;
								}
							}
						}
						if (this.pendingPackets.Count == 0)
						{
							this.processing = false;
							this.processingScheduled = false;
							break;
						}
						length = this.pendingPackets.Dequeue();
					}
					// Packets sit back to back in the buffer. Position marks the start of the current
					// packet and Length its end.
					this.packetBuffer.Length = this.packetBuffer.Position + length;
					bool keepOpen = this.ProcessPacket(this.packetBuffer);
					int consumed;
					// Position moves to the packet's end whatever ProcessPacket read, so the next
					// packet starts at the right offset; consumed holds that offset.
					this.packetBuffer.Position = consumed = this.packetBuffer.Length;
					if (!keepOpen)
					{
						this.CloseChannel();
						break;
					}
					lock (this.receiveLock)
					{
						byte[] data = this.packetBuffer.GetBuffer();
						// Compaction is put off while more packets wait and less than half the
						// maximum is used. With a maximum of 32768, consumed 10000 carries on in
						// place, while consumed 20000 first moves the leftover down.
						if (this.pendingPackets.Count > 0 && consumed < this.maximumPacketSize / 2)
						{
							continue;
						}
						int leftover = this.bufferedLength - consumed;
						if (leftover > 0)
						{
							// The leftover bytes are later complete packets or a partial one;
							// moving them to offset 0 frees room at the end of the buffer.
							Array.Copy(data, consumed, data, 0, leftover);
							this.bufferedLength = leftover;
						}
						else
						{
							this.bufferedLength = 0;
						}
						this.packetBuffer.Position = 0;
						this.packetBuffer.Length = 0;
						lock (this.sendLock)
						{
							// Taking sendLock orders this window adjustment with the Send and
							// Close calls made on the same channel.
							this.channel.AdjustWindow();
						}
					}
				}
			}
			catch (Exception error)
			{
				// A failure in ProcessPacket clears both flags so that later data can schedule a
				// worker, then closes the channel.
				this.OnError(error);
				lock (this.receiveLock)
				{
					this.processing = false;
					this.processingScheduled = false;
				}
				this.CloseChannel();
			}
		}

		void IExtensionServer.OnData(byte[] buffer, int offset, int count)
		{
			axzia.CheckArguments(buffer, offset, count);
			try
			{
				while (count > 0)
				{
					if (this.remainingPacketBytes > 0)
					{
						// Copies no more than the current packet needs; the rest of the input is
						// read as the next header.
						int chunk = Math.Min(this.remainingPacketBytes, count);
						lock (this.receiveLock)
						{
							if (this.packetBuffer.Length - this.bufferedLength < chunk)
							{
								// Grows to the needed size plus 16384 spare bytes.
								var size = this.bufferedLength + chunk + 16384;
								this.packetBuffer.EnsureCapacity(size);
							}
							Array.Copy(buffer, offset, this.packetBuffer.GetBuffer(), this.bufferedLength, chunk);
							this.bufferedLength += chunk;
							offset += chunk;
							count -= chunk;
							this.remainingPacketBytes -= chunk;
							if (this.remainingPacketBytes == 0)
							{
								// A packet completed after the channel closed is not queued; the
								// exception leads to OnError and Shutdown.
								if (this.closed)
								{
									throw new ChannelException("Channel closed.");
								}
								this.pendingPackets.Enqueue(this.packetLength);
								// One worker handles every queued packet, so only the first packet
								// completed since the worker last emptied the queue schedules one.
								if (!this.processingScheduled)
								{
									this.processingScheduled = true;
									WaitCallback callback = this.ProcessPackets;
									ThreadPool.QueueUserWorkItem(callback);
								}
							}
							continue;
						}
					}
					int headerChunk = Math.Min(count, 4 - this.headerLength);
					Array.Copy(buffer, offset, this.headerBuffer, this.headerLength, headerChunk);
					this.headerLength += headerChunk;
					offset += headerChunk;
					count -= headerChunk;
					if (this.headerLength == 4)
					{
						// A non-zero first byte is refused, which caps lengths at 24 bits. For
						// example, 00 00 01 00 gives 256.
						if (this.headerBuffer[0] != 0)
						{
							throw new ChannelException("Invalid packet.");
						}
						this.packetLength = (int)this.headerBuffer[1] * 65536 + (int)this.headerBuffer[2] * 256 + (int)this.headerBuffer[3];
						this.remainingPacketBytes = this.packetLength;
						// Zero-length packets and packets larger than the maximum are refused;
						// both end the channel through Shutdown.
						if (this.packetLength < 1)
						{
							throw new ChannelException("Undersized packet.");
						}
						if (this.packetLength > this.maximumPacketSize)
						{
							throw new ChannelException("Oversized packet.");
						}
						this.headerLength = 0;
					}
				}
			}
			catch (Exception error)
			{
				// Any framing or copy error is passed to OnError and shuts the channel down; the
				// rest of this call's input is dropped.
				this.OnError(error);
				this.Shutdown();
			}
		}

		private void CloseChannel()
		{
			lock (this.sendLock)
			{
				// The closed flag makes closing happen once; errors from the channel go to OnError
				// instead of propagating.
				if (!this.closed)
				{
					this.closed = true;
					try
					{
						this.channel.Close(null);
					}
					catch (Exception error)
					{
						this.OnError(error);
					}
				}
			}
		}

		private void Shutdown()
		{
			try
			{
				this.CloseChannel();
			}
			catch (Exception ex)
			{
				this.server.Log(Rebex.LogLevel.Error, "Error while closing SSH channel: {0}", ex);
			}
			// OnClosed runs on every Shutdown call, so an EOF followed by a close calls it twice,
			// even though the channel already closed.
			this.OnClosed();
		}

		void IExtensionServer.OnEof()
		{
			this.Shutdown();
		}

		void IExtensionServer.OnClose()
		{
			this.Shutdown();
		}

		/// <summary>
		/// Sends or queues one reply segment. The callback gets null on success or the error; it is
		/// not called at all when the channel is already closed.
		/// </summary>
		protected void SendPacket(ArraySegment<byte> data, Action<Exception> callback)
		{
			SendOperation operation = new PacketSubsystem.SendOperation(data, callback, this);
			lock (this.sendLock)
			{
				if (this.closed)
				{
					return;
				}
				if (this.sending)
				{
					this.sendQueue.Enqueue(new Tuple<ArraySegment<byte>, Action<Exception>>(operation.Segment, operation.Callback));
					// Reaching the limit exactly sets the full flag. With a limit of 0 or less the
					// count never equals it after an enqueue, so throttling stays off.
					if (this.sendQueue.Count == this.sendQueueLimit)
					{
						lock (this.throttleLock)
						{
							this.sendQueueFull = true;
						}
					}
					return;
				}
				// Channel.Send returns how many bytes it accepted, which may be fewer than asked
				// for; SendRemaining pushes the remainder on the pool.
				operation.Sent = this.channel.Send(operation.Buffer, operation.Offset, operation.Remaining);
				operation.Offset += operation.Sent;
				operation.Remaining -= operation.Sent;
				if (operation.Remaining == 0)
				{
					operation.Completed = true;
				}
				else
				{
					this.sending = true;
				}
			}
			if (operation.Completed)
			{
				// Runs after sendLock is released, so the callback executes outside the lock.
				operation.Callback(null);
				return;
			}
			WaitCallback sendCallback = operation.SendRemaining;
			ThreadPool.QueueUserWorkItem(sendCallback);
		}

		/// <summary>
		/// One pending send: the current segment's buffer, offset and remaining count, reused for
		/// each queued segment that SendRemaining picks up.
		/// </summary>
		private sealed class SendOperation
		{
			public PacketSubsystem Owner { get; set; }

			public bool Completed { get; set; }

			public int Sent { get; set; }

			public byte[] Buffer { get; set; }

			public int Offset { get; set; }

			public int Remaining { get; set; }

			public Action<Exception> Callback { get; set; }

			public ArraySegment<byte> Segment { get; set; }

			public SendOperation(ArraySegment<byte> segment, Action<Exception> callback, PacketSubsystem owner)
			{
				this.Owner = owner;
				this.Callback = callback;
				this.Segment = segment;
				this.Buffer = this.Segment.Array;
				this.Offset = this.Segment.Offset;
				this.Remaining = this.Segment.Count;
			}

			internal void SendRemaining(object state)
			{
				Tuple<ArraySegment<byte>, Action<Exception>> next = null;
				try
				{
					int tickCount = Environment.TickCount;
					for (; ; )
					{
						lock (Owner.sendLock)
						{
							if (Owner.closed)
							{
								// After a close, the current segment counts as done and its
								// callback gets null; no queued segment is taken.
								Completed = true;
							}
							else
							{
								Sent = Owner.channel.Send(Buffer, Offset, Remaining);
								Offset += Sent;
								Remaining -= Sent;
								if (Remaining == 0)
								{
									Completed = true;
									int count = Owner.sendQueue.Count;
									if (count > 0)
									{
										next = Owner.sendQueue.Dequeue();
										// The full flag is cleared only when the queue held
										// exactly the limit before this dequeue, which is when it
										// was set. A new worker then resumes packets paused in
										// ProcessPackets.
										if (count == Owner.sendQueueLimit && Owner.sendQueueLimit > 0)
										{
											lock (Owner.throttleLock)
											{
												Owner.sendQueueFull = false;
												WaitCallback callback = Owner.ProcessPackets;
												ThreadPool.QueueUserWorkItem(callback);
											}
										}
									}
									else
									{
										// Clearing sending only when the queue is empty lets the
										// next SendPacket go straight to the channel.
										Owner.sending = false;
									}
								}
							}
						}
						if (Completed)
						{
							Callback(null);
							if (next == null)
							{
								break;
							}
							// The same operation and thread carry on with the dequeued segment,
							// which keeps segments in order.
							Completed = false;
							Segment = next.Item1;
							Callback = next.Item2;
							Buffer = Segment.Array;
							Offset = Segment.Offset;
							Remaining = Segment.Count;
							next = null;
							tickCount = Environment.TickCount;
						}
						else
						{
							// The timer starts with each segment, so this measures the whole time
							// spent pushing it.
							if (Environment.TickCount - tickCount > 180000)
							{
								Callback(new ChannelException("Timed out while sending data."));
								break;
							}
							// Polls the channel every millisecond until it accepts more bytes.
							Thread.Sleep(1);
						}
					}
				}
				catch (Exception error)
				{
					// An exception from Send or from a callback goes to the current callback and
					// ends the loop.
					Callback(error);
				}
			}
		}
	}
}
