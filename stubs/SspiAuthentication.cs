// Stand-in for Windows SSPI (Kerberos and NTLM through secur32.dll), which does not exist on this
// platform. GSSAPI authentication is offered only on Windows, so nothing here is reached; the
// constructor refuses like any other unsupported platform feature.
using System;

namespace Rebex.Security.Authentication
{
	internal enum SspiCredentialUsage
	{
		Inbound,
		Outbound,
	}

	internal enum SspiDataRepresentation
	{
		Native,
		Network,
	}

	[Flags]
	internal enum SspiRequirements
	{
		None = 0,
		MutualAuthentication = 1,
		Confidentiality = 2,
		Integrity = 4,
	}

	internal class SspiException : Exception
	{
		public SspiException(string message)
			: base(message)
		{
		}
	}

	internal class SspiAuthentication : IDisposable
	{
		public SspiAuthentication(string package, SspiCredentialUsage usage, SspiDataRepresentation representation, string targetName,
			SspiRequirements requirements, object credentials, object userName, object password)
		{
			throw new PlatformNotSupportedException("SSPI is only available on Windows.");
		}

		public byte[] GetNextMessage(byte[] input, out bool complete)
		{
			throw new PlatformNotSupportedException("SSPI is only available on Windows.");
		}

		public bool VerifySignature(byte[] signature, byte[] data)
		{
			throw new PlatformNotSupportedException("SSPI is only available on Windows.");
		}

		public byte[] MakeSignature(byte[] data)
		{
			throw new PlatformNotSupportedException("SSPI is only available on Windows.");
		}

		public IntPtr GetContextHandle()
		{
			throw new PlatformNotSupportedException("SSPI is only available on Windows.");
		}

		public void Dispose()
		{
		}
	}
}
