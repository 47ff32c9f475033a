/*
 * Exercises the key primitives under SSH, all in process. Signatures made with each test key and
 * algorithm must verify through a public key rebuilt from the packed blob. Elliptic-curve and
 * Diffie-Hellman agreements must give both sides the same secret.
 */
using System.Numerics;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
	public class KeyTests
	{
		[Theory]
		[InlineData("rsa", "rsa-sha2-256")]
		[InlineData("rsa", "rsa-sha2-512")]
		[InlineData("rsa", "ssh-rsa")]
		[InlineData("p256", "ecdsa-sha2-nistp256")]
		[InlineData("p384", "ecdsa-sha2-nistp384")]
		[InlineData("p521", "ecdsa-sha2-nistp521")]
		[InlineData("ed25519", "ssh-ed25519")]
		public void ASignatureVerifiesWithThePublicKeyFromTheBlobOnlyOverItsData(string key, string algorithm)
		{
			// Maps the short key name from the theory data to a test key file. Any name not
			// matched, here only ed25519, falls through to Ed25519.
			string file = key == "rsa" ? TestKeys.Rsa : key == "p256" ? TestKeys.EcdsaP256 : key == "p384" ? TestKeys.EcdsaP384 : key == "p521" ? TestKeys.EcdsaP521 : TestKeys.Ed25519;
			SshPrivateKey privateKey = new SshPrivateKey(file);
			byte[] data = Encoding.ASCII.GetBytes("exchange hash");
			byte[] signature = privateKey.Sign(data, algorithm, false);
			// The public key is rebuilt from nothing but the blob packed for this algorithm, so
			// the test shows the blob carries all that verification needs.
			SshPublicKey publicKey = new SshPublicKey(privateKey.Pack(algorithm));
			Assert.Equal(privateKey.KeyAlgorithm, publicKey.KeyAlgorithm);
			Assert.True(publicKey.Verify(data, signature, algorithm));
			// The same signature must fail over other data, so Verify cannot just accept anything
			// well formed.
			Assert.False(publicKey.Verify(Encoding.ASCII.GetBytes("other data"), signature, algorithm));
		}

		[Theory]
		[InlineData("1.2.840.10045.3.1.7")]
		[InlineData("1.3.132.0.34")]
		[InlineData("1.3.132.0.35")]
		[InlineData("1.3.132.0.10")]
		[InlineData("1.3.101.110")]
		public void BothEndsOfAnEllipticCurveAgreementReachTheSameSecret(string curve)
		{
			using (AsymmetricKeyAlgorithm server = new AsymmetricKeyAlgorithm())
			using (AsymmetricKeyAlgorithm client = new AsymmetricKeyAlgorithm())
			{
				// Each side makes its own key pair on the same curve. The secrets agree only when
				// each side combines its private key with the other side's public value.
				server.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
				client.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
				Assert.Equal(server.DeriveSharedSecret(client.GetPublicValue()), client.DeriveSharedSecret(server.GetPublicValue()));
			}
		}

		[Fact]
		public void BothEndsOfADiffieHellmanAgreementReachTheSameSecretInASafePrimeGroup()
		{
			DiffieHellmanParameters group = AsymmetricKeyAlgorithm.GetGroup(14);
			// Reads the modulus as unsigned big-endian bytes.
			BigInteger p = new BigInteger(group.P, true, true);
			Assert.Equal(2048, (int)p.GetBitLength());
			// A Fermat check with base 3. Any result other than 1 would prove p composite, so 1
			// marks p as probably prime.
			Assert.Equal(BigInteger.One, BigInteger.ModPow(3, p - 1, p));
			// q = (p - 1) / 2 gets the same base-3 check. If q is prime too, p is a safe prime.
			BigInteger q = (p - 1) / 2;
			Assert.Equal(BigInteger.One, BigInteger.ModPow(3, q - 1, q));
			using (AsymmetricKeyAlgorithm server = new AsymmetricKeyAlgorithm())
			using (AsymmetricKeyAlgorithm client = new AsymmetricKeyAlgorithm())
			{
				server.ImportKey(group);
				client.ImportKey(group);
				Assert.Equal(server.DeriveSharedSecret(client.GetPublicValue()), client.DeriveSharedSecret(server.GetPublicValue()));
				// A one-byte value of 1 is rejected as a peer public value instead of producing a
				// secret.
				Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => server.DeriveSharedSecret(new byte[] { 1 }));
			}
		}
	}
}
