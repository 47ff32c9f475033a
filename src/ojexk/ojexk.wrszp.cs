using Rebex.Net.Servers;

namespace ojexk
{
	/// <summary>
	/// Event data holding two supplied values and a reply banner. Acceptance is a single flag that
	/// nprba sets and oakzl clears.
	/// </summary>
	internal class wrszp : AuthenticationBaseEventArgs
	{
		/// <summary>
		/// The flag starts as false, so the attempt counts as rejected unless nprba is called.
		/// </summary>
		private bool accepted;
		private string firstValue;
		private string secondValue;
		private string replyText;

		internal bool wbxxe
		{
			get => accepted;
			set => accepted = value;
		}

		public string kuabu
		{
			get => firstValue;
			private set => firstValue = value;
		}

		public string bimrl
		{
			get => secondValue;
			private set => secondValue = value;
		}

		public string dqfio
		{
			get => replyText;
			set => replyText = value;
		}

		public void nprba()
		{
			wbxxe = true;
		}

		public void oakzl()
		{
			wbxxe = false;
		}

		internal wrszp(string userName, ServerSession session, ServerUserCollection users, string firstValue, string secondValue) : base(userName, session, users)
		{
			kuabu = firstValue;
			bimrl = secondValue;
		}
	}
}
