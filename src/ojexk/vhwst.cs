using System;
using System.Collections.Generic;
using System.Text;

namespace ojexk
{
	/// <summary>
	/// SSH data reader and writer over a growable byte array (RFC 4251 §5 types). Reads start at
	/// segvz; writes append at iwpde, which is also the end of the readable data.
	/// </summary>
	internal class vhwst : IDisposable
	{
		private byte[] buffer;
		private int position;
		private int length;
		private Encoding encoding = Encoding.UTF8;

		public vhwst()
		{
			buffer = new byte[256];
		}

		public vhwst(byte[] data)
			: this(data, data.Length)
		{
		}

		public vhwst(byte[] data, int length)
		{
			buffer = data;
			this.length = length;
		}

		/// <summary>
		/// End of the data, which is also where the next write goes.
		/// </summary>
		public int iwpde
		{
			get { return length; }
			set { length = value; }
		}

		/// <summary>
		/// Read position.
		/// </summary>
		public int segvz
		{
			get { return position; }
			set { position = value; }
		}

		public byte this[int index]
		{
			get { return buffer[index]; }
		}

		/// <summary>
		/// Encoding of the strings read by txwcd and written by dwsho.
		/// </summary>
		public Encoding bfwql
		{
			get { return encoding; }
			set { encoding = value; }
		}

		public byte[] drqll()
		{
			return buffer;
		}

		public void dhrqt()
		{
			position = 0;
			length = 0;
		}

		public void eklel(int capacity)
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
		public void wxone(int count)
		{
			Buffer.BlockCopy(buffer, count, buffer, 0, length - count);
			length -= count;
			position = Math.Max(0, position - count);
		}

		public void kcnja(int count)
		{
			Need(count);
			position += count;
		}

		public byte[] azikn(int count)
		{
			Need(count);
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, position, data, 0, count);
			position += count;
			return data;
		}

		public byte[] snnmo()
		{
			byte[] data = new byte[length];
			Buffer.BlockCopy(buffer, 0, data, 0, length);
			return data;
		}

		private void Need(int count)
		{
			if (count < 0 || length - position < count)
				throw new rxfle("Unexpected end of data.");
		}

		public byte yfvrh()
		{
			Need(1);
			return buffer[position++];
		}

		public bool qogec()
		{
			return yfvrh() != 0;
		}

		public uint ekvep()
		{
			Need(4);
			uint value = (uint)(buffer[position] << 24 | buffer[position + 1] << 16 | buffer[position + 2] << 8 | buffer[position + 3]);
			position += 4;
			return value;
		}

		public int nsdqm()
		{
			return (int)ekvep();
		}

		public ulong kmxgm()
		{
			ulong high = ekvep();
			return high << 32 | ekvep();
		}

		public long mutqf()
		{
			return (long)kmxgm();
		}

		public byte[] gfvoq()
		{
			return azikn(nsdqm());
		}

		public string tqwmj()
		{
			return Encoding.UTF8.GetString(gfvoq());
		}

		public string txwcd()
		{
			return encoding.GetString(gfvoq());
		}

		public byte[] xgwxu()
		{
			return azikn(length - position);
		}

		public string[] alqsp()
		{
			string list = tqwmj();
			return list.Length == 0 ? new string[0] : list.Split(',');
		}

		public void oqtud(byte value)
		{
			eklel(length + 1);
			buffer[length++] = value;
		}

		public void tjvsw(bool value)
		{
			oqtud(value ? (byte)1 : (byte)0);
		}

		public void ttkzd(uint value)
		{
			eklel(length + 4);
			buffer[length] = (byte)(value >> 24);
			buffer[length + 1] = (byte)(value >> 16);
			buffer[length + 2] = (byte)(value >> 8);
			buffer[length + 3] = (byte)value;
			length += 4;
		}

		public void bqpoz(int value)
		{
			ttkzd((uint)value);
		}

		public void madey(ulong value)
		{
			ttkzd((uint)(value >> 32));
			ttkzd((uint)value);
		}

		public void madey(long value)
		{
			madey((ulong)value);
		}

		public void lolxh(byte[] data)
		{
			if (data == null)
				return;
			eklel(length + data.Length);
			Buffer.BlockCopy(data, 0, buffer, length, data.Length);
			length += data.Length;
		}

		public void vphaj(byte[] data, int offset, int count)
		{
			bqpoz(count);
			eklel(length + count);
			Buffer.BlockCopy(data, offset, buffer, length, count);
			length += count;
		}

		public void ibhyz(byte[] data)
		{
			vphaj(data, 0, data.Length);
		}

		public void dwsho(string value)
		{
			ibhyz(encoding.GetBytes(value));
		}

		/// <summary>
		/// Writes an unsigned big-endian number as an mpint: leading zeros are dropped, and a zero
		/// byte is put in front when the top bit is set.
		/// </summary>
		public void hlgla(byte[] magnitude)
		{
			int start = 0;
			while (start < magnitude.Length && magnitude[start] == 0)
				start++;
			int count = magnitude.Length - start;
			bool pad = count > 0 && (magnitude[start] & 0x80) != 0;
			bqpoz(count + (pad ? 1 : 0));
			if (pad)
				oqtud(0);
			eklel(length + count);
			Buffer.BlockCopy(magnitude, start, buffer, length, count);
			length += count;
		}

		public void hjbnk(IEnumerable<string> names)
		{
			ibhyz(Encoding.ASCII.GetBytes(string.Join(",", names)));
		}

		public void mpeih(asvac packet)
		{
			packet.ylocr(this);
		}

		public virtual void Dispose()
		{
		}
	}
}
