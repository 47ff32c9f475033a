/*
 * End-to-end tests that connect an SSH.NET client to a TestServer over loopback and run echo ok.
 * Each test narrows the client's offer to one key exchange, cipher and MAC pair, or host key
 * algorithm, so the server must negotiate exactly that one. The last test speaks raw protocol
 * instead. It sends a version line and a KEXINIT with a cipher the server lacks, then reads what
 * comes back until the server closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Security.Tests
{
	public class TransportTests
	{
		/// <summary>
		/// Keeps the entry under name and drops the rest. If the client library has no such
		/// algorithm, the lookup throws and fails the test.
		/// </summary>
		private static void Only<T>(IDictionary<string, T> algorithms, string name)
		{
			T value = algorithms[name];
			algorithms.Clear();
			algorithms.Add(name, value);
		}

		private static string Run(TestServer server, Action<ConnectionInfo> restrict)
		{
			ConnectionInfo connection = server.Connection();
			restrict(connection);
			using (SshClient client = new SshClient(connection))
			{
				client.Connect();
				// Getting the command's output back shows the negotiated keys work in both
				// directions.
				return client.RunCommand("echo ok").Result.Trim();
			}
		}

		[Theory]
		[InlineData("curve25519-sha256")]
		[InlineData("ecdh-sha2-nistp256")]
		[InlineData("ecdh-sha2-nistp384")]
		[InlineData("ecdh-sha2-nistp521")]
		[InlineData("diffie-hellman-group14-sha256")]
		[InlineData("diffie-hellman-group16-sha512")]
		[InlineData("diffie-hellman-group18-sha512")]
		[InlineData("diffie-hellman-group-exchange-sha256")]
		public void EachKeyExchangeReachesAWorkingSession(string keyExchange)
		{
			using (TestServer server = new TestServer().Listen())
				Assert.Equal("ok", Run(server, c => Only(c.KeyExchangeAlgorithms, keyExchange)));
		}

		[Theory]
		[InlineData("aes128-ctr", "hmac-sha2-256")]
		[InlineData("aes256-ctr", "hmac-sha2-512-etm@openssh.com")]
		[InlineData("aes256-gcm@openssh.com", "hmac-sha2-256")]
		[InlineData("chacha20-poly1305@openssh.com", "hmac-sha2-256")]
		public void EachCipherFamilyCarriesTheSession(string cipher, string mac)
		{
			using (TestServer server = new TestServer().Listen())
				Assert.Equal("ok", Run(server, c => { Only(c.Encryptions, cipher); Only(c.HmacAlgorithms, mac); }));
		}

		[Theory]
		[InlineData("ssh-ed25519")]
		[InlineData("ecdsa-sha2-nistp256")]
		[InlineData("ecdsa-sha2-nistp384")]
		[InlineData("ecdsa-sha2-nistp521")]
		[InlineData("rsa-sha2-256")]
		[InlineData("rsa-sha2-512")]
		public void EachHostKeyIsOfferedUnderItsNames(string hostKey)
		{
			// All five key files are loaded, so each host key name has a key to sign with,
			// including both RSA signature names over the one RSA key.
			using (TestServer server = new TestServer(TestKeys.Ed25519, TestKeys.EcdsaP256, TestKeys.EcdsaP384, TestKeys.EcdsaP521, TestKeys.Rsa).Listen())
				Assert.Equal("ok", Run(server, c => Only(c.HostKeyAlgorithms, hostKey)));
		}

		/// <summary>
		/// A client whose only cipher the server lacks gets the server's disconnect message.
		/// </summary>
		[Fact]
		public void AClientWithNoCommonCipherIsRefusedWithTheServersMessage()
		{
			using (TestServer server = new TestServer().Listen())
			using (TcpClient tcp = new TcpClient("127.0.0.1", server.Port))
			{
				NetworkStream stream = tcp.GetStream();
				byte[] version = Encoding.ASCII.GetBytes("SSH-2.0-Test\r\n");
				stream.Write(version);
				ojexk.KexInitMessage init = new ojexk.KexInitMessage(new[] { "curve25519-sha256" }, new[] { "aes128-cbc" }, new[] { "hmac-sha2-256" }, new[] { "ecdsa-sha2-nistp256" }, new[] { "none" });
				ojexk.SshBuffer payload = new ojexk.SshBuffer();
				init.WriteTo(payload);
				byte[] packet = new byte[payload.Length + 64];
				// NoneProtector frames the payload as an unencrypted packet, as needed before any
				// keys exist. The 64 spare bytes leave room for the length fields and padding.
				int length = new ojexk.NoneProtector().Protect(payload.GetBuffer(), payload.Length, packet);
				stream.Write(packet, 0, length);
				// ASCII decoding of the raw bytes is enough to find the disconnect reason text
				// among the binary framing.
				string received = Encoding.ASCII.GetString(ReadAll(stream));
				Assert.Contains("No common cipher algorithms.", received);
			}
		}

		private static byte[] ReadAll(Stream stream)
		{
			MemoryStream all = new MemoryStream();
			// Reads until the server closes. The 10-second timeout turns a hang into an
			// IOException, which is swallowed so whatever arrived is still checked.
			stream.ReadTimeout = 10000;
			try
			{
				stream.CopyTo(all);
			}
			catch (IOException)
			{
			}
			return all.ToArray();
		}
	}
}
