using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ojexk
{
	/// <summary>
	/// Invariant-culture string formatting.
	/// </summary>
	internal static class yvwoe
	{
		public static string oqwzm(string format, object arg0)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0);
		}

		public static string brvyf(string format, object arg0, object arg1)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
		}

		public static string uekph(string format, object arg0, object arg1, object arg2)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
		}

		public static string pwrfh(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static string qngxn(string format, object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static char banjl(char value)
		{
			return char.ToLowerInvariant(value);
		}

		/// <summary>
		/// True for a name that is empty or only white space.
		/// </summary>
		public static bool oedka(string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}
	}

	/// <summary>
	/// Byte array helpers.
	/// </summary>
	internal static class ujfiz
	{
		/// <summary>
		/// Encodes an unsigned big-endian number as an SSH mpint, length included, as the key
		/// derivation hashes it (RFC 4253 §7.2).
		/// </summary>
		public static byte[] kcwrr(byte[] value)
		{
			SshBuffer writer = new SshBuffer();
			writer.WriteMpint(value);
			return writer.ToArray();
		}

		public static void ramli(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		public static bool cpqyd(byte[] first, byte[] second)
		{
			return first.AsSpan().SequenceEqual(second);
		}
	}

	/// <summary>
	/// Socket and name resolution helpers.
	/// </summary>
	internal static class sqqrv
	{
		/// <summary>
		/// The error number in the WinSock numbering that SocketError uses on every platform.
		/// </summary>
		public static int hwjfa(SocketException error)
		{
			return (int)error.SocketErrorCode;
		}

		public static string slfqt()
		{
			return Dns.GetHostName();
		}

		/// <summary>
		/// The end point of a literal address, or null when the host is a name.
		/// </summary>
		public static IPEndPoint tdlhl(string host, int port)
		{
			IPAddress address;
			return IPAddress.TryParse(host, out address) ? new IPEndPoint(address, port) : null;
		}

		public static IAsyncResult vaqix(string host, AsyncCallback callback)
		{
			return Dns.BeginGetHostEntry(host, callback, null);
		}

		public static IPHostEntry tbfcl(IAsyncResult result)
		{
			return Dns.EndGetHostEntry(result);
		}

		/// <summary>
		/// The first address of the entry, IPv4 preferred.
		/// </summary>
		public static IPEndPoint qqesv(IPHostEntry entry, int port)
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

	internal static class ibdmm
	{
		public static void oxere(WaitCallback callback)
		{
			ThreadPool.QueueUserWorkItem(callback);
		}
	}

	internal static class axzia
	{
		/// <summary>
		/// The newline sequence of this system, announced to SFTP clients.
		/// </summary>
		public static readonly string hkvtw = Environment.NewLine;

		/// <summary>
		/// The two conditions under which the native file system is not used: a system other than
		/// Windows, and a runtime without file system access of its own.
		/// </summary>
		public static readonly bool ogjqh = !OperatingSystem.IsWindows();

		public static readonly bool uipal = OperatingSystem.IsBrowser();

		public static void uvpfn()
		{
		}

		public static Version xlwrz(Type type)
		{
			return type.Assembly.GetName().Version;
		}

		public static void skzrc(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (offset < 0 || offset > buffer.Length)
				throw new ArgumentOutOfRangeException("offset");
			if (count < 0 || count > buffer.Length - offset)
				throw new ArgumentOutOfRangeException("count");
		}
	}

	internal static class bdofu
	{
		public static void ntkqx(StringBuilder builder, string format, object arg0, object arg1, object arg2)
		{
			builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
		}

		public static void utqhn(StringBuilder builder, string format, object arg0)
		{
			builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0);
		}
	}

	internal static class xyiop
	{
		public static ArgumentOutOfRangeException adngu(string name, object value, string message)
		{
			return new ArgumentOutOfRangeException(name, value, message);
		}
	}

	internal static class ppupn
	{
		public static IPAddress jhqvp(EndPoint endPoint)
		{
			IPEndPoint ip = endPoint as IPEndPoint;
			return ip == null ? null : ip.Address;
		}
	}

	internal static class tscdu
	{
		public static bool xvekf(string path)
		{
			return Directory.Exists(path);
		}
	}

	internal static class zhcby
	{
		public static T jxavq<T>(Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}
	}
}
