using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Rebex;
using Rebex.IO;
using Rebex.Security.Authentication;
namespace ojexk {
internal class wszch : lckwr {
readonly string name;
readonly byte[] data;
public wszch(string name,byte[] data):base(nchdd.kgvkc) {
this.name = name;
this.data = data;
}
public override void ckbjs(SshBuffer writer) {
writer.WriteString(name);
writer.WriteBytes(data);
}
}
internal class pjwpm : lckwr {
readonly czzag code;
readonly string message;
public override void ckbjs(SshBuffer writer) {
writer.WriteInt32((int)code);
writer.WriteString(message);
// A trailing 0 follows the message.
writer.WriteInt32(0);
}
public pjwpm(czzag code,string message):base(nchdd.xwddb) {
this.code = code;
this.message = message;
}
public czzag Code {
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
internal class xiioa : lckwr {
readonly List<onirh> entries;
public override void ckbjs(SshBuffer writer) {
writer.WriteInt32(entries.Count);
for(int i=0;i<entries.Count;i++) {
entries[i].Write(writer);
}
}
public xiioa(List<onirh> entries):base(nchdd.bkqwd) {
this.entries = entries;
}
public xiioa(onirh entry):base(nchdd.bkqwd) {
entries = new List<onirh>(1);
entries.Add(entry);
}
public xiioa(SshBuffer reader,int version):base(nchdd.bkqwd) {
int count=reader.ReadInt32();
entries = new List<onirh>(count);
for(int i=0;i<count;i++) {
onirh entry=new onirh(reader,version);
entries.Add(entry);
}
}
}
internal class umbzc : lckwr {
readonly gyuxc attributes;
public override void ckbjs(SshBuffer writer) {
attributes.Write(writer);
}
public umbzc(gyuxc attributes):base(nchdd.hvabd) {
this.attributes = attributes;
}
public umbzc(SshBuffer reader,int version):base(nchdd.hvabd) {
attributes = new gyuxc(reader,version);
}
}
internal class onirh {
readonly int version;
readonly string fileName;
readonly string longName;
readonly gyuxc attributes;
public void Write(SshBuffer writer) {
writer.WriteString(fileName);
// The long name exists only before version 4, and the file type byte only from version 4 on, so
// one entry encodes differently per version.
if(version<4) {
writer.WriteString(longName);
}
if(attributes!=null) {
attributes.Write(writer);
} else {
// Without attributes, an empty flag word is written, plus a file type byte for version 4 and
// above, so the entry still parses.
writer.WriteUInt32(0);
if(version>=4) {
writer.WriteByte(5);
}
}
}
public int pclii {
get {
// Throws when attributes is null, which is the case for entries built from a version and a name
// only.
int l=fileName.Length+attributes.EstimatedSize;
if(version<4) {
l+=longName.Length;
}
return l;
}
}
public onirh(string fileName,string longName,gyuxc attributes) {
version=attributes.ogjjn;
this.fileName=fileName;
this.longName=longName;
this.attributes=attributes;
}
public onirh(int version,string name) {
this.version=version;
fileName=name;
longName=name;
}
/// <summary>
/// Reads the long name only below version 4, as Write emits it.
/// </summary>
public onirh(SshBuffer reader,int version) {
this.version=version;
fileName=reader.ReadString();
if(version<4) {
longName=reader.ReadString();
}
attributes=new gyuxc(reader,version);
}
}
internal class gyuxc {
int version;
readonly snorr flags;
readonly frpzq fileType;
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
if((flags&snorr.laizn)!=0) {
writer.WriteInt64(size);
}
if((flags&(version<4?snorr.nhukg:snorr.OwnerGroup))!=0) {
if(version<4) {
writer.WriteInt32(userId);
writer.WriteInt32(groupId);
} else {
writer.WriteString(owner);
writer.WriteString(group);
}
}
if((flags&snorr.pwniw)!=0) {
writer.WriteUInt32(permissions);
}
if(version<4) {
if((flags&snorr.jiiyj)!=0) {
// Version 3 carries times as unsigned 32-bit seconds, so values are clamped to 0..4294967295; a
// negative time becomes 0 and a later one saturates instead of wrapping.
writer.WriteUInt32((uint)Math.Min(4294967295L,Math.Max(0L,accessSeconds)));
writer.WriteUInt32((uint)Math.Min(4294967295L,Math.Max(0L,modifySeconds)));
}
} else {
if((flags&snorr.jiiyj)!=0) {
writer.WriteInt64(accessSeconds);
if((flags&snorr.bttzk)!=0) {
writer.WriteInt32(accessNanoseconds);
}
}
if((flags&snorr.berhb)!=0) {
writer.WriteInt64(createSeconds);
if((flags&snorr.bttzk)!=0) {
writer.WriteInt32(createNanoseconds);
}
}
if((flags&snorr.mhiud)!=0) {
writer.WriteInt64(modifySeconds);
if((flags&snorr.bttzk)!=0) {
writer.WriteInt32(modifyNanoseconds);
}
}
}
}
public int ogjjn {
get {
return version;
}
}
public int EstimatedSize {
get {
// A fixed guess is used, not the encoded length, which varies with flags, owner and group names.
return 48;
}
}
public gyuxc(int version,snorr flags,long size,int userId,int groupId,string owner,string group,uint permissions,frpzq fileType,DateTime created,DateTime accessed,DateTime modified) {
this.version = version;
// Flags are masked when stored, so Write never emits bits outside that mask.
this.flags = flags&(snorr)2147483583;
this.fileType = fileType;
this.size = size;
this.owner = owner;
this.group = group;
this.userId = userId;
this.groupId = groupId;
this.permissions = permissions;
createSeconds = dxwjf.witsx(created);
createNanoseconds = dxwjf.tyrzg(created);
accessSeconds = dxwjf.witsx(accessed);
accessNanoseconds = dxwjf.tyrzg(accessed);
modifySeconds = dxwjf.witsx(modified);
modifyNanoseconds = dxwjf.tyrzg(modified);
}
public gyuxc(SshBuffer reader,int version) {
this.version = version;
flags = (snorr)reader.ReadUInt32();
if(this.version>=4) {
fileType = (frpzq)reader.ReadByte();
}
if((flags&snorr.laizn)!=0) {
size = reader.ReadInt64();
}
if((flags&(this.version<4?snorr.nhukg:snorr.OwnerGroup))!=0) {
if(this.version<4) {
userId = reader.ReadInt32();
groupId = reader.ReadInt32();
} else {
owner = reader.ReadUtf8String();
group = reader.ReadUtf8String();
}
}
if((flags&snorr.pwniw)!=0) {
permissions = reader.ReadUInt32();
}
if(this.version<4) {
if((flags&snorr.jiiyj)!=0) {
accessSeconds = reader.ReadUInt32();
modifySeconds = reader.ReadUInt32();
}
} else {
if((flags&snorr.jiiyj)!=0) {
accessSeconds = reader.ReadInt64();
if((flags&snorr.bttzk)!=0) {
// Nanosecond fields are clamped to 999999999 before the cast, so an out-of-range value cannot turn
// negative as int.
accessNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
if((flags&snorr.berhb)!=0) {
createSeconds = reader.ReadInt64();
if((flags&snorr.bttzk)!=0) {
createNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
if((flags&snorr.mhiud)!=0) {
modifySeconds = reader.ReadInt64();
if((flags&snorr.bttzk)!=0) {
modifyNanoseconds = (int)Math.Min(reader.ReadUInt32(),999999999u);
}
}
// These fields are read only to advance the reader past them; their values are discarded.
if((flags&snorr.xcopn)!=0) {
reader.ReadByteString();
}
if((flags&snorr.jvllj)!=0) {
reader.ReadUInt32();
}
}
}
public snorr zmnnj {
get {
return flags;
}
}
public frpzq FileType {
get {
return fileType;
}
}
public long vntwm {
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
public DateTime yhnxu {
get {
return dxwjf.bbgef(createSeconds,createNanoseconds);
}
}
public DateTime qcevy {
get {
return dxwjf.bbgef(accessSeconds,accessNanoseconds);
}
}
public DateTime nchxh {
get {
return dxwjf.bbgef(modifySeconds,modifyNanoseconds);
}
}
}
internal class brkgr : IExtensionServer, mmslx {
const int WaitTimeout = 1000;
readonly object syncRoot;
const int CloseTimeout = 1000;
readonly string shellName;
readonly ISubsystemContext session;
imvej inputPipe;
Stream inputWriter;
Stream inputReader;
Rebex.Net.Servers.ShellType shellType;
public ISubsystemContext Session {
get {
return session;
}
}
ISubsystemContext mmslx.sjqnr {
get {
return session;
}
}
internal imvej MyPipe {
get {
return outputPipe;
}
}
string mmslx.xdufn {
get {
return shellName;
}
}
string IExtensionServer.Name {
get {
return "shell";
}
}
int IExtensionServer.AvailableWindow {
get {
return inputPipe.jlxtc;
}
}
imvej outputPipe;
imvej errorPipe;
int senderCount;
int? exitCode;
IChannel channel;
IChannel mmslx.ftozj {
get {
return channel;
}
}
void IExtensionServer.SetTerminal(string terminalType,int columns,int rows) {
this.terminalType = terminalType;
this.columns = columns;
this.rows = rows;
UpdateTerminal();
}
void UpdateTerminal() {
// Before a terminal exists, the size is stored but not applied; it is applied when the terminal is
// created.
if(terminal!=null) {
terminal.vhgem(terminalType,columns,rows);
environment["TERM"] = terminalType;
environment["COLUMNS"] = columns.ToString();
environment["ROWS"] = rows.ToString();
}
}
void IExtensionServer.Attach(IChannel channel,string command) {
this.channel = channel;
environment["SSH_CLIENT"] = this.channel.ClientVersion;
inputPipe = new imvej(131072);
inputPipe.wdtpr += new EventHandler(OnInputDataRead);
inputWriter = inputPipe.cxhrj;
inputReader = inputPipe.epjza;
// The command object is created only once; a second start request reuses it.
if(this.command==null) {
if(command==null) {
session.Log(LogLevel.Debug,"Starting 'shell' subsystem.");
} else {
session.Log(LogLevel.Debug,"Starting 'exec' subsystem for: {0}.",command);
}
this.command = new wmdht(this,command);
}
// A terminal exists only if a terminal size was requested earlier; otherwise TERM, COLUMNS and
// ROWS are never set.
if(terminalType!=null) {
terminal = new pswqc(this);
UpdateTerminal();
}
}
void IExtensionServer.Start() {
command.tyfux += new EventHandler(OnCommandExited);
command.zkwjp();
}
Stream mmslx.ksbeu() {
return inputReader;
}
Stream mmslx.oaxjl() {
lock(syncRoot) {
// Output and error pipes are created lazily, each with its own background sender thread.
// senderCount counts these threads so the channel is closed only after both have drained.
if(outputPipe==null) {
senderCount++;
outputPipe = new imvej(16384);
outputThread = new Thread(new ThreadStart(SendOutput));
outputThread.IsBackground = true;
outputThread.Name = Thread.CurrentThread.Name+".OutputSender";
outputThread.Start();
}
return outputPipe.cxhrj;
}
}
Stream mmslx.mxjff() {
lock(syncRoot) {
if(errorPipe==null) {
senderCount++;
errorPipe = new imvej(16384);
errorThread = new Thread(new ThreadStart(SendError));
errorThread.IsBackground = true;
errorThread.Name = Thread.CurrentThread.Name+".ErrorSender";
errorThread.Start();
}
return errorPipe.cxhrj;
}
}
void OnInputDataRead(object sender,EventArgs e) {
channel.AdjustWindow();
}
void SendData(int? streamId,Stream source) {
byte[] buffer=new byte[16384];
bool closed=false;
try {
for(;;) {
int l;
try {
// A disposed source counts as end of data, like a zero-length read.
l=source.Read(buffer,0,buffer.Length);
} catch(ObjectDisposedException) {
closed = true;
break;
}
if(l==0) {
closed = true;
break;
}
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
// The channel may accept only part of the buffer; the rest is resent from the new offset until all
// is sent.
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
// After 180000 ms (three minutes) of trying to push one buffer, the sender gives up and treats its
// stream as closed.
if(elapsed>180000) {
session.Log(LogLevel.Info,"Timed out while sending data, closing channel.");
closed = true;
break;
}
if(num==0) {
// When nothing is accepted for more than 5 seconds on a half-closed channel, waiting is abandoned
// early.
if(elapsed>5000&&channel.IsClosed) {
session.Log(LogLevel.Info,"Timed out while sending data through half-closed channel.");
closed = true;
break;
}
// Sleeping briefly when nothing was accepted avoids a busy spin while the window is full.
Thread.Sleep(1);
}
}
// A give-up in the inner loop stops the sender too.
if(closed) {
break;
}
}
// Only the last sender to finish closes the channel and reports the exit code. The counter and
// exit code are read under the same lock that OnCommandExited uses, so the code is sent exactly
// once, from here or from there.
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
void IExtensionServer.OnData(byte[] data,int offset,int count) {
axzia.CheckArguments(data,offset,count);
// Input writes and closing share a lock on inputWriter, so no data is written after the close flag
// is set.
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
void IExtensionServer.OnClose() {
// Setting aborted under the same lock makes SendData stop retrying partial sends on its next pass.
lock(inputWriter) {
inputClosed = true;
aborted = true;
}
inputWriter.Close();
knrdc running=runningCommand;
if(running!=null) {
running.zcphm();
}
command.zcphm();
// The command gets CloseTimeout ms to stop. All pipes are released whether or not it stopped, and
// only a command that did not stop in time gets the second, harder stop call.
bool flag=command.dzcbu(CloseTimeout);
inputPipe.oxege();
lock(syncRoot) {
if(outputPipe!=null) {
outputPipe.oxege();
}
if(errorPipe!=null) {
errorPipe.oxege();
}
}
if(!flag) {
if(running!=null) {
running.schof();
}
command.schof();
}
}
void OnCommandExited(object sender,EventArgs e) {
bool noSenders;
lock(syncRoot) {
if(outputPipe!=null) {
outputPipe.cxhrj.Close();
}
if(errorPipe!=null) {
errorPipe.cxhrj.Close();
}
// The exit code is stored before the sender count is checked. A sender that finishes later then
// finds it and sends it; if no sender was ever created, the code is sent here.
exitCode = command.yrmkm;
noSenders = (senderCount==0);
}
if(noSenders) {
channel.Close(command.yrmkm);
}
}
string mmslx.gfpmm {
get {
return currentDirectory;
}
set {
currentDirectory = value;
environment["PWD"] = value;
}
}
tcqfe mmslx.atimx {
get {
return fileSystem;
}
}
Dictionary<string,string> mmslx.qhfge {
get {
return environment;
}
}
string terminalType;
int columns;
int rows;
pswqc terminal;
pswqc mmslx.gsvsl {
get {
return terminal;
}
}
bool mmslx.zyqdt {
get {
return terminalType!=null;
}
}
readonly tcqfe fileSystem;
knrdc command;
knrdc runningCommand;
bool mmslx.buvgi(string commandName) {
// Under the Scp shell type every command name is accepted; otherwise only "exit" is.
if(shellType==Rebex.Net.Servers.ShellType.Scp) {
return true;
}
if(commandName=="exit") {
return true;
}
return false;
}
int mmslx.lfmot(knrdc childCommand) {
try {
runningCommand = childCommand;
childCommand.zkwjp();
// A timeout of -1 waits with no limit, so the shell blocks until the child command ends.
// runningCommand is cleared even if the child throws.
childCommand.dzcbu(-1);
return childCommand.yrmkm;
} finally {
runningCommand = null;
}
}
Thread errorThread;
Thread outputThread;
bool aborted;
bool inputClosed;
void SendOutput() {
SendData(null,outputPipe.epjza);
}
void SendError() {
SendData(1,errorPipe.epjza);
}
string currentDirectory;
readonly Dictionary<string,string> environment;
public brkgr(ISubsystemContext session,Rebex.Net.Servers.ShellType shellType,string shellName) {
syncRoot = new object();
environment = new Dictionary<string,string>();
this.session = session;
this.shellName = shellName;
this.shellType = shellType;
fileSystem = session.GetFileSystem();
// A null file system from the session falls back to a local default.
if(fileSystem==null) {
fileSystem = new ArchitectureChecker.SystemFileServiceOnWindows();
}
currentDirectory = session.GetInitialPath();
environment["HOME"] = currentDirectory;
gmree home=fileSystem.eqawq(currentDirectory);
// HOME keeps the session value even when it is missing or not a directory; only the working
// directory falls back to "/".
if(home==null||home.mgebt!=ItemType.Directory) {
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
