/*
 * Builds a channel window adjust payload whose body is one uint32: the number of bytes to add to
 * the window.
 */
namespace ojexk
{
	internal class ChannelWindowAdjustMessage : ChannelPayload
	{
		private readonly uint bytesToAdd;

		public override void Write(SshBuffer writer)
		{
			writer.WriteUInt32(bytesToAdd);
		}

		public ChannelWindowAdjustMessage(uint bytesToAdd)
			: base(MessageType.ChannelWindowAdjust)
		{
			this.bytesToAdd = bytesToAdd;
		}
	}
}
