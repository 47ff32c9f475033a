using System;

namespace ojexk
{
	/// <summary>
	/// SFTP packet types (draft-ietf-secsh-filexfer).
	/// </summary>
	internal enum SftpPacketType : byte
	{
		Init = 1,
		Version = 2,
		Open = 3,
		Close = 4,
		Read = 5,
		Write = 6,
		Lstat = 7,
		Fstat = 8,
		Setstat = 9,
		Fsetstat = 10,
		Opendir = 11,
		Readdir = 12,
		Remove = 13,
		Mkdir = 14,
		Rmdir = 15,
		Realpath = 16,
		Stat = 17,
		Rename = 18,
		Readlink = 19,
		Symlink = 20,
		Status = 101,
		Name = 104,
		Attrs = 105,
		Extended = 200,
		ExtendedReply = 201,
	}

	/// <summary>
	/// SFTP attribute flags. UidGid is UIDGID before version 4; from version 4 on the owner and
	/// group travel under OWNERGROUP, 0x80.
	/// </summary>
	[Flags]
	internal enum SftpAttributeFlags : uint
	{
		Size = 0x1,
		UidGid = 0x2,
		Permissions = 0x4,
		AccessTime = 0x8,
		CreateTime = 0x10,
		ModifyTime = 0x20,
		Acl = 0x40,
		OwnerGroup = 0x80,
		SubsecondTimes = 0x100,
		Bits = 0x200,
	}
}
