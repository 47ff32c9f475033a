/*
 * Declares only contracts and constants for the namespace: interfaces with no bodies, enums with
 * explicit underlying types, and static classes that hold typed constants. Several enums set their
 * values by hand and leave gaps. The constants cast plain integers to Rebex enum types, so callers
 * can refer to those values by name.
 */
namespace ojexk;

/// <summary>
/// Implementers must also support Dispose. Both methods take a goiln, and vyrgs takes a byte buffer
/// as well and returns a bool.
/// </summary>
internal interface ugqfs : System.IDisposable {
    rrvli ayvmw(goiln p0);
    bool vyrgs(goiln p0, ugpby<byte> p1);
}
internal enum ugvgr : byte {
    gaxvn = 0,
    umdfn = 1,
}
internal interface uhmru<T0> {
    qakzi<T0> mryeb(int p0);
    void aqhud(qakzi<T0> p0);
}
internal enum urmry : byte {
    fvpaf = 0,
    xkxst = 20,
    sqgvt = 21,
    zgvpb = 22,
    lmmqd = 23,
}
internal static class uzkhb {
    /// <summary>
    /// Casting the integer 9 keeps this a compile-time constant, so it can serve as a switch label
    /// or an optional-parameter default.
    /// </summary>
    public const Rebex.Security.Cryptography.HashingAlgorithmId phujm = (Rebex.Security.Cryptography.HashingAlgorithmId)9;
}
internal enum vahfa : int {
    hplgu = 0,
    zsxoy = 1,
    qmjtn = 2,
    derkq = 3,
    cwdfx = 4,
    cgdnk = 5,
    hhdlr = 6,
}
/// <summary>
/// Because of Flags, values combine bitwise, and rjlds (0) means no bit is set.
/// </summary>
[System.Flags]
internal enum vdcaw : int {
    rjlds = 0,
    zhdky = 1,
}
internal enum vfqzg : int {
    ycwzu = 0,
    dhesb = 1,
    thmch = 2,
    twmip = 3,
}
internal static class vgmet {
    /// <summary>
    /// The values 8 and 16 are distinct single bits, so OR-ing them never collides.
    /// </summary>
    public const Rebex.Net.Servers.AuthenticationMethods hldnz = (Rebex.Net.Servers.AuthenticationMethods)8;
    public const Rebex.Net.Servers.AuthenticationMethods gbrjt = (Rebex.Net.Servers.AuthenticationMethods)16;
}
internal interface vgsex {
    Rebex.Security.Cryptography.Pkcs.PublicKeyInfo amxif(byte[] p0);
    byte[] vyiaj(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo p0);
}
/// <summary>
/// IDisposable, dzfuv and shwyk come in through vsnpo too, so listing them here again adds no
/// members.
/// </summary>
internal interface violo : nezwm, vsnpo, dzfuv, System.IDisposable, shwyk, tbmca {
    bzuls<int> bhlyi(System.ArraySegment<byte> p0);
    bzuls<int> guwyu(System.ArraySegment<byte> p0);
}
internal interface vsnpo : dzfuv, System.IDisposable, shwyk {
    System.Threading.Tasks.Task<int> SendAsync(System.ArraySegment<byte> data);
    System.Threading.Tasks.Task ShutdownAsync();
}
/// <summary>
/// gvumi (0) is the only named value, which is also the default for a fresh field of this type.
/// </summary>
internal enum vtzgi : byte {
    gvumi = 0,
}
/// <summary>
/// The values are not contiguous: 5, 12 and 13 are absent, so casting those integers yields an
/// unnamed value.
/// </summary>
internal enum wbxdh : int {
    cngbo = 1,
    rkton = 2,
    gxefh = 3,
    iwsdt = 4,
    ozcjc = 6,
    jfyit = 7,
    draic = 8,
    gejrc = 9,
    blolz = 10,
    fzdyb = 11,
    ihjis = 14,
    wcynw = 15,
    knndo = 16,
}
internal interface wcvmf {
    csnux fynnv(byte[] p0, rtrlt p1);
    sysfu ybftq(byte[] p0, rtrlt p1);
    bqjen qevvn(byte[] p0, rtrlt p1);
    jgvhw vscsi(byte[] p0, rtrlt p1);
}
internal enum wgovw : int {
    idnia = 0,
    zatye = 1,
    ojppi = 2,
}
internal interface wocop : System.IDisposable {
    bool vuzwe(kxkzy p0, nggnw p1, ugpby<byte> p2, Rebex.Security.Cryptography.HashingAlgorithmId p3);
    ugpby<byte> khpud(kxkzy p0, nggnw p1, Rebex.Security.Cryptography.HashingAlgorithmId p2);
}
/// <summary>
/// In hex these values are 0x0301 to 0x0304, and mymak is zero.
/// </summary>
internal enum wrvem : ushort {
    mymak = 0,
    umpst = 769,
    ifzfu = 770,
    bqgtl = 771,
    husze = 772,
}
/// <summary>
/// Each authentication path returns an AuthenticationResult, while QueryPublicKey and
/// ChangePassword return a plain bool.
/// </summary>
internal interface IUserAuthenticationServer {
    bool IsServiceSupported();
    bool QueryPublicKey(Rebex.Net.SshPublicKey key);
    IChannelProvider GetChannelProvider();
    AuthenticationResult AuthenticatePublicKey(Rebex.Net.SshPublicKey key, byte[] signedData, byte[] signature, string algorithm);
    AuthenticationResult AuthenticatePassword(string password);
    AuthenticationResult AuthenticateGssapi(nint securityContext);
    IKeyboardInteractive CreateKeyboardInteractive();
    bool ChangePassword(string oldPassword, string newPassword);
    System.Collections.Generic.IList<string> GetMethods();
    /// <summary>
    /// The chosen mechanism comes back through the out parameter, alongside the context the method
    /// returns.
    /// </summary>
    Rebex.Security.Authentication.SspiAuthentication CreateGssapiContext(System.Collections.Generic.IEnumerable<Rebex.Security.Cryptography.ObjectIdentifier> mechanisms, out Rebex.Security.Cryptography.ObjectIdentifier mechanism);
}
internal interface xcwli {
    Rebex.LogLevel Level {
        get;
    }
    void essnm(Rebex.LogLevel p0, string p1, string p2);
    /// <summary>
    /// Unlike essnm, this variant also takes a byte array and two int arguments.
    /// </summary>
    void dlcdx(Rebex.LogLevel p0, string p1, string p2, byte[] p3, int p4, int p5);
}
internal interface xdgqg {
    dgcsh tizgc();
    dgcsh fwiau(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo p0);
    dgcsh vzebb(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo p0);
}
internal interface xggcw : pqbul, thnpr, System.IDisposable {
    void jlmtl(skjuu p0);
}
internal interface xgjkj : thnpr, System.IDisposable {
    int kwumt(ugpby<byte> p0, ugpby<byte> p1, ugpby<byte> p2, ugpby<byte> p3, ugpby<byte> p4);
    void vgeao(qmifa p0);
}
internal enum xmiff : byte {
    lwwwa = 0,
    mgcym = 1,
    iuwyi = 2,
}
/// <summary>
/// Implementers expose a get-only FileSystem property and nothing else.
/// </summary>
internal interface IFileSystemSource {
    IFileSystem FileSystem {
        get;
    }

}
