using System;
using System.Net;
using Rebex.Net.Protocols.Ssh;

namespace ojexk
{
	internal class uwmwk : asvac
	{
		private String channelType; // channel type

		private int senderChannel; // sender channel ID
		private uint windowSize; // initial window size
		private uint maxPacketSize; // maximum packet size

		private String host;
		private int port;
		private String originatorAddress;
		private int originatorPort;

		public String qcrue
		{
			get { return host; }
		}

		public int vbifw
		{
			get { return port; }
		}

		protected override void eroyp(vhwst writer)
		{
			writer.dwsho(channelType);
			writer.bqpoz(senderChannel);
			writer.ttkzd(windowSize);
			writer.ttkzd(maxPacketSize);

			// Address fields are written only for forwarded-tcpip, but parsed only for
			// direct-tcpip.
			if (channelType == "forwarded-tcpip")
			{
				writer.dwsho(host);
				writer.bqpoz(port);
				writer.dwsho(originatorAddress);
				writer.bqpoz(originatorPort);
			}
		}

		public uwmwk(vhwst reader)
			: base(airhu.kyvvp)
		{
			try
			{
				channelType = reader.tqwmj();
				senderChannel = reader.nsdqm();
				windowSize = reader.ekvep();
				maxPacketSize = reader.ekvep();

				if (channelType == "direct-tcpip")
				{
					host = reader.tqwmj();
					port = reader.nsdqm();
					originatorAddress = reader.tqwmj();
					originatorPort = reader.nsdqm();
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public uwmwk(String channelType, int senderChannel, uint windowSize)
			: base(airhu.kyvvp)
		{
			this.channelType = channelType;
			this.senderChannel = senderChannel;
			this.windowSize = windowSize;
			// Outgoing opens always advertise a 65536-byte maximum packet.
			this.maxPacketSize = 65536u;
		}

		public uwmwk(String channelType, int senderChannel, uint windowSize, String host, int port, IPEndPoint originator)
			: this(channelType, senderChannel, windowSize)
		{
			this.host = host;
			this.port = port;
			// originator must not be null.
			this.originatorAddress = originator.Address.ToString();
			this.originatorPort = originator.Port;
		}

		public String xjzec
		{
			get { return channelType; }
		}

		public int trxkn
		{
			get { return senderChannel; }
		}

		public uint ljrgl
		{
			get { return windowSize; }
		}

		public uint sftqw
		{
			get { return maxPacketSize; }
		}
	}

	internal class wgytr : asvac
	{
		private int recipientChannel; // recipient channel ID
		private int senderChannel; // sender channel ID
		private uint windowSize; // initial window size
		private uint maxPacketSize; // maximum packet size

		protected override void eroyp(vhwst writer)
		{
			writer.bqpoz(recipientChannel);
			writer.bqpoz(senderChannel);
			writer.ttkzd(windowSize);
			writer.ttkzd(maxPacketSize);
		}

		public wgytr(vhwst reader)
			: base(airhu.jzrir)
		{
			try
			{
				recipientChannel = reader.nsdqm();
				senderChannel = reader.nsdqm();
				windowSize = reader.ekvep();
				maxPacketSize = reader.ekvep();
			}
			catch (Exception e)
			{
				throw new SshException(false, lelbs.khpaw, "Error while parsing packet.", e);
			}
		}

		public wgytr(int recipientChannel, int senderChannel, uint windowSize)
			: base(airhu.jzrir)
		{
			this.recipientChannel = recipientChannel;
			this.senderChannel = senderChannel;
			this.windowSize = windowSize;
			maxPacketSize = 65536u;
		}

		public int tcypi
		{
			get { return recipientChannel; }
		}

		public int ixylb
		{
			get { return senderChannel; }
		}

		public uint xffqi
		{
			get { return windowSize; }
		}

		public uint hwhch
		{
			get { return maxPacketSize; }
		}
	}
}
