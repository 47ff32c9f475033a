namespace Rebex.Net.Protocols.Ssh.Packets
{
	/// <summary>
	/// Reason codes of SSH_MSG_CHANNEL_OPEN_FAILURE (RFC 4254 §5.1).
	/// </summary>
	internal enum SSH_OPEN_RESULT : uint
	{
		SSH_OPEN_ADMINISTRATIVELY_PROHIBITED = 1,
		SSH_OPEN_CONNECT_FAILED = 2,
		SSH_OPEN_UNKNOWN_CHANNEL_TYPE = 3,
	}
}
