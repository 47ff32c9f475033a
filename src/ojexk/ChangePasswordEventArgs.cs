using Rebex.Net.Servers;

namespace ojexk
{
	/// <summary>
	/// Event data for a password change: the old and new password and a reply message. Acceptance is a single flag that
	/// Accept sets and Reject clears.
	/// </summary>
	internal class ChangePasswordEventArgs : AuthenticationBaseEventArgs
	{
		/// <summary>
		/// The flag starts as false, so the attempt counts as rejected unless Accept is called.
		/// </summary>
		private bool accepted;
		private string oldPassword;
		private string newPassword;
		private string message;

		internal bool Success
		{
			get => accepted;
			set => accepted = value;
		}

		public string OldPassword
		{
			get => oldPassword;
			private set => oldPassword = value;
		}

		public string NewPassword
		{
			get => newPassword;
			private set => newPassword = value;
		}

		public string Message
		{
			get => message;
			set => message = value;
		}

		public void Accept()
		{
			Success = true;
		}

		public void Reject()
		{
			Success = false;
		}

		internal ChangePasswordEventArgs(string userName, ServerSession session, ServerUserCollection users, string oldPassword, string newPassword) : base(userName, session, users)
		{
			OldPassword = oldPassword;
			NewPassword = newPassword;
		}
	}
}
