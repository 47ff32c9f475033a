using System;

namespace ojexk
{
	/// <summary>
	/// SFTP packet types (draft-ietf-secsh-filexfer).
	/// </summary>
	internal enum nchdd : byte
	{
		wszyc = 1,
		ypolg = 2,
		rkxfj = 3,
		wuyth = 4,
		wixej = 5,
		tnctb = 6,
		owftj = 7,
		czpit = 8,
		fbjue = 9,
		lltvo = 10,
		oujnm = 11,
		uccta = 12,
		shjgk = 13,
		rvclj = 14,
		acdha = 15,
		fjksc = 16,
		tqcfl = 17,
		srdzh = 18,
		psigh = 19,
		eysno = 20,
		xwddb = 101,
		bkqwd = 104,
		hvabd = 105,
		vvnbw = 200,
		kgvkc = 201,
	}

	/// <summary>
	/// SFTP attribute flags. nhukg is UIDGID before version 4; from version 4 on the owner and
	/// group travel under OWNERGROUP, 0x80.
	/// </summary>
	[Flags]
	internal enum snorr : uint
	{
		laizn = 0x1,
		nhukg = 0x2,
		pwniw = 0x4,
		jiiyj = 0x8,
		berhb = 0x10,
		mhiud = 0x20,
		xcopn = 0x40,
		OwnerGroup = 0x80,
		bttzk = 0x100,
		jvllj = 0x200,
	}
}
