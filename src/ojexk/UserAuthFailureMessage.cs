/*
 * Represents the authentication failure reply: the methods that can still continue, plus a
 * partial-success flag. It is either parsed from a buffer or built by the caller. In both cases it
 * is written as a name-list followed by a boolean, in the same order it is read.
 */
using Rebex.Net.Protocols.Ssh;
using System;
using System.Collections.Generic;

namespace ojexk
{
	internal class UserAuthFailureMessage : SshMessage
	{
		private IEnumerable<String> methods; // authentications that can continue
		private bool partialSuccess; // partial success

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteNameList(methods);
			writer.WriteBoolean(partialSuccess);
		}

		public UserAuthFailureMessage(SshBuffer reader)
			: base(MessageType.UserAuthFailure)
		{
			try
			{
				// The name-list must be read before the boolean; the wire order is fixed and
				// reading the other way round would misparse both fields.
				methods = reader.ReadNameList();
				partialSuccess = reader.ReadBoolean();
			}
			catch (Exception e)
			{
				// Any read failure is reported as a ProtocolError SshException wrapping the
				// original exception.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public UserAuthFailureMessage(bool partialSuccess, IEnumerable<String> methods)
			: base(MessageType.UserAuthFailure)
		{
			// A null list is stored as an empty array, so the writer never receives null.
			if (methods == null)
				this.methods = new String[0];
			else
				this.methods = methods;

			this.partialSuccess = partialSuccess;
		}

		public IEnumerable<String> Methods
		{
			get { return methods; }
		}

		public bool PartialSuccess
		{
			get { return partialSuccess; }
		}
	}
}
