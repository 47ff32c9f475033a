/*
 * Declares shared contracts with no method bodies: enums for SFTP status codes, open flags, file
 * types, file-system errors, transport states and several unnamed value sets; constant tables of
 * SSH algorithm names and dotted object identifiers; delegates; and interfaces for file and
 * directory handles, subsystem settings, server sessions, node-path file systems and a socket with
 * TLS and asynchronous members. The only stored data are the four public fields of ctrmb and the
 * compile-time constants, so all behaviour lives in the implementers. Several interfaces build on
 * each other, for example IFileHandle and IDirectoryLister on IHandle, iwxtm on kkfpz, and csnux
 * on drtbt. A member added to a base interface must therefore be implemented by every type that
 * implements a derived one.
 */
namespace ojexk
{
    /// <summary>
    /// The ushort values are sparse, so casting an arbitrary number can give a value that has no
    /// member; Enum.IsDefined is the check when a value comes from a raw number. Ten of these
    /// numbers also appear in cnbnv, but the two are separate types and need an explicit cast
    /// between them.
    /// </summary>
    internal enum cmpna : ushort
    {
        ahglb = 0,
        vrstn = 1025,
        vtaoz = 1281,
        zqnxd = 1537,
        kfgxr = 1027,
        hfqzk = 1283,
        jwijr = 1539,
        czgog = 2055,
        bpddx = 2056,
        qpuri = 513,
        kalnp = 515,
        oblmd = 514,
    }

    /// <summary>
    /// A cast between cnbnv and cmpna keeps only the number. For example, cmpna.oblmd (514) cast to
    /// cnbnv gives a value that cnbnv does not name. In the other direction, cnbnv's 2052 to 2054
    /// and 2057 to 2059 have no counterpart in cmpna.
    /// </summary>
    internal enum cnbnv : ushort
    {
        uonvr = 0,
        qtfel = 1025,
        vuokw = 1281,
        pxfsy = 1537,
        sfaui = 1027,
        dajwa = 1283,
        kvpqf = 1539,
        ukgav = 2052,
        mqgkf = 2053,
        jknos = 2054,
        rrrac = 2055,
        eefci = 2056,
        gewaf = 2057,
        skdfm = 2058,
        mgxdk = 2059,
        ryrrl = 513,
        sdzue = 515,
    }

    /// <summary>
    /// Offers T0-based work in a blocking form (ikhqq), a Task form (ssxyt) and a cancellable
    /// Task&lt;T0&gt; form (smpmn), plus an array snapshot from wotzn. Because it extends
    /// IDisposable, an implementation should be disposed once it is no longer used.
    /// </summary>
    internal interface cptzu<T0> : System.IDisposable
    {
        void ikhqq(T0 p0);

        System.Threading.Tasks.Task ssxyt(T0 p0);

        System.Threading.Tasks.Task<T0> smpmn(System.Threading.CancellationToken p0);

        T0[] wotzn();
    }

    /// <summary>
    /// drtbt already extends IDisposable, so listing IDisposable again here changes nothing. Every
    /// csnux implementation must still provide all of drtbt's block members as well as smcxl.
    /// </summary>
    internal interface csnux : drtbt, System.IDisposable
    {
        int smcxl(byte[] p0, int p1);
    }

    /// <summary>
    /// A plain value type with four public fields and no constructor logic. A default instance has
    /// ogquw and all three arrays set to null. Copying the struct copies only the array references,
    /// so two copies share the same byte contents and a write through one is seen through the
    /// other.
    /// </summary>
    internal struct ctrmb
    {
#region Public
        public string ogquw;
        public byte[] qtnuj;
        public byte[] nqbuz;
        public byte[] nacbe;
#endregion
    }

    internal enum cwugc : byte
    {
        vraaa = 0,
        wzwmp = 1,
    }

    /// <summary>
    /// The names and numbers 0 to 14 follow the SFTP status codes, and the uint base matches the
    /// 32-bit width of that field, so no member's number may be changed.
    /// </summary>
    internal enum SftpStatusCode : uint
    {
        Ok = 0,
        Eof = 1,
        NoSuchFile = 2,
        PermissionDenied = 3,
        Failure = 4,
        BadMessage = 5,
        NoConnection = 6,
        ConnectionLost = 7,
        OpUnsupported = 8,
        InvalidHandle = 9,
        /// <summary>
        /// Shares the value 9 with InvalidHandle, so parsing either name gives the same value, and
        /// formatting 9 back to a name may return either one. Compare values, not names.
        /// </summary>
        wrgei = 9,
        NoSuchPath = 10,
        FileAlreadyExists = 11,
        WriteProtect = 12,
        NoMedia = 13,
        NoSpaceOnFilesystem = 14,
    }

    internal interface denqe
    {
        System.Threading.Tasks.Task<int> rsrhx();

        string ycbov { get; }
    }

    internal interface dgcsh
    {
        string equtk { get; }
        Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId kbbco { get; }
        int KeySize { get; }
    }

    /// <summary>
    /// zkquy is 0, which is the value of default(FileSystemError). An uninitialised field of this
    /// type therefore reads as zkquy, not as any named error such as FileNotFound.
    /// </summary>
    internal enum FileSystemError : int
    {
        zkquy = 0,
        FileNotFound = 1,
        DirectoryNotFound = 2,
        AccessDenied = 3,
        InvalidHandle = 4,
        qcral = 5,
        dspyp = 6,
        cwqfg = 7,
        taesc = 8,
        NotEnoughSpace = 9,
        AlreadyExists = 10,
        axako = 11,
        InvalidPath = 12,
        unwfi = 13,
        NotAvailable = 14,
        askau = 15,
        /// <summary>
        /// A system error; its code is in FileSystemException.SystemErrorCode.
        /// </summary>
        SystemError = 16,
    }

