/*
 * Models keyboard-interactive authentication. The info request carries a name, an instruction, a
 * language tag and a list of prompts, each with an echo flag. The info response carries one answer
 * per prompt. Reader constructors parse fields in wire order and turn any failure into a
 * ProtocolError SshException; WriteBody writes the same order back. SingleInfoResponseMessage
 * reuses the response type but always writes a count of one and a single answer.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class UserAuthInfoRequestMessage : SshMessage
	{
		private String name;
		private String instruction;
		private String language;
		private String[] prompts;
		private bool[] echos;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(name);
			writer.WriteString(instruction);
			// Language tag is always written empty, whatever was read.
			writer.WriteString("");
			// prompts and echos must have equal length. The constructor below enforces this, but
			// the reader constructor does not.
			var count = prompts.Length;
			// The count is written before the entries, so a receiver learns how many prompt and
			// flag pairs follow.
			writer.WriteUInt32((uint)count);
			for (int i = 0; i < count; i++)
			{
				var prompt = prompts[i];
				// A null prompt is sent as an empty string.
				if (prompt == null)
					prompt = "";

				writer.WriteString(prompt);
				// echos is indexed by the prompt count, so each echo flag follows its own prompt
				// on the wire.
				writer.WriteBoolean(echos[i]);
			}
		}

		public UserAuthInfoRequestMessage(SshBuffer reader)
			: base(MessageType.UserAuthInfoRequest)
		{
			try
			{
				name = reader.ReadUtf8String();
				instruction = reader.ReadUtf8String();
				language = reader.ReadUtf8String();
				// The count is signed; a negative value makes the array allocation throw
				// OverflowException, which the catch below reports as ProtocolError.
				var count = reader.ReadInt32();
				prompts = new String[count];
				echos = new bool[count];
				// Prompts and echo flags are interleaved on the wire, one string and one boolean
				// per prompt.
				for (int i = 0; i < count; i++)
				{
					prompts[i] = reader.ReadUtf8String();
					echos[i] = reader.ReadBoolean();
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public UserAuthInfoRequestMessage(String name, String instruction, String[] prompts, bool[] echos)
			: base(MessageType.UserAuthInfoRequest)
		{
			this.name = name;
			this.instruction = instruction;
			// Built messages always carry an empty language tag.
			language = "";
			this.prompts = prompts;
			this.echos = echos;

			// The check runs after assignment; null arrays throw NullReferenceException here
			// rather than SshException.
			if (this.prompts.Length != this.echos.Length)
				throw new SshException(false, DisconnectReason.ByApplication, "Number of prompts and echos mismatch.");
		}

		public String Name
		{
			get { return name; }
		}

		public String Instruction
		{
			get { return instruction; }
		}

		public String[] Prompts
		{
			get { return prompts; }
		}

		public bool[] Echos
		{
			get { return echos; }
		}
	}

	internal class UserAuthInfoResponseMessage : SshMessage
	{
		private String[] responses;

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteUInt32((uint)responses.Length);
			for (int i = 0; i < responses.Length; i++)
			{
				// Responses are written in array order, which must match the order of the prompts
				// they answer.
				writer.WriteString(responses[i]);
			}
		}

		/// <summary>
		/// Leaves responses null, so a subclass using this constructor must supply its own
		/// WriteBody, as SingleInfoResponseMessage does.
		/// </summary>
		protected UserAuthInfoResponseMessage()
			: base(MessageType.UserAuthInfoResponse)
		{
		}

		public UserAuthInfoResponseMessage(SshBuffer reader)
			: base(MessageType.UserAuthInfoResponse)
		{
			try
			{
				// A negative count fails at allocation and is reported as ProtocolError by the
				// catch.
				var count = reader.ReadInt32();
				this.responses = new String[count];
				for (int i = 0; i < count; i++)
				{
					responses[i] = reader.ReadUtf8String();
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		/// <summary>
		/// Because of params, a call with "a" and "b" stores two responses, and a call with no
		/// arguments stores an empty array.
		/// </summary>
		public UserAuthInfoResponseMessage(params String[] responses)
			: base(MessageType.UserAuthInfoResponse)
		{
			this.responses = responses;
		}

		public String[] Responses
		{
			get { return responses; }
		}
	}

	/// <summary>
	/// Always sends exactly one response, ignoring the base responses array.
	/// </summary>
	internal class SingleInfoResponseMessage : UserAuthInfoResponseMessage
	{
		private String response;

		protected override void WriteBody(SshBuffer writer)
		{
			// The count is fixed at 1 regardless of the base responses field.
			writer.WriteUInt32(1u);
			writer.WriteString(this.response);
		}

		public SingleInfoResponseMessage(String response)
		{
			this.response = response;
		}
	}
}
