/*
 * Runs one SSH connection channel on the server side. It keeps the channel's two ids, both
 * flow-control windows, byte counters and a set of state flags, and passes data between the
 * transport session and an attached IExtensionServer handler. The connection layer feeds incoming
 * packets to HandleMessage, which updates windows and state, answers channel requests and forwards
 * data to the handler. The handler writes back through SendData, SendEof and Close. A handler is
 * bound by a shell, exec or subsystem request or by AttachStarted, and data flows only after that
 * sets the Started flag. State changes happen under syncRoot, while outgoing data, requests and
 * status packets are built in one reused ChannelMessage locked on itself.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
namespace ojexk
{
    internal class Channel : IChannelInfo, IChannel
    {
        /// <summary>
        /// Our id for this channel. The peer addresses its packets to it, and IChannel.Id returns
        /// it.
        /// </summary>
        private readonly int localChannelId;
        /// <summary>
        /// The peer's id for this channel, written as the recipient in every ChannelMessage this
        /// instance builds.
        /// </summary>
        private readonly int remoteChannelId;
        private readonly ChannelMessage message;
        private readonly ServerTransport session;
        private readonly ConnectionService subsystemFactory;
        private readonly DateTime createdAt;
        /// <summary>
        /// Largest data payload per outgoing packet: the peer's advertised limit, clamped by the
        /// constructor into the range 256 to 32768.
        /// </summary>
        private readonly uint maxPacketSize;
        /// <summary>
        /// Bytes the peer may still send us. Incoming data is checked against it and subtracted,
        /// and AdjustWindow tops it up and tells the peer by how much.
        /// </summary>
        private long localWindow;
        /// <summary>
        /// Bytes we may still send. SendData spends it and peer window-adjust packets add to it. It
        /// is a long so that the check in HandleMessage can see a sum above 4294967295.
        /// </summary>
        private long remoteWindow;
        /// <summary>
        /// Payload bytes accepted from the peer. It is updated under syncRoot when data passes the
        /// window check.
        /// </summary>
        private long bytesReceived;
        /// <summary>
        /// Payload bytes handed to the session. It is updated with Interlocked after each packet,
        /// outside syncRoot.
        /// </summary>
        private long bytesSent;
        /// <summary>
        /// ChannelState flags, which the code only ever adds with |=. Zero means no handler has
        /// started, and StartSubsystem and AttachStarted both require that.
        /// </summary>
        private ChannelState state;
        /// <summary>
        /// The attached handler. It stays null until a start request or AttachStarted binds one,
        /// and the null checks in HandleMessage and TearDown depend on that.
        /// </summary>
        private IExtensionServer subsystem;
        /// <summary>
        /// Terminal type taken from a pty-req. It stays null without one, and window-change
        /// requests are refused while it is null.
        /// </summary>
        private string terminalType;
        private int terminalWidth;
        private int terminalHeight;
        public int LocalId
        {
            get
            {
                return localChannelId;
            }
        }
        public int RemoteId
        {
            get
            {
                return remoteChannelId;
            }
        }
        /// <summary>
        /// True once the peer's close has arrived, even if we have not sent our own close yet.
        /// </summary>
        bool IChannel.IsClosed
        {
            get
            {
                return (state & ChannelState.CloseReceived) == ChannelState.CloseReceived;
            }
        }
        int IChannel.Id
        {
            get
            {
                return localChannelId;
            }
        }
        string IChannelInfo.Name
        {
            get
            {
                // A channel with no handler reports the name "none".
                if (subsystem == null)
                {
                    return "none";
                }
                return subsystem.Name;
            }
        }
        IExtensionServer IChannelInfo.Handler
        {
            get
            {
                return subsystem;
            }
        }
        DateTime IChannelInfo.StartTime
        {
            get
            {
                return createdAt;
            }
        }
        long IChannelInfo.BytesReceived
        {
            get
            {
                return bytesReceived;
            }
        }
        long IChannelInfo.BytesSent
        {
            get
            {
                return bytesSent;
            }
        }
        string IChannel.ClientVersion
        {
            get
            {
                return session.ClientVersion;
            }
        }
        /// <summary>
        /// Guards state, both windows, the handler checks and bytesReceived. The separate lock on
        /// message only serializes use of the shared outgoing packet.
        /// </summary>
        private object syncRoot = new object();
        internal Channel(ServerTransport session, ConnectionService subsystemFactory, ChannelOpenMessage openRequest, ChannelOpenConfirmationMessage confirmation, bool openedLocally)
        {
            // The start time is kept in UTC.
            createdAt = DateTime.Now.ToUniversalTime();
            // When we opened the channel, openRequest is our message and confirmation is the
            // peer's, so each side's id and window come from the opposite message than in the
            // peer-opened case.
            if (openedLocally)
            {
                remoteChannelId = confirmation.SenderChannel;
                remoteWindow = confirmation.WindowSize;
                localChannelId = openRequest.SenderChannel;
                localWindow = openRequest.WindowSize;
                // The peer's limit is clamped: 100 becomes Max(100,256)=256, and 65536 becomes
                // Min(32768,65536)=32768.
                maxPacketSize = Math.Min(32768u, Math.Max(confirmation.MaxPacketSize, 256u));
            }
            else
            {
                remoteChannelId = openRequest.SenderChannel;
                remoteWindow = openRequest.WindowSize;
                localChannelId = confirmation.SenderChannel;
                localWindow = confirmation.WindowSize;
                maxPacketSize = Math.Min(32768u, Math.Max(openRequest.MaxPacketSize, 256u));
            }
            // One message object is built per channel, with the remote id fixed, and reused for
            // every outgoing channel packet.
            message = new ChannelMessage(remoteChannelId);
            this.session = session;
            this.subsystemFactory = subsystemFactory;
        }
        /// <summary>
        /// Sends our close at most once and never after TearDown. An exit status, when given, goes
        /// out as an exit-status request before the close. HandleMessage calls this while already
        /// holding syncRoot, and that works because Monitor locks are reentrant.
        /// </summary>
        public void Close(int? exitStatus)
        {
            lock (syncRoot)
            {
                if ((state & ChannelState.CloseSent) == ChannelState.CloseSent)
                {
                    return;
                }
                if ((state & ChannelState.TornDown) == ChannelState.TornDown)
                {
                    return;
                }
                state |= ChannelState.CloseSent;
                if (exitStatus.HasValue)
                {
                    SendRequest(new ChannelRequestMessage("exit-status", exitStatus.Value));
                }
                SendMessage(MessageType.ChannelClose);
            }
        }
        /// <summary>
        /// Sends EOF at most once and never after TearDown. Afterwards SendData refuses further
        /// data because EofSent is set.
        /// </summary>
        public void SendEof()
        {
            lock (syncRoot)
            {
                if ((state & ChannelState.EofSent) == ChannelState.EofSent)
                {
                    return;
                }
                if ((state & ChannelState.TornDown) == ChannelState.TornDown)
                {
                    return;
                }
                state |= ChannelState.EofSent;
                SendMessage(MessageType.ChannelEof);
            }
        }
        /// <summary>
        /// Sends as much of the buffer as the peer's window allows, in packets no larger than
        /// maxPacketSize, and returns how many bytes were consumed. The result can be less than
        /// count once the window reaches zero. Window space is reserved under syncRoot, and the
        /// packet is sent under the message lock, so the two locks are not held together here.
        /// </summary>
        public int SendData(int dataType, byte[] buffer, int offset, int count)
        {
            axzia.CheckArguments(buffer, offset, count);
            int sent = 0;
            while (count > 0)
            {
                int chunk;
                lock (syncRoot)
                {
                    if ((state & ChannelState.TornDown) == ChannelState.TornDown)
                    {
                        // After TearDown the whole remaining count is reported as sent, so callers
                        // stop retrying instead of getting an error.
                        return sent + count;
                    }
                    // Data is allowed only when Started is set and EofSent is not. Both other
                    // combinations throw.
                    if ((state & (ChannelState.Started | ChannelState.EofSent)) != ChannelState.Started)
                    {
                        throw new SshException(false, DisconnectReason.ByApplication, "Data cannot be sent in the current channel state.");
                    }
                    if (remoteWindow == 0)
                    {
                        return sent;
                    }
                    // With count 50000, maxPacketSize 32768 and window 40000, the first chunk is
                    // 32768 (window left 7232). The second is Min(17232, 7232)=7232 (window left
                    // 0). The next pass returns 40000.
                    chunk = (int)Math.Min(Math.Min(maxPacketSize, count), remoteWindow);
                    remoteWindow -= chunk;
                }
                lock (message)
                {
                    message.SetData(dataType, buffer, offset, chunk);
                    session.Send(message, null);
                }
                sent += chunk;
                System.Threading.Interlocked.Add(ref bytesSent, chunk);
                offset += chunk;
                count -= chunk;
            }
            return sent;
        }
        /// <summary>
        /// A data type of -1 makes ChannelMessage build ordinary channel data rather than extended
        /// data.
        /// </summary>
        public int Send(byte[] buffer, int offset, int count)
        {
            return SendData(-1, buffer, offset, count);
        }
        private void SendMessage(MessageType messageType)
        {
            lock (message)
            {
                message.SetType(messageType);
                session.Send(message, null);
            }
        }
        private void SendRequest(ChannelPayload request)
        {
            lock (message)
            {
                message.SetRequest(request);
                session.Send(message, null);
            }
        }
        /// <summary>
        /// Hands data to the handler first, so AdjustWindow then reads the handler's updated
        /// AvailableWindow.
        /// </summary>
        private void OnDataReceived(byte[] buffer, int offset, int count)
        {
            subsystem.OnData(buffer, offset, count);
            AdjustWindow();
        }
        /// <summary>
        /// Grows the local window back up to the handler's AvailableWindow, but only once it has
        /// fallen below half of that. With available 65536 and localWindow 20000, it sends an
        /// increment of 45536 and sets the window to 65536. At 40000, nothing is sent. It reads
        /// subsystem without a null check, so a handler must already be attached.
        /// </summary>
        public void AdjustWindow()
        {
            lock (syncRoot)
            {
                uint increment = 0;
                int available = subsystem.AvailableWindow;
                if (available >= localWindow && localWindow < available / 2)
                {
                    increment = (uint)(available - localWindow);
                    localWindow = available;
                }
                if (increment > 0)
                {
                    SendRequest(new ChannelWindowAdjustMessage(increment));
                }
            }
        }
        /// <summary>
        /// Binds a handler for a shell (no name, no command), exec (command) or subsystem (name)
        /// request. It refuses if any state flag or a handler is already set. On failure it logs
        /// and, if a reply was asked for, sends ChannelFailure.
        /// </summary>
        private bool StartSubsystem(string subsystemName, string command, bool wantReply)
        {
            lock (syncRoot)
            {
                if (state != 0)
                {
                    return false;
                }
                if (subsystem != null)
                {
                    return false;
                }
            }
            bool started;
            string error;
            try
            {
                // The factory runs outside syncRoot, so a slow or throwing factory does not block
                // other users of the lock. Any exception becomes the logged error text.
                subsystem = subsystemFactory.StartSubsystem(subsystemName, command, out error);
                if (subsystem != null)
                {
                    // Terminal values are passed even without a pty-req; then the type is null and
                    // both sizes are still 0.
                    subsystem.SetTerminal(terminalType, terminalWidth, terminalHeight);
                    subsystem.Attach(this, command);
                    started = true;
                }
                else
                {
                    started = false;
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                started = false;
            }
            if (!started)
            {
                // An exec request for "ls" logs "(, ls)", and a subsystem request for "sftp" with
                // no command logs "(sftp)".
                session.Log(LogLevel.Error, "Error while initializing subsystem ({0}{1}{2}): {3}", subsystemName, command == null ? "" : ", ", command, error);
                if (wantReply)
                {
                    SendMessage(MessageType.ChannelFailure);
                }
                return false;
            }
            lock (syncRoot)
            {
                // Started is set before Start, and the initial window adjust goes out before the
                // success reply, all under syncRoot.
                state |= ChannelState.Started;
                subsystem.Start();
                AdjustWindow();
                if (wantReply)
                {
                    SendMessage(MessageType.ChannelSuccess);
                }
            }
            return true;
        }
        /// <summary>
        /// Binds a handler that the caller created and starts it, under the same guards as
        /// StartSubsystem. It sends no reply, and it returns false if the channel already has a
        /// handler or any state flag.
        /// </summary>
        internal bool AttachStarted(IExtensionServer subsystem)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException("subsystem");
            }
            lock (syncRoot)
            {
                if (state != 0)
                {
                    return false;
                }
                if (this.subsystem != null)
                {
                    return false;
                }
            }
            this.subsystem = subsystem;
            lock (syncRoot)
            {
                state |= ChannelState.Started;
                this.subsystem.Start();
                AdjustWindow();
            }
            return true;
        }
        /// <summary>
        /// Processes one incoming packet for this channel. Window adjusts, EOF, close and requests
        /// return from inside the switch. Data and extended data fall through to the shared payload
        /// path at the end, which checks length, state and window before forwarding to the handler.
        /// </summary>
        internal void HandleMessage(MessageType messageType, SshBuffer reader, int sequenceNumber)
        {
            // Any packet after TearDown throws. This flag is read without taking syncRoot.
            if ((state & ChannelState.TornDown) == ChannelState.TornDown)
            {
                throw new SshException(true, DisconnectReason.ByApplication, "Received packet in an unsuitable channel state.");
            }
            switch (messageType)
            {
                case MessageType.ChannelWindowAdjust:
                    {
                        uint increment = reader.ReadUInt32();
                        lock (syncRoot)
                        {
                            remoteWindow += increment;
                            // The window is a 32-bit value in the protocol, so a total above
                            // 4294967295 after adding the peer's increment is a protocol error.
                            if (remoteWindow > 4294967295u)
                            {
                                throw new SshException(true, DisconnectReason.ProtocolError, "Remote window size overflow.");
                            }
                        }
                        return;
                    }
                case MessageType.ChannelExtendedData:
                    // The extended data type code is read and discarded, and the payload is then
                    // handled exactly like ordinary data.
                    reader.ReadInt32();
                    break;
                case MessageType.ChannelData:
                    break;
                case MessageType.ChannelEof:
                    lock (syncRoot)
                    {
                        if ((state & ChannelState.EofReceived) == ChannelState.EofReceived)
                        {
                            throw new SshException(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
                        }
                        state |= ChannelState.EofReceived;
                        // Without a handler nobody would answer the EOF, so the channel closes
                        // itself.
                        if (subsystem == null)
                        {
                            Close(null);
                            return;
                        }
                    }
                    // The handler is notified outside syncRoot.
                    subsystem.OnEof();
                    return;
                case MessageType.ChannelClose:
                    lock (syncRoot)
                    {
                        if ((state & ChannelState.CloseReceived) == ChannelState.CloseReceived)
                        {
                            throw new SshException(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
                        }
                        state |= ChannelState.CloseReceived;
                        // Without a handler, only the flag is recorded.
                        if (subsystem == null)
                        {
                            return;
                        }
                    }
                    subsystem.OnClose();
                    return;
                case MessageType.ChannelRequest:
                    {
                        ChannelRequestMessage request = new ChannelRequestMessage(reader);
                        session.Log(LogLevel.Debug, "Received SSH_MSG_CHANNEL_REQUEST: {0}('{1}').", request.RequestType, request.Argument);
                        // Each recognised type returns once handled. A failed start or a rejected
                        // terminal request breaks out to the failure reply below.
                        switch (request.RequestType)
                        {
                            case "shell":
                                if (!StartSubsystem(null, null, request.WantReply))
                                {
                                    break;
                                }
                                return;
                            case "exec":
                                if (!StartSubsystem(null, request.Argument, request.WantReply))
                                {
                                    break;
                                }
                                return;
                            case "subsystem":
                                if (!StartSubsystem(request.Argument, null, request.WantReply))
                                {
                                    break;
                                }
                                return;
                            case "pty-req":
                                // A pty-req is refused once a handler exists, because the handler
                                // receives terminal settings only when it starts or on
                                // window-change.
                                if (subsystem != null || !ParseTerminalSize(request))
                                {
                                    break;
                                }
                                // The request argument is stored as the terminal type.
                                terminalType = request.Argument;
                                if (request.WantReply)
                                {
                                    SendMessage(MessageType.ChannelSuccess);
                                }
                                return;
                            case "window-change":
                                // Accepted only after a successful pty-req. The new size goes to
                                // the handler if one is running, and is otherwise kept for a later
                                // start.
                                if (terminalType != null && ParseTerminalSize(request))
                                {
                                    if (subsystem != null)
                                    {
                                        subsystem.SetTerminal(terminalType, terminalWidth, terminalHeight);
                                    }
                                    if (request.WantReply)
                                    {
                                        SendMessage(MessageType.ChannelSuccess);
                                    }
                                    return;
                                }
                                break;
                        }
                        // Unknown request types and refused ones end here; a failure is sent only
                        // if the peer asked for a reply.
                        if (request.WantReply)
                        {
                            SendMessage(MessageType.ChannelFailure);
                        }
                        return;
                    }
                case MessageType.ChannelSuccess:
                case MessageType.ChannelFailure:
                    // Success or failure replies on a channel are rejected with an SshException.
                    throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
                default:
                    // Any other packet type is answered with an Unimplemented message naming the
                    // packet's sequence number.
                    session.Send(new UnimplementedMessage(sequenceNumber), null);
                    return;
            }
            // A zero-length payload returns before the state and window checks and is never
            // forwarded.
            int length = reader.ReadInt32();
            if (length == 0)
            {
                return;
            }
            lock (syncRoot)
            {
                // Data is accepted only while Started is set and EofReceived is not.
                if ((state & (ChannelState.Started | ChannelState.EofReceived)) != ChannelState.Started)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, "Received data in an unsuitable channel state.");
                }
                // The peer may not send more than the window we granted. For example, 5000 bytes
                // against a window of 4096 is a protocol error.
                if (length > localWindow)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, "Received too much data, exceeding the local window size.");
                }
                localWindow -= length;
                bytesReceived += length;
            }
            // The handler reads straight from the packet buffer at the reader's position, and Skip
            // then moves the reader past the payload.
            OnDataReceived(reader.GetBuffer(), reader.Position, length);
            reader.Skip(length);
        }
        /// <summary>
        /// Accepts rows and columns from 0 to 999 and leaves the stored size unchanged when either
        /// is out of range. A value of 0 or 1 means a default, so a request for 0 rows and 132
        /// columns yields 25 by 132.
        /// </summary>
        private bool ParseTerminalSize(ChannelRequestMessage request)
        {
            int rows = request.Height;
            int columns = request.Width;
            if (rows < 0 || rows > 999 || columns < 0 || columns > 999)
            {
                return false;
            }
            terminalHeight = ((rows <= 1) ? 25 : rows);
            terminalWidth = ((columns <= 1) ? 80 : columns);
            return true;
        }
        /// <summary>
        /// Marks the channel dead for good. Close and SendEof then do nothing, SendData reports
        /// everything as sent, and HandleMessage throws. The handler gets OnClose outside the lock.
        /// </summary>
        internal void TearDown()
        {
            lock (syncRoot)
            {
                state |= ChannelState.TornDown;
                if (subsystem == null)
                {
                    return;
                }
            }
            subsystem.OnClose();
        }
        /// <summary>
        /// The reusable outgoing channel packet. Exactly one of request, data or neither is active,
        /// and each setter clears the other fields before setting its message type.
        /// </summary>
        private class ChannelMessage : SshMessage
        {
            private readonly int recipientChannel;
            private ChannelPayload request;
            private int dataType;
            private byte[] data;
            private int offset;
            private int count;
            /// <summary>
            /// Writes the recipient id, then either the request payload, or the data type code
            /// (extended data only) followed by the data as a byte string. For plain type messages,
            /// such as EOF or close, only the id is written.
            /// </summary>
            protected override void WriteBody(SshBuffer writer)
            {
                writer.WriteInt32(recipientChannel);
                if (request != null)
                {
                    request.Write(writer);
                    return;
                }
                if (data != null)
                {
                    if (dataType != -1)
                    {
                        writer.WriteInt32(dataType);
                    }
                    writer.WriteByteString(data, offset, count);
                }
            }
            /// <summary>
            /// The message type stays at its default until one of the setters runs.
            /// </summary>
            public ChannelMessage(int recipientChannel)
                : base(default(MessageType))
            {
                this.recipientChannel = recipientChannel;
            }
            public void SetRequest(ChannelPayload request)
            {
                this.request = request;
                data = null;
                MessageType = request.MessageType;
            }
            public void SetType(MessageType messageType)
            {
                request = null;
                data = null;
                MessageType = messageType;
            }
            /// <summary>
            /// Keeps a reference to the caller's buffer, not a copy. A dataType of -1 selects
            /// ChannelData, and any other value selects ChannelExtendedData with that code.
            /// </summary>
            public void SetData(int dataType, byte[] buffer, int offset, int count)
            {
                axzia.CheckArguments(buffer, offset, count);
                request = null;
                this.dataType = dataType;
                data = buffer;
                this.offset = offset;
                this.count = count;
                if (dataType == -1)
                {
                    MessageType = MessageType.ChannelData;
                }
                else
                {
                    MessageType = MessageType.ChannelExtendedData;
                }
            }
            /// <summary>
            /// True for data, plain type messages and payloads that are not channel requests. For a
            /// channel request, it follows that request's WantReply flag.
            /// </summary>
            public override bool ReportSendFailure
            {
                get
                {
                    if (request == null)
                    {
                        return true;
                    }
                    ChannelRequestMessage channelRequest = request as ChannelRequestMessage;
                    if (channelRequest == null)
                    {
                        return true;
                    }
                    return channelRequest.WantReply;
                }
            }
        }
    }
}
