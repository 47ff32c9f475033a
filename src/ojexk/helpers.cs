using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ojexk
{
	/// <summary>
	/// Invariant-culture string formatting.
	/// </summary>
	internal static class Invariant
	{
		public static string Format(string format, object arg0)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0);
		}

		public static string Format(string format, object arg0, object arg1)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
		}

		public static string Format(string format, object arg0, object arg1, object arg2)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
		}

		public static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}

	/// <summary>
	/// Byte array helpers.
	/// </summary>
	internal static class SshEncoding
	{
		/// <summary>
		/// Encodes an unsigned big-endian number as an SSH mpint, length included, as the key
		/// derivation hashes it (RFC 4253 §7.2).
		/// </summary>
		public static byte[] EncodeMpint(byte[] value)
		{
			SshBuffer writer = new SshBuffer();
			writer.WriteMpint(value);
			return writer.ToArray();
		}

		public static void WriteInt32(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}
	}

	/// <summary>
	/// Socket and name resolution helpers.
	/// </summary>
	internal static class DnsHelper
	{
		/// <summary>
		/// The end point of a literal address, or null when the host is a name.
		/// </summary>
		public static IPEndPoint ParseEndPoint(string host, int port)
		{
			IPAddress address;
			return IPAddress.TryParse(host, out address) ? new IPEndPoint(address, port) : null;
		}

		/// <summary>
		/// The first address of the entry, IPv4 preferred.
		/// </summary>
		public static IPEndPoint SelectEndPoint(IPHostEntry entry, int port)
		{
			IPAddress found = null;
			foreach (IPAddress address in entry.AddressList)
			{
				if (address.AddressFamily == AddressFamily.InterNetwork)
					return new IPEndPoint(address, port);
				if (found == null)
					found = address;
			}
			if (found == null)
				throw new SocketException((int)SocketError.HostNotFound);
			return new IPEndPoint(found, port);
		}
	}

	internal static class axzia
	{
		/// <summary>
		/// The newline sequence of this system, announced to SFTP clients.
		/// </summary>
		public static readonly string NewLine = Environment.NewLine;

		/// <summary>
		/// The two conditions under which the native file system is not used: a system other than
		/// Windows, and a runtime without file system access of its own.
		/// </summary>
		public static readonly bool IsNotWindows = !OperatingSystem.IsWindows();

		public static readonly bool IsBrowser = OperatingSystem.IsBrowser();

		public static void uvpfn()
		{
		}

		public static void CheckArguments(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (offset < 0 || offset > buffer.Length)
				throw new ArgumentOutOfRangeException("offset");
			if (count < 0 || count > buffer.Length - offset)
				throw new ArgumentOutOfRangeException("count");
		}
	}

	internal static class EndPointHelper
	{
		public static IPAddress GetAddress(EndPoint endPoint)
		{
			IPEndPoint ip = endPoint as IPEndPoint;
			return ip == null ? null : ip.Address;
		}
	}
}
