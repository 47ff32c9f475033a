/*
 * Checks SSH port forwarding through the server in both directions, and the TunnelRequested
 * handler that can veto each kind of tunnel. EchoServer is the far end of every tunnel. It listens
 * on loopback on a system-chosen port and prefixes whatever it receives with "echo:", so a reply
 * proves the bytes went out and came back. Exchange pushes one short text through a forwarded port
 * and reads one reply. It returns null when the tunnel closes, which is how the tests see a
 * refusal.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rebex.Net.Servers;
using Renci.SshNet;
using Xunit;

namespace Security.Tests
{
	public class ForwardingTests
	{
		/// <summary>
		/// A loopback server that answers each line with "echo:" and the line.
		/// </summary>
		private sealed class EchoServer : IDisposable
		{
			/// <summary>
			/// Port 0 lets the system pick a free port, which Port reads back once the listener has
			/// started.
			/// </summary>
			private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

			public EchoServer()
			{
				listener.Start();
				// The accept loop runs on a background thread. Dispose stops the listener, which
				// makes AcceptSocket throw a SocketException, and that ends the loop quietly.
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							Socket socket = listener.AcceptSocket();
							// One thread per connection answers each received chunk on its own
							// until the peer closes and Receive returns 0. A short single write
							// therefore comes back as one reply.
							new Thread(() =>
							{
								byte[] buffer = new byte[1024];
								int n;
								while ((n = socket.Receive(buffer)) > 0)
									socket.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, n)));
								socket.Close();
							}) { IsBackground = true }.Start();
						}
					}
					catch (SocketException)
					{
					}
				}) { IsBackground = true }.Start();
			}

			public int Port
			{
				get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
			}

			public void Dispose()
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// Sends a line through the port and returns the answer, or null when the connection is
		/// closed without one.
		/// </summary>
		private static string Exchange(uint port, string text)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", (int)port))
			{
				NetworkStream stream = client.GetStream();
				// After five seconds a silent but open tunnel raises an IOException, which yields
				// null instead of a hang.
				stream.ReadTimeout = 5000;
				stream.Write(Encoding.ASCII.GetBytes(text));
				byte[] buffer = new byte[100];
				try
				{
					// Reads one chunk only. The echo of a short text fits the 100 bytes, and 0
					// bytes means the tunnel was closed without a reply.
					int n = stream.Read(buffer, 0, buffer.Length);
					return n == 0 ? null : Encoding.ASCII.GetString(buffer, 0, n);
				}
				catch (System.IO.IOException)
				{
					return null;
				}
			}
		}

		[Fact]
		public void LocalForwardingCarriesBytesBothWays()
		{
			using (EchoServer echo = new EchoServer())
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				client.Connect();
				// Local port 0: the client binds a free port and reports it in BoundPort after
				// Start.
				ForwardedPortLocal forward = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)echo.Port);
				client.AddForwardedPort(forward);
				forward.Start();
				Assert.Equal("echo:hello", Exchange(forward.BoundPort, "hello"));
			}
		}

		[Fact]
		public void RemoteForwardingOnAPortTheServerChoosesCarriesBytesBack()
		{
			using (EchoServer echo = new EchoServer())
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				// Turns on remote forwarding on the server, which the ForwardedPortRemote below
				// uses.
				server.Settings.EnableReverseTunneling = true;
				client.Connect();
				ForwardedPortRemote forward = new ForwardedPortRemote(IPAddress.Loopback, 0, IPAddress.Loopback, (uint)echo.Port);
				client.AddForwardedPort(forward);
				forward.Start();
				// The forward asked for port 0, so the port the server chose has to be reported
				// back rather than left at 0.
				Assert.NotEqual(0u, forward.BoundPort);
				Assert.Equal("echo:back", Exchange(forward.BoundPort, "back"));
			}
		}

		[Fact]
		public void TunnelRequestedRefusesEachKind()
		{
			using (EchoServer echo = new EchoServer())
			using (TestServer server = new TestServer().Listen())
			using (SshClient client = new SshClient(server.Connection()))
			{
				server.Settings.EnableReverseTunneling = true;
				// The handler reads refused each time it runs. Changing the variable between steps
				// therefore refuses a different kind of tunnel without subscribing again.
				TunnelRequestType refused = TunnelRequestType.OutgoingTunnel;
				server.TunnelRequested += (sender, e) => e.Accept = e.Type != refused;
				client.Connect();

				ForwardedPortLocal local = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)echo.Port);
				client.AddForwardedPort(local);
				local.Start();
				// The local port still binds, but the server refuses the outgoing channel, so the
				// connection closes with no echo.
				Assert.Null(Exchange(local.BoundPort, "no"));

				refused = TunnelRequestType.IncomingTunnel;
				ForwardedPortRemote incoming = new ForwardedPortRemote(IPAddress.Loopback, 0, IPAddress.Loopback, (uint)echo.Port);
				client.AddForwardedPort(incoming);
				incoming.Start();
				// The server still listens for this forward, but refuses to carry the incoming
				// connection back, so again there is no reply.
				Assert.Null(Exchange(incoming.BoundPort, "no"));

				refused = TunnelRequestType.StartListening;
				ForwardedPortRemote listening = new ForwardedPortRemote(IPAddress.Loopback, 0, IPAddress.Loopback, (uint)echo.Port);
				client.AddForwardedPort(listening);
				// When StartListening is refused, the listen request itself fails, so Start
				// throws.
				Assert.ThrowsAny<Exception>(() => listening.Start());
			}
		}
	}
}
