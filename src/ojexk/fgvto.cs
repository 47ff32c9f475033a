using Rebex.Net.Protocols.Ssh;
using System;
using System.Collections.Generic;

namespace ojexk
{
	internal class fgvto : asvac
	{
		private IEnumerable<String> methods; // authentications that can continue
		private bool partialSuccess; // partial success

		protected override void eroyp(vhwst writer)
		{
			writer.hjbnk(methods);
			writer.tjvsw(partialSuccess);
		}

		public fgvto(vhwst reader)
			: base(airhu.qdlre)
		{
			try
			{
				methods = reader.alqsp();
				partialSuccess = reader.qogec();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public fgvto(bool partialSuccess, IEnumerable<String> methods)
			: base(airhu.qdlre)
		{
			// A null list is stored as an empty array, so the writer never receives null.
			if (methods == null)
				this.methods = new String[0];
			else
				this.methods = methods;

			this.partialSuccess = partialSuccess;
		}

		public IEnumerable<String> npewt
		{
			get { return methods; }
		}

		public bool ewqgv
		{
			get { return partialSuccess; }
		}
	}
}
