using System;

namespace Rebex
{
	public interface ILogWriter
	{
		LogLevel Level { get; set; }

		/// <summary>
		/// objectId is 0 from ServerModuleHost and the session id from SshSubsystemParameters.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message);

		/// <summary>
		/// Same entry with a slice of bytes attached, given by offset and length.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
	}
}
