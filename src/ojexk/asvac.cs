namespace ojexk
{
	/// <summary>
	/// SSH message numbers (RFC 4250 §4.1). Numbers 30-49 are reused by each key exchange method
	/// and 60-79 by each authentication method, so one name stands for several messages there.
	/// </summary>
	internal enum airhu : byte
	{
		xasto = 1,
		jupbr = 2,
		oveeq = 3,
		rhknt = 4,
		hhjlg = 5,
		vgamz = 6,
		kiiyi = 7,
		mlwxl = 20,
		ghaqm = 21,
		qxuzt = 30,
		rxyoa = 31,
		cnrii = 32,
		ldqof = 34,
		mkvim = 40,
		xcrnf = 41,
		gqcpi = 50,
		qdlre = 51,
		binkn = 52,
		pnnod = 53,
		owgct = 60,
		squxj = 61,
		epwcc = 65,
		foazz = 66,
		lfgap = 80,
		lgllg = 81,
		pjamx = 82,
		kyvvp = 90,
		jzrir = 91,
		fsnym = 92,
		qwjut = 93,
		ztfgi = 94,
		jttjg = 95,
		caids = 96,
		qoail = 97,
		gkvbf = 98,
		gjhwm = 99,
		yuwbz = 100,
	}

	/// <summary>
	/// Disconnect reason codes (RFC 4253 §11.1).
	/// </summary>
	internal enum lelbs
	{
		khpaw = 2,
		zvmbq = 3,
		mpetx = 7,
		zshgr = 8,
		pvosj = 10,
		rzfur = 11,
	}

	/// <summary>
	/// Which end of the connection this side is.
	/// </summary>
	internal enum obxui
	{
		cxqvc = 1,
		xzbvv = 2,
	}

	/// <summary>
	/// One outgoing SSH message: the message number, then the body that eroyp writes.
	/// </summary>
	internal abstract class asvac
	{
		protected asvac(airhu messageType)
		{
			eksge = messageType;
		}

		public airhu eksge { get; protected set; }

		/// <summary>
		/// Whether a failure to send this message must be reported.
		/// </summary>
		public virtual bool jpotv
		{
			get { return true; }
		}

		protected abstract void eroyp(vhwst writer);

		public void ylocr(vhwst writer)
		{
			writer.oqtud((byte)eksge);
			eroyp(writer);
		}
	}
}
