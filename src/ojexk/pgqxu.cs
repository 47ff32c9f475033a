using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class pgqxu : asvac
	{
		private String message;

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(this.message);
			// Writes an empty language tag.
			writer.dwsho("");
		}

		public pgqxu(vhwst reader)
			: base(airhu.pnnod)
		{
			try
			{
				this.message = reader.tqwmj();
				reader.tqwmj();// language tag, not used
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public pgqxu(String message)
			: base(airhu.pnnod)
		{
			this.message = message;
		}

		public String ailjr
		{
			get { return message; }
		}
	}
}
