using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class yrstu : asvac
	{
		private String requestName; // request name
		public String zutfd
		{
			get { return requestName; }
		}

		private bool wantReply; // want reply
		public bool mwepr
		{
			get { return wantReply; }
		}

		private byte[] data; // request-specific data

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(this.requestName);
			writer.tjvsw(this.wantReply);
			// Written raw with no length prefix; data holds the rest of the packet.
			writer.lolxh(data);
		}

		/// <summary>
		/// Returns a fresh reader over the request-specific bytes for parsing them per request
		/// type.
		/// </summary>
		public vhwst nrrex()
		{
			return new vhwst(data);
		}

		public yrstu(vhwst reader)
			: base(airhu.lfgap)
		{
			try
			{
				this.requestName = reader.tqwmj();
				this.wantReply = reader.qogec();
				this.data = reader.xgwxu();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}
	}

	internal class qwowq : asvac
	{
		protected override void eroyp(vhwst writer)
		{
		}

		public qwowq()
			: base(airhu.pjamx)
		{
		}
	}

	internal class ntmjn : asvac
	{
		private int? port;
		public int? usjmw
		{
			get { return port; }
		}

		protected override void eroyp(vhwst writer)
		{
			// Writes the port only when one was given; otherwise the body is empty.
			if (port != null)
				writer.bqpoz(port.Value);
		}

		public ntmjn(int port)
			: base(airhu.lgllg)
		{
			this.port = port;
		}

		public ntmjn()
			: base(airhu.lgllg)
		{
		}
	}
}
