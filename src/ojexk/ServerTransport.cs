/*
 * Runs one SSH transport connection over an accepted socket. It sends the version line, reads the
 * peer's, then drives a callback receive loop that decodes one packet at a time and routes it by
 * message number to the transport handler, the key exchange, the authentication or the started
 * service. Send may run on any thread and frames and protects packets under syncRoot, which also
 * guards the start and finish of key exchange. A 20-second timer enforces the time limits and
 * triggers re-keying and keep-alives. Close runs once and raises Terminated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Text;
using Rebex;
using Rebex.Security.Cryptography;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;

namespace ojexk
{
    /// <summary>
    /// ServerSessionCore is implemented explicitly below, so those members are reached only through
    /// that interface type.
    /// </summary>
    internal abstract class ServerTransport : ServerSessionCore, IDisposable {
        public event EventHandler Initialized {
            // Handlers are added without a lock: the combined delegate is swapped in with
            // CompareExchange, and the loop retries with the newly seen value whenever another
            // thread changed the field in between.
            add { for (EventHandler previous, current = this.initializedHandler; ; current = previous) { EventHandler combined = (EventHandler)Delegate.Combine(current, value); previous = Interlocked.CompareExchange(ref this.initializedHandler, combined, current); if (object.ReferenceEquals(previous, current)) { break; } } }
            remove { for (EventHandler previous, current = this.initializedHandler; ; current = previous) { EventHandler reduced = (EventHandler)Delegate.Remove(current, value); previous = Interlocked.CompareExchange(ref this.initializedHandler, reduced, current); if (object.ReferenceEquals(previous, current)) { break; } } }
        }

        public event EventHandler Authenticated {
            add { for (EventHandler previous, current = this.authenticatedHandler; ; current = previous) { EventHandler combined = (EventHandler)Delegate.Combine(current, value); previous = Interlocked.CompareExchange(ref this.authenticatedHandler, combined, current); if (object.ReferenceEquals(previous, current)) { break; } } }
            remove { for (EventHandler previous, current = this.authenticatedHandler; ; current = previous) { EventHandler reduced = (EventHandler)Delegate.Remove(current, value); previous = Interlocked.CompareExchange(ref this.authenticatedHandler, reduced, current); if (object.ReferenceEquals(previous, current)) { break; } } }
        }

        /// <summary>
        /// Stored in closedHandler and raised at most once, by Close, with the error that ended the
        /// session or null.
        /// </summary>
        public event EventHandler<ValueEventArgs<Exception>> Terminated {
            add { for (EventHandler<ValueEventArgs<Exception>> previous, current = this.closedHandler; ; current = previous) { EventHandler<ValueEventArgs<Exception>> combined = (EventHandler<ValueEventArgs<Exception>>)Delegate.Combine(current, value); previous = Interlocked.CompareExchange(ref this.closedHandler, combined, current); if (object.ReferenceEquals(previous, current)) { break; } } }
            remove { for (EventHandler<ValueEventArgs<Exception>> previous, current = this.closedHandler; ; current = previous) { EventHandler<ValueEventArgs<Exception>> reduced = (EventHandler<ValueEventArgs<Exception>>)Delegate.Remove(current, value); previous = Interlocked.CompareExchange(ref this.closedHandler, reduced, current); if (object.ReferenceEquals(previous, current)) { break; } } }
        }
        /// <summary>
        /// Every limit checked in OnTimer is therefore enforced only at the next tick. Example:
        /// against the 30-second initialization limit, a silent peer is 20 s inactive at the first
        /// tick and 40 s at the second, where it is disconnected.
        /// </summary>
        private const int TimerPeriod = 20000; // 20 s
        /// <summary>
        /// Both limits are in seconds and are compared with the time since lastActivityTime.
        /// </summary>
        private const int InitializationTimeout = 30; // 30 s
        private const int KeyExchangeTimeout = 120; // 120 s
        private readonly object syncRoot;
        private readonly SocketChannel socketChannel;
        private readonly Type logSourceType;
        private readonly int logObjectId;
        private readonly ConnectionSide side;
        private readonly Timer timer;
        private readonly int sessionId;
        private SshCipher cipher;
        private readonly DateTime createdUtc;
        private readonly EndPoint localEndPoint;
        private readonly EndPoint remoteEndPoint;
        private Thread processingThread;
        /// <summary>
        /// Length of a packet whose header is already decrypted but whose remaining bytes have not
        /// all arrived; 0 means the next bytes start a new header. It is kept across receives so a
        /// header is never decrypted twice.
        /// </summary>
        private int pendingPacketLength;
        /// <summary>
        /// Holds received bytes: Position is the read point and Length is the end of the data the
        /// socket has written.
        /// </summary>
        private readonly SshBuffer receiveBuffer;
        private PacketProtector inboundProtector;
        private readonly IgnoreMessage keepAlivePacket;
        private readonly SshBuffer sendBuffer;
        /// <summary>
        /// Scratch space for protected output. It only ever grows, to the packet length plus 8 KiB.
        /// </summary>
        private byte[] encryptedBuffer;
        private PacketProtector outboundProtector;
        /// <summary>
        /// state drives packet routing and what Send allows; status is the coarser value reported
        /// through ServerSessionCore.State.
        /// </summary>
        private ConnectionState state;
        private TransportState status;
        private string remoteVersion;
        private string localVersionOverride;
        private int maxPacketLength;
        /// <summary>
        /// Both flags are set from the peer's version string in ProcessVersionLine.
        /// </summary>
        private bool pauseDuringRenegotiation;
        private bool renegotiationDisabled;
        /// <summary>
        /// Identification strings without CR LF, passed to the key exchange negotiation.
        /// </summary>
        private byte[] remoteVersionBytes;
        private byte[] localVersionBytes;
        /// <summary>
        /// Taken from the first exchange hash and kept for the life of the connection.
        /// </summary>
        private byte[] sessionIdentifier;
        /// <summary>
        /// Non-null from KEXINIT until NEWKEYS. A non-null remoteKexInit makes a second KEXINIT a
        /// protocol error.
        /// </summary>
        private KexInitMessage localKexInit;
        private KexInitMessage remoteKexInit;
        /// <summary>
        /// Non-null while a key exchange runs; Send, ProcessPacket and OnTimer use it to tell that
        /// a negotiation is in progress.
        /// </summary>
        private KeyExchange keyExchange;
        private UserAuthentication authentication;
        private SshService service;
        private bool closed;
        /// <summary>
        /// Environment.TickCount stamps: the last finished key exchange, the last packet in either
        /// direction, and the last channel data received.
        /// </summary>
        private int keyExchangeTime;
        private int lastActivityTime;
        private int lastDataTime;
        /// <summary>
        /// Plaintext bytes sent, plus raw bytes received while secured, since the last key
        /// exchange; the timer compares the total with rekeyByteLimit.
        /// </summary>
        private long bytesSinceKeyExchange;
        private bool strictKeyExchange;
        /// <summary>
        /// Set when the peer's first KEXINIT announces a guessed packet. While it is set, transport
        /// messages such as IGNORE or DEBUG are fatal. FinishKeyExchange clears it.
        /// </summary>
        private bool expectingGuessedKexPacket;
        /// <summary>
        /// Record whether anything other than KEXINIT arrived before the first KEXINIT, which
        /// forbids a guessed packet.
        /// </summary>
        private bool receivedNonKexPacket;
        private bool firstKexInitReceived;
        private ILogWriter logWriter;
        private bool idleCountsDataOnly;
        /// <summary>
        /// Time limits in seconds; OnTimer treats any value below 10 as disabled.
        /// </summary>
        private int idleTimeout;
        private int keepAliveInterval;
        private int authenticationTimeout;
        private int rekeyInterval;
        private long rekeyByteLimit;
        private bool rekeyImmediately;
        private EventHandler initializedHandler;
        private EventHandler authenticatedHandler;
        private EventHandler<ValueEventArgs<Exception>> closedHandler;
        private object session;
        private bool nonZeroInitialWindowSize;

        internal SocketChannel SocketChannel
        {
            get
            {
                return this.socketChannel;
            }
        }

        public object Session {
            get { return this.session; }
            set { this.session = value; }
        }

        public string ClientVersion {
            get { return this.remoteVersion; }
        }

        public byte[] SessionIdentifier {
            get { return this.sessionIdentifier; }
        }

        EndPoint ServerSessionCore.LocalEndPoint { get { return this.localEndPoint; } }
        EndPoint ServerSessionCore.RemoteEndPoint { get { return this.remoteEndPoint; } }
        /// <summary>
        /// Before a service exists there are no channels, so an empty array is returned.
        /// </summary>
        IChannelInfo[] ServerSessionCore.GetChannels() { return ((this.service == null) ? new IChannelInfo[0] : this.service.GetChannels()); }
        /// <summary>
        /// A user is reported only once the connection service exists.
        /// </summary>
        object ServerSessionCore.User { get { ServerConnectionService serviceState = this.service as ServerConnectionService; return (serviceState == null) ? null : serviceState.GetUser(); } }
        TransportState ServerSessionCore.State { get { return this.status; } }
        DateTime ServerSessionCore.StartTime { get { return this.createdUtc; } }

        public ILogWriter LogWriter {
            get { return this.logWriter; }
            set { this.logWriter = value; }
        }

        public int IdleTimeout {
            get { return this.idleTimeout; }
            set { this.idleTimeout = value; }
        }

        public bool IdleCountsDataOnly {
            get { return this.idleCountsDataOnly; }
            set { this.idleCountsDataOnly = value; }
        }

        public int KeepAliveInterval
        {
            get { return this.keepAliveInterval; }
            set { this.keepAliveInterval = value; }
        }

        public int AuthenticationTimeout {
            get { return this.authenticationTimeout; }
            set { this.authenticationTimeout = value; }
        }

        public int RekeyInterval {
            get { return this.rekeyInterval; }
            set { this.rekeyInterval = value; }
        }

        public long RekeyByteLimit
        {
            get { return this.rekeyByteLimit; }
            set { this.rekeyByteLimit = value; }
        }

        public bool RekeyImmediately
        {
            get { return this.rekeyImmediately; }
            set { this.rekeyImmediately = value; }
        }

        public string LocalVersionOverride
        {
            get { return this.localVersionOverride; }
            set { this.localVersionOverride = value; }
        }

        public int MaxPacketLength
        {
            get { return this.maxPacketLength; }
            set { this.maxPacketLength = value; }
        }

        public bool NonZeroInitialWindowSize
        {
            get { return this.nonZeroInitialWindowSize; }
            set { this.nonZeroInitialWindowSize = value; }
        }

        internal abstract bool UseStrictKeyExchange { get; }
        internal abstract KeyExchange CreateKeyExchange(string remoteVersion, bool strictKeyExchange);
        internal abstract KeyExchangeMethod CreateKeyExchangeMethod(string keyExchangeAlgorithm, string hostKeyAlgorithm);
        internal abstract UserAuthentication CreateAuthentication();

        /// <summary>
        /// Unknown numbers fall back to SSH_MSG_PACKET followed by the decimal number. Example:
        /// ExtInfo is not listed, so its number 7 gives SSH_MSG_PACKET7.
        /// </summary>
        private static string GetPacketName(MessageType packetType)
        {
            switch (packetType)
            {
                case MessageType.Disconnect: return "SSH_MSG_DISCONNECT";
                case MessageType.Ignore: return "SSH_MSG_IGNORE";
                case MessageType.Unimplemented: return "SSH_MSG_UNIMPLEMENTED";
                case MessageType.Debug: return "SSH_MSG_DEBUG";
                case MessageType.ServiceRequest: return "SSH_MSG_SERVICE_REQUEST";
                case MessageType.ServiceAccept: return "SSH_MSG_SERVICE_ACCEPT";

                case MessageType.KexInit: return "SSH_MSG_KEXINIT";
                case MessageType.NewKeys: return "SSH_MSG_NEWKEYS";

                case MessageType.KexDhInit: return "SSH_MSG_KEXDH_INIT";
                case MessageType.KexDhReply: return "SSH_MSG_KEXDH_REPLY";

                case MessageType.UserAuthRequest: return "SSH_MSG_USERAUTH_REQUEST";
                case MessageType.UserAuthFailure: return "SSH_MSG_USERAUTH_FAILURE";
                case MessageType.UserAuthSuccess: return "SSH_MSG_USERAUTH_SUCCESS";
                case MessageType.UserAuthBanner: return "SSH_MSG_USERAUTH_BANNER";
                case MessageType.UserAuthInfoResponse: return "SSH_MSG_USERAUTH_INFO_RESPONSE";

                case MessageType.GlobalRequest: return "SSH_MSG_GLOBAL_REQUEST";
                case MessageType.RequestSuccess: return "SSH_MSG_REQUEST_SUCCESS";
                case MessageType.RequestFailure: return "SSH_MSG_REQUEST_FAILURE";

                case MessageType.ChannelOpen: return "SSH_MSG_CHANNEL_OPEN";
                case MessageType.ChannelOpenConfirmation: return "SSH_MSG_CHANNEL_OPEN_CONFIRMATION";
                case MessageType.ChannelOpenFailure: return "SSH_MSG_CHANNEL_OPEN_FAILURE";
                case MessageType.ChannelWindowAdjust: return "SSH_MSG_CHANNEL_WINDOW_ADJUST";
                case MessageType.ChannelData: return "SSH_MSG_CHANNEL_DATA";
                case MessageType.ChannelExtendedData: return "SSH_MSG_CHANNEL_EXTENDED_DATA";
                case MessageType.ChannelEof: return "SSH_MSG_CHANNEL_EOF";
                case MessageType.ChannelClose: return "SSH_MSG_CHANNEL_CLOSE";
                case MessageType.ChannelRequest: return "SSH_MSG_CHANNEL_REQUEST";
                case MessageType.ChannelSuccess: return "SSH_MSG_CHANNEL_SUCCESS";
                case MessageType.ChannelFailure: return "SSH_MSG_CHANNEL_FAILURE";

                default: return "SSH_MSG_PACKET" + ((int)packetType).ToString();
            }
        }

        private static SshException UnexpectedPacket(MessageType packetType)
        {
            return new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet " + ((int)packetType).ToString() + ".");
        }

        public int Id
        {
            get { return this.sessionId; }
        }

        public SshCipher Cipher
        {
            // Until a key exchange has negotiated a cipher, SshCipher.Empty is returned instead of
            // null.
            get { return this.cipher ?? SshCipher.Empty; }
        }

        public void Log(LogLevel level, string message)
        {
            if (this.logWriter == null) { return; }
            if (level < this.logWriter.Level) { return; }
            // Every line carries the session id, as in "Session 5: Key exchange finished.".
            this.logWriter.Write(level, logSourceType, this.logObjectId, "SSH", Invariant.Format("Session {0}: {1}", this.sessionId, message));
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            if (this.logWriter == null) { return; }
            // The level check is repeated here so arguments are not formatted for messages that
            // would be dropped anyway.
            if (level < this.logWriter.Level) { return; }
            this.Log(level, Invariant.Format(format, args));
        }

        internal ServerTransport(System.Net.Sockets.Socket socket, Type logSourceType, int logObjectId, int sessionId, ConnectionSide side)
        {
            if (socket == null) { throw new ArgumentNullException("socket"); }
            if (side != ConnectionSide.Server && side != ConnectionSide.Client) { throw new ArgumentOutOfRangeException("kind"); }
            this.syncRoot = new object();
            this.createdUtc = DateTime.Now.ToUniversalTime();
            // All three activity clocks start at creation, so the timeouts count from the moment
            // the socket is accepted.
            this.lastActivityTime = this.lastDataTime = this.keyExchangeTime = Environment.TickCount;
            this.socketChannel = new SocketChannel(socket);
            this.logSourceType = logSourceType;
            this.logObjectId = logObjectId;
            this.side = side;
            this.localEndPoint = this.socketChannel.LocalEndPoint;
            this.remoteEndPoint = this.socketChannel.RemoteEndPoint;
            this.sessionId = sessionId;
            this.receiveBuffer = new SshBuffer();
            // NoneProtector in both directions lets the version exchange and first key exchange
            // travel unprotected until the key exchange installs others.
            this.inboundProtector = new NoneProtector();
            this.sendBuffer = new SshBuffer();
            this.encryptedBuffer = new byte[0];
            this.outboundProtector = new NoneProtector();
            this.keepAlivePacket = new IgnoreMessage(null);
            // Created disabled (due time -1); Start sets the real schedule.
            this.timer = new Timer(this.OnTimer, null, -1, ServerTransport.TimerPeriod);
            this.status = TransportState.Initializing;
            // The default limit for incoming packets, 128 KiB; ProcessReceivedData rejects longer
            // ones.
            this.maxPacketLength = 128 * 1024; // 131 072 B
        }

        internal void SetOutboundProtector(PacketProtector cipher)
        {
            this.outboundProtector = cipher;
        }

        internal PacketProtector OutboundProtector
        {
            get { return this.outboundProtector; }
        }

        internal void SetInboundProtector(PacketProtector cipher)
        {
            this.inboundProtector = cipher;
        }

        internal PacketProtector InboundProtector
        {
            get { return this.inboundProtector; }
        }

        /// <summary>
        /// Frames, protects and writes one packet under syncRoot, so packets from different threads
        /// never interleave and the write order matches the protector's sequence order. Which
        /// packets may go depends on state. On a Closed connection, every packet is dropped and
        /// logged at Debug; while Disconnecting, every packet except DISCONNECT is dropped. onSent
        /// runs inside the lock right after the write.
        /// </summary>
        internal void Send(SshMessage packet, Action onSent = null)
        {
            bool ignored = false;
            MessageType packetType = default(MessageType);
            try
            {
                ILogWriter writer = this.logWriter;

                packetType = packet.MessageType;

                byte[] packetData = null;
                int packetLength = 0;
                // Each retry releases the lock, sleeps 100 ms and checks the state again. After
                // 300 sleeps, about 30 s, the send fails.
                for (int j = 0; ; j++) {
                    if (j > 0)
                    {
                        if (j == 1) { this.Log(LogLevel.Debug, "Pausing data transmission due to renegotiation."); }
                        else if (j > 300) { throw new SshException(false, DisconnectReason.ByApplication, "Renegotiation took too long."); }
                        Thread.Sleep(100); // wait for 0.1 s
                    }
                    lock (this.syncRoot)
                    {
                        switch (this.state)
                        {
                        case ConnectionState.Secured:
                            // Numbers 50 and up (authentication, connection and service) wait
                            // while a key exchange runs, but only for peers flagged by their
                            // version. The continue leaves the lock and starts the next retry.
                            if (this.pauseDuringRenegotiation && this.keyExchange != null && packetType >= MessageType.UserAuthRequest) { continue; }
                            break;
                        case ConnectionState.Initializing:
                        case ConnectionState.Negotiating:
                            // Before keys exist, only transport and key exchange messages,
                            // numbered below 50, may go out.
                            if (packetType >= MessageType.UserAuthRequest) { throw new SshException(false, DisconnectReason.ByApplication, "Cannot send high-level protocol packet over unsecure channel."); }
                            break;
                        case ConnectionState.Disconnecting:
                            if (packetType != MessageType.Disconnect) { ignored = true; return; }
                            break;
                        case ConnectionState.Closed:
                            ignored = true;
                            return;
                        default:
                            throw new SshException(false, DisconnectReason.ByApplication, "Cannot send packet over channel in invalid state.");
                        }
                        int now = Environment.TickCount;
                        this.sendBuffer.Reset();
                        packet.WriteTo(this.sendBuffer);
                        packetLength = this.sendBuffer.Length;
                        // A plaintext of 35000 bytes or more is refused here whatever
                        // MaxPacketLength says; that property bounds incoming packets only.
                        if (packetLength >= 35000) { throw new SshException(false, DisconnectReason.ByApplication, "Outgoing packet is too long."); }

                        // Example: the buffer starts empty, so a first packet of 100 bytes
                        // allocates 8292 bytes, and later packets up to 100 bytes reuse it.
                        if (this.encryptedBuffer.Length < packetLength + 8192) // 8 kB
                        {
                            this.encryptedBuffer = new byte[packetLength + 8192];
                        }
                        // we need to traverse ToArray() only if needed
                        if (writer != null && writer.Level < LogLevel.Verbose)
                        {
                            // The copy is made only when the writer level is below Verbose, the
                            // level at which packet bytes are dumped.
                            packetData = this.sendBuffer.ToArray();
                        }
                        // Protect writes the protected form into encryptedBuffer and returns its
                        // length, which may differ from the plaintext length.
                        int encryptedLength = this.outboundProtector.Protect(this.sendBuffer.GetBuffer(), packetLength, this.encryptedBuffer);
                        this.socketChannel.Send(this.encryptedBuffer, 0, encryptedLength);
                        // The re-key counter grows by the plaintext length, not by the bytes on
                        // the wire.
                        this.bytesSinceKeyExchange += packetLength;
                        this.lastActivityTime = now;
                        // After DISCONNECT the send direction is shut down, so nothing can follow
                        // it on the wire.
                        if (packetType == MessageType.Disconnect) { this.socketChannel.Shutdown(SocketShutdown.Send); }

                        if (onSent != null) { onSent(); }
                        break;
                    }
                }

                if (writer != null && writer.Level <= LogLevel.Verbose)
                {
                    this.Log(LogLevel.Verbose, "Sent packet {0} ({1} bytes).", ServerTransport.GetPacketName(packetType), packetLength);

                    if (packetData != null)
                    {
                        writer.Write((LogLevel)0, this.logSourceType, this.logObjectId, "SSH", "Sent packet data:", packetData, 0, packetData.Length);
                    }
                }
            }
            catch (SshException ex)
            {
                // Failures on the packet-processing thread are left for HandleError to log, so
                // each failure is logged once.
                if (this.processingThread != Thread.CurrentThread) { this.Log(LogLevel.Error, "Error while sending packet: {0}", ex); }
                throw new SshException(ex);
            }
            catch (SocketException ex)
            {
                if (this.processingThread != Thread.CurrentThread) {

                    if (ex.SocketErrorCode == SocketError.ConnectionAborted)
                    {
                        this.Log(LogLevel.Info, ex.Message);
                    }
                    else
                    {
                        this.Log(LogLevel.Error, "Error while sending packet data: {0}", ex);
                    }

                    // Off the processing thread a lost connection is swallowed, unless the packet
                    // asks for send failures to be reported.
                    if (packet.ReportSendFailure) { throw new SshException(false, DisconnectReason.ConnectionLost, "Error while sending packet data."); }
                    else { return; }
                } else { throw; }
            }
            catch (Exception ex)
            {
                if (this.processingThread != Thread.CurrentThread)
                {
                    // A send racing with close is dropped silently when the packet does not report
                    // send failures.
                    if (!packet.ReportSendFailure && ex is System.ObjectDisposedException) { return; }

                    this.Log(LogLevel.Error, "Error while sending packet: {0}", ex);
                }
                throw new SshException(false, DisconnectReason.ByApplication, "Error while sending packet.", ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns for dropped packets.
                if (ignored) { this.Log(LogLevel.Debug, "Ignoring outgoing packet {0}.", ServerTransport.GetPacketName(packetType)); }
            }
        }

        private void SendLocalVersion()
        {
            string localVersion;
            if (this.localVersionOverride != null) { localVersion = this.localVersionOverride; }
            else
            {
                localVersion = SshParameters.GetVersionString();
            }

            this.Log(LogLevel.Debug, "Local SSH version: {0}", localVersion);
            // The bytes kept for the key exchange exclude CR LF, but the line on the wire ends
            // with it, written raw before any packet framing.
            this.localVersionBytes = System.Text.Encoding.UTF8.GetBytes(localVersion);
            byte[] versionLine = System.Text.Encoding.UTF8.GetBytes(localVersion + "\r\n");
            this.socketChannel.Send(versionLine, 0, versionLine.Length);
            // With RekeyImmediately the server's KEXINIT follows at once, before the client's
            // version has been read, so CreateKeyExchange then receives a null remote version.
            if (this.rekeyImmediately) { this.BeginKeyExchange(); } // rekeying immediately?
        }

        /// <summary>
        /// needed counts from the read position, not from the start of the buffer.
        /// </summary>
        private void ReceiveAtLeast(int needed)
        {
            int writePosition = this.receiveBuffer.Length;
            int readPosition = this.receiveBuffer.Position;

            // When enough is already buffered, processing is queued on the thread pool instead of
            // called directly, so a run of packets from one read does not nest ever deeper in the
            // call stack.
            if (writePosition - readPosition >= needed) { ThreadPool.QueueUserWorkItem(this.ProcessQueued); return; }

            // A fully consumed buffer restarts at offset 0. A partly consumed one is compacted
            // only after more than 36000 bytes have been consumed; smaller offsets stay and the
            // buffer grows instead.
            if (readPosition > 0)
            {
                if (writePosition == readPosition)
                {
                    this.receiveBuffer.Reset();
                    writePosition = 0;
                    readPosition = 0;
                }
                else if (readPosition > 36000)
                {
                    this.receiveBuffer.DiscardFront(readPosition);
                    writePosition = this.receiveBuffer.Length;
                    readPosition = 0;
                }
            }

            // Example: read point 100, 5 bytes buffered and 16 needed make capacity at least 116,
            // and the socket may fill everything past byte 105.
            this.receiveBuffer.EnsureCapacity(readPosition + needed);
            byte[] buffer = this.receiveBuffer.GetBuffer();

            // The callback receives either a socket error or a byte count, together with the
            // positions captured here.
            this.socketChannel.Receive(buffer, writePosition, buffer.Length - writePosition, (error, count) =>
            {
                this.OnDataReceived(readPosition, writePosition, needed, count, error);
            });
        }

        private void OnDataReceived(int readPosition, int writePosition, int needed, int count, System.Net.Sockets.SocketException error)
        {
            try
            {
                // The listed socket errors are ordinary ends of a connection, logged at Info; any
                // other error is rethrown into HandleError.
                if (error != null)
                {
                    int errorCode = (int)error.SocketErrorCode;
                    string errorMessage;
                    switch (errorCode)
                    {
                    case (int)SocketError.TimedOut: errorMessage = "Connection timed out."; break;
                    case (int)SocketError.Shutdown: errorMessage = "Connection already closed."; break;
                    case (int)SocketError.ConnectionAborted: case (int)SocketError.OperationAborted: errorMessage = "Connection aborted."; break;
                    case (int)SocketError.ConnectionReset: errorMessage = "Connection reset by peer."; break;
                    case 10004: errorMessage = "Connection terminated."; break;
                    default: throw error;
                    }
                    this.Log(LogLevel.Info, errorMessage);
                    this.CloseOnError(null);
                    return;
                }

                // Zero bytes without an error means the peer closed its side.
                if (count == 0)
                {
                    this.Log(LogLevel.Info, "Connection closed by the remote host.");
                    this.CloseOnError(null);
                    return;
                }

                // Raw received bytes count toward re-keying only once the connection is secured.
                if (this.state == ConnectionState.Secured) { this.bytesSinceKeyExchange += count; }

                writePosition += count;

                // Not enough data yet: the new end is recorded and the same need is asked for
                // again, which now reads only the part still missing.
                if (writePosition - readPosition < needed)
                {
                    this.receiveBuffer.Length = writePosition;
                    this.ReceiveAtLeast(needed);
                    return;
                }

                this.receiveBuffer.Length = writePosition;
                this.ProcessReceivedData();
            }
            catch (Exception ex)
            {
                this.HandleError(ex);
            }
        }

        /// <summary>
        /// Thread pool entry point; any failure ends the session through HandleError.
        /// </summary>
        private void ProcessQueued(object state)
        {
            try { this.ProcessReceivedData(); }
            catch (Exception ex) { this.HandleError(ex); }
        }

        /// <summary>
        /// Errors that are not SshException are logged at Error. An SshException marked safe is
        /// logged at Info with just its message; any other is logged at Error with details. A
        /// failure while logging is ignored so the session still closes.
        /// </summary>
        private void HandleError(Exception error)
        {
            try
            {
                SshException sshError;
                if ((sshError = (error as SshException)) == null) { this.Log(LogLevel.Error, "Error while processing packet: {0}", error); }
                else if (sshError.IsSafe) { this.Log(LogLevel.Info, error.Message); }
                else { this.Log(LogLevel.Error, "{0} Error: {1}", error.Message, error); }
            }
            catch { }
            this.CloseOnError(error);
        }

        /// <summary>
        /// Scans the buffer from offset 0 for LF and, without one, waits for at least one more
        /// byte. Example: "SSH-2.0-Foo\r\n" finds LF at 12; the line loses its CR, leaving
        /// "SSH-2.0-Foo", and then the CR and LF are skipped.
        /// </summary>
        private void ProcessVersionLine()
        {
            int i, n = this.receiveBuffer.Length;
            bool flag = false;
            for (i = 0; i < n; i++)
            {
                if (this.receiveBuffer[i] == 0x0A /*\n*/) { flag = true; break; }
            }

            if (!flag) { this.ReceiveAtLeast(this.receiveBuffer.Length + 1); return; }

            string line = null;
            byte[] lineBytes = null;
            flag = false;

            // Lines of 3 bytes or fewer before the LF, and lines not starting with "SSH-", are
            // dropped and the scan repeats on the bytes after them.
            if (i > 3)
            {
                int lineLength = i;
                if (this.receiveBuffer[lineLength - 1] == 0x0D /*\r*/) { lineLength--; }

                lineBytes = this.receiveBuffer.ReadBytes(lineLength);
                line = System.Text.Encoding.UTF8.GetString(lineBytes, 0, lineLength);

                if (line.StartsWith("SSH-"))
                {
                    // ReadBytes has already consumed the text, so this skips only the CR, if
                    // present, and the LF.
                    this.receiveBuffer.Skip((i + 1) - lineLength);
                    flag = true;
                }
            }

            if (!flag)
            {
                this.receiveBuffer.DiscardFront(i + 1);
                this.ReceiveAtLeast(this.receiveBuffer.Length + 1);
                return;
            }

            this.remoteVersionBytes = lineBytes;
            string welcome = line;
            this.Log(LogLevel.Debug, "Remote SSH version: {0}", welcome);

            // The state changes before the checks below, so a bad version is reported as a
            // Negotiating-state error.
            this.state = ConnectionState.Negotiating;

            // SSH-1.99, SSH-2.0, SSH-2.1

            if (!welcome.StartsWith("SSH-1.99") && !welcome.StartsWith("SSH-2."))
            {
                // Only "SSH-1.99" and any "SSH-2." line are accepted.
                throw new SshException(true, DisconnectReason.ProtocolVersionNotSupported, "Unsupported protocol version.");
            }

            // The version is whatever follows the second dash. Example: in "SSH-2.0-Foo" the dash
            // searched from 4 is at 7, so remoteVersion is "Foo". With no second dash, IndexOf
            // gives -1, index becomes 0, and the line is invalid.
            int index = welcome.IndexOf('-', 4) + 1;
            if (index < 4 || index >= line.Length)
            {
                throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");
            }

            this.remoteVersion = welcome.Substring(index);

            if (this.remoteVersion.Length == 0)
            {
                throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");
            }

            // One client version prefix needs high-level packets held back during re-keying. Four
            // others never get a timer-driven re-key.
            if (this.remoteVersion.StartsWith("Renci.SshNet.SshClient.0.0.1", StringComparison.Ordinal))
            {
                this.Log(LogLevel.Debug, "Client is unable to receive data during renegotiation.");
                this.pauseDuringRenegotiation = true;
            }
            else
            if (this.remoteVersion.StartsWith("OpenSSH_4.", StringComparison.Ordinal) ||
                this.remoteVersion.StartsWith("OpenSSH_5.", StringComparison.Ordinal) ||
                this.remoteVersion.StartsWith("Sun_SSH_1.", StringComparison.Ordinal) ||
                this.remoteVersion.StartsWith("JSCH-0.1.", StringComparison.Ordinal))
            {
                this.renegotiationDisabled = true;
            }

            // Sends the server's KEXINIT unless it was already sent, then waits for the first
            // packet header.
            this.BeginKeyExchange();

            this.ReceiveAtLeast(this.inboundProtector.HeaderSize);
        }

        /// <summary>
        /// Start may be called only once; the state is checked under the lock. On failure the
        /// socket and timer are closed, socket errors pass through unchanged, and any other error
        /// is wrapped.
        /// </summary>
        public void Start()
        {
            lock (this.syncRoot)
            {
                if (this.state != ConnectionState.NotStarted) { throw new InvalidOperationException("Session has already been started."); }
            }
            try
            {
                this.state = ConnectionState.Initializing;

                this.SendLocalVersion();

                // The timer starts only now, so its first check runs 20 s after Start.
                this.timer.Change(ServerTransport.TimerPeriod, ServerTransport.TimerPeriod);

                // One byte is enough to begin scanning for the version line.
                this.ReceiveAtLeast(1);
            }
            catch (Exception ex)
            {
                this.status = TransportState.Closed;
                this.state = ConnectionState.Closed;
                this.socketChannel.Close();
                this.timer.Dispose();

                if (ex is SocketException) { throw; }
                throw new SshException(false, DisconnectReason.ByApplication, "Session initialization failure.", ex);
            }
        }

        /// <summary>
        /// Handles at most one packet per call and re-arms the receive for the next. While
        /// Initializing, the bytes are the version line instead of a packet.
        /// </summary>
        private void ProcessReceivedData()
        {
            switch (this.state)
            {
            case ConnectionState.Initializing:
                this.ProcessVersionLine();
                return;

            case ConnectionState.Closed:
                this.Log(LogLevel.Info, "Session closed.");
                return;
            }

            byte[] buffer = this.receiveBuffer.GetBuffer();
            int offset = this.receiveBuffer.Position;

            // DecryptHeader works in place on the first HeaderSize bytes. GetPacketLength then
            // gives the total number of bytes that must be buffered for this packet.
            if (this.pendingPacketLength == 0)
            {
                // "decrypt" keyExchangeAlgorithm cipher block to read packet data
                int headerLength = this.inboundProtector.DecryptHeader(buffer, offset, this.inboundProtector.HeaderSize);
                this.pendingPacketLength = this.inboundProtector.GetPacketLength(buffer, offset, headerLength);

                // Packets longer than MaxPacketLength, or shorter than one header, are protocol
                // errors, rejected before the buffer grows to hold them.
                if (this.pendingPacketLength > MaxPacketLength)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, Invariant.Format("Packet is too long ({0} bytes).", this.pendingPacketLength));
                }
                if (this.pendingPacketLength < this.inboundProtector.HeaderSize)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, Invariant.Format("Packet is too short ({0} bytes).", this.pendingPacketLength));
                }
            }

            // When the rest is still missing, pendingPacketLength stays set so the next call skips
            // straight to this check.
            if (this.pendingPacketLength > this.receiveBuffer.Length - this.receiveBuffer.Position)
            {
                this.ReceiveAtLeast(this.pendingPacketLength);
                return;
            }

            // Unprotect turns the whole buffered packet into a payload array and its length.
            // LastSequence is that packet's sequence number, which UNIMPLEMENTED replies refer to.
            int payloadLength = this.inboundProtector.Unprotect(new System.ArraySegment<byte>(buffer, offset, this.pendingPacketLength), out byte[] payload);
            int sequenceNumber = this.inboundProtector.LastSequence;

            // The packet is consumed before it is handled.
            this.receiveBuffer.Skip(this.pendingPacketLength);

            // false from ProcessPacket means the peer disconnected; the session then closes
            // without reading further.
            bool keepRunning = this.ProcessPacket(payload, payloadLength, sequenceNumber);
            this.pendingPacketLength = 0;
            if (!keepRunning)
            {
                this.Log(LogLevel.Info, "Connection close requested.");
                this.CloseOnError(null);
                return;
            }

            this.ReceiveAtLeast(this.inboundProtector.HeaderSize);
        }

        /// <summary>
        /// Stamps activity, reads the message number, logs, then routes by tens of the number: 0–29
        /// to transport, 30–49 to key exchange, 50–79 to authentication and anything higher to the
        /// started service. Example: a message numbered 94 divides to 9 and goes to the service.
        /// </summary>
        private bool ProcessPacket(byte[] payload, int length, int sequenceNumber)
        {
            int now = Environment.TickCount;
            this.lastActivityTime = now;

            SshBuffer reader = new SshBuffer(payload, length);
            MessageType packetType = (MessageType)reader.ReadByte();

            switch (packetType)
            {
            // DISCONNECT changes the state first, so Send then drops everything except the reply
            // DISCONNECT.
            case MessageType.Disconnect:
                this.status = TransportState.Disconnecting;
                this.state = ServerTransport.ConnectionState.Disconnecting;
                break;

            // Only channel data resets the data-only idle clock.
            case MessageType.ChannelData: case MessageType.ChannelExtendedData:
                this.lastDataTime = now;
                break;
            }

            ILogWriter writer = this.logWriter;

            if (writer != null && writer.Level <= Rebex.LogLevel.Verbose)
            {
                this.Log(LogLevel.Verbose, "Received packet {0} ({1} bytes).", ServerTransport.GetPacketName(packetType), length);

                // The full payload is dumped only when the writer level is below Verbose.
                if (writer.Level < LogLevel.Verbose)
                {
                    writer.Write((LogLevel)0, this.logSourceType, this.logObjectId, "SSH", "Received packet data:", reader.GetBuffer(), 0, reader.Length);
                }
            }

            // client or server can start pre-authentication communication immediately without waiting for
            // KEXINIT message from other side, but if KEXINIT and other authentication packet would came
            // in same chink, "reordered" flag would be set to true, causing problems, if other side uses
            // OpenSSH. 
            if (packetType != MessageType.KexInit && !this.firstKexInitReceived) { this.receivedNonKexPacket = true; }

            // Marks the thread that Send compares itself against, so errors raised while handling
            // a packet are logged once, by HandleError.
            this.processingThread = Thread.CurrentThread;
            try
            {
                switch ((int)packetType / 10)
                {
                case 0: // section 11.1.
                case 1: // section 11.2.
                case 2: // section 11.3.
                    return this.ProcessTransportPacket(packetType, reader, sequenceNumber);

                case 3: // key exhange (section 8.)
                case 4:
                    if (this.keyExchange == null) { throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress."); }
                    this.keyExchange.HandleMessage(packetType, reader);
                    return true;

                case 5: // user authentication (section 6.)
                case 6:
                case 7:
                    if (this.authentication == null) { throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress."); }
                    // Authentication packets are refused while a key exchange is running.
                    if (this.keyExchange != null) { throw new SshException(true, DisconnectReason.ProtocolError, "Authentication protocol packet received while negotiation was in progress."); }
                    // HandleMessage returns false once authentication has finished.
                    if (!this.authentication.HandleMessage(packetType, reader)) { this.FinishAuthentication(); }
                    return true; // continue

                default:
                    // While a guessed key exchange packet is expected, a message for the service
                    // is fatal.
                    if (this.expectingGuessedKexPacket) { throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet " + ((int)packetType).ToString() + "."); }

                    // user authentication service request processing (section 10.)
                    if (this.service == null)
                    {
                        // Unknown numbers get an UNIMPLEMENTED reply; known numbers arriving
                        // before any service has started are fatal.
                        if (!Enum.IsDefined(typeof(MessageType), packetType))
                        {
                            this.Send(new UnimplementedMessage(sequenceNumber));
                            return true;
                        }
                        throw new SshException(true, DisconnectReason.ProtocolError, "Received packet " + ((int)packetType).ToString() + " but no service started yet.");
                    }

                    this.service.HandleMessage(packetType, reader, sequenceNumber);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Errors that are not SshException become non-public protocol errors. A public
                // SshException is passed on as a copy. Any other keeps its reason and gets the
                // packet name prefixed to its message.
                string message = Invariant.Format("Error while processing packet {0}.", ServerTransport.GetPacketName(packetType));
                SshException sshError = ex as SshException;
                if (sshError == null) { throw new SshException(false, DisconnectReason.ProtocolError, message, ex); }
                if (sshError.IsPublic) { throw new SshException(sshError); }
                throw new SshException(false, sshError.Reason, message + " " + sshError.Message, sshError);
            }
            finally
            {
                this.processingThread = null;
            }
        }

        /// <summary>
        /// Handles message numbers 0–29. While a guessed key exchange packet is expected, every
        /// message here except DISCONNECT, KEXINIT and NEWKEYS is fatal.
        /// </summary>
        private bool ProcessTransportPacket(MessageType packetType, SshBuffer reader, int sequenceNumber)
        {
            switch (packetType)
            {
            case MessageType.Disconnect: // section 11.1.

                this.status = TransportState.Disconnecting;
                this.state = ConnectionState.Disconnecting;

                // Parsed only to check its form; the content is not used.
                new DisconnectMessage(reader);

                // Replies with DISCONNECT, ignoring socket errors, and returns false so
                // ProcessReceivedData closes the session.
                try { this.Disconnect("Disconnect requested by the remote side.", DisconnectReason.ByApplication); }
                catch (SocketException) { }
                return false; // break the loop

            case MessageType.Ignore:
                if (this.expectingGuessedKexPacket)
                {
                    throw ServerTransport.UnexpectedPacket(packetType);
                }
                break;

            case MessageType.Unimplemented:
                if (this.expectingGuessedKexPacket)
                {
                    throw ServerTransport.UnexpectedPacket(packetType);
                }
                new UnimplementedMessage(reader);
                // An UNIMPLEMENTED message from the peer ends the session.
                throw new SshException(false, DisconnectReason.ByApplication, "Not implemented by the remote end.");
            case MessageType.Debug:
                if (this.expectingGuessedKexPacket)
                {
                    throw ServerTransport.UnexpectedPacket(packetType);
                }
                new DebugMessage(reader);
                break;

            case MessageType.ServiceRequest:
                if (this.expectingGuessedKexPacket)
                {
                    throw ServerTransport.UnexpectedPacket(packetType);
                }

                // Service requests are accepted only on the server side, over a secured channel,
                // and only when no authentication is already running.
                if (this.side != ConnectionSide.Server) { throw new SshException(true, DisconnectReason.ProtocolError, "Only the client can initiate an authentication."); }
                if (this.state != ConnectionState.Secured) { throw new SshException(true, DisconnectReason.ByApplication, "Authentication is only allowed over a secure channel."); }
                if (this.authentication != null) { throw new SshException(true, DisconnectReason.ProtocolError, "Authentication is already in progress."); }

                var serviceRequest = new ServiceRequestMessage(reader);

                // Only "ssh-userauth" is served.
                if (serviceRequest.ServiceName != "ssh-userauth") { throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Requested service not supported."); }
                this.Log(LogLevel.Debug, "Performing authentication.");
                this.authentication = this.CreateAuthentication();
                // The authentication is set up before the accept goes out, so the client's first
                // request finds it ready.
                this.authentication.Reset();

                var serviceAccept = new ServiceAcceptMessage(serviceRequest.ServiceName);
                this.Send(serviceAccept, null);
                break;

            case MessageType.ServiceAccept:
                if (this.expectingGuessedKexPacket)
                {
                    throw ServerTransport.UnexpectedPacket(packetType);
                }
                if (this.authentication == null) { throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress."); }
                this.authentication.HandleMessage(packetType, reader);
                break;
            case MessageType.KexInit: // section 9.1.
                // A second KEXINIT before NEWKEYS is a protocol error.
                if (this.remoteKexInit != null) { throw new SshException(true, DisconnectReason.ProtocolError, "Key exchange is already in progress."); }
                this.remoteKexInit = new KexInitMessage(reader);
                // The rules for a guessed packet apply to the first KEXINIT only. If anything else
                // arrived before it, an announced guess is a protocol error.
                if (!this.firstKexInitReceived)
                {
                    this.firstKexInitReceived = true;
                    if (this.remoteKexInit.FirstKexPacketFollows)
                    {
                        if (this.receivedNonKexPacket) { throw new SshException(true, DisconnectReason.ProtocolError, "SSH_MSG_KEX_INIT was not the first packet."); }
                        this.strictKeyExchange = UseStrictKeyExchange;
                        this.expectingGuessedKexPacket = true;
                    }
                }
                // Sends our KEXINIT if needed and negotiates. The resulting cipher is what the
                // Cipher property reports.
                this.cipher = this.StartKeyExchange();
                break;

            case MessageType.NewKeys:
                if (this.keyExchange == null) { throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress."); }
                this.keyExchange.HandleMessage(packetType, reader);
                // NEWKEYS completes the exchange once the key exchange has handled it.
                this.FinishKeyExchange();
                break;

            case MessageType.ExtInfo:
                // EXT_INFO is accepted only after key exchange and before authentication starts;
                // otherwise it is rejected like an unknown packet.
                if (this.status != TransportState.Authenticating || this.authentication != null)
                {
                    this.RejectPacket(packetType, sequenceNumber);
                    break;
                }
                new ExtInfoMessage(reader);
                Log(LogLevel.Debug, "Received extension info.");
                break;

            default:
                this.RejectPacket(packetType, sequenceNumber);
                break;
            }
            return true;
        }

        private void RejectPacket(MessageType packetType, int sequenceNumber)
        {
            // Message number 0, or anything arriving while a guessed packet is expected, is fatal;
            // other packets get UNIMPLEMENTED with their sequence number.
            if (this.expectingGuessedKexPacket || (int)packetType == 0)
            {
                throw ServerTransport.UnexpectedPacket(packetType);
            }
            this.Send(new UnimplementedMessage(sequenceNumber));
        }

        /// <summary>
        /// Does nothing while an exchange is running, so the version handler, the timer,
        /// StartKeyExchange and outside callers can all call it. Send takes the same lock again,
        /// which the monitor allows on the same thread.
        /// </summary>
        public void BeginKeyExchange()
        {
            lock (this.syncRoot)
            {
                if (this.keyExchange != null) { return; }

                this.Log(LogLevel.Debug, "Performing algorithm negotiation and key exchange.");
                this.status = TransportState.Negotiating;

                KeyExchange exchange = this.CreateKeyExchange(this.remoteVersion, this.strictKeyExchange);
                this.localKexInit = exchange.CreateKexInit();

                this.Send(this.localKexInit, null);

                // The byte counter restarts when our KEXINIT goes out, so the timer does not
                // trigger a second re-key while this one runs.
                this.bytesSinceKeyExchange = 0L;
                this.keyExchange = exchange;
            }
        }

        private SshCipher StartKeyExchange()
        {
            this.BeginKeyExchange();
            // Our KEXINIT always exists here, because BeginKeyExchange has just run.
            return this.keyExchange.Negotiate(this.localVersionBytes, this.remoteVersionBytes, this.localKexInit, this.remoteKexInit);
        }

        /// <summary>
        /// Clears the negotiation state and marks the channel Secured. If a service already exists,
        /// this was a re-key and the status goes back to Authenticated. Otherwise Initialized is
        /// raised and, on the client side, authentication begins.
        /// </summary>
        private void FinishKeyExchange()
        {
            lock (this.syncRoot)
            {
                // Only the first exchange hash becomes the session identifier; later re-keys leave
                // it unchanged.
                if (this.sessionIdentifier == null)
                {
                    this.sessionIdentifier = this.keyExchange.ExchangeHash;
                }
                // Strict key exchange, once negotiated, holds for every later re-key.
                this.strictKeyExchange = this.keyExchange.StrictKeyExchange;
                this.keyExchange = null;
                this.remoteKexInit = null;
                this.localKexInit = null;
                this.state = ConnectionState.Secured;
                this.keyExchangeTime = Environment.TickCount;
                this.bytesSinceKeyExchange = 0L;
                this.expectingGuessedKexPacket = false;
            }
            this.Log(LogLevel.Debug, "Key exchange finished.");

            if (this.service != null)
            {
                this.status = TransportState.Authenticated; // auth done
                return;
            }
            this.status = TransportState.Authenticating;

            // Exceptions from Initialized handlers are logged, not passed on.
            try
            {
                var handler = this.initializedHandler;
                if (handler != null) { handler(this, EventArgs.Empty); }
            }
            catch (Exception ex) { this.Log(LogLevel.Error, "Error while raising 'Initialized' event: {0}", ex); }

            if (this.side == ConnectionSide.Client && this.authentication == null)
            {
                this.authentication = this.CreateAuthentication();
                this.authentication.Reset();
            }
        }

        /// <summary>
        /// Takes the user name and the resulting service under the lock and clears the
        /// authentication. It then starts the service and raises Authenticated; handler exceptions
        /// are logged only.
        /// </summary>
        private void FinishAuthentication()
        {
            string userName;
            lock (this.syncRoot)
            {
                userName = this.authentication.UserName;
                this.service = this.authentication.GetResult();
                this.authentication = null;
            }

            if (this.side == ConnectionSide.Server)
            {
                this.Log(LogLevel.Debug, "Authenticated as '{0}' for '{1}'.", userName, this.service.Name);
            }
            else
            {
                this.Log(LogLevel.Debug, "Authentication for '{0}' succeeded.", this.service.Name);
            }

            this.status = TransportState.Authenticated;
            this.service.Start(this);

            try
            {
                var handler = this.authenticatedHandler;
                if (handler != null) { handler(this, EventArgs.Empty); }
            }
            catch (Exception ex) { this.Log(LogLevel.Error, "Error while raising 'Authenticated' event: {0}", ex); }
        }

        /// <summary>
        /// Checks run in order and each stage returns early: the initialization limit, the key
        /// exchange limit, the authentication limit, then idle, re-key and keep-alive. Seconds are
        /// whole, so 39999 ms counts as 39. Exceptions are swallowed so the timer keeps running.
        /// </summary>
        private void OnTimer(object state)
        {
            try
            {
                int now = Environment.TickCount;
                int inactiveSeconds = (now - this.lastActivityTime) / 1000;

                if (this.state == ConnectionState.Initializing /*Initializing*/)
                {
                    if (inactiveSeconds >= ServerTransport.InitializationTimeout)
                    {
                        this.Log(LogLevel.Info, "Session initialization timed out after {0} seconds of inactivity.", inactiveSeconds);
                        this.Disconnect("Session initialization timed out.", DisconnectReason.ByApplication);
                    }
                    return;
                }

                // is key exchange in progress?
                if (this.keyExchange != null)
                {
                    // The key exchange is limited by plain inactivity, not by its total duration.
                    if (inactiveSeconds >= ServerTransport.KeyExchangeTimeout)
                    {
                        this.Log(LogLevel.Info, "Key exchange timed out after {0} seconds of inactivity.", inactiveSeconds);
                        this.Disconnect("Key exchange timed out.", DisconnectReason.KeyExchangeFailed);
                    }
                    return;
                }

                if (this.service == null)
                {
                    // is authentification in progress?
                    int authenticationSeconds = (now - this.keyExchangeTime) / 1000;

                    // Authentication time counts from the end of the last key exchange; 0 or any
                    // value below 10 disables the limit.
                    if (this.authenticationTimeout >= 10 && authenticationSeconds >= this.authenticationTimeout)
                    {
                        this.Log(LogLevel.Info, "Closing session because of incomplete authentication after {0} seconds.", authenticationSeconds);
                        this.Disconnect("Closing session because of incomplete authentication.", DisconnectReason.ByApplication);
                    }
                    return;
                }

                if (this.idleTimeout >= 10)
                {
                    int idleSeconds;

                    // With IdleCountsDataOnly, only received channel data counts as activity;
                    // otherwise any packet in either direction does.
                    if (this.idleCountsDataOnly)
                    {
                        idleSeconds = (now - this.lastDataTime) / 1000;
                    }
                    else
                    {
                        idleSeconds = inactiveSeconds;
                    }

                    if (idleSeconds >= idleTimeout)
                    {
                        this.Log(LogLevel.Info, "Closing session because of inactivity after {0} seconds.", inactiveSeconds);
                        this.Disconnect("Closing session because of inactivity.", DisconnectReason.ByApplication);
                        return;
                    }
                }

                if (!this.renegotiationDisabled)
                {
                    int keySeconds = (now - this.keyExchangeTime) / 1000;
                    // Either trigger is enough: the time since the last key exchange, or the bytes
                    // moved since then.
                    if ((this.rekeyInterval >= 10 && keySeconds >= this.rekeyInterval) || (this.rekeyByteLimit > 0 && bytesSinceKeyExchange >= rekeyByteLimit))
                    {
                        this.Log(LogLevel.Debug, "Initiating renegotiation.");
                        this.BeginKeyExchange();
                        return;
                    }
                }

                // Any Send updates lastActivityTime, so a keep-alive also restarts the inactivity
                // count that the idle check uses when IdleCountsDataOnly is off.
                if (this.keepAliveInterval >= 10 && inactiveSeconds >= this.keepAliveInterval)
                {
                    this.Log(LogLevel.Debug, "Sending keep-alive packet.");
                    this.Send(new IgnoreMessage(CryptoHelper.GetRandomBytes(4)));
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends DISCONNECT where the state allows one, then closes.
        /// </summary>
        public void Close()
        {
            lock (this.syncRoot)
            {
                this.Disconnect("Session closed.", DisconnectReason.ByApplication);
            }
        }

        /// <summary>
        /// Closes without sending a DISCONNECT message.
        /// </summary>
        public void Dispose()
        {
            this.Close(null);
        }

        /// <summary>
        /// Sends a goodbye that fits the state, then always disposes, except on a socket error
        /// other than an aborted connection, which is rethrown and skips the dispose.
        /// </summary>
        private void Disconnect(string message, DisconnectReason reason)
        {
            if (this.state != ConnectionState.Closed)
            {
                try
                {
                    switch (this.state)
                    {
                    // Before negotiation the text goes out raw, with no packet framing. In
                    // Initializing and Closed nothing is sent.
                    case ConnectionState.NotStarted: // disconnecting before algo negotiation
                        byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(message);
                        this.socketChannel.Send(messageBytes, 0, messageBytes.Length);
                        break;

                    case ConnectionState.Secured: case ConnectionState.Negotiating: case ConnectionState.Disconnecting:
                        var disconnectPacket = new DisconnectMessage(reason, message);
                        this.Send(disconnectPacket);
                        break;
                    }
                }
                catch (System.ObjectDisposedException)
                {
                    this.Log(LogLevel.Debug, "Disconnect message not sent, session already closed.");
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // An aborted connection only means the peer is already gone; any other socket
                    // error is rethrown as a new exception with the same code.
                    int errorCode = (int)ex.SocketErrorCode;
                    if (errorCode != (int)SocketError.ConnectionAborted)
                    {
                        throw new SocketException(errorCode);
                    }
                    this.Log(LogLevel.Debug, "Disconnect message not sent, session already closed.");
                }
            }
            this.Dispose();
        }

        /// <summary>
        /// A public SshException is sent to the peer with its own message and reason. Other errors,
        /// socket errors excepted, send a generic message, and socket errors send nothing.
        /// Everything here is swallowed.
        /// </summary>
        private void CloseOnError(Exception error)
        {
            try
            {
                SshException sshError = error as SshException;

                try
                {
                    if (error != null)
                    {
                        if (sshError != null && sshError.IsPublic) { this.Disconnect(sshError.Message, sshError.Reason); }
                        else if (!(error is System.Net.Sockets.SocketException)) { this.Disconnect("Internal server error.", DisconnectReason.ByApplication); }
                    }
                }
                catch { }

                // Close does its work only on its first call, so once Disconnect has disposed the
                // session, this call returns without raising Terminated a second time.
                this.Close(error);
            }
            catch { }
        }

        /// <summary>
        /// Marks the session closed, then closes the socket and the timer under the lock, and the
        /// service outside it. Terminated is raised last, even if closing failed.
        /// </summary>
        private void Close(Exception error)
        {
            try
            {
                lock (this.syncRoot)
                {
                    // Makes the method run once: later calls return before raising Terminated.
                    if (this.closed) { return; }
                    this.status = TransportState.Closed;
                    this.state = ConnectionState.Closed;
                    this.socketChannel.Close();
                    this.timer.Dispose();
                    this.closed = true;
                }
                if (this.service != null) { this.service.Close(); }
            }
            catch (Exception ex) { this.Log(LogLevel.Error, ex.Message); }

            try { var handler = this.closedHandler; if (handler != null) handler(this, new ValueEventArgs<Exception>(error)); }
            catch (Exception ex) { this.Log(LogLevel.Error, "Error while raising 'Closed' event: {0}", ex); }
        }

        /// <summary>
        /// Send and ProcessReceivedData switch on these values.
        /// </summary>
        internal enum ConnectionState
        {
            NotStarted = 0,
            Initializing = 1,
            Negotiating = 2,
            Secured = 3,
            Disconnecting = 4,
            Closed = 5,
        }
    }
}
