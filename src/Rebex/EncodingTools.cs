using System.Text;

namespace Rebex
{
	/// <summary>
	/// Text encodings the servers use.
	/// </summary>
	internal static class EncodingTools
	{
		public static Encoding Default
		{
			get { return Encoding.UTF8; }
		}

		public static Encoding UTF8
		{
			get { return Encoding.UTF8; }
		}

		public static Encoding GetEncoding(string name)
		{
			return Encoding.GetEncoding(name);
		}

		/// <summary>
		/// The server handles paths and commands as bytes, so it needs an encoding that keeps the
		/// ASCII characters as single bytes.
		/// </summary>
		public static bool IsSupportedByServer(Encoding encoding)
		{
			byte[] bytes = encoding.GetBytes("/ a");
			return bytes.Length == 3 && bytes[0] == (byte)'/' && bytes[1] == (byte)' ' && bytes[2] == (byte)'a';
		}

		/// <summary>
		/// A client learns the encoding by its name, so the name must lead back to it.
		/// </summary>
		public static bool IsSupportedByClient(Encoding encoding)
		{
			try
			{
				return Encoding.GetEncoding(encoding.WebName).CodePage == encoding.CodePage;
			}
			catch (System.ArgumentException)
			{
				return false;
			}
		}
	}
}
