using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

namespace ojexk
{
	/// <summary>
	/// SSH_MSG_DISCONNECT (RFC 4253 §11.1).
	/// </summary>
	internal class jfkbx : asvac
	{
		private readonly lelbs reason;
		private readonly string description;

		public jfkbx(vhwst reader)
			: base(airhu.xasto)
		{
			reason = (lelbs)reader.nsdqm();
			description = reader.tqwmj();
		}

		public jfkbx(lelbs reason, string description)
			: base(airhu.xasto)
		{
			this.reason = reason;
			this.description = description;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz((int)reason);
			writer.dwsho(description);
			writer.dwsho("");
		}
	}

	/// <summary>
	/// SSH_MSG_IGNORE (RFC 4253 §11.2).
	/// </summary>
	internal class dnqdp : asvac
	{
		private readonly byte[] data;

		public dnqdp(byte[] data)
			: base(airhu.jupbr)
		{
			this.data = data ?? new byte[0];
		}

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(data);
		}
	}

	/// <summary>
	/// SSH_MSG_UNIMPLEMENTED (RFC 4253 §11.4): the sequence number of the rejected packet.
	/// </summary>
	internal class bxsue : asvac
	{
		private readonly int sequenceNumber;

		public bxsue(int sequenceNumber)
			: base(airhu.oveeq)
		{
			this.sequenceNumber = sequenceNumber;
		}

		public bxsue(vhwst reader)
			: base(airhu.oveeq)
		{
			sequenceNumber = reader.nsdqm();
		}

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz(sequenceNumber);
		}
	}

	/// <summary>
	/// SSH_MSG_DEBUG (RFC 4253 §11.3), only ever received.
	/// </summary>
	internal class adfwh : asvac
	{
		private readonly bool display;
		private readonly string message;

		public adfwh(vhwst reader)
			: base(airhu.rhknt)
		{
			display = reader.qogec();
			message = reader.tqwmj();
		}

		protected override void eroyp(vhwst writer)
		{
			writer.tjvsw(display);
			writer.dwsho(message);
			writer.dwsho("");
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_REQUEST (RFC 4253 §10).
	/// </summary>
	internal class hafjr : asvac
	{
		public hafjr(vhwst reader)
			: base(airhu.hhjlg)
		{
			iaopc = reader.tqwmj();
		}

		public string iaopc { get; private set; }

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(iaopc);
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_ACCEPT (RFC 4253 §10).
	/// </summary>
	internal class rcscb : asvac
	{
		private readonly string serviceName;

		public rcscb(string serviceName)
			: base(airhu.vgamz)
		{
			this.serviceName = serviceName;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(serviceName);
		}
	}

	/// <summary>
	/// SSH_MSG_EXT_INFO (RFC 8308 §2.3): extension names and values.
	/// </summary>
	internal class hnlvp : asvac
	{
		private string[] extensions = new string[0];

		public hnlvp()
			: base(airhu.kiiyi)
		{
		}

		public hnlvp(vhwst reader)
			: base(airhu.kiiyi)
		{
			int count = reader.nsdqm();
			List<string> list = new List<string>();
			for (int i = 0; i < count; i++)
			{
				list.Add(reader.tqwmj());
				list.Add(reader.tqwmj());
			}
			extensions = list.ToArray();
		}

		/// <summary>
		/// Sets the extensions as alternating names and values.
		/// </summary>
		public void alcyy(string[] namesAndValues)
		{
			extensions = namesAndValues;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz(extensions.Length / 2);
			foreach (string item in extensions)
				writer.dwsho(item);
		}
	}

	/// <summary>
	/// SSH_MSG_NEWKEYS (RFC 4253 §7.3).
	/// </summary>
	internal class jufsb : asvac
	{
		public jufsb()
			: base(airhu.ghaqm)
		{
		}

		public jufsb(vhwst reader)
			: this()
		{
		}

		protected override void eroyp(vhwst writer)
		{
		}
	}

	/// <summary>
	/// A client message that carries the client's public value e (or Q_C) as an mpint.
	/// </summary>
	internal abstract class beijs : asvac
	{
		protected beijs(airhu messageType)
			: base(messageType)
		{
		}

		public byte[] wqesn { get; protected set; }

		protected override void eroyp(vhwst writer)
		{
			writer.hlgla(wqesn);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXDH_INIT (RFC 4253 §8).
	/// </summary>
	internal class mnqoz : beijs
	{
		public mnqoz(vhwst reader)
			: base(airhu.qxuzt)
		{
			wqesn = reader.gfvoq();
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_INIT (RFC 4419 §3).
	/// </summary>
	internal class qqrtk : beijs
	{
		public qqrtk(vhwst reader)
			: base(airhu.cnrii)
		{
			wqesn = reader.gfvoq();
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_INIT (RFC 4462 §2.1): the client's token, then e.
	/// </summary>
	internal class owkjr : beijs
	{
		public owkjr(vhwst reader)
			: base(airhu.qxuzt)
		{
			xwftm = reader.gfvoq();
			wqesn = reader.gfvoq();
		}

		public byte[] xwftm { get; private set; }
	}

	/// <summary>
	/// A Diffie-Hellman reply: host key, f and the signature of the exchange hash.
	/// </summary>
	internal abstract class wewzi : asvac
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverPublic;
		private readonly byte[] signature;

		protected wewzi(airhu messageType, byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(messageType)
		{
			this.hostKey = hostKey;
			this.serverPublic = serverPublic;
			this.signature = signature;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(hostKey);
			writer.hlgla(serverPublic);
			writer.ibhyz(signature);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXDH_REPLY (RFC 4253 §8).
	/// </summary>
	internal class zkhdy : wewzi
	{
		public zkhdy(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(airhu.rxyoa, hostKey, serverPublic, signature)
		{
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_REPLY (RFC 4419 §3), message 33.
	/// </summary>
	internal class cnurc : wewzi
	{
		public cnurc(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base((airhu)33, hostKey, serverPublic, signature)
		{
		}
	}

	/// <summary>
	/// A group request: SSH_MSG_KEX_DH_GEX_REQUEST_OLD (preferred size only), or
	/// SSH_MSG_KEX_DH_GEX_REQUEST and SSH_MSG_KEXGSS_GROUPREQ (minimum, preferred, maximum).
	/// </summary>
	internal class lvhtv
	{
		public lvhtv(vhwst reader, airhu messageType)
		{
			vprmi = messageType == airhu.qxuzt;
			if (vprmi)
			{
				hqrlx = reader.nsdqm();
				wyhyu = 1024;
				zccjv = 8192;
			}
			else
			{
				wyhyu = reader.nsdqm();
				hqrlx = reader.nsdqm();
				zccjv = reader.nsdqm();
			}
		}

		public int wyhyu { get; private set; }
		public int hqrlx { get; private set; }
		public int zccjv { get; private set; }
		public bool vprmi { get; private set; }
	}

	/// <summary>
	/// SSH_MSG_KEX_DH_GEX_GROUP or SSH_MSG_KEXGSS_GROUP: p and g.
	/// </summary>
	internal class vprbc : asvac
	{
		private readonly byte[] p;
		private readonly byte[] g;

		public vprbc(byte[] p, byte[] g, airhu messageType)
			: base(messageType)
		{
			this.p = p;
			this.g = g;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.hlgla(p);
			writer.hlgla(g);
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_ECDH_INIT (RFC 5656 §4): the client's public point Q_C.
	/// </summary>
	internal class qvjfq
	{
		private readonly byte[] clientPublic;

		public qvjfq(vhwst reader)
		{
			clientPublic = reader.gfvoq();
		}

		public byte[] wmoka()
		{
			return clientPublic;
		}
	}

	/// <summary>
	/// SSH_MSG_KEX_ECDH_REPLY (RFC 5656 §4): host key, Q_S and the signature, all as strings.
	/// </summary>
	internal class mhgje : asvac
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverPublic;
		private readonly byte[] signature;

		public mhgje(byte[] hostKey, byte[] serverPublic, byte[] signature)
			: base(airhu.rxyoa)
		{
			this.hostKey = hostKey;
			this.serverPublic = serverPublic;
			this.signature = signature;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(hostKey);
			writer.ibhyz(serverPublic);
			writer.ibhyz(signature);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_CONTINUE (RFC 4462 §2.1).
	/// </summary>
	internal class msfev : asvac
	{
		public msfev(vhwst reader)
			: base(airhu.rxyoa)
		{
			qdsfp = reader.gfvoq();
		}

		public msfev(byte[] token)
			: base(airhu.rxyoa)
		{
			qdsfp = token;
		}

		public byte[] qdsfp { get; private set; }

		protected override void eroyp(vhwst writer)
		{
			writer.ibhyz(qdsfp);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_COMPLETE (RFC 4462 §2.1): f, the MIC and an optional last token.
	/// </summary>
	internal class bfsam : asvac
	{
		private readonly byte[] serverPublic;
		private readonly byte[] mic;
		private readonly byte[] token;

		public bfsam(byte[] serverPublic, byte[] mic, byte[] token)
			: base(airhu.cnrii)
		{
			this.serverPublic = serverPublic;
			this.mic = mic;
			this.token = token;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.hlgla(serverPublic);
			writer.ibhyz(mic);
			writer.tjvsw(token != null && token.Length > 0);
			if (token != null && token.Length > 0)
				writer.ibhyz(token);
		}
	}

	/// <summary>
	/// SSH_MSG_KEXGSS_ERROR (RFC 4462 §2.1).
	/// </summary>
	internal class nycgm : asvac
	{
		private readonly int majorStatus;
		private readonly int minorStatus;
		private readonly string message;

		public nycgm(int majorStatus, int minorStatus, string message)
			: base(airhu.ldqof)
		{
			this.majorStatus = majorStatus;
			this.minorStatus = minorStatus;
			this.message = message;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz(majorStatus);
			writer.bqpoz(minorStatus);
			writer.dwsho(message);
			writer.dwsho("");
		}
	}

	/// <summary>
	/// SSH_MSG_CHANNEL_OPEN_FAILURE (RFC 4254 §5.1).
	/// </summary>
	internal class kaeuz : asvac
	{
		private readonly SSH_OPEN_RESULT reason;
		private readonly string description;

		public kaeuz(vhwst reader)
			: base(airhu.fsnym)
		{
			try
			{
				uptrt = reader.nsdqm();
				reason = (SSH_OPEN_RESULT)reader.ekvep();
				description = reader.tqwmj();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public kaeuz(int recipientChannel, SSH_OPEN_RESULT reason, string description)
			: base(airhu.fsnym)
		{
			uptrt = recipientChannel;
			this.reason = reason;
			this.description = description;
		}

		public int uptrt { get; private set; }

		public string xytwk()
		{
			return description;
		}

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz(uptrt);
			writer.ttkzd((uint)reason);
			writer.dwsho(description);
			writer.dwsho("");
		}
	}
}
