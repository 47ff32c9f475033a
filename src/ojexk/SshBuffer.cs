using System;
using System.Collections.Generic;
using System.Text;

namespace ojexk
{
	/// <summary>
	/// SSH data reader and writer over a growable byte array (RFC 4251 §5 types). Reads start at
	/// Position; writes append at Length, which is also the end of the readable data.
	/// </summary>
	internal class SshBuffer : IDisposable
	{
		private byte[] buffer;
		private int position;
		private int length;
		private Encoding encoding = Encoding.UTF8;

		public SshBuffer()
		{
			buffer = new byte[256];
		}

		public SshBuffer(byte[] data)
			: this(data, data.Length)
		{
		}

		public SshBuffer(byte[] data, int length)
		{
			buffer = data;
			this.length = length;
		}

		/// <summary>
		/// End of the data, which is also where the next write goes.
		/// </summary>
		public int Length
		{
			get { return length; }
			set { length = value; }
		}

		/// <summary>
		/// Read position.
		/// </summary>
		public int Position
		{
			get { return position; }
			set { position = value; }
		}

		public byte this[int index]
		{
			get { return buffer[index]; }
		}

		/// <summary>
		/// Encoding of the strings read by ReadString and written by WriteString.
		/// </summary>
		public Encoding Encoding
		{
			get { return encoding; }
			set { encoding = value; }
		}

		public byte[] GetBuffer()
		{
			return buffer;
		}

		public void Reset()
		{
			position = 0;
			length = 0;
		}

		public void EnsureCapacity(int capacity)
		{
			if (buffer.Length >= capacity)
				return;
			byte[] grown = new byte[Math.Max(capacity, buffer.Length * 2)];
			Buffer.BlockCopy(buffer, 0, grown, 0, length);
			buffer = grown;
		}

		/// <summary>
		/// Removes count bytes from the front and moves the rest down.
		/// </summary>
		public void DiscardFront(int count)
		{
			Buffer.BlockCopy(buffer, count, buffer, 0, length - count);
			length -= count;
			position = Math.Max(0, position - count);
		}

		public void Skip(int count)
		{
			Need(count);
			position += count;
		}

		public byte[] ReadBytes(int count)
		{
			Need(count);
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, position, data, 0, count);
			position += count;
			return data;
		}

		public byte[] ToArray()
		{
			byte[] data = new byte[length];
			Buffer.BlockCopy(buffer, 0, data, 0, length);
			return data;
		}

		private void Need(int count)
		{
			if (count < 0 || length - position < count)
				throw new MalformedDataException("Unexpected end of data.");
		}

		public byte ReadByte()
		{
			Need(1);
			return buffer[position++];
		}

		public bool ReadBoolean()
		{
			return ReadByte() != 0;
		}

		public uint ReadUInt32()
		{
			Need(4);
			uint value = (uint)(buffer[position] << 24 | buffer[position + 1] << 16 | buffer[position + 2] << 8 | buffer[position + 3]);
			position += 4;
			return value;
		}

		public int ReadInt32()
		{
			return (int)ReadUInt32();
		}

		public ulong ReadUInt64()
		{
			ulong high = ReadUInt32();
			return high << 32 | ReadUInt32();
		}

		public long ReadInt64()
		{
			return (long)ReadUInt64();
		}

		public byte[] ReadByteString()
		{
			return ReadBytes(ReadInt32());
		}

		public string ReadUtf8String()
		{
			return Encoding.UTF8.GetString(ReadByteString());
		}

		public string ReadString()
		{
			return encoding.GetString(ReadByteString());
		}

		public byte[] ReadRemaining()
		{
			return ReadBytes(length - position);
		}

		public string[] ReadNameList()
		{
			string list = ReadUtf8String();
			return list.Length == 0 ? new string[0] : list.Split(',');
		}

		public void WriteByte(byte value)
		{
			EnsureCapacity(length + 1);
			buffer[length++] = value;
		}

		public void WriteBoolean(bool value)
		{
			WriteByte(value ? (byte)1 : (byte)0);
		}

		public void WriteUInt32(uint value)
		{
			EnsureCapacity(length + 4);
			buffer[length] = (byte)(value >> 24);
			buffer[length + 1] = (byte)(value >> 16);
			buffer[length + 2] = (byte)(value >> 8);
			buffer[length + 3] = (byte)value;
			length += 4;
		}

		public void WriteInt32(int value)
		{
			WriteUInt32((uint)value);
		}

		public void WriteUInt64(ulong value)
		{
			WriteUInt32((uint)(value >> 32));
			WriteUInt32((uint)value);
		}

		public void WriteInt64(long value)
		{
			WriteUInt64((ulong)value);
		}

		public void WriteBytes(byte[] data)
		{
			if (data == null)
				return;
			EnsureCapacity(length + data.Length);
			Buffer.BlockCopy(data, 0, buffer, length, data.Length);
			length += data.Length;
		}

		public void WriteByteString(byte[] data, int offset, int count)
		{
			WriteInt32(count);
			EnsureCapacity(length + count);
			Buffer.BlockCopy(data, offset, buffer, length, count);
			length += count;
		}

		public void WriteByteString(byte[] data)
		{
			WriteByteString(data, 0, data.Length);
		}

		public void WriteString(string value)
		{
			WriteByteString(encoding.GetBytes(value));
		}

		/// <summary>
		/// Writes an unsigned big-endian number as an mpint: leading zeros are dropped, and a zero
		/// byte is put in front when the top bit is set.
		/// </summary>
		public void WriteMpint(byte[] magnitude)
		{
			int start = 0;
			while (start < magnitude.Length && magnitude[start] == 0)
				start++;
			int count = magnitude.Length - start;
			bool pad = count > 0 && (magnitude[start] & 0x80) != 0;
			WriteInt32(count + (pad ? 1 : 0));
			if (pad)
				WriteByte(0);
			EnsureCapacity(length + count);
			Buffer.BlockCopy(magnitude, start, buffer, length, count);
			length += count;
		}

		public void WriteNameList(IEnumerable<string> names)
		{
			WriteByteString(Encoding.ASCII.GetBytes(string.Join(",", names)));
		}

		public void WriteMessage(SshMessage packet)
		{
			packet.WriteTo(this);
		}

		public virtual void Dispose()
		{
		}
	}
}
