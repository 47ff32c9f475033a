using System;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class nrful : asvac
	{
		private String name;
		private String instruction;
		private String language;
		private String[] prompts;
		private bool[] echos;

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(name);
			writer.dwsho(instruction);
			// Language tag is always written empty, whatever was read.
			writer.dwsho("");
			// prompts and echos must have equal length. The constructor below enforces this, but
			// the reader constructor does not.
			var count = prompts.Length;
			writer.ttkzd((uint)count);
			for (int i = 0; i < count; i++)
			{
				var prompt = prompts[i];
				// A null prompt is sent as an empty string.
				if (prompt == null)
					prompt = "";

				writer.dwsho(prompt);
				writer.tjvsw(echos[i]);
			}
		}

		public nrful(vhwst reader)
			: base(airhu.owgct)
		{
			try
			{
				name = reader.tqwmj();
				instruction = reader.tqwmj();
				language = reader.tqwmj();
				var count = reader.nsdqm();
				prompts = new String[count];
				echos = new bool[count];
				for (int i = 0; i < count; i++)
				{
					prompts[i] = reader.tqwmj();
					echos[i] = reader.qogec();
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public nrful(String name, String instruction, String[] prompts, bool[] echos)
			: base(airhu.owgct)
		{
			this.name = name;
			this.instruction = instruction;
			language = "";
			this.prompts = prompts;
			this.echos = echos;

			if (this.prompts.Length != this.echos.Length)
				throw new SshException(false, lelbs.rzfur, "Number of prompts and echos mismatch.");
		}

		public String mozrw
		{
			get { return name; }
		}

		public String mpdtr
		{
			get { return instruction; }
		}

		public String[] xlhgi
		{
			get { return prompts; }
		}

		public bool[] qthqa
		{
			get { return echos; }
		}
	}

	internal class egxoz : asvac
	{
		private String[] responses;

		protected override void eroyp(vhwst writer)
		{
			writer.ttkzd((uint)responses.Length);
			for (int i = 0; i < responses.Length; i++)
			{
				writer.dwsho(responses[i]);
			}
		}

		protected egxoz()
			: base(airhu.squxj)
		{
		}

		public egxoz(vhwst reader)
			: base(airhu.squxj)
		{
			try
			{
				var count = reader.nsdqm();
				this.responses = new String[count];
				for (int i = 0; i < count; i++)
				{
					responses[i] = reader.tqwmj();
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public egxoz(params String[] responses)
			: base(airhu.squxj)
		{
			this.responses = responses;
		}

		public String[] jcrho
		{
			get { return responses; }
		}
	}

	/// <summary>
	/// Always sends exactly one response, ignoring the base responses array.
	/// </summary>
	internal class bprmr : egxoz
	{
		private String response;

		protected override void eroyp(vhwst writer)
		{
			writer.ttkzd(1u);
			writer.dwsho(this.response);
		}

		public bprmr(String response)
		{
			this.response = response;
		}
	}
}
