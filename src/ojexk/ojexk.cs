/*
 * Builds and parses SFTP reply packets and file attributes whose wire layout changes at protocol
 * version 4: below 4 a name entry carries a long name and attributes carry numeric ids and 32-bit
 * times, while from 4 on they carry owner strings, a file type byte and 64-bit times. A virtual
 * shell channel feeds SSH channel data into a bounded input pipe for a shell or exec command. It
 * returns the command's output and error through pipes that background threads drain into the
 * channel. The last of those sender threads to finish, or the exit handler when no sender ever
 * started, sends the exit code and closes the channel. A base class for user authentication
 * methods and a holder for an inbound SSPI context complete the file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Rebex;
using Rebex.IO;
using Rebex.Security.Authentication;
namespace ojexk {
/// <summary>
/// Serializes as the reply name string followed by the raw payload bytes; the packet type comes
/// from the base constructor.
/// </summary>
internal class SftpExtendedReply : SftpResponse {
readonly string name;
readonly byte[] data;
public SftpExtendedReply(string name,byte[] data):base(SftpPacketType.ExtendedReply) {
this.name = name;
this.data = data;
}
public override void Write(SshBuffer writer) {
writer.WriteString(name);
writer.WriteBytes(data);
}
}
internal class SftpStatusResponse : SftpResponse {
readonly SftpStatusCode code;
readonly string message;
/// <summary>
/// Field order is code, message, then a trailing zero Int32.
/// </summary>
public override void Write(SshBuffer writer) {
writer.WriteInt32((int)code);
writer.WriteString(message);
writer.WriteInt32(0);
}
public SftpStatusResponse(SftpStatusCode code,string message):base(SftpPacketType.Status) {
this.code = code;
this.message = message;
}
public SftpStatusCode Code {
get {
return code;
}
}
public string Message {
get {
return message;
}
}
}
/// <summary>
/// On the wire a name reply is an entry count followed by that many entries, each written in its
/// own version's layout.
/// </summary>
internal class SftpNameResponse : SftpResponse {
readonly List<SftpNameEntry> entries;
public override void Write(SshBuffer writer) {
writer.WriteInt32(entries.Count);
for(int i=0;i<entries.Count;i++) {
entries[i].Write(writer);
}
}
public SftpNameResponse(List<SftpNameEntry> entries):base(SftpPacketType.Name) {
this.entries = entries;
}
public SftpNameResponse(SftpNameEntry entry):base(SftpPacketType.Name) {
entries = new List<SftpNameEntry>(1);
entries.Add(entry);
}
/// <summary>
/// Reads the count first, then exactly that many entries in the given version; a count of zero
/// gives an empty list.
/// </summary>
public SftpNameResponse(SshBuffer reader,int version):base(SftpPacketType.Name) {
int count=reader.ReadInt32();
entries = new List<SftpNameEntry>(count);
for(int i=0;i<count;i++) {
SftpNameEntry entry=new SftpNameEntry(reader,version);
entries.Add(entry);
}
}
}
internal class SftpAttrsResponse : SftpResponse {
readonly SftpAttributes attributes;
public override void Write(SshBuffer writer) {
attributes.Write(writer);
}
public SftpAttrsResponse(SftpAttributes attributes):base(SftpPacketType.Attrs) {
this.attributes = attributes;
}
public SftpAttrsResponse(SshBuffer reader,int version):base(SftpPacketType.Attrs) {
attributes = new SftpAttributes(reader,version);
}
}
internal class SftpNameEntry {
readonly int version;
readonly string fileName;
readonly string longName;
readonly SftpAttributes attributes;
public void Write(SshBuffer writer) {
writer.WriteString(fileName);
if(version<4) {
writer.WriteString(longName);
}
// With no attributes this writes a zero flags word plus, from version 4, an Unknown type byte,
// which is the same bytes SftpAttributes.Write emits for empty flags.
if(attributes!=null) {
attributes.Write(writer);
} else {
writer.WriteUInt32(0);
if(version>=4) {
writer.WriteByte((byte)SftpFileType.Unknown);
}
}
}
/// <summary>
/// Adds string lengths in characters to the attributes' fixed 48 and needs attributes to be set;
/// for example a version 3 entry named "a.txt" with a 20-character long name gives 5 + 20 + 48 =
/// 73.
/// </summary>
public int EstimatedSize {
get {
int l=fileName.Length+attributes.EstimatedSize;
if(version<4) {
l+=longName.Length;
}
return l;
}
}
public SftpNameEntry(string fileName,string longName,SftpAttributes attributes) {
// The version comes from the attributes so that the entry layout and the attribute layout always
// agree.
version=attributes.Version;
this.fileName=fileName;
this.longName=longName;
this.attributes=attributes;
}
/// <summary>
/// Entry without attributes whose long name repeats the name; Write then emits an empty attribute
/// block.
/// </summary>
public SftpNameEntry(int version,string name) {
this.version=version;
fileName=name;
longName=name;
}
/// <summary>
/// Reads the long name only below version 4, as Write emits it.
/// </summary>
public SftpNameEntry(SshBuffer reader,int version) {
this.version=version;
fileName=reader.ReadString();
if(version<4) {
longName=reader.ReadString();
}
attributes=new SftpAttributes(reader,version);
}
}
/// <summary>
/// Fields are filled only when their flag bit is set, so unset ones stay zero or null; Write and
/// the reading constructor must walk the fields in the same order.
/// </summary>
internal class SftpAttributes {
int version;
readonly SftpAttributeFlags flags;
readonly SftpFileType fileType;
readonly long size;
readonly int userId;
readonly int groupId;
readonly string owner;
readonly string group;
readonly uint permissions;
readonly long accessSeconds;
readonly int accessNanoseconds;
readonly long createSeconds;
readonly int createNanoseconds;
readonly long modifySeconds;
readonly int modifyNanoseconds;
public void Write(SshBuffer writer) {
writer.WriteUInt32((uint)flags);
if(version>=4) {
writer.WriteByte((byte)fileType);
}
if((flags&SftpAttributeFlags.Size)!=0) {
writer.WriteInt64(size);
}
// Below version 4 the UidGid bit gates two integer ids, and from 4 on the OwnerGroup bit gates two
// strings.
if((flags&(version<4?SftpAttributeFlags.UidGid:SftpAttributeFlags.OwnerGroup))!=0) {
if(version<4) {
writer.WriteInt32(userId);
writer.WriteInt32(groupId);
} else {
writer.WriteString(owner);
writer.WriteString(group);
}
}
if((flags&SftpAttributeFlags.Permissions)!=0) {
writer.WriteUInt32(permissions);
}
// Below version 4 the AccessTime bit covers both access and modify times as 32-bit seconds,
// clamped into the uint range, so -5 becomes 0 and 5,000,000,000 becomes 4294967295.
if(version<4) {
if((flags&SftpAttributeFlags.AccessTime)!=0) {
writer.WriteUInt32((uint)Math.Min(4294967295L,Math.Max(0L,accessSeconds)));
writer.WriteUInt32((uint)Math.Min(4294967295L,Math.Max(0L,modifySeconds)));
}
} else {
// From version 4 each time has its own flag and 64-bit seconds, and nanoseconds follow only when
// SubsecondTimes is set.
if((flags&SftpAttributeFlags.AccessTime)!=0) {
writer.WriteInt64(accessSeconds);
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
writer.WriteInt32(accessNanoseconds);
}
}
if((flags&SftpAttributeFlags.CreateTime)!=0) {
writer.WriteInt64(createSeconds);
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
writer.WriteInt32(createNanoseconds);
}
}
if((flags&SftpAttributeFlags.ModifyTime)!=0) {
writer.WriteInt64(modifySeconds);
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
writer.WriteInt32(modifyNanoseconds);
}
}
}
}
public int Version {
get {
return version;
}
}
/// <summary>
/// A fixed figure used for sizing that does not depend on which flags are set.
/// </summary>
public int EstimatedSize {
get {
return 48;
}
}
public SftpAttributes(int version,SftpAttributeFlags flags,long size,int userId,int groupId,string owner,string group,uint permissions,SftpFileType fileType,DateTime created,DateTime accessed,DateTime modified) {
this.version = version;
// The flags are ANDed with a fixed mask, so bits outside it are neither stored nor written.
this.flags = flags&(SftpAttributeFlags)2147483583;
this.fileType = fileType;
this.size = size;
this.owner = owner;
this.group = group;
this.userId = userId;
this.groupId = groupId;
this.permissions = permissions;
// All three times are converted even when their flags are clear, because Write decides which of
// them go out.
createSeconds = UnixTime.ToSeconds(created);
createNanoseconds = UnixTime.GetNanoseconds(created);
accessSeconds = UnixTime.ToSeconds(accessed);
accessNanoseconds = UnixTime.GetNanoseconds(accessed);
modifySeconds = UnixTime.ToSeconds(modified);
modifyNanoseconds = UnixTime.GetNanoseconds(modified);
}
/// <summary>
/// Mirrors Write field by field, since the buffer is read sequentially and any skipped or extra
/// read would misalign every later field.
/// </summary>
public SftpAttributes(SshBuffer reader,int version) {
this.version = version;
flags = (SftpAttributeFlags)reader.ReadUInt32();
if(this.version>=4) {
fileType = (SftpFileType)reader.ReadByte();
}
if((flags&SftpAttributeFlags.Size)!=0) {
size = reader.ReadInt64();
}
if((flags&(this.version<4?SftpAttributeFlags.UidGid:SftpAttributeFlags.OwnerGroup))!=0) {
if(this.version<4) {
userId = reader.ReadInt32();
groupId = reader.ReadInt32();
} else {
owner = reader.ReadUtf8String();
group = reader.ReadUtf8String();
}
}
if((flags&SftpAttributeFlags.Permissions)!=0) {
permissions = reader.ReadUInt32();
}
if(this.version<4) {
if((flags&SftpAttributeFlags.AccessTime)!=0) {
accessSeconds = reader.ReadUInt32();
modifySeconds = reader.ReadUInt32();
}
} else {
if((flags&SftpAttributeFlags.AccessTime)!=0) {
accessSeconds = reader.ReadInt64();
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
// Clamping keeps the value a valid sub-second count and stops the int cast from going negative, so
// 0xFFFFFFFF reads as 999999999.
accessNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
if((flags&SftpAttributeFlags.CreateTime)!=0) {
createSeconds = reader.ReadInt64();
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
createNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
if((flags&SftpAttributeFlags.ModifyTime)!=0) {
modifySeconds = reader.ReadInt64();
if((flags&SftpAttributeFlags.SubsecondTimes)!=0) {
modifyNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
// ACL and bits fields are read and discarded only to advance the reader past them.
if((flags&SftpAttributeFlags.Acl)!=0) {
reader.ReadByteString();
}
if((flags&SftpAttributeFlags.Bits)!=0) {
reader.ReadUInt32();
}
}
}
public SftpAttributeFlags Flags {
get {
return flags;
}
}
public SftpFileType FileType {
get {
return fileType;
}
}
public long Size {
get {
return size;
}
}
public int UserId {
get {
return userId;
}
}
public int GroupId {
get {
return groupId;
}
}
public uint Permissions {
get {
return permissions;
}
}
public DateTime Created {
get {
return UnixTime.FromSeconds(createSeconds,createNanoseconds);
}
}
public DateTime Accessed {
get {
return UnixTime.FromSeconds(accessSeconds,accessNanoseconds);
}
}
public DateTime Modified {
get {
return UnixTime.FromSeconds(modifySeconds,modifyNanoseconds);
}
}
}
/// <summary>
/// Shared state: outputPipe, errorPipe, senderCount and exitCode are guarded by syncRoot, while
/// inputClosed and aborted are set under the inputWriter lock.
/// </summary>
internal class VirtualShellChannel : IExtensionServer, IShell {
const int WaitTimeout = 1000;
readonly object syncRoot;
const int CloseTimeout = 1000;
readonly string shellName;
readonly ISubsystemContext session;
Pipe inputPipe;
Stream inputWriter;
Stream inputReader;
Rebex.Net.Servers.ShellType shellType;
public ISubsystemContext Session {
get {
return session;
}
}
ISubsystemContext IShell.Server {
get {
return session;
}
}
internal Pipe MyPipe {
get {
return outputPipe;
}
}
string IShell.Name {
get {
return shellName;
}
}
string IExtensionServer.Name {
get {
return "shell";
}
}
/// <summary>
/// Free space in the input pipe is what the channel may advertise as its receive window.
/// </summary>
int IExtensionServer.AvailableWindow {
get {
return inputPipe.FreeSpace;
}
}
Pipe outputPipe;
Pipe errorPipe;
int senderCount;
int? exitCode;
IChannel channel;
IChannel IShell.Channel {
get {
return channel;
}
}
/// <summary>
/// UpdateTerminal acts only once a terminal exists, so a size set before Attach is applied when
/// Attach creates the terminal.
/// </summary>
void IExtensionServer.SetTerminal(string terminalType,int columns,int rows) {
this.terminalType = terminalType;
this.columns = columns;
this.rows = rows;
UpdateTerminal();
}
void UpdateTerminal() {
if(terminal!=null) {
terminal.SetSize(terminalType,columns,rows);
environment["TERM"] = terminalType;
environment["COLUMNS"] = columns.ToString();
environment["ROWS"] = rows.ToString();
}
}
/// <summary>
/// Must run before Start, which uses the command created here. Each time the shell reads from the
/// 128 KiB input pipe, SpaceAvailable calls AdjustWindow so the client may send more. A null
/// command selects the interactive shell, and a non-null one selects exec.
/// </summary>
void IExtensionServer.Attach(IChannel channel,string command) {
this.channel = channel;
environment["SSH_CLIENT"] = this.channel.ClientVersion;
inputPipe = new Pipe(131072);
inputPipe.SpaceAvailable += new EventHandler(OnInputDataRead);
inputWriter = inputPipe.Writer;
inputReader = inputPipe.Reader;
if(this.command==null) {
if(command==null) {
session.Log(LogLevel.Debug,"Starting 'shell' subsystem.");
} else {
session.Log(LogLevel.Debug,"Starting 'exec' subsystem for: {0}.",command);
}
this.command = new ShellProcess(this,command);
}
if(terminalType!=null) {
terminal = new Terminal(this);
UpdateTerminal();
}
}
/// <summary>
/// Exited is subscribed before the command starts so that an immediate exit still reaches
/// OnCommandExited.
/// </summary>
void IExtensionServer.Start() {
command.Exited += new EventHandler(OnCommandExited);
command.Start();
}
Stream IShell.GetInputStream() {
return inputReader;
}
/// <summary>
/// The first call creates the pipe and its sender thread and counts it in senderCount; the lock
/// stops two callers from creating two pipes.
/// </summary>
Stream IShell.GetOutputStream() {
lock(syncRoot) {
if(outputPipe==null) {
senderCount++;
outputPipe = new Pipe(16384);
outputThread = new Thread(new ThreadStart(SendOutput));
outputThread.IsBackground = true;
outputThread.Name = Thread.CurrentThread.Name+".OutputSender";
outputThread.Start();
}
return outputPipe.Writer;
}
}
/// <summary>
/// Same as the output stream, but its sender passes stream id 1 so the data goes out as an extended
/// stream.
/// </summary>
Stream IShell.GetErrorStream() {
lock(syncRoot) {
if(errorPipe==null) {
senderCount++;
errorPipe = new Pipe(16384);
errorThread = new Thread(new ThreadStart(SendError));
errorThread.IsBackground = true;
errorThread.Name = Thread.CurrentThread.Name+".ErrorSender";
errorThread.Start();
}
return errorPipe.Writer;
}
}
void OnInputDataRead(object sender,EventArgs e) {
channel.AdjustWindow();
}
/// <summary>
/// Reads chunks of up to 16 KiB and retries until the channel accepts all of each chunk. If the
/// first send takes 10000 of 16384 bytes, offset becomes 10000 and 6384 bytes remain. A chunk is
/// given up on abort, after 180 s, or after 5 s with no progress on a closed channel, and that also
/// ends the sender.
/// </summary>
void SendData(int? streamId,Stream source) {
byte[] buffer=new byte[16384];
bool closed=false;
try {
for(;;) {
int l;
try {
l=source.Read(buffer,0,buffer.Length);
} catch(ObjectDisposedException) {
closed = true;
break;
}
if(l==0) {
closed = true;
break;
}
// The timer restarts for each chunk; int subtraction of TickCount values still gives the right
// elapsed time across wraparound.
int start=Environment.TickCount;
int offset=0;
for(;;) {
int num;
if(streamId!=null) {
int id = (int)streamId;
num = channel.SendData(id,buffer,offset,l);
} else {
num = channel.Send(buffer,offset,l);
}
if(num==l) {
break;
}
offset+=num;
l-=num;
if(aborted) {
closed = true;
break;
}
int elapsed=Environment.TickCount-start;
if(elapsed>180000) {
session.Log(LogLevel.Info,"Timed out while sending data, closing channel.");
closed = true;
break;
}
if(num==0) {
if(elapsed>5000&&channel.IsClosed) {
session.Log(LogLevel.Info,"Timed out while sending data through half-closed channel.");
closed = true;
break;
}
// Sleeps only when nothing was accepted, so a partial send is retried immediately.
Thread.Sleep(1);
}
}
// A give-up in the inner loop stops the sender too.
if(closed) {
break;
}
}
// Only the last sender to finish sends EOF. It closes with the exit code if the command has
// already exited; otherwise OnCommandExited does the close.
if(closed) {
bool last;
int? code;
lock(syncRoot) {
senderCount--;
last = (senderCount==0);
code = exitCode;
}
if(last) {
channel.SendEof();
if(code!=null) {
channel.Close(code);
}
}
}
} catch(Exception ex) {
session.ReportError(channel,ex);
}
}
/// <summary>
/// The lock orders writes against OnEof and OnClose, so no write starts after inputClosed is set.
/// </summary>
void IExtensionServer.OnData(byte[] data,int offset,int count) {
axzia.CheckArguments(data,offset,count);
lock(inputWriter) {
if(!inputClosed) {
inputWriter.Write(data,offset,count);
}
}
}
void IExtensionServer.OnEof() {
lock(inputWriter) {
inputClosed = true;
}
inputWriter.Close();
}
/// <summary>
/// Setting aborted stops senders stuck in retries. The child and main commands are closed and given
/// CloseTimeout ms to exit, the pipes are released, and Shutdown is called on both commands only if
/// the wait timed out.
/// </summary>
void IExtensionServer.OnClose() {
lock(inputWriter) {
inputClosed = true;
aborted = true;
}
inputWriter.Close();
ICommand running=runningCommand;
if(running!=null) {
running.Close();
}
command.Close();
bool flag=command.WaitForExit(CloseTimeout);
inputPipe.Release();
lock(syncRoot) {
if(outputPipe!=null) {
outputPipe.Release();
}
if(errorPipe!=null) {
errorPipe.Release();
}
}
if(!flag) {
if(running!=null) {
running.Shutdown();
}
command.Shutdown();
}
}
/// <summary>
/// Closing the pipe writers makes each sender read 0 and finish. The exit code is recorded under
/// the lock so the last sender can use it, and when no sender was ever started the channel is
/// closed here instead.
/// </summary>
void OnCommandExited(object sender,EventArgs e) {
bool noSenders;
lock(syncRoot) {
if(outputPipe!=null) {
outputPipe.Writer.Close();
}
if(errorPipe!=null) {
errorPipe.Writer.Close();
}
exitCode = command.ExitCode;
noSenders = (senderCount==0);
}
if(noSenders) {
channel.Close(command.ExitCode);
}
}
string IShell.CurrentDirectory {
get {
return currentDirectory;
}
// Keeps PWD in step with the current directory.
set {
currentDirectory = value;
environment["PWD"] = value;
}
}
IFileSystem IShell.FileSystem {
get {
return fileSystem;
}
}
Dictionary<string,string> IShell.Environment {
get {
return environment;
}
}
string terminalType;
int columns;
int rows;
Terminal terminal;
Terminal IShell.Terminal {
get {
return terminal;
}
}
bool IShell.HasTerminal {
get {
return terminalType!=null;
}
}
readonly IFileSystem fileSystem;
ICommand command;
ICommand runningCommand;
/// <summary>
/// An Scp shell accepts any command; any other shell type accepts only "exit".
/// </summary>
bool IShell.IsCommandAllowed(string commandName) {
if(shellType==Rebex.Net.Servers.ShellType.Scp) {
return true;
}
if(commandName=="exit") {
return true;
}
return false;
}
/// <summary>
/// Blocks until the child exits. runningCommand lets OnClose close the child meanwhile and is
/// cleared in finally even when Start or the wait throws.
/// </summary>
int IShell.RunCommand(ICommand childCommand) {
try {
runningCommand = childCommand;
childCommand.Start();
childCommand.WaitForExit(-1);
return childCommand.ExitCode;
} finally {
runningCommand = null;
}
}
Thread errorThread;
Thread outputThread;
bool aborted;
bool inputClosed;
void SendOutput() {
SendData(null,outputPipe.Reader);
}
void SendError() {
SendData(1,errorPipe.Reader);
}
string currentDirectory;
readonly Dictionary<string,string> environment;
/// <summary>
/// Falls back to another file system when the session supplies none. HOME keeps the initial path
/// even when it is not a directory, while the current directory falls back to "/" in that case.
/// Each shell variable has a default when its setting is absent.
/// </summary>
public VirtualShellChannel(ISubsystemContext session,Rebex.Net.Servers.ShellType shellType,string shellName) {
syncRoot = new object();
environment = new Dictionary<string,string>();
this.session = session;
this.shellName = shellName;
this.shellType = shellType;
fileSystem = session.GetFileSystem();
if(fileSystem==null) {
fileSystem = new ArchitectureChecker.SystemFileServiceOnWindows();
}
currentDirectory = session.GetInitialPath();
environment["HOME"] = currentDirectory;
ItemInfo home=fileSystem.GetItemInfo(currentDirectory);
if(home==null||home.Type!=ItemType.Directory) {
currentDirectory = "/";
}
environment["USER"] = this.session.UserName;
environment["SHELL"] = this.session.GetSetting<string>(ShellSetting.Name,"bash");
environment["HOSTNAME"] = this.session.GetSetting<string>(ShellSetting.HostName,"localhost");
environment["PWD"] = currentDirectory;
environment["OSTYPE"] = this.session.GetSetting<string>(ShellSetting.SystemType,"Rebex Virtual Shell");
environment["OSVERSION"] = this.session.GetSetting<string>(ShellSetting.SystemVersion,"1.0");
}
}
/// <summary>
/// Subclasses consume authentication messages through HandleMessage and then report the outcome
/// through GetResult; the constants are the method names. UserName is null unless a subclass
/// overrides it.
/// </summary>
internal abstract class UserAuthentication {
public const string None = "none";
public const string KeyboardInteractive = "keyboard-interactive";
public const string Password = "password";
public const string PublicKey = "publickey";
public const string GssapiWithMic = "gssapi-with-mic";
public abstract bool HandleMessage(MessageType context,SshBuffer reader);
public abstract SshService GetResult();
public virtual void Reset() {
}
public virtual string UserName {
get {
return null;
}
}
}
/// <summary>
/// Creates one inbound SSPI authentication for the given package and target name, requiring mutual
/// authentication, and hands that instance out through GetAuthentication.
/// </summary>
internal class SspiServerContext {
Rebex.Security.Authentication.SspiAuthentication authentication;
public Rebex.Security.Authentication.SspiAuthentication GetAuthentication() {
return authentication;
}
public SspiServerContext(string package,string targetName) {
authentication = new Rebex.Security.Authentication.SspiAuthentication(package,SspiCredentialUsage.Inbound,SspiDataRepresentation.Native,targetName,SspiRequirements.MutualAuthentication,null,null,null);
}
}
}
