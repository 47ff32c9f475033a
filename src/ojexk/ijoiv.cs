namespace ojexk
{
	internal class ijoiv : fvbyr
	{
		private readonly uint recipientChannel;

		public override void ymumz(vhwst writer)
		{
			writer.ttkzd(recipientChannel);
		}

		public ijoiv(uint recipientChannel)
			: base(airhu.qwjut)
		{
			this.recipientChannel = recipientChannel;
		}
	}
}
