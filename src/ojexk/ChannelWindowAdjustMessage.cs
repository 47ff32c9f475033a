namespace ojexk
{
	internal class ChannelWindowAdjustMessage : ChannelPayload
	{
		private readonly uint recipientChannel;

		public override void Write(SshBuffer writer)
		{
			writer.WriteUInt32(recipientChannel);
		}

		public ChannelWindowAdjustMessage(uint recipientChannel)
			: base(MessageType.ChannelWindowAdjust)
		{
			this.recipientChannel = recipientChannel;
		}
	}
}
