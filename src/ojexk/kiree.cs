using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class kiree : asvac
	{
		private String algorithm;

		private byte[] keyBlob;

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(this.algorithm);
			writer.ibhyz(this.keyBlob);
		}

		public kiree(vhwst reader)
			: base(airhu.owgct)
		{
			try
			{
				this.algorithm = reader.tqwmj();
				this.keyBlob = reader.gfvoq();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public kiree(String algorithm, byte[] keyBlob)
			: base(airhu.owgct)
		{
			this.algorithm = algorithm;
			this.keyBlob = keyBlob;
		}
	}

	/// <summary>
	/// Uses the same message type as kiree; the two differ only in their payload.
	/// </summary>
	internal class lcbiu : asvac
	{
		private Rebex.Security.Cryptography.ObjectIdentifier mechanism;

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(mechanism.Encode());
		}

		public lcbiu(Rebex.Security.Cryptography.ObjectIdentifier mechanism)
			: base(airhu.owgct)
		{
			this.mechanism = mechanism;
		}

		/// <summary>
		/// Payload is a single encoded mechanism identifier.
		/// </summary>
		public lcbiu(vhwst reader)
			: base(airhu.owgct)
		{
			try
			{
				var data = reader.gfvoq();
				mechanism = Rebex.Security.Cryptography.ObjectIdentifier.Parse(data);
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public Rebex.Security.Cryptography.ObjectIdentifier dunfe
		{
			get { return mechanism; }
		}
	}
}
