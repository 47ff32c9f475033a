/*
 * Drives a local server through SSH.NET clients and checks which credentials it accepts:
 * passwords, keyboard-interactive answers, public keys chosen by an Authentication handler, an
 * attempt limit, and a PreAuthentication handler that narrows the offered methods while a banner
 * is still sent. Connects is the shared probe. It turns a login into true or false, so each test
 * can set a good and a bad credential against one listening server.
 */
using System;
using Rebex.Net.Servers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Security.Tests
{
	public class AuthenticationTests
	{
		/// <summary>
		/// Tries the given methods in order and reports whether the client ended up connected. Only
		/// an authentication refusal becomes false, so any other SSH failure still throws out of
		/// this method, and FailedAttemptsCountAgainstTheLimit relies on that.
		/// </summary>
		private static bool Connects(TestServer server, params AuthenticationMethod[] methods)
		{
			using (SshClient client = new SshClient(new ConnectionInfo("127.0.0.1", server.Port, "user", methods)))
			{
				try
				{
					client.Connect();
					return client.IsConnected;
				}
				catch (SshAuthenticationException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Every prompt in a round gets the same answer, so one instance stands for one guess.
		/// </summary>
		private static KeyboardInteractiveAuthenticationMethod Interactive(string answer)
		{
			KeyboardInteractiveAuthenticationMethod method = new KeyboardInteractiveAuthenticationMethod("user");
			method.AuthenticationPrompt += (sender, e) =>
			{
				foreach (AuthenticationPrompt prompt in e.Prompts)
					prompt.Response = answer;
			};
			return method;
		}

		[Fact]
		public void PasswordFromUsersLogsInAndAWrongOneIsRefused()
		{
			using (TestServer server = new TestServer().Listen())
			{
				Assert.True(Connects(server, new PasswordAuthenticationMethod("user", "pass")));
				Assert.False(Connects(server, new PasswordAuthenticationMethod("user", "wrong")));
			}
		}

		[Fact]
		public void KeyboardInteractiveLogsInEvenAfterAMistypedAnswer()
		{
			using (TestServer server = new TestServer().Listen())
			{
				Assert.True(Connects(server, Interactive("pass")));
				// The first method's wrong answer is refused and the client goes on to the second
				// method on the same connection, which shows that a failed round does not end the
				// session.
				Assert.True(Connects(server, Interactive("wrong"), Interactive("pass")));
			}
		}

		[Fact]
		public void PublicKeyAcceptedByTheAuthenticationHandlerLogsIn()
		{
			using (TestServer server = new TestServer().Listen())
			{
				// Blob of the ECDSA key packed for its algorithm. The handler compares the offered
				// public key against it byte for byte, so the RSA key below cannot match.
				byte[] expected = new Rebex.Net.SshPrivateKey(TestKeys.EcdsaP256).Pack("ecdsa-sha2-nistp256");
				server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.PublicKey;
				server.Authentication += (sender, e) =>
				{
					// A null key is skipped, so only an exact key match reaches Accept. An attempt
					// the handler leaves unaccepted is refused, as the RSA assertion shows.
					if (e.Key != null && e.Key.GetPublicKey().AsSpan().SequenceEqual(expected))
						e.Accept(e.Users["user"]);
				};
				Assert.True(Connects(server, new PrivateKeyAuthenticationMethod("user", new PrivateKeyFile(TestKeys.EcdsaP256))));
				Assert.False(Connects(server, new PrivateKeyAuthenticationMethod("user", new PrivateKeyFile(TestKeys.Rsa))));
			}
		}

		[Fact]
		public void FailedAttemptsCountAgainstTheLimit()
		{
			using (TestServer server = new TestServer().Listen())
			{
				server.Settings.MaxAuthenticationAttempts = 3;
				// With a limit of 3, two wrong passwords and the right one all fit.
				Assert.True(Connects(server, new PasswordAuthenticationMethod("user", "a"), new PasswordAuthenticationMethod("user", "b"), new PasswordAuthenticationMethod("user", "pass")));
				server.Settings.MaxAuthenticationAttempts = 2;
				// With a limit of 2, the third attempt is past the limit. The failure is not the
				// plain refusal Connects turns into false, so it escapes as an SshException.
				Assert.ThrowsAny<SshException>(() => Connects(server, new PasswordAuthenticationMethod("user", "a"), new PasswordAuthenticationMethod("user", "b"), new PasswordAuthenticationMethod("user", "pass")));
			}
		}

		[Fact]
		public void PreAuthenticationNarrowsTheMethodsAndTheBannerIsSent()
		{
			using (TestServer server = new TestServer().Listen())
			{
				server.Settings.Banner = "Authorized use only.";
				server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.Password | AuthenticationMethods.PublicKey;
				// Only public key is left for this session, so the password the client offers is
				// never listed, and the refusal message ends with the methods that remain.
				server.PreAuthentication += (sender, e) => e.Accept(AuthenticationMethods.PublicKey);
				ConnectionInfo connection = server.Connection();
				string banner = null;
				connection.AuthenticationBanner += (sender, e) => banner = e.BannerMessage;
				using (SshClient client = new SshClient(connection))
				{
					SshAuthenticationException refused = Assert.Throws<SshAuthenticationException>(() => client.Connect());
					Assert.EndsWith("(publickey).", refused.Message);
				}
				// The banner reaches the client even though authentication fails, and it arrives
				// with a newline after the configured text.
				Assert.Equal("Authorized use only.\n", banner);
			}
		}
	}
}
