/*
 * Builds and parses SSH user authentication requests for the none, password, publickey,
 * keyboard-interactive, gssapi-keyex and gssapi-with-mic methods. Each constructor fills the
 * fields for one method. WriteBody serializes the user name, service name and method-specific
 * fields, and the parsing constructor reads them back in the same order. Fields belonging to other
 * methods stay null, and any parse failure surfaces as an SshException with ProtocolError.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Security.Cryptography;

namespace ojexk
{
	internal class UserAuthRequestMessage : SshMessage
	{
		private String userName; // user name
		private String serviceName; // service name
		private String authMethod; // auth type

		private String password; // password (password only)
		/// <summary>
		/// No building constructor sets this; it is filled only when a parsed password request
		/// carries the change flag.
		/// </summary>
		private String newPassword; // new password (password only)

		private String[] responses; // responses (keyboard-interactive only)

		private String keyAlgorithm; // key algorithm (public key only)
		private byte[] keyBlob; // key blob (public key only)
		private byte[] signature; // signature (public key only)

		private ObjectIdentifier[] mechanisms; // mechanisms (gssapi-with-mic only)

		private byte[] mechanismData; // mechanism-specific data (gssapi-keyex only)

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteString(userName);
			writer.WriteString(serviceName);

			// Each case writes the method name itself because the default branch writes "none" for
			// any unrecognized method.
			switch (authMethod)
			{
				case "password":
					writer.WriteString(authMethod);
					// The flag precedes the old password and says whether a new one follows,
					// matching the read order in the parsing constructor.
					writer.WriteBoolean(newPassword != null);
					writer.WriteString(password);
					if (newPassword != null)
						writer.WriteString(newPassword);

					break;
				case "publickey":
					writer.WriteString(authMethod);
					// A null signature writes false and omits the signature field, giving a
					// request without a signature.
					writer.WriteBoolean(signature != null);
					writer.WriteString(keyAlgorithm);
					writer.WriteByteString(keyBlob);
					if (signature != null)
						writer.WriteByteString(signature);

					break;
				case "keyboard-interactive":
					writer.WriteString(authMethod);
					// An empty string is written before the responses, which are emitted as a name
					// list.
					writer.WriteString("");
					writer.WriteNameList(responses);
					break;
				case "gssapi-keyex":
					writer.WriteString(authMethod);
					writer.WriteByteString(mechanismData);
					break;
				case "gssapi-with-mic":
					writer.WriteString(authMethod);
					// The count is written first, then each mechanism's encoded identifier as a
					// byte string; mechanisms must be non-null here.
					writer.WriteInt32(mechanisms.Length);
					foreach (var mechanism in mechanisms)
						writer.WriteByteString(mechanism.Encode());
					break;
				default:
					writer.WriteString("none");
					break;
			}
		}

		public UserAuthRequestMessage(String userName, String serviceName)
			: base(MessageType.UserAuthRequest)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "none";
		}

		public static UserAuthRequestMessage CreateGssApiWithMic(String userName, String serviceName, ObjectIdentifier[] mechanisms)
		{
			// Starts from the none constructor, then the initializer overrides the method name and
			// sets the mechanisms.
			return new UserAuthRequestMessage(userName, serviceName) { authMethod = "gssapi-with-mic", mechanisms = mechanisms };
		}

		public UserAuthRequestMessage(String userName, String serviceName, String password)
			: base(MessageType.UserAuthRequest)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "password";
			this.password = password;
		}

		public UserAuthRequestMessage(String userName, String serviceName, byte[] mechanismData)
			: base(MessageType.UserAuthRequest)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "gssapi-keyex";
			this.mechanismData = mechanismData;
		}

		public UserAuthRequestMessage(String userName, String serviceName, String[] responses)
			: base(MessageType.UserAuthRequest)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "keyboard-interactive";
			this.responses = responses;
		}

		public UserAuthRequestMessage(String userName, String serviceName, String keyAlgorithm, byte[] keyBlob, byte[] signature)
			: base(MessageType.UserAuthRequest)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "publickey";
			this.keyAlgorithm = keyAlgorithm;
			this.keyBlob = keyBlob;
			this.signature = signature;
		}

		public UserAuthRequestMessage(SshBuffer reader)
			: base(MessageType.UserAuthRequest)
		{
			try
			{
				this.userName = reader.ReadUtf8String();
				this.serviceName = reader.ReadUtf8String();
				this.authMethod = reader.ReadUtf8String();

				// The none and keyboard-interactive methods, and unknown methods, read nothing
				// after the method name.
				switch (this.authMethod)
				{
					case "password":
						var hasNewPassword = reader.ReadBoolean();
						this.password = reader.ReadUtf8String();
						if (hasNewPassword)
							this.newPassword = reader.ReadUtf8String();
						break;
					case "publickey":
						var hasSignature = reader.ReadBoolean();
						this.keyAlgorithm = reader.ReadUtf8String();
						this.keyBlob = reader.ReadByteString();
						if (hasSignature)
							this.signature = reader.ReadByteString();
						break;
					case "gssapi-keyex":
						this.mechanismData = reader.ReadByteString();
						break;
					case "gssapi-with-mic":
						var count = reader.ReadInt32();
						// Caps the mechanism count at 255; a negative count makes the array
						// allocation throw instead. Both errors are caught below and rewrapped as
						// the generic parse error.
						if (count > 255)
							throw new SshException(false, DisconnectReason.ProtocolError, "Too many mechanisms.");

						this.mechanisms = new ObjectIdentifier[count];
						for (int i = 0; i < count; i++)
						{
							var data = reader.ReadByteString();
							this.mechanisms[i] = ObjectIdentifier.Parse(data);
						}
						break;
				}
			}
			catch (Exception e)
			{
				// Any failure, including an SshException thrown above, becomes a ProtocolError
				// whose inner exception keeps the cause.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
			}
		}

		public String UserName
		{
			get { return userName; }
		}

		public String ServiceName
		{
			get { return serviceName; }
		}

		public String Method
		{
			get { return authMethod; }
		}

		public String Password
		{
			get { return password; }
		}

		public String NewPassword
		{
			get { return newPassword; }
		}

		public String KeyAlgorithm
		{
			get { return keyAlgorithm; }
		}

		public byte[] KeyBlob
		{
			get { return keyBlob; }
		}

		public byte[] Signature
		{
			get { return signature; }
		}

		public byte[] MechanismData
		{
			get { return mechanismData; }
		}

		/// <summary>
		/// Null unless the request used gssapi-with-mic.
		/// </summary>
		public System.Collections.Generic.IEnumerable<ObjectIdentifier> Mechanisms
		{
			get { return mechanisms; }
		}
	}
}
