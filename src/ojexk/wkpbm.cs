using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class wkpbm : fvbyr
	{
		private String requestType;
		public String ymihp
		{
			get { return requestType; }
		}

		private String argument;
		public String sjhwc
		{
			get { return argument; }
		}

		private bool wantReply;
		public bool lqdfp
		{
			get { return wantReply; }
		}

		private int width;
		public int zjoin
		{
			get { return width; }
		}

		private int height;
		public int atwbh
		{
			get { return height; }
		}

		private int? status;

		/// <summary>
		/// Optional fields are written only when set, so a request carries either an argument or a
		/// status.
		/// </summary>
		public override void ymumz(vhwst writer)
		{
			writer.dwsho(requestType);
			writer.tjvsw(wantReply);

			if (argument != null)
				writer.dwsho(argument);
			if (status != null)
				writer.bqpoz(status.Value);
		}

		public wkpbm(vhwst reader)
			: base(airhu.gkvbf)
		{
			try
			{
				requestType = reader.tqwmj();
				wantReply = reader.qogec();

				switch (requestType)
				{
					case "exec":
					case "subsystem":
						argument = reader.tqwmj();
						break;
					case "pty-req":
						argument = reader.tqwmj();
						this.width = reader.nsdqm();
						this.height = reader.nsdqm();
						break;
					case "window-change":
						this.width = reader.nsdqm();
						this.height = reader.nsdqm();
						// The two remaining dimension values are read and discarded.
						reader.nsdqm();
						reader.nsdqm();
						break;
					// Unknown request types read only the name and the reply flag.
					case "shell":
						break;
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public wkpbm(String requestType, String argument)
			: base(airhu.gkvbf)
		{
			this.requestType = requestType;
			this.argument = argument;
			wantReply = true;
		}

		/// <summary>
		/// Status requests never ask for a reply.
		/// </summary>
		public wkpbm(String requestType, int status)
			: base(airhu.gkvbf)
		{
			this.requestType = requestType;
			wantReply = false;
			this.status = status;
		}
	}
}
