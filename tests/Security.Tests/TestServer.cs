/*
 * Builds the servers the tests talk to. TestKeys writes freshly generated host keys of each kind
 * as PEM files into one temporary folder on first use. TestServer loads those files, adds one
 * password user rooted in its own temporary folder, and serves SFTP, shell and tunneling on a
 * loopback port. Listen must run before Port or Connection is used, since Port stays 0 until then.
 * Dispose stops the listener, which ends the accept thread, then disposes the server and deletes
 * the root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Rebex.Net;
using Rebex.Net.Servers;
using Renci.SshNet;

namespace Security.Tests
{
	/// <summary>
	/// Host key files for the tests, made once.
	/// </summary>
	internal static class TestKeys
	{
		/// <summary>
		/// Static initialisers run in textual order, so this folder exists before the key fields
		/// below call Write.
		/// </summary>
		private static readonly string folder = Directory.CreateTempSubdirectory("security-keys").FullName;

		private static string Write(string name, string pem)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, pem);
			return path;
		}

		/// <summary>
		/// P-256 and P-521 are written in the SEC1 EC layout and P-384 in PKCS#8, so both PEM
		/// layouts get loaded. Ed25519 is built with BouncyCastle and wrapped as a PKCS#8 PRIVATE
		/// KEY PEM.
		/// </summary>
		public static readonly string EcdsaP256 = Write("p256", ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem());
		public static readonly string EcdsaP384 = Write("p384", ECDsa.Create(ECCurve.NamedCurves.nistP384).ExportPkcs8PrivateKeyPem());
		public static readonly string EcdsaP521 = Write("p521", ECDsa.Create(ECCurve.NamedCurves.nistP521).ExportECPrivateKeyPem());
		public static readonly string Rsa = Write("rsa", RSA.Create(2048).ExportRSAPrivateKeyPem());
		public static readonly string Ed25519 = Write("ed25519", PemEncoding.WriteString("PRIVATE KEY",
			PrivateKeyInfoFactory.CreatePrivateKeyInfo(new Ed25519PrivateKeyParameters(new SecureRandom())).GetEncoded()));
	}

	/// <summary>
	/// A file server run behind the licence check: the module host from CreateModuleHost takes
	/// each connection accepted on 127.0.0.1, as ServerModuleHost.Accept allows.
	/// </summary>
	public sealed class TestServer : FileServer, IDisposable
	{
		/// <summary>
		/// Port 0 lets the operating system pick a free port, which Listen reads back.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

		public TestServer(params string[] keyFiles)
		{
			Root = Directory.CreateTempSubdirectory("security-root").FullName;
			// With no key files given, the server falls back to the P-256 key.
			foreach (string key in keyFiles.Length == 0 ? new[] { TestKeys.EcdsaP256 } : keyFiles)
				Keys.Add(new SshPrivateKey(key));
			Users.Add("user", "pass", Root);
		}

		public string Root { get; private set; }

		public int Port { get; private set; }

		/// <summary>
		/// Binds SFTP, the shell and tunneling, as the program does, and starts accepting.
		/// </summary>
		public TestServer Listen()
		{
			var host = CreateModuleHost(FileServerProtocol.Sftp, FileServerProtocol.Shell, FileServerProtocol.Tunneling);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(() =>
			{
				try
				{
					// Each accepted socket goes to the module host. The loop ends only when
					// AcceptSocket throws after Dispose stops the listener, and both exception
					// types are swallowed so the background thread exits quietly.
					while (true)
						host.Accept(listener.AcceptSocket());
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			}) { IsBackground = true }.Start();
			return this;
		}

		public ConnectionInfo Connection(string password = "pass", string user = "user")
		{
			return new ConnectionInfo("127.0.0.1", Port, user, new PasswordAuthenticationMethod(user, password));
		}

		/// <summary>
		/// Because the class lists IDisposable again, using blocks and IDisposable casts reach this
		/// method. It stops the listener before the base server is disposed.
		/// </summary>
		public new void Dispose()
		{
			listener.Stop();
			base.Dispose();
			try
			{
				// Deletion can fail while files in the root are still open; that IOException is
				// ignored.
				Directory.Delete(Root, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
