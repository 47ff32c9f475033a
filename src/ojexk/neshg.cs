using System;
using System.Text;
using Rebex.Security.Cryptography;

namespace ojexk
{
	/// <summary>
	/// SSH_MSG_KEXINIT (RFC 4253 §7.1). The body is kept byte for byte as sent or received,
	/// because the exchange hash covers it. The choosers are called on the server's message with
	/// the client's: each returns the first name of the client's list that the server also offers.
	/// </summary>
	internal class neshg : SshMessage
	{
		private readonly byte[] body;
		private readonly string[][] lists;
		private readonly bool firstKexPacketFollows;

		public neshg(SshBuffer reader)
			: base(MessageType.KexInit)
		{
			body = reader.ReadRemaining();
			SshBuffer parser = new SshBuffer(body);
			parser.Skip(16);
			lists = new string[10][];
			for (int i = 0; i < lists.Length; i++)
				lists[i] = parser.ReadNameList();
			firstKexPacketFollows = parser.ReadBoolean();
			parser.ReadUInt32();
		}

		public neshg(string[] keyExchange, string[] encryption, string[] mac, string[] hostKey, string[] compression)
			: base(MessageType.KexInit)
		{
			lists = new string[][] { keyExchange, hostKey, encryption, encryption, mac, mac, compression, compression, new string[0], new string[0] };
			SshBuffer writer = new SshBuffer();
			writer.WriteBytes(CryptoHelper.GetRandomBytes(16));
			foreach (string[] list in lists)
				writer.WriteNameList(list);
			writer.WriteBoolean(false);
			writer.WriteUInt32(0);
			body = writer.ToArray();
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteBytes(body);
		}

		private string Choose(int index, neshg client)
		{
			foreach (string name in client.lists[index])
			{
				if (IsMarker(name))
					continue;
				if (Array.IndexOf(lists[index], name) >= 0)
					return name;
			}
			return null;
		}

		private static bool IsMarker(string name)
		{
			return name == hrhdt.quxts || name == hrhdt.ebahb || name == hrhdt.yxmvb || name == hrhdt.dinzw;
		}

		public string gsnte(neshg client) { return Choose(0, client); }
		public string wymbr(neshg client) { return Choose(1, client); }
		public string rjrhe(neshg client) { return Choose(2, client); }
		public string vcyds(neshg client) { return Choose(3, client); }
		public string xfueu(neshg client) { return Choose(4, client); }
		public string qumgz(neshg client) { return Choose(5, client); }
		public string kwqri(neshg client) { return Choose(6, client); }
		public string bjmsu(neshg client) { return Choose(7, client); }

		/// <summary>
		/// The client asks for SSH_MSG_EXT_INFO (RFC 8308).
		/// </summary>
		public bool dqyjf(neshg client)
		{
			return Array.IndexOf(client.lists[0], hrhdt.quxts) >= 0;
		}

		/// <summary>
		/// Both sides offer strict key exchange.
		/// </summary>
		public bool ezwfq(neshg client)
		{
			return Array.IndexOf(client.lists[0], hrhdt.yxmvb) >= 0 && Array.IndexOf(lists[0], hrhdt.dinzw) >= 0;
		}

		private static string First(string[] list)
		{
			return list.Length == 0 ? null : list[0];
		}

		public string fiwrn { get { return First(lists[0]); } }
		public string fboom { get { return First(lists[1]); } }

		public bool qexam { get { return firstKexPacketFollows; } }

		public bool gsbmj()
		{
			return firstKexPacketFollows;
		}

		public string[] ghwve { get { return lists[0]; } }
		public string[] plrew { get { return lists[1]; } }
		public string[] nnupd { get { return lists[2]; } }
		public string[] ymbwy { get { return lists[3]; } }
		public string[] yhdhd { get { return lists[4]; } }
		public string[] iuwoq { get { return lists[5]; } }
		public string[] sbhhs { get { return lists[6]; } }
		public string[] lqicx { get { return lists[7]; } }
	}
}
