/*
 * Checks that the program entry point and FileServer.Start both refuse to run without a licence.
 * Main returns 1 and writes a licence message to standard error for a full argument list, or
 * returns 2 with usage text for too few arguments. Start throws and leaves the server stopped.
 */
using System;
using System.IO;
using Rebex.Net.Servers;
using SFtpServerMerged;
using Xunit;

namespace Security.Tests
{
	public class StartTests
	{
		[Fact]
		public void ProgramReportsTheLicenceRefusalAndUsage()
		{
			string root = Directory.CreateTempSubdirectory().FullName;
			TextWriter error = Console.Error;
			StringWriter output = new StringWriter();
			// Standard error is redirected so the messages can be read back, and the finally block
			// restores it even when an assertion fails.
			Console.SetError(output);
			try
			{
				Assert.Equal(1, Program.Main(new[] { "0", "user", "pass", root, TestKeys.EcdsaP256 }));
				Assert.Contains("licence", output.ToString());
				Assert.Equal(2, Program.Main(new[] { "x" }));
				Assert.Contains("usage", output.ToString());
			}
			finally
			{
				Console.SetError(error);
			}
		}

		[Fact]
		public void StartRefusesWithoutALicence()
		{
			using (FileServer server = new FileServer())
			{
				server.Keys.Add(new Rebex.Net.SshPrivateKey(TestKeys.EcdsaP256));
				server.Bind(0, FileServerProtocol.Sftp);
				Assert.Throws<InvalidOperationException>(() => server.Start());
				Assert.False(server.IsRunning);
			}
		}
	}
}
