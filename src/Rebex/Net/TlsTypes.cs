/*
 * Declares empty types in several namespaces. They have no members, so code can name them in
 * signatures and fields but cannot call anything on them.
 */
namespace Rebex.Net
{
	// Socket and TLS types that only the signatures in merged.cs and sources.cs name.
	internal class ISocketFactory { }
	internal class SocketInformation { }
	internal class SocketSelectMode { }
	internal class SocketState { }
	/// <summary>
	/// These enums declare no members, so the only value they hold is the default 0.
	/// </summary>
	internal enum SshChannelExtendedDataMode { }
	internal class SshFingerprint { }
	internal enum SshOptions { }
	internal class TlsCertificateAcceptance { }
	internal class TlsCipher { }
	internal class TlsCompressionMethod { }
	internal class TlsConnectionEnd { }
	internal class TlsParameters { }
	internal class TlsSession { }
	internal class TlsVersion { }
}

namespace Rebex.Net.Tls13
{
	internal class StandardCipherSuite { }
}

namespace Rebex.Security.Authentication
{
	internal class ChannelBinding { }
	internal class ChannelBindingType { }
}

namespace Rebex.Security.Certificates
{
	internal class CertificateChain { }
	internal class DistinguishedName { }
}

namespace Rebex.Security.Cryptography
{
	internal class KeyMaterialDeriver { }
}

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class AlgorithmIdentifier { }
	internal class PrivateKeyInfo { }
	internal class PublicKeyInfo { }
}
