using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;

namespace SFtpServerMerged
{
	/// <summary>
	/// The program's start: one user with a password and a root folder, one host key, and SFTP,
	/// the shell (whose scp command serves SCP) and tunneling on one port.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 5 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: Security <port> <user> <password> <root folder> <host key PEM file>");
				return 2;
			}

			FileServer server = new FileServer();
			server.LogWriter = new ConsoleLogWriter();
			server.Keys.Add(new SshPrivateKey(args[4]));
			server.Users.Add(args[1], args[2], args[3]);
			server.Bind(port, FileServerProtocol.Sftp);
			server.Bind(port, FileServerProtocol.Shell);
			server.Bind(port, FileServerProtocol.Tunneling);
			try
			{
				server.Start();
			}
			catch (InvalidOperationException ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
			Console.WriteLine("Listening on port {0}. Press Enter to stop.", port);
			Console.ReadLine();
			server.Stop();
			return 0;
		}
	}

	/// <summary>
	/// Writes each log entry as one line on the console.
	/// </summary>
	public class ConsoleLogWriter : ILogWriter
	{
		public LogLevel Level { get; set; } = LogLevel.Info;

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}({3}) {4}: {5}", DateTime.Now, level, objectType.Name, objectId, area, message);
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
		{
			Write(level, objectType, objectId, area, message + " " + BitConverter.ToString(buffer, offset, length));
		}
	}
}
