namespace ojexk
{
	/// <summary>
	/// A message with no body; only the type is sent.
	/// </summary>
	internal class cazmz : asvac
	{
		protected override void eroyp(vhwst writer)
		{
		}

		public cazmz()
			: base(airhu.binkn)
		{
		}
	}
}
