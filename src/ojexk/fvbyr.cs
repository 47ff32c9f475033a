namespace ojexk
{
	/// <summary>
	/// Base for messages that carry a type and serialize themselves through ymumz.
	/// </summary>
	internal abstract class fvbyr
	{
		private readonly airhu messageType;

		public abstract void ymumz(vhwst writer);

		public airhu fjhvx
		{
			get { return messageType; }
		}

		public fvbyr(airhu messageType)
		{
			this.messageType = messageType;
		}
	}
}
