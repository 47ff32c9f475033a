/*
 * Parses and builds key exchange init messages and, on the server's instance, picks algorithms
 * against the client's. The body holds a 16-byte cookie, ten name-lists, a boolean and a reserved
 * uint32. The lists array keeps the ten lists in that order: key exchange, host key, then ciphers,
 * MACs, compression and languages, each given client to server first and then server to client.
 */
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
	internal class KexInitMessage : SshMessage
	{
		private readonly byte[] body;
		private readonly string[][] lists;
		private readonly bool firstKexPacketFollows;

		public KexInitMessage(SshBuffer reader)
			: base(MessageType.KexInit)
		{
			// The remaining bytes are kept unchanged and parsed through a second buffer, so
			// WriteBody re-sends exactly what arrived.
			body = reader.ReadRemaining();
			SshBuffer parser = new SshBuffer(body);
			// Skips the random cookie.
			parser.Skip(16);
			lists = new string[10][];
			for (int i = 0; i < lists.Length; i++)
				lists[i] = parser.ReadNameList();
			firstKexPacketFollows = parser.ReadBoolean();
			// The reserved field is read and ignored.
			parser.ReadUInt32();
		}

		public KexInitMessage(string[] keyExchange, string[] encryption, string[] mac, string[] hostKey, string[] compression)
			: base(MessageType.KexInit)
		{
			// The same cipher, MAC and compression lists are offered for both directions, and both
			// language lists are empty.
			lists = new string[][] { keyExchange, hostKey, encryption, encryption, mac, mac, compression, compression, new string[0], new string[0] };
			SshBuffer writer = new SshBuffer();
			// Each built message gets a fresh random cookie.
			writer.WriteBytes(CryptoHelper.GetRandomBytes(16));
			foreach (string[] list in lists)
				writer.WriteNameList(list);
			// The message never announces a guessed packet, and the reserved field is zero.
			writer.WriteBoolean(false);
			writer.WriteUInt32(0);
			body = writer.ToArray();
		}

		protected override void WriteBody(SshBuffer writer)
		{
			writer.WriteBytes(body);
		}

		/// <summary>
		/// The client's order wins: the result is the first client name that the server also lists.
		/// Example: client [b, x, a] and server [a, b] give b; with no match the result is null.
		/// Marker names are never chosen, even when both sides list them.
		/// </summary>
		private string Choose(int index, KexInitMessage client)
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
			// The extension-info and strict key exchange names are signals, not algorithms.
			return name == AlgorithmNames.ExtInfoClient || name == AlgorithmNames.ExtInfoServer || name == AlgorithmNames.KexStrictClient || name == AlgorithmNames.KexStrictServer;
		}

		public string ChooseKeyExchange(KexInitMessage client) { return Choose(0, client); }
		public string ChooseHostKey(KexInitMessage client) { return Choose(1, client); }
		public string ChooseCipherClientToServer(KexInitMessage client) { return Choose(2, client); }
		public string ChooseCipherServerToClient(KexInitMessage client) { return Choose(3, client); }
		public string ChooseMacClientToServer(KexInitMessage client) { return Choose(4, client); }
		public string ChooseMacServerToClient(KexInitMessage client) { return Choose(5, client); }
		public string ChooseCompressionClientToServer(KexInitMessage client) { return Choose(6, client); }
		public string ChooseCompressionServerToClient(KexInitMessage client) { return Choose(7, client); }

		/// <summary>
		/// The client asks for SSH_MSG_EXT_INFO (RFC 8308).
		/// </summary>
		public bool WantsExtInfo(KexInitMessage client)
		{
			// Only the client's key exchange list is searched, for the client's extension-info
			// marker.
			return Array.IndexOf(client.lists[0], AlgorithmNames.ExtInfoClient) >= 0;
		}

		/// <summary>
		/// Both sides offer strict key exchange.
		/// </summary>
		public bool BothOfferStrictKeyExchange(KexInitMessage client)
		{
			// Each side must list its own strict key exchange marker.
			return Array.IndexOf(client.lists[0], AlgorithmNames.KexStrictClient) >= 0 && Array.IndexOf(lists[0], AlgorithmNames.KexStrictServer) >= 0;
		}

		private static string First(string[] list)
		{
			// An empty list gives null.
			return list.Length == 0 ? null : list[0];
		}

		public string FirstKeyExchange { get { return First(lists[0]); } }
		public string FirstHostKey { get { return First(lists[1]); } }

		public bool FirstKexPacketFollows { get { return firstKexPacketFollows; } }

		public string[] KeyExchangeAlgorithms { get { return lists[0]; } }
		public string[] HostKeyAlgorithms { get { return lists[1]; } }
		public string[] CiphersClientToServer { get { return lists[2]; } }
		public string[] CiphersServerToClient { get { return lists[3]; } }
		public string[] MacsClientToServer { get { return lists[4]; } }
		public string[] MacsServerToClient { get { return lists[5]; } }
		public string[] CompressionClientToServer { get { return lists[6]; } }
		public string[] CompressionServerToClient { get { return lists[7]; } }
	}
}
