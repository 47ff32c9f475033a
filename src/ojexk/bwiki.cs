using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Security.Cryptography;

namespace ojexk
{
	internal class bwiki : asvac
	{
		private String userName; // user name
		private String serviceName; // service name
		private String authMethod; // auth type

		private String password; // password (password only)
		private String newPassword; // new password (password only)

		private String[] responses; // responses (keyboard-interactive only)

		private String keyAlgorithm; // key algorithm (public key only)
		private byte[] keyBlob; // key blob (public key only)
		private byte[] signature; // signature (public key only)

		private ObjectIdentifier[] mechanisms; // mechanisms (gssapi-with-mic only)

		private byte[] mechanismData; // mechanism-specific data (gssapi-keyex only)

		/// <summary>
		/// Writes the fields in the order the reader constructor parses them. Any unknown method is
		/// written as "none".
		/// </summary>
		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(userName);
			writer.dwsho(serviceName);

			switch (authMethod)
			{
				case "password":
					writer.dwsho(authMethod);
					// The flag is written before the password, matching the read order.
					writer.tjvsw(newPassword != null);
					writer.dwsho(password);
					if (newPassword != null)
						writer.dwsho(newPassword);

					break;
				case "publickey":
					writer.dwsho(authMethod);
					// The flag tells whether a signature follows. False makes this a key query
					// without a signature.
					writer.tjvsw(signature != null);
					writer.dwsho(keyAlgorithm);
					writer.ibhyz(keyBlob);
					if (signature != null)
						writer.ibhyz(signature);

					break;
				case "keyboard-interactive":
					writer.dwsho(authMethod);
					// Writes an empty language tag, then the responses list.
					writer.dwsho("");
					writer.hjbnk(responses);
					break;
				case "gssapi-keyex":
					writer.dwsho(authMethod);
					writer.ibhyz(mechanismData);
					break;
				case "gssapi-with-mic":
					writer.dwsho(authMethod);
					writer.bqpoz(mechanisms.Length);
					foreach (var mechanism in mechanisms)
						writer.ibhyz(mechanism.Encode());
					break;
				default:
					writer.dwsho("none");
					break;
			}
		}

		public bwiki(String userName, String serviceName)
			: base(airhu.gqcpi)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "none";
		}

		/// <summary>
		/// Factory method, because its parameter list would clash with the other constructors'
		/// overloads.
		/// </summary>
		public static bwiki ososi(String userName, String serviceName, ObjectIdentifier[] mechanisms)
		{
			return new bwiki(userName, serviceName) { authMethod = "gssapi-with-mic", mechanisms = mechanisms };
		}

		public bwiki(String userName, String serviceName, String password)
			: base(airhu.gqcpi)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "password";
			this.password = password;
		}

		public bwiki(String userName, String serviceName, byte[] mechanismData)
			: base(airhu.gqcpi)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "gssapi-keyex";
			this.mechanismData = mechanismData;
		}

		public bwiki(String userName, String serviceName, String[] responses)
			: base(airhu.gqcpi)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "keyboard-interactive";
			this.responses = responses;
		}

		public bwiki(String userName, String serviceName, String keyAlgorithm, byte[] keyBlob, byte[] signature)
			: base(airhu.gqcpi)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.authMethod = "publickey";
			this.keyAlgorithm = keyAlgorithm;
			this.keyBlob = keyBlob;
			this.signature = signature;
		}

		/// <summary>
		/// Any parse failure, including a truncated packet, is rethrown as a non-public
		/// SshException. Unknown methods leave only the three common fields set.
		/// </summary>
		public bwiki(vhwst reader)
			: base(airhu.gqcpi)
		{
			try
			{
				this.userName = reader.tqwmj();
				this.serviceName = reader.tqwmj();
				this.authMethod = reader.tqwmj();

				switch (this.authMethod)
				{
					case "password":
						var hasNewPassword = reader.qogec();
						this.password = reader.tqwmj();
						if (hasNewPassword)
							this.newPassword = reader.tqwmj();
						break;
					case "publickey":
						var hasSignature = reader.qogec();
						this.keyAlgorithm = reader.tqwmj();
						this.keyBlob = reader.gfvoq();
						if (hasSignature)
							this.signature = reader.gfvoq();
						break;
					case "gssapi-keyex":
						this.mechanismData = reader.gfvoq();
						break;
					case "gssapi-with-mic":
						var count = reader.nsdqm();
						// Limits allocation from a count supplied by the peer.
						if (count > 255)
							throw new SshException(false, lelbs.khpaw, "Too many mechanisms.");

						this.mechanisms = new ObjectIdentifier[count];
						for (int i = 0; i < count; i++)
						{
							var data = reader.gfvoq();
							this.mechanisms[i] = ObjectIdentifier.Parse(data);
						}
						break;
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public String rrvqs
		{
			get { return userName; }
		}

		public String zepmf
		{
			get { return serviceName; }
		}

		public String fdfha
		{
			get { return authMethod; }
		}

		public String onbma
		{
			get { return password; }
		}

		public String vwoyd
		{
			get { return newPassword; }
		}

		public String xjadl
		{
			get { return keyAlgorithm; }
		}

		public byte[] jjwfj
		{
			get { return keyBlob; }
		}

		public byte[] llhfn
		{
			get { return signature; }
		}

		public byte[] lzfab
		{
			get { return mechanismData; }
		}

		public System.Collections.Generic.IEnumerable<ObjectIdentifier> zsscp
		{
			get { return mechanisms; }
		}
	}
}
