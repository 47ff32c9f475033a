/*
 * Carries an SSH disconnect reason and two flags, IsPublic and IsSafe, alongside the usual message
 * and inner exception. Every constructor funnels into the four-argument one. isSafe is set only by
 * the wrapping constructor and the constructor that takes it as a parameter, and stays false
 * otherwise.
 */
using System;
using System.Reflection;
using ojexk;

namespace Rebex.Net.Protocols.Ssh
{
	/// <summary>
	/// An exception thrown when SSH server detects a problem.
	/// </summary>
	[Obfuscation(Exclude = true)]
	internal class SshException : Exception
	{
		private readonly bool isPublic;
		public bool IsPublic
		{
			get { return isPublic; }
		}

		private readonly bool isSafe;
		public bool IsSafe
		{
			get { return isSafe; }
		}

		private readonly DisconnectReason reason;
		public DisconnectReason Reason
		{
			get { return reason; }
		}

		/// <summary>
		/// Wraps an existing SshException, keeping its flags, reason and message and storing the
		/// original as the inner exception.
		/// </summary>
		public SshException(SshException innerException)
			: this(innerException.isPublic, innerException.reason, innerException.Message, innerException)
		{
			this.isSafe = innerException.IsSafe;
		}

		public SshException(bool isPublic, DisconnectReason reason, String message)
			: this(isPublic, reason, message, null)
		{
		}

		public SshException(bool isPublic, bool isSafe, DisconnectReason reason, String message)
			: this(isPublic, reason, message, null)
		{
			this.isSafe = isSafe;
		}

		public SshException(bool isPublic, DisconnectReason reason, String message, Exception innerException)
			: base(message, innerException)
		{
			this.isPublic = isPublic;
			this.reason = reason;
		}
	}
}
