namespace ojexk
{
	/// <summary>
	/// Base for messages that carry a type and serialize themselves through Write.
	/// </summary>
	internal abstract class ChannelPayload
	{
		private readonly MessageType messageType;

		public abstract void Write(SshBuffer writer);

		public MessageType MessageType
		{
			get { return messageType; }
		}

		public ChannelPayload(MessageType messageType)
		{
			this.messageType = messageType;
		}
	}
}