    /// <summary>
    /// The type has no [Flags] attribute, so ToString on a combination of members, or on any number
    /// that is not listed, prints the number rather than member names; pnose (0) is the default.
    /// </summary>
    internal enum dmdsq : int
    {
        pnose = 0,
        lnudv = 1162040064,
        oqson = 1162038016,
        iksec = 1162036304,
        rtwew = 1162036310,
        yczdh = 1162038096,
        jnmqr = 1162038102,
        zyinj = 1162036224,
        oeysu = 4539211,
    }

    /// <summary>
    /// GetSetting takes a key and a fallback of type T. The fallback is what the caller supplies for a
    /// lookup keyed by ShellSetting.
    /// </summary>
    internal interface ISubsystemContext
    {
        T GetSetting<T>(ShellSetting key, T defaultValue);

        int SftpMaxVersion { get; }
        int SftpMaxSendQueueLength { get; }
        int SftpChannelBufferSize { get; }
        int SftpReadPermissions { get; }
        int SftpWritePermissions { get; }
        int SftpDirectoryPermissions { get; }
        bool AcceptWindowsPaths { get; }

        IFileSystem GetFileSystem();

        string GetInitialPath();

        object User { get; }
        string UserName { get; }

        /// <summary>
        /// Returns its results through the two out parameters. Read exitCode and commandHandler only as the method
        /// leaves them.
        /// </summary>
        bool TryRunShellCommand(IShell shell, IShellOutput console, string command, ConsoleParameters arguments, out int exitCode, out ICommand commandHandler);

        System.Text.Encoding GetEncoding();
        void ReportError(IChannel channel, System.Exception error);

        /// <summary>
        /// Takes a format string plus params arguments, in the shape of String.Format. If an
        /// implementation formats the message, literal braces in it must be doubled.
        /// </summary>
        void Log(Rebex.LogLevel level, string format, params object[] args);
    }

    internal interface doyzu
    {
        byte[] vxwuy();
    }

    internal enum dqtbd : int
    {
        bgdcw = 0,
        oigkt = 1,
        emgng = 2,
    }

    /// <summary>
    /// csnux extends this contract, so any member added here must also be implemented by every
    /// csnux implementation.
    /// </summary>
    internal interface drtbt : System.IDisposable
    {
        int InputBlockSize { get; }
        void ixmch(byte[] p0);
        void foyvv(byte[] p0);
        int ufund(byte[] p0, int p1, int p2, byte[] p3, int p4);
    }

    /// <summary>
    /// The callback receives ArraySegment&lt;T0&gt; views over existing arrays rather than copies.
    /// A callback that keeps a segment also keeps its array alive and will see any later writes to
    /// that array.
    /// </summary>
    internal interface dzsgv<T0>
    {
        void znxzs(System.Action<System.ArraySegment<T0>> p0);
    }

    internal interface easau : pvjob
    {
        bool olyft { get; }
    }

    internal interface eerso
    {
        System.Threading.Tasks.Task<int> wjwts { get; }

        ugpby<byte> lgciz { get; }

        long sjyye { get; }

        System.Threading.CancellationToken ibwvt { get; }

        bool xvjte { get; }

        int eclyd { get; }

        int zclut { get; }

        vfqzg ccqyg { get; }

        System.TimeSpan bnoxu { get; }

        System.Collections.Generic.IEnumerable<System.Exception> sowuc { get; }

        apgki<System.Exception> tlxec { get; }

        void zkaze(crdzv<System.Exception, int> p0);

        void krizr(System.Exception p0);

        void ygybr(int p0);

        void vpzxs();

        void wsvvx(System.Exception p0);

        bool lkald();
        int opodg(int p0);
        int vcoeh();

        void tvcsc();
    }

    /// <summary>
    /// GetPrompts returns everything through four out parameters. prompts and echo are separate
    /// arrays, and nothing in the signature forces them to have the same length.
    /// </summary>
    internal interface IKeyboardInteractive
    {
        void GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo);

