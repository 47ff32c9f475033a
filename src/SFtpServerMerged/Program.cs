using System;

namespace SFtpServerMerged
{
	/// <summary>
	/// The program's start.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Console.Error.WriteLine("usage: Security <port> <user> <password> <root folder> <host key PEM file>");
			return 2;
		}
	}
}
