/*
 * Builds the user authentication success message, which carries nothing but its message number,
 * 52.
 */
namespace ojexk
{
	internal class UserAuthSuccessMessage : SshMessage
	{
		protected override void WriteBody(SshBuffer writer)
		{
		}

		public UserAuthSuccessMessage()
			: base(MessageType.UserAuthSuccess)
		{
		}
	}
}
