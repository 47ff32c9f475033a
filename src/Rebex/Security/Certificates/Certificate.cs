namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Public key algorithms of a certificate.
	/// </summary>
	public enum KeyAlgorithm
	{
		RSA,
		DSA,
		ECDsa,
	}

	/// <summary>
	/// The X.509 certificate an SSH key may carry. Keys loaded here carry none, so only the
	/// members the host asks of it are declared.
	/// </summary>
	public abstract class Certificate
	{
		public abstract KeyAlgorithm KeyAlgorithm { get; }

		public abstract int GetKeySize();

		public abstract string GetCurveOid();

		public abstract bool HasPrivateKey();
	}
}