        AuthenticationResult GetResult();
        bool ProcessResponses(string[] responses);
        void Reset();
    }

    /// <summary>
    /// Provides two channel-binding lookups, one keyed by zbhju and one by the library's
    /// ChannelBindingType, each with a matching bool query. kkfpz and iwxtm both inherit all four
    /// members.
    /// </summary>
    internal interface eiiuq
    {
        Rebex.Security.Authentication.ChannelBinding mcjhg(zbhju p0);

        bool xbsbj(zbhju p0);

        Rebex.Security.Authentication.ChannelBinding GetChannelBinding(Rebex.Security.Authentication.ChannelBindingType bindingType);
        bool HasChannelBinding(Rebex.Security.Authentication.ChannelBindingType bindingType);
    }

    internal interface eiojd
    {
        bool izhfv(osrkq p0, osrkq p1, iikdf p2);

        bool yttyc(tzevj p0, tzevj p1, iikdf p2);

        bool socbw(tzevj p0, tzevj p1, eyxre p2);
    }

    /// <summary>
    /// Base of IFileHandle and IDirectoryLister, so one Close(bool) and SetInfo contract serves
    /// both file and directory handles.
    /// </summary>
    internal interface IHandle
    {
        void Close(bool success);
        void SetInfo(ItemInfo info);
    }

    internal interface exune : qxuej
    {
        ulong dplcw();
    }

    internal enum fckwt : int
    {
        uugli = 0,
        lpfgo = 1,
        oueqf = 2,
    }

    internal interface IFileHandle : IHandle
    {
        /// <summary>
        /// Read returns an int while Write returns nothing, so only the read side reports how many
        /// bytes it handled.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
        /// <summary>
        /// The origin comes before the offset, which is the reverse of System.IO.Stream.Seek. The
        /// two types differ, so swapped arguments fail to compile rather than silently seeking the
        /// wrong way.
        /// </summary>
        long Seek(System.IO.SeekOrigin origin, long offset);

        void Flush();
    }

    /// <summary>
    /// A bit-flag set. Values combine with |, and each member above All must stay a distinct
    /// power of two.
    /// </summary>
    [System.Flags]
    internal enum SftpOpenFlags : uint
    {
        /// <summary>
        /// Read through Exclusive match the SFTP open-flag bits 0x01 to 0x20, and Text is 0x40.
        /// Changing any value changes which bit a flag occupies.
        /// </summary>
        Read = 1,
        Write = 2,
        Append = 4,
        Create = 8,
        Truncate = 16,
        Exclusive = 32,
        Text = 64,

        /// <summary>
        /// Adds up to 1+2+4+8+16+32+64 = 127. Masking with All keeps only the known bits; for
        /// example, 0x88 &amp; All = 8, which is Create alone.
        /// </summary>
        All = Read | Write | Append | Create | Truncate | Exclusive | Text,
    }

    internal interface fjtsh : shwyk
    {
        zsswu hcppd(nezwm p0, int p1, xcwli p2, jfaeg p3);
    }

    internal interface fjvyy
    {
        object this[string key] { get; }

        System.Collections.Generic.ICollection<string> otufd { get; }

        System.Collections.Generic.ICollection<object> sayqy { get; }

        bool zjvyn(string p0);

        System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, object>> gsmxj();
    }

    /// <summary>
    /// Values 1 to 5 follow the SFTP file-type codes. No member is 0, so default(SftpFileType) is a
    /// value with no name.
    /// </summary>
    internal enum SftpFileType : byte
    {
        Regular = 1,
        Directory = 2,
        Symlink = 3,
        Special = 4,
        Unknown = 5,
    }

    /// <summary>
    /// Has the same segment parameter as hmzag but returns the int directly. A method group
    /// matching one delegate does not match the other, because the return types differ.
    /// </summary>
    internal delegate int fsfys<T0>(System.ArraySegment<T0> segment);

    internal interface fytrp
    {
        yhwtf yypkg(string p0, zacro p1, tfhis p2);
        vgqpq ybstf(string p0, zacro p1, tfhis p2);
        zacro filxo(string p0, zacro p1, tfhis p2);
    }

    internal interface fzfpu
    {
        bool lqkki(akjfi p0);

        byte[] uooao(byte[] p0, akjfi p1);

        byte[] aqrxi(byte[] p0, akjfi p1);
    }

    /// <summary>
    /// Disposable session-like object. Terminated reports exceptions through an event, so handlers may
    /// run on whatever thread raises it.
    /// </summary>
    internal interface ServerSessionCore : System.IDisposable
    {
        int Id { get; }
        /// <summary>
        /// Session and LogWriter are the only settable members, so both can be attached or replaced
        /// after the object is created.
        /// </summary>
        object Session { get; set; }
        object User { get; }
        System.Net.EndPoint LocalEndPoint { get; }
        string ClientVersion { get; }
        System.Net.EndPoint RemoteEndPoint { get; }
        Rebex.ILogWriter LogWriter { get; set; }
        IChannelInfo[] GetChannels();
        void Start();
        void Close();

        event System.EventHandler<ValueEventArgs<System.Exception>> Terminated;

        /// <summary>
        /// Read through TransportState, where Closed is 0, so a zeroed state value means Closed.
        /// </summary>
        TransportState State { get; }
        System.DateTime StartTime { get; }
    }

    /// <summary>
    /// The numbers skip 3 and 5, so looping over 0 to 7 would hit values with no name.
    /// Enum.GetValues lists only the declared members.
    /// </summary>
    internal enum gbenh : int
    {
        qvjob = 0,
        gxihc = 1,
        cqnlo = 2,

        gpizp = 4,
        qckat = 6,
        vjbbm = 7,
    }

    internal enum gbqiw : int
    {
        rkrdn = 0,
        eseos = 1,
        cofeq = 2,
    }

    /// <summary>
    /// No member is 0, so default(gdkbh) is not one of the named values.
    /// </summary>
    internal enum gdkbh : int
    {
        byglo = 1,
        fjney = 2,
    }

    internal interface gmhco
    {
        kysxd<tpckh> jlkno(ugpby<byte> p0, urmry p1, apgki<upuft> p2, exune p3);

        kysxd<tpckh> hbwzf(ugpby<byte> p0, urmry p1, wrvem p2, apgki<upuft> p3, exune p4);
    }

    internal enum goiln : ushort
    {
        nctsx = 0,
        degus = 23,
        vuccu = 24,
        tauth = 25,
        ovczt = 29,
        hbdef = 30,
        khmls = 256,
        bxadk = 257,
        ecoqw = 258,
        rbuef = 259,
        pxwao = 260,
    }

    internal interface gsikq
    {
        string smazf { get; }

        string npjjj();

        Rebex.Net.SshPrivateKey wyjbl();
    }

    /// <summary>
    /// These values come from casting raw bits: 0x00200000 is 2^21 and 0x00400000 is 2^22. Each is
    /// a single distinct bit, so the two can be combined with | without overlapping.
    /// </summary>
    internal static class gsnnt
    {
        public const Rebex.Net.SshOptions ymoln = (Rebex.Net.SshOptions)0x00200000;
        public const Rebex.Net.SshOptions fgcja = (Rebex.Net.SshOptions)0x00400000;
    }

    internal interface gxfkg
    {
        int Timeout { get; set; }

        bool uoqjd(int p0);

        int Receive(byte[] buffer, int offset, int count);
        int Send(byte[] buffer, int offset, int count);
        void Close();
    }

    internal interface gxzah
    {
        byte[] kuvqn { get; set; }

        byte[] lkeyi { get; set; }

        int upgcl { get; set; }

        /// <summary>
        /// Each KeySizes entry gives MinSize, MaxSize and SkipSize. A size is allowed when it lies
        /// in the range and steps up from MinSize by SkipSize; for example, 128, 256 and 64 allow
        /// 128, 192 and 256.
        /// </summary>
        System.Security.Cryptography.KeySizes[] udckh { get; }

        System.Security.Cryptography.ICryptoTransform riiks();
        System.Security.Cryptography.ICryptoTransform ypvsu(byte[] p0, byte[] p1);

        System.Security.Cryptography.ICryptoTransform hfmlk();
        System.Security.Cryptography.ICryptoTransform onffj(byte[] p0, byte[] p1);

        void mkque();
        void pcajg();
    }

    internal interface hakxa
    {
        Rebex.Security.Cryptography.KeyMaterialDeriver gylsg(byte[] p0);
    }

    /// <summary>
    /// File-system contract. Most operations come in pairs, one taking a tcqft node and one taking
    /// a NodePath, so a change to one of a pair usually needs the matching change in the other.
    /// </summary>
    internal interface INodePathApi : zjcgd, fytrp, System.IDisposable, INodeExistence
    {
        string ProviderName { get; }

        hynms repnk { get; }

        object wifjf { get; set; }

        tcqft cijaa(tcqft p0, tcqft p1);

        tcqft gcawg(NodePath p0, tcqft p1);

        tcqft bdbmf(tcqft p0, string p1);
        tcqft gxqpe(NodePath p0, string p1);

        tcqft bqilx(tcqft p0, tcqft p1);
        tcqft ytsme(tcqft p0, NodePath p1);
        tcqft vviah(NodePath p0, tcqft p1);
        tcqft qzzyw(tcqft p0, tcqft p1);
        tcqft ormxl(NodePath p0, NodePath p1);

        tcqft musrp(NodePath p0, tcqft p1);
        tcqft onhbl(tcqft p0, NodePath p1);
        tcqft lhkdn(tcqft p0);
        tcqft cchmu(NodePath p0);

        Rebex.IO.FileSystem.NodeContent eplxt(NodePath p0, Rebex.IO.FileSystem.NodeContentParameters p1);

        Rebex.IO.FileSystem.NodeContent barzn(tcqft p0, Rebex.IO.FileSystem.NodeContentParameters p1);

        tcqft xzmtw(NodePath p0, Rebex.IO.FileSystem.NodeContent p1);
        tcqft vsmrv(tcqft p0, Rebex.IO.FileSystem.NodeContent p1);

        tcqft sxvri(tcqft p0, Rebex.IO.FileSystem.NodeAttributes p1);

        tcqft golwc(NodePath p0, Rebex.IO.FileSystem.NodeAttributes p1);

        long upmll(tcqft p0);
        long hncnz(NodePath p0);

        Rebex.IO.FileSystem.NodeAttributes nbakg(tcqft p0);
        Rebex.IO.FileSystem.NodeAttributes giszq(NodePath p0);

        Rebex.IO.FileSystem.NodeTimeInfo byape(tcqft p0);
        Rebex.IO.FileSystem.NodeTimeInfo bqtwg(NodePath p0);

        tcqft fknqt(tcqft p0, Rebex.IO.FileSystem.NodeTimeInfo p1);

        tcqft dqbug(NodePath p0, Rebex.IO.FileSystem.NodeTimeInfo p1);

        /// <summary>
        /// Optional parameter defaults are compiled into each call site, so changing NodeType.All
        /// here affects only callers that are rebuilt. The constraint requires TNode to be a class
        /// implementing tcqft.
        /// </summary>
        System.Collections.Generic.IEnumerable<TNode> vlcdx<TNode>(tcqft p0, Rebex.IO.FileSystem.NodeType p1 = Rebex.IO.FileSystem.NodeType.All) where TNode : class, tcqft;
        System.Collections.Generic.IEnumerable<TNode> pwxqx<TNode>(NodePath p0, Rebex.IO.FileSystem.NodeType p1 = Rebex.IO.FileSystem.NodeType.All) where TNode : class, tcqft;

        NodePath avnwa(tcqft p0);
    }

    internal enum hfnuw : byte
    {
        ieakr = 0,
        flsks = 1,
        weqnz = 2,
    }

    internal enum hkirn : int
    {
        ugnzg = 0,
        kqywb = 1,
        fnnrl = 2,
    }

    internal enum hkvtf : int
    {
        zvieb = 0,
        bucrh = 1,
        bvtei = 2,
        xiphq = 3,
    }

    /// <summary>
    /// The asynchronous counterpart of fsfys: it takes the same ArraySegment parameter but returns
    /// Task&lt;int&gt;.
    /// </summary>
    internal delegate System.Threading.Tasks.Task<int> hmzag<T0>(System.ArraySegment<T0> segment);

    internal enum hpjdu : byte
    {
        bsxjb = 1,
        yugzf = 2,
        mzidv = 3,
        fncwi = 4,
        elrnr = 5,
        lmlwi = 6,
        obhwa = 7,
        bsxnp = 20,
        yncfg = 21,
        gozvv = 30,
        njbyc = 31,
        /// <summary>
        /// jnfzp and bqgaw are aliases of gozvv (30), and edooz and tgxki are aliases of njbyc
        /// (31). Aliases are the same constant, so a switch cannot list gozvv and jnfzp as separate
        /// cases, and ToString on 30 returns just one of the three names.
        /// </summary>
        jnfzp = gozvv,
        edooz = njbyc,
        dzsfj = 32,
        esdht = 33,
        wbfuo = 34,
        bqgaw = gozvv,
        tgxki = njbyc,
        eeymr = 50,
        ezpkd = 51,
        xtrcg = 52,
        vyptu = 53,
        pwaha = 60,
        sdylh = pwaha,
        /// <summary>
        /// sdylh, jqgvy and scvqv all equal pwaha (60), and ykrlf equals fnmaq (61). No member has
        /// 62, so casting 62 gives a value with no name.
        /// </summary>
        jqgvy = pwaha,
        fnmaq = 61,
        scvqv = pwaha,
        ykrlf = fnmaq,
        wothh = 63,
        ztapt = 64,
        nrdqa = 65,
        gptxu = 66,
        yeaif = 80,
        nzutr = 81,
        bhyhv = 82,
        qpjwd = 90,
        ndzqs = 91,
        rehpo = 92,
        nzzul = 93,
        wghbr = 94,
        reebr = 95,
        lokxj = 96,
        kcntp = 97,
        pfotu = 98,
        rctae = 99,
        jgdol = 100,
    }

    /// <summary>
    /// These strings are compared as exact, case-sensitive SSH algorithm names. Changing any
    /// character, including its case, stops it from matching a peer's list.
    /// </summary>
    internal static class AlgorithmNames
    {
        public const string DiffieHellmanGroup1Sha1 = "diffie-hellman-group1-sha1";

        public const string DiffieHellmanGroup14Sha1 = "diffie-hellman-group14-sha1";

        public const string DiffieHellmanGroup14Sha256 = "diffie-hellman-group14-sha256";

        public const string DiffieHellmanGroup15Sha512 = "diffie-hellman-group15-sha512";

        public const string DiffieHellmanGroup16Sha512 = "diffie-hellman-group16-sha512";

        public const string DiffieHellmanGroup17Sha512 = "diffie-hellman-group17-sha512";

        public const string DiffieHellmanGroup18Sha512 = "diffie-hellman-group18-sha512";

        public const string DiffieHellmanGroupExchangeSha1 = "diffie-hellman-group-exchange-sha1";

        public const string DiffieHellmanGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";

        public const string EcdhNistP256 = "ecdh-sha2-nistp256";

        public const string EcdhNistP384 = "ecdh-sha2-nistp384";

        public const string EcdhNistP521 = "ecdh-sha2-nistp521";

        /// <summary>
        /// Names a curve by its dotted identifier instead of a nistp label. EcdsaSecp256k1 below uses the
        /// same suffix for signing.
        /// </summary>
        public const string EcdhSecp256k1 = "ecdh-sha2-1.3.132.0.10";

        public const string Curve25519LibSsh = "curve25519-sha256@libssh.org";

        public const string Curve25519 = "curve25519-sha256";

        public const string SshRsa = "ssh-rsa";

        public const string SshDss = "ssh-dss";

        /// <summary>
        /// These use the same RSA key format as ssh-rsa but sign with SHA-256 or SHA-512 instead of
        /// SHA-1.
        /// </summary>
        public const string RsaSha256 = "rsa-sha2-256";

        public const string RsaSha512 = "rsa-sha2-512";

        public const string SshRsaSha256 = "ssh-rsa-sha256@ssh.com";

        public const string SshRsaSha384 = "ssh-rsa-sha384@ssh.com";

        public const string SshRsaSha512 = "ssh-rsa-sha512@ssh.com";

        public const string SshEd25519 = "ssh-ed25519";

        public const string EcdsaNistP256 = "ecdsa-sha2-nistp256";

        public const string EcdsaNistP384 = "ecdsa-sha2-nistp384";

        public const string EcdsaNistP521 = "ecdsa-sha2-nistp521";

        public const string EcdsaSecp256k1 = "ecdsa-sha2-1.3.132.0.10";

        public const string X509EcdsaNistP256 = "x509v3-ecdsa-sha2-nistp256";

        public const string X509EcdsaNistP384 = "x509v3-ecdsa-sha2-nistp384";

        public const string X509EcdsaNistP521 = "x509v3-ecdsa-sha2-nistp521";

        public const string X509Rsa2048Sha256 = "x509v3-rsa2048-sha256";

        public const string X509SignRsaSha256 = "x509v3-sign-rsa-sha256@ssh.com";

        public const string X509SignRsa = "x509v3-sign-rsa";

        public const string X509SignDss = "x509v3-sign-dss";

        public const string Aes256Gcm = "aes256-gcm@openssh.com";

        public const string Aes128Gcm = "aes128-gcm@openssh.com";

        public const string ChaCha20Poly1305 = "chacha20-poly1305@openssh.com";

        public const string Zlib = "zlib";

        /// <summary>
        /// "none" is one literal that can be matched in any algorithm category, for example as the
        /// cipher, MAC or compression choice.
        /// </summary>
        public const string None = "none";

        /// <summary>
        /// The ext-info names and the kex-strict names below are markers listed among key-exchange
        /// methods rather than real algorithms. The -c and -s suffixes mark the client side and the
        /// server side.
        /// </summary>
        public const string ExtInfoClient = "ext-info-c";

        public const string ExtInfoServer = "ext-info-s";

        public const string KexStrictClient = "kex-strict-c-v00@openssh.com";

        public const string KexStrictServer = "kex-strict-s-v00@openssh.com";
    }

    internal interface htnoo : yjyde, System.IDisposable
    {
        ugpby<Rebex.Security.Certificates.DistinguishedName> vgjhk(aqpoo p0);
    }

    internal interface hxvau
    {
        Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier rpcrj { get; }
        byte[] wubin(byte[] p0);
    }

    /// <summary>
    /// Holds dotted identifiers as plain strings. A few values appear under two names, so matching
    /// by value treats those names as the same.
    /// </summary>
    internal static class iefeh
    {
        public const string hzzpc = "1.2.840.113549.3.7";
        public const string djlzb = "1.3.14.3.2.7";
        public const string qpwjd = "1.2.840.113549.3.2";
        public const string zcbly = "1.2.840.113549.3.4";
        public const string gmkdh = "1.2.840.10040.4.1";
        public const string wvojv = "1.2.840.10040.4.3";
        public const string rniis = "1.2.840.113549.2.4";
        public const string szmah = "1.2.840.113549.2.5";
        public const string imejv = "1.3.14.3.2.26";
        public const string rinsl = "1.2.840.113549.2.7";
        public const string gwcaf = "1.2.840.113549.2.8";
        public const string eadrr = "1.2.840.113549.2.9";
        public const string hwupy = "1.2.840.113549.2.10";
        public const string exekc = "1.2.840.113549.2.11";
        public const string jjofs = "2.16.840.1.101.3.4.2.4";
        public const string epwxl = "2.16.840.1.101.3.4.2.1";
        public const string vkshx = "2.16.840.1.101.3.4.2.2";
        public const string iponl = "2.16.840.1.101.3.4.2.3";
        public const string gnlbf = "1.3.6.1.4.1.51682.42.1";
        public const string kycbm = "1.3.6.1.4.1.51682.84.1";
        public const string mazmx = "1.3.6.1.4.1.51682.84.2";
        /// <summary>
        /// This value is a prefix of gbvuw (...1.1.10) and of rvorl through mpwnw (...1.1.11 to
        /// ...1.1.14). Comparisons must be whole-string, because a StartsWith test against uclal
        /// would also match all of those.
        /// </summary>
        public const string uclal = "1.2.840.113549.1.1.1";
        public const string hbbzx = "1.2.840.113549.1.1.2";
        public const string rlrcc = "1.2.840.113549.1.1.3";
        public const string rmbda = "1.2.840.113549.1.1.4";
        public const string flxdp = "1.2.840.113549.1.1.5";
        public const string gbvuw = "1.2.840.113549.1.1.10";
        public const string eojfr = "1.2.840.113549.1.1.7";
        public const string rvorl = "1.2.840.113549.1.1.11";
        public const string nctmq = "1.2.840.113549.1.1.12";
        public const string sovah = "1.2.840.113549.1.1.13";
        public const string mpwnw = "1.2.840.113549.1.1.14";
        public const string skflk = "1.3.6.1.4.1.11591.15.1";
        public const string wmkil = "1.3.101.110";
        public const string jngiq = "1.3.101.112";
        public const string ajatu = "1.2.840.10045.4.1";
        public const string wnphl = "1.2.840.10045.4.3.1";
        public const string ltnml = "1.2.840.10045.4.3.2";
        public const string tgdpq = "1.2.840.10045.4.3.3";
        public const string rviwt = "1.2.840.10045.4.3.4";
        public const string hajnp = "1.2.840.10045.2.1";
        public const string ibbea = "2.16.840.1.101.3.4.1.2";
        public const string gjdsx = "2.16.840.1.101.3.4.1.22";
        public const string veonx = "2.16.840.1.101.3.4.1.42";
        public const string rdolo = "2.16.840.1.101.3.4.1.6";
        public const string vtwdf = "2.16.840.1.101.3.4.1.26";
        public const string fwaqe = "2.16.840.1.101.3.4.1.46";
        public const string dzsij = "1.2.840.113549.1.9.16.3.18";
        public const string flzuy = "1.3.6.1.4.1.25258.3.3";
        public const string fvkay = "1.3.6.1.4.1.25258.3.2.5";
        public const string pbawv = "1.3.6.1.4.1.25258.3.102";
        public const string jjhqs = "1.3.6.1.4.1.3029.1.1.1";
        public const string qnbdx = "1.3.6.1.4.1.3029.1.1.2";
        public const string fcsdv = "1.3.6.1.4.1.3029.1.1.3";
        public const string egdfh = "1.3.6.1.4.1.3029.1.1.4";
        public const string pbfvy = "1.2.840.10045.3.1.7";
        public const string mnkmw = "1.3.132.0.34";
        public const string myupe = "1.3.132.0.35";
        public const string ylbcj = "1.3.36.3.3.2.8.1.1.7";
        public const string ismmz = "1.3.36.3.3.2.8.1.1.11";
        public const string oxhuz = "1.3.36.3.3.2.8.1.1.13";
        /// <summary>
        /// The same dotted value that follows "ecdh-sha2-" and "ecdsa-sha2-" in EcdhSecp256k1 and EcdsaSecp256k1 in
        /// AlgorithmNames.
        /// </summary>
        public const string pkxrm = "1.3.132.0.10";
        /// <summary>
        /// egbtc, xwgow and lmmuk repeat the values of pbfvy, mnkmw and myupe just above.
        /// </summary>
        public const string egbtc = "1.2.840.10045.3.1.7";
        public const string xwgow = "1.3.132.0.34";
        public const string lmmuk = "1.3.132.0.35";
        public const string mcgkh = "1.2.840.113549.1.1.8";
        public const string uxkff = "1.2.840.113549.1.1.9";
        public const string rqmee = "1.2.840.113549.1.9.3";
        public const string fajee = "1.2.840.113549.1.9.16.1.4";
        public const string zkyoo = "1.2.840.113549.1.5.3";
        public const string stbxn = "1.2.840.113549.1.5.6";
        public const string ttqdy = "1.2.840.113549.1.5.10";
        public const string bwuda = "1.2.840.113549.1.5.11";
        public const string kaiyk = "1.2.840.113549.1.12.1.1";
        public const string hzyhz = "1.2.840.113549.1.12.1.2";
        public const string uozng = "1.2.840.113549.1.12.1.5";
        public const string gwtgg = "1.2.840.113549.1.12.1.6";
        public const string wknkh = "1.2.840.113549.1.12.1.3";
        public const string huwvo = "1.2.840.113549.1.12.1.4";
        public const string betbc = "2.5.29.37";
    }

    /// <summary>
    /// pofqw is -1, so a test such as value &gt;= 0 excludes it. The number 4 is skipped, so
    /// casting 4 gives a value with no name.
    /// </summary>
    internal enum ifics : int
    {
        pofqw = -1,
        jvhoo = 0,
        dcsyz = 1,
        kkrno = 2,
        zljnv = 3,
        dfhjq = 5,
        kfywi = 6,
    }

    internal enum iikdf : byte
    {
        lirvs = 0,
        ybdep = 1,
        rxipp = 2,
        ykcsx = 4,
        futgz = 5,
        bhguz = 8,
        vmhzi = 11,
        zoalq = 13,
        gfack = 15,
        nfdpj = 20,
        neoro = 24,
        gmfkk = 254,

        /// <summary>
        /// These members are declared after gmfkk (254), but declaration order does not change
        /// their values. Sorting by value puts 111 to 118 before 254.
        /// </summary>
        gigtg = 111,
        qgxij = 112,
        conon = 113,
        mkkuz = 114,
        dicev = 115,
        riini = 116,
        mdqbo = 117,
        ftvtu = 118,
    }

    /// <summary>
    /// Returns a Task whose result is a bool for the given username and password pair.
    /// </summary>
    internal delegate System.Threading.Tasks.Task<bool> illve(string username, string password);

    internal enum ipewr : int
    {
        azrgt = 0,
        vkpds = 1,
        ywnrc = 2,
    }

    internal interface iphus
    {
        byte[] bsepk(byte[] p0, string p1, bool p2);

        byte[] havcr();

        Rebex.Net.SshHostKeyAlgorithm nxudl { get; }

        int jlwkm { get; }

        Rebex.Security.Certificates.Certificate tjtsv { get; }
        Rebex.Net.SshFingerprint acsjm { get; }

        byte[] zvlnu(string p0);
        bool zency { get; }
    }

    internal interface ipppe : xgjkj, thnpr, System.IDisposable
    {
        void mfjcr(lhspv p0);
    }

    /// <summary>
    /// Numbering starts at 1, so default(ShellSetting) is 0 and matches no setting when passed as
    /// the key to GetSetting.
    /// </summary>
    internal enum ShellSetting : int
    {
        Name = 1,
        HostName = 2,
        SystemType = 3,
        SystemVersion = 4,
        WelcomeMessage = 5,
        Prompt = 6,
        ForcedWelcomeMessage = 7,
    }

    /// <summary>
    /// Adds Task-based send, receive and shutdown to everything kkfpz declares. Each ArraySegment
    /// refers to the caller's array, so that array must not be reused until the returned Task
    /// completes.
    /// </summary>
    internal interface iwxtm : kkfpz, eiiuq, System.IDisposable, shwyk
    {
        System.Threading.Tasks.Task gcccz();

        System.Threading.Tasks.Task<int> ReceiveAsync(System.ArraySegment<byte> buffer);

        System.Threading.Tasks.Task<int> SendAsync(System.ArraySegment<byte> buffer);

        System.Threading.Tasks.Task ShutdownAsync();

        System.Threading.Tasks.Task<kysxd<Rebex.Net.TlsVersion>> hltal();
        System.Threading.Tasks.Task sxbdc();
    }

    internal enum iyhmz : int
    {
        iplho = 0,
        huttk = 2,
        rhndh = 3,
    }

    /// <summary>
    /// Numeric order follows declaration order, so a comparison such as state &gt;= Authenticated
    /// also covers Disconnecting.
    /// </summary>
    internal enum TransportState : int
    {
        Closed = 0,
        Initializing = 1,
        Negotiating = 2,
        Authenticating = 3,
        Authenticated = 4,
        Disconnecting = 5,
    }

    /// <summary>
    /// Takes a CancellationToken along with the endpoint, so an implementation can stop early when
    /// cancellation is signalled.
    /// </summary>
    internal delegate zjxgz jgsqm(System.Net.EndPoint remoteEndPoint, System.Threading.CancellationToken ct);

    internal interface jgvhw : System.IDisposable
    {
        int ykkrc(ugpby<byte> p0, ugpby<byte> p1, ugpby<byte> p2, ugpby<byte> p3, ugpby<byte> p4);
    }

    internal enum jlnbk : int
    {
        zrwxn = 0,
        vugds = 1,
        dpqqb = 2,
        rqsdk = 3,
    }

    /// <summary>
    /// The values run without gaps from 1 to 20, and none is 0, so default(jmsvm) is not a member.
    /// </summary>
    internal enum jmsvm : int
    {
        purho = 1,
        nzhfk = 2,
        apvlp = 3,
        tgtpm = 4,
        yiujp = 5,
        qvwan = 6,
        rfmun = 7,
        tlyqx = 8,
        ogalg = 9,
        gbcqi = 10,
        zvavp = 11,
        rqdui = 12,
        usgfg = 13,
        uqfxu = 14,
        wkrjk = 15,
        dvjrj = 16,
        qljny = 17,
        ylhjz = 18,
        pnkpb = 19,
        gurob = 20,
    }

    internal interface jofmk
    {
        fjvyy eaxjz { get; }
    }

    internal interface juash : System.IDisposable
    {
        gsxug taoon(bzxbx p0, dfpjx p1, asezp p2);

        brptf<mwlxa> bqfzi(brptf<gsxug> p0, ugpby<byte> p1, sfznu p2);
    }

    internal interface jvjoy : ytysb
    {
        bonpb osuto { get; }

        int hqjub { get; }
    }

    internal interface IDirectoryLister : IHandle
    {
        ItemInfo ReadNext();
    }

    /// <summary>
    /// Has the same shape as Func&lt;T0, T1&gt; but is a separate delegate type. A Func instance
    /// cannot be assigned to it without wrapping.
    /// </summary>
    internal delegate T1 jwfpc<T0, T1>(T0 ta1);

    /// <summary>
    /// ehhgf is -1, and no member is 0, so default(jyqmj) is not one of the named values.
    /// </summary>
    internal enum jyqmj : int
    {
        ehhgf = -1,
        xxhmy = 1,
        qjhbe = 2,
    }

    internal enum kcavz : int
    {
        kmxuq = 0,
        magix = 1,
        hgkkc = 2,
        zuxtv = 3,
        owqjw = 4,
    }

    internal interface kcaxa
    {
        void afofj(qshkh p0);
    }

    internal enum keshg : int
    {
        scdzz = 0,
        wmbuj = 1,
        omvoh = 2,
    }

    /// <summary>
    /// Combines blocking calls, Begin/End asynchronous pairs, shutdown and TLS session details in
    /// one contract. It also extends eiiuq and shwyk, so every implementation must provide their
    /// members too.
    /// </summary>
    internal interface kkfpz : eiiuq, System.IDisposable, shwyk
    {
        System.Net.Sockets.Socket xfqve { get; }
        int Timeout { get; set; }
        int uplxy { get; set; }
        int lucef { get; set; }
        System.Net.EndPoint RemoteEndPoint { get; }
        System.Net.EndPoint LocalEndPoint { get; }
        Rebex.Net.SocketInformation Information { get; }
        bool Connected { get; }
        int Available { get; }
        string aoncp { get; }
        Rebex.Net.TlsSession vuobc { get; }
        Rebex.Net.TlsCipher rnyne { get; }

        byte[] yzeai();
        string ioxsk { get; }

        kysxd<Rebex.Net.TlsVersion> fhheh();

        Rebex.Security.Certificates.CertificateChain gobsu { get; }
        Rebex.Security.Certificates.CertificateChain woujp { get; }
        bool trknt { get; }
        Rebex.Net.TlsConnectionEnd umzux { get; }
        Rebex.Net.TlsCompressionMethod mpkvt { get; }
        Rebex.Net.TlsParameters zauxb { get; set; }
        Rebex.ILogWriter zjzdw { get; set; }
        Rebex.Net.ISocketFactory Factory { get; }

        Rebex.Net.SocketState GetConnectionState();
        bool Poll(int microSeconds, Rebex.Net.SocketSelectMode mode);

        int ivfzo(byte[] p0);
        int aogvv(byte[] p0, System.Net.Sockets.SocketFlags p1);
        int shkbq(byte[] p0, int p1, System.Net.Sockets.SocketFlags p2);
        int Send(byte[] buffer, int offset, int size);
        int mmdzi(System.ArraySegment<byte> p0);
        int wtqje(byte[] p0);
        int bilxm(byte[] p0, System.Net.Sockets.SocketFlags p1);
        int sshqm(byte[] p0, int p1, System.Net.Sockets.SocketFlags p2);
        int Receive(byte[] buffer, int offset, int size);
        int yusix(System.ArraySegment<byte> p0);

        void spqgp();
        void duhzy();
        void exqqj();

        void Connect(System.Net.EndPoint remoteEP);
        void Connect(string serverName, int serverPort);

        /// <summary>
        /// Under the .NET asynchronous programming model, each BeginX returns an IAsyncResult that
        /// must be passed to the matching EndX to finish the operation and get its result or
        /// exception.
        /// </summary>
        System.IAsyncResult BeginConnect(System.Net.EndPoint remoteEP, System.AsyncCallback callback, object state);
        System.IAsyncResult BeginConnect(string serverName, int serverPort, System.AsyncCallback callback, object state);
        void EndConnect(System.IAsyncResult asyncResult);

        int Send(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags);
        System.IAsyncResult BeginSend(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags,
            System.AsyncCallback callback, object state);
        int EndSend(System.IAsyncResult asyncResult);

        int Receive(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags);
        System.IAsyncResult BeginReceive(byte[] buffer, int offset, int size, System.Net.Sockets.SocketFlags socketFlags,
            System.AsyncCallback callback, object state);
        int EndReceive(System.IAsyncResult asyncResult);

        System.IAsyncResult potdo(System.AsyncCallback p0, object p1);
        void oyzlq(System.IAsyncResult p0);

        void Shutdown(System.Net.Sockets.SocketShutdown how);
        void Close();

        string kqjcw { get; set; }
    }

    /// <summary>
    /// Receives a raw System.Net.Sockets.Socket rather than a kkfpz. Its Log takes a finished
    /// message and an exception, unlike ISubsystemContext.Log, which takes a format string and
    /// arguments.
    /// </summary>
    internal interface ISocketHandler
    {
        void HandleSocket(System.Net.Sockets.Socket socket);
        void Log(Rebex.LogLevel level, string message, System.Exception exception);
    }
}
