using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class vwnja : asvac
	{
		private byte[] token;

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(token);
		}

		public vwnja(byte[] token)
			: base(airhu.squxj)
		{
			this.token = token;
		}

		public vwnja(vhwst reader)
			: base(airhu.squxj)
		{
			try
			{
				token = reader.gfvoq();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public byte[] azifg
		{
			get { return token; }
		}
	}

	/// <summary>
	/// Same layout as vwnja but with a different message type.
	/// </summary>
	internal class wehmu : asvac
	{
		private byte[] token;

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(token);
		}

		public wehmu(byte[] token)
			: base(airhu.foazz)
		{
			this.token = token;
		}

		public wehmu(vhwst reader)
			: base(airhu.foazz)
		{
			try
			{
				token = reader.gfvoq();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public byte[] uicsq
		{
			get { return token; }
		}
	}
}
