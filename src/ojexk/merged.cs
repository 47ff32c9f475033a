/*
 * Declares shared contracts and constants with no method bodies: numeric enums, a flags enum for
 * channel lifecycle state, and interfaces over certificate chains, private-key parsing, data
 * signing and checking, random values, member access by name, TLS secret handling and SSH channel
 * authorization. It also holds a set of protocol identifier strings and a delegate over a log, an
 * object id and an exception. Nothing here keeps state or requires a call order; all behaviour
 * comes from the implementing types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace ojexk
{
	/// <summary>
	/// Backed by a byte, so every member must stay within 0–255; all current values are 100 or
	/// less.
	/// </summary>
	internal enum yftzf : byte
	{
		/// <summary>
		/// Unassigned members count on from the previous one: efstf is 0, xdphe and cccwy are 21
		/// and 22, ithtq through clkhc run 41 to 51, and eruvt is 71. Inserting a member shifts all
		/// implicit values after it.
		/// </summary>
		efstf,
		vijiu = 10,
		sgiqe = 20,
		xdphe,
		cccwy,
		tpfgr = 30,
		yfpak = 40,
		ithtq,
		nenwh,
		htzmn,
		fdkcf,
		nlfbo,
		nlwfa,
		fuckg,
		ucrqs,
		mwjkl,
		kftqt,
		clkhc,
		hqvir = 60,
		iwpyb = 70,
		eruvt,
		gwklr = 80,
		gmbvv = 90,
		vjjgr = 100
	}
}
namespace ojexk
{
	[Flags]
	internal enum ChannelState
	{
		/// <summary>
		/// Started and TornDown use the two lowest bits, apart from the 0x10-range sent bits and
		/// the 0x100-range received bits, so one value can record both directions at once.
		/// </summary>
		Started = 1,
		TornDown = 2,
		EofSent = 0x10,
		/// <summary>
		/// This value includes the 0x10 bit, so a test for EofSent with a bitwise AND also matches
		/// CloseSent. Check for CloseSent by comparing the full masked value.
		/// </summary>
		CloseSent = 0x30,
		/// <summary>
		/// Kept in a separate bit range from the sent flags, so a received EOF or close never
		/// overlaps a sent one when the flags are combined.
		/// </summary>
		EofReceived = 0x100,
		/// <summary>
		/// This value includes the 0x100 bit, so a test for EofReceived also matches CloseReceived. The same
		/// full-mask comparison applies here.
		/// </summary>
		CloseReceived = 0x300
	}
}
namespace ojexk
{
	/// <summary>
	/// Each implementer is itself a tcqft and can also be enumerated as a sequence of tcqft.
	/// </summary>
	internal interface yhwtf : tcqft, System.Collections.Generic.IEnumerable<tcqft>, System.Collections.IEnumerable
	{
		tcqft piagh { get; }

		tcqft rigsp();

		aiwix eeerc();
		aiwix soska();
	}
}
namespace ojexk
{
	internal interface yjyde : IDisposable
	{
		ugpby<parxf> mcpan(Rebex.Security.Certificates.CertificateChain chain, srgov options);
		ugpby<parxf> etxtz(Rebex.Security.Certificates.CertificateChain chain);
		omsxm sydwo(Rebex.Security.Certificates.Certificate certificate, System.Collections.Generic.IEnumerable<cnbnv> algorithms, ugpby<byte> data, pqsuq context);
		apgki<Rebex.Security.Certificates.CertificateChain> fljti(ugpby<parxf> entries);
		bool gfwcb(Rebex.Security.Certificates.Certificate certificate, ugpby<byte> data, cnbnv algorithm, ugpby<byte> signature, pqsuq context);
		apgki<Rebex.Security.Certificates.CertificateChain> buruy(ugpby<Rebex.Security.Certificates.DistinguishedName> issuers);
		apgki<Rebex.Security.Certificates.CertificateChain> sgyau(ugpby<Rebex.Security.Certificates.CertificateChain> chains, ugpby<cnbnv> algorithms, ugpby<cnbnv> certificateAlgorithms);
		Rebex.Net.TlsCertificateAcceptance mlbhh(Rebex.Security.Certificates.CertificateChain chain, aqpoo options);
		bool uqrov(cnbnv algorithm);
		bool icpwf(Rebex.Security.Certificates.CertificateChain chain, cnbnv algorithm);
	}
}
namespace ojexk
{
	internal interface ykyrc
	{
		/// <summary>
		/// Builds a PrivateKeyInfo from an SshBuffer and a password; jgudd then maps a
		/// PrivateKeyInfo to a tkwck.
		/// </summary>
		Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo rotue(SshBuffer source, string password);
		tkwck jgudd(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey);
	}
}
namespace ojexk
{
	internal interface ylgua : muqgf, juash, System.IDisposable
	{
		ConcurrentDictionary<System.Guid, gsxug> vxsii { get; }
	}
}
namespace ojexk
{
	internal interface IShellOutput
	{
		void Write(string format, params object[] args);
		void WriteLine(string format, params object[] args);
		void Write(object value);
		void WriteLine(object value);
		void WriteLine();
	}
}
namespace ojexk
{
	internal interface yonnw
	{
		bool jfrya(vjnwd key);
		/// <summary>
		/// By its signature, hzpzk produces a byte array from data and a key, and bibcm checks data
		/// against a given signature using a key.
		/// </summary>
		byte[] hzpzk(byte[] data, vjnwd key);
		bool bibcm(byte[] data, byte[] signature, vjnwd key);
	}
}
namespace ojexk
{
	internal interface ytqam : ytysb
	{
		ukijw mijsq { get; }
		urmry ckysi { get; }
		ufnwf excph { get; }
		bool ujiei { get; }
		ugpby<byte> xrdos { get; }
		List<yirug> vstqn { get; }
	}
}
namespace ojexk
{
	internal interface ytysb
	{
		Task twvci(lfvgf context);
	}
}
namespace ojexk
{
	internal enum yusoc
	{
		qwwbq,
		runhh
	}
}
namespace ojexk
{
	internal interface yvvyv
	{
		/// <summary>
		/// mmpfc returns nothing while hlgsu takes the same arguments and returns a yvvyv, which
		/// allows calls to be chained.
		/// </summary>
		void mmpfc(ztmla kind, bool enabled, int value);
		yvvyv hlgsu(ztmla kind, bool enabled, int value);
		void huzgv(byte[] buffer, int offset, int count);
		void jujdh();
		void bwlpz(phejy item);
	}
}
namespace ojexk
{
	internal interface zacro : tcqft, System.Collections.Generic.IEnumerable<tcqft>, System.Collections.IEnumerable
	{
		IEnumerable<zacro> yhuek();
		IEnumerable<vgqpq> guvuy();
		tcqft vcqyg(tcqft item);
		INodePathApi tjyqw();
	}
}
namespace ojexk
{
	internal static class zexnk
	{
		/// <summary>
		/// Each constant is a protocol name of the kind exchanged during TLS application-protocol
		/// negotiation. The strings are matched as written, so their case and spelling must not
		/// change.
		/// </summary>
		public const string twnpb = "http/0.9";

		public const string bgjnp = "http/1.0";

		public const string ckoox = "http/1.1";

		public const string dllye = "spdy/1";

		public const string omlnv = "spdy/2";

		public const string xqkcn = "spdy/3";

		public const string gudeg = "stun.turn";

		public const string urwiy = "stun.nat-discovery";

		public const string qxfvh = "h2";

		public const string oktbe = "h2c";

		public const string fekeo = "webrtc";

		public const string qxhjt = "c-webrtc";

		public const string bnkwx = "ftp";

		public const string dxgqv = "imap";

		public const string fojme = "pop3";

		public const string wgqrs = "managesieve";

		public const string zkdyr = "coap";

		public const string nxkgz = "xmpp-client";

		public const string opscu = "xmpp-server";
	}
}
namespace ojexk
{
	internal interface zhgbt : IDisposable
	{
		ugpby<byte> ualrg(int length);

		uint iyqqs();
		/// <summary>
		/// Returns a uint bounded by maxValue; ualrg returns a buffer of the requested length.
		/// </summary>
		uint rgiav(uint maxValue);
	}
}
namespace ojexk
{
	internal interface zjcgd
	{
		/// <summary>
		/// Reads a value of type T from the member called name on target, and bgjtt writes one. The
		/// name is a plain string, so a renamed member can only fail when the call runs.
		/// </summary>
		T rtlhb<T>(object target, string name);
		void bgjtt<T>(object target, string name, T value);
	}
}
namespace ojexk
{
	internal static class zoyht
	{
		/// <summary>
		/// Casting an integer into the enum gives a compile-time constant, whatever members the
		/// enum itself declares.
		/// </summary>
		public const Rebex.Net.SshChannelExtendedDataMode pjlhr = (Rebex.Net.SshChannelExtendedDataMode)2;

		public const Rebex.Net.SshChannelExtendedDataMode umctj = (Rebex.Net.SshChannelExtendedDataMode)42;
	}
}
namespace ojexk
{
	internal interface zstmd : zjcgd
	{
		/// <summary>
		/// Adds to the get and set of zjcgd a call that takes a node, a name and a value and
		/// returns a tcqft.
		/// </summary>
		tcqft deapv<T>(tcqft node, string name, T value);
	}
}
namespace ojexk
{
	internal interface ztlbl
	{
		Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo lbbwf(byte[] data);
		byte[] gsqlt(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey);
	}
}
namespace ojexk
{
	internal enum ztmla
	{
		/// <summary>
		/// Negative members sit below zero. Among the positive ones, lbpsz to xnvqx are 2 to 6,
		/// rrrbo is 17, dtyml is 20, and ztwow to grutr run 23 to 28.
		/// </summary>
		eahvf = -4,
		hthae = -3,
		duumm = -2,
		jjinj = -1,
		octhv = 1,
		lbpsz,
		nnqog,
		pzfqd,
		wqbui,
		xnvqx,
		bnfjw = 10,
		ardyd = 12,
		rcbdp = 0x10,
		rrrbo,
		gwisy = 19,
		dtyml,
		boerr = 22,
		ztwow,
		yebye,
		fnanz,
		tgkcp,
		dfdqp,
		grutr,
		zrdex = 30
	}
}
namespace ojexk
{
	internal interface zuwec : nezwm, vsnpo, dzfuv, IDisposable, shwyk, tbmca, ladip
	{
		int hbeig { get; }
		nezwm omswl { get; }
		Task aoksv { get; }
		Task<osrkq> daeay { get; }
		/// <summary>
		/// cfpwa resolves to a kysxd of TlsVersion for the given options; aoksv and daeay expose
		/// tasks the caller can await.
		/// </summary>
		Task<kysxd<Rebex.Net.TlsVersion>> cfpwa(kbfbe options);
		Task nzgjj();
	}
}
namespace ojexk
{
	internal interface zwmnw : tpbxh, System.IDisposable
	{
		tmihz lkvex(Rebex.Net.Tls13.StandardCipherSuite cipherSuite, hkqdg secret, pckfc keys);
		tmihz jfekp(Rebex.Net.Tls13.StandardCipherSuite cipherSuite, hkqdg secret);
		ilkcx kepfw(Rebex.Net.Tls13.StandardCipherSuite cipherSuite, hkqdg secret, pckfc keys);
		ilkcx rkmxp(Rebex.Net.Tls13.StandardCipherSuite cipherSuite, hkqdg secret);
	}
}
namespace ojexk
{
	internal enum zxuqa
	{
		uoeid,
		hfuaz,
		lwexn
	}
}
namespace ojexk
{
	internal interface zyylr
	{
		apgki<ltujm> dbrml { get; set; }
		apgki<Rebex.Net.TlsCipher> rtbac { get; set; }
		uwxpa<gsxug> mqpwl { get; }
		gsxug lmheg { get; set; }
		bool usljz { get; }
		string wveqm { get; set; }
		ugpby<byte> qwmhx { get; set; }
		int ymhya { get; set; }
		int? daxdi { get; set; }

		bool bkzer();
		bool kntcb();
	}
}
namespace ojexk
{
	internal interface IChannelProvider
	{
		object GetUser();
		/// <summary>
		/// Failure is reported through the out error string. The command is the exec command, or
		/// null.
		/// </summary>
		IExtensionServer StartSubsystem(string subsystemName, string command, out string error);
		bool AuthorizeForwarding(string host, int port);
		/// <summary>
		/// Answers a socket with a bool and also hands back an int through the out parameter.
		/// </summary>
		bool AuthorizeIncomingTunnel(Socket socket, out int value);
		TcpIpChannelServer CreateForwardedChannel(Socket socket, int port);
		/// <summary>
		/// Takes a host, a port and a callback that receives an IExtensionServer, and returns a
		/// bool.
		/// </summary>
		bool OpenDirectTunnel(string host, int port, Action<IExtensionServer> callback);
	}
}
namespace ojexk
{
	/// <summary>
	/// Receives a log, a session object id and an exception, and returns a bool to its caller.
	/// </summary>
	internal delegate bool zzknn(xcwli log, int sessionObjectId, Exception error);
}
