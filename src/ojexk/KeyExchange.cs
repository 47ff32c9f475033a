/*
 * Runs one SSH key exchange for a transport, acting as either the client or the server side.
 * CreateKexInit builds the local algorithm offer. Negotiate takes both version strings and KEXINIT
 * messages, sorts them into client and server roles, picks an algorithm for each category, and
 * starts the key exchange method. HandleMessage then feeds messages 30–49 to that method until it
 * reports completion. At that point CompleteKeyExchange derives keys and sends NEWKEYS, and the
 * peer's NEWKEYS later switches on incoming protection. Negotiate must run before HandleMessage,
 * because it sets keyExchange, hashAlgorithm and the cipher objects that the later steps use.
 */
namespace ojexk {
    using Rebex;
    using Rebex.Security.Cryptography;
    using Rebex.Net;
    using Rebex.Net.Protocols.Ssh;
    using System;

    internal class KeyExchange {
        /// <summary>
        /// Supplies the algorithm lists, the cipher and MAC objects, the hashing algorithm, the
        /// compression levels and the extension names.
        /// </summary>
        private readonly IServerAlgorithms settings;

        private readonly ServerTransport session;

        /// <summary>
        /// Decides whether the local or the remote inputs are the client's, and which direction
        /// counts as outgoing once keys are activated.
        /// </summary>
        private readonly ConnectionSide side;

        /// <summary>
        /// Used only when fetching the key exchange and host key algorithm lists.
        /// </summary>
        private readonly string profile;

        /// <summary>
        /// Versions and serialized KEXINIT payloads are kept in client/server order rather than
        /// local/remote order, and are passed to Start in that order.
        /// </summary>
        private byte[] clientVersion;

        private byte[] serverVersion;

        private byte[] serverKexInit;

        private byte[] clientKexInit;

        private SshCipher cipher;

        private CipherServer clientToServerEncryption;

        private CipherServer serverToClientEncryption;

        private MacAlgorithm clientToServerMac;

        private MacAlgorithm serverToClientMac;

        private string clientToServerCompression;

        private string serverToClientCompression;

        /// <summary>
        /// Assigned only during a first exchange, that is, while the session has no identifier;
        /// otherwise it keeps its existing value.
        /// </summary>
        private bool sendExtensionInfo;

        /// <summary>
        /// Starts as the constructor argument. On a first exchange Negotiate replaces it with
        /// whether both peers offered strict key exchange.
        /// </summary>
        private bool strictKeyExchange;

        private KeyExchangeMethod keyExchange;

        private HashingAlgorithm hashAlgorithm;

        /// <summary>
        /// Stays false until CompleteKeyExchange runs. HandleMessage uses it to accept key exchange
        /// messages before that point and NewKeys only after it. Nothing in this class resets it.
        /// </summary>
        private bool newKeysSent;

        /// <summary>
        /// Consumed by the first key exchange message that arrives after Negotiate.
        /// </summary>
        private bool ignoreGuessedPacket;

        /// <summary>
        /// Set in CompleteKeyExchange. It is invoked and then cleared when the peer's NewKeys
        /// arrives.
        /// </summary>
        private Action activateIncoming;

        /// <summary>
        /// Stays null until CompleteKeyExchange copies it from the key exchange method.
        /// </summary>
        private byte[] exchangeHash;

        public byte[] ExchangeHash {
            get {
                return exchangeHash;
            }
        }

        public bool StrictKeyExchange {
            get {
                return strictKeyExchange;
            }
        }

        public KeyExchange(IServerAlgorithms settings, ServerTransport session, ConnectionSide side, string profile, bool strictKeyExchange) {
            this.settings = settings;
            this.session = session;
            this.side = side;
            this.profile = profile;
            this.strictKeyExchange = strictKeyExchange;
        }

        public KexInitMessage CreateKexInit() {
            // Only the key exchange and host key lists depend on the profile. Ciphers, MACs and
            // compression are the same for every profile.
            string[] keyExchangeAlgorithms = this.settings.GetKeyExchangeAlgorithms(this.profile);
            string[] encryptionAlgorithms = this.settings.GetCipherAlgorithms();
            string[] macAlgorithms = this.settings.GetMacAlgorithms();
            string[] hostKeyAlgorithms = this.settings.GetHostIdentitiesAlgorithms(this.profile);
            string[] compressionAlgorithms = this.settings.GetCompressionAlgorithms();
            return new KexInitMessage(keyExchangeAlgorithms, encryptionAlgorithms, macAlgorithms, hostKeyAlgorithms, compressionAlgorithms);
        }

        public SshCipher Negotiate(byte[] localVersion, byte[] remoteVersion, KexInitMessage localInit, KexInitMessage remoteInit) {
            KexInitMessage clientInit;
            KexInitMessage serverInit;
            // On the Server side the remote version and KEXINIT belong to the client. On the other
            // side the local ones do.
            if (this.side == ConnectionSide.Server) {
                this.clientVersion = remoteVersion;
                this.serverVersion = localVersion;
                clientInit = remoteInit;
                serverInit = localInit;
            }
            else {
                this.clientVersion = localVersion;
                this.serverVersion = remoteVersion;
                clientInit = localInit;
                serverInit = remoteInit;
            }
            SshBuffer writer = new SshBuffer();
            // Both messages are serialized server first, and the resulting arrays are later handed
            // to Start.
            writer.WriteMessage(serverInit);
            this.serverKexInit = writer.ToArray();
            writer.Reset();
            writer.WriteMessage(clientInit);
            this.clientKexInit = writer.ToArray();
            writer.Reset();
            // A null SessionIdentifier means no exchange has set one yet, so extension info and
            // strict mode are decided only then. Later exchanges reuse the earlier decisions.
            if (this.session.SessionIdentifier == null) {
                this.sendExtensionInfo = serverInit.WantsExtInfo(clientInit);
                this.strictKeyExchange = serverInit.BothOfferStrictKeyExchange(clientInit);
            }
            // Every choice is made as serverInit against clientInit, whichever side runs this
            // code.
            string keyExchangeAlgorithm = serverInit.ChooseKeyExchange(clientInit);
            string hostKeyAlgorithm = serverInit.ChooseHostKey(clientInit);
            // If either name is missing, keyExchange is not created here, and the check further
            // down throws.
            if (hostKeyAlgorithm != null && keyExchangeAlgorithm != null) {
                this.keyExchange = this.session.CreateKeyExchangeMethod(keyExchangeAlgorithm, hostKeyAlgorithm);
            }
            string clientToServerCipherName = serverInit.ChooseCipherClientToServer(clientInit);
            string serverToClientCipherName = serverInit.ChooseCipherServerToClient(clientInit);
            string clientToServerMacName = serverInit.ChooseMacClientToServer(clientInit);
            string serverToClientMacName = serverInit.ChooseMacServerToClient(clientInit);
            // The second argument is true only for the direction this side sends: client-to-server
            // on the client side, and server-to-client on the Server side.
            this.clientToServerEncryption = this.settings.GetCipherServer(clientToServerCipherName, !(this.side == ConnectionSide.Server));
            this.serverToClientEncryption = this.settings.GetCipherServer(serverToClientCipherName, this.side == ConnectionSide.Server);
            // Ciphers that report IsAead need no separate MAC, so none is looked up for that
            // direction. The MAC checks below skip such ciphers for the same reason.
            this.clientToServerMac = this.clientToServerEncryption != null && this.clientToServerEncryption.IsAead ? null : this.settings.GetMac(clientToServerMacName);
            this.serverToClientMac = this.serverToClientEncryption != null && this.serverToClientEncryption.IsAead ? null : this.settings.GetMac(serverToClientMacName);
            this.clientToServerCompression = serverInit.ChooseCompressionClientToServer(clientInit);
            this.serverToClientCompression = serverInit.ChooseCompressionServerToClient(clientInit);
            // The objects are all looked up first and checked afterwards in a fixed order. The
            // first category with no match logs the client's list for that category and throws
            // KeyExchangeFailed.
            if (hostKeyAlgorithm == null) {
                this.session.Log(LogLevel.Debug, "Client supports server host key algorithms: {0}", string.Join(",", clientInit.HostKeyAlgorithms));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common host key algorithms.");
            }
            // This also fails when CreateKeyExchangeMethod returned null for a pair of names that
            // were both found.
            if (keyExchangeAlgorithm == null || this.keyExchange == null) {
                this.session.Log(LogLevel.Debug, "Client supports key exchange algorithms: {0}", string.Join(",", clientInit.KeyExchangeAlgorithms));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common key exchange algorithms.");
            }
            if (this.clientToServerEncryption == null) {
                this.session.Log(LogLevel.Debug, "Client supports client-to-server encryption algorithms: {0}", string.Join(",", clientInit.CiphersClientToServer));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common cipher algorithms.");
            }
            if (this.serverToClientEncryption == null) {
                this.session.Log(LogLevel.Debug, "Client supports server-to-client encryption algorithms: {0}", string.Join(",", clientInit.CiphersServerToClient));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common cipher algorithms.");
            }
            if (this.clientToServerMac == null && !this.clientToServerEncryption.IsAead) {
                this.session.Log(LogLevel.Debug, "Client supports client-to-server MAC algorithms: {0}", string.Join(",", clientInit.MacsClientToServer));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common MAC algorithms.");
            }
            if (this.serverToClientMac == null && !this.serverToClientEncryption.IsAead) {
                this.session.Log(LogLevel.Debug, "Client supports server-to-client MAC algorithms: {0}", string.Join(",", clientInit.MacsServerToClient));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common MAC algorithms.");
            }
            if (this.clientToServerCompression == null) {
                this.session.Log(LogLevel.Debug, "Client supports client-to-server compression algorithms: {0}", string.Join(",", clientInit.CompressionClientToServer));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common compression algorithms.");
            }
            if (this.serverToClientCompression == null) {
                this.session.Log(LogLevel.Debug, "Client supports server-to-client compression algorithms: {0}", string.Join(",", clientInit.CompressionServerToClient));
                throw new SshException(true, true, DisconnectReason.KeyExchangeFailed, "No common compression algorithms.");
            }
            // A guessed first packet counts as wrong when the two sides' first choices differ in
            // either the FirstKeyExchange list or the FirstHostKey list. It is then discarded only if the remote
            // side actually sent one.
            bool guessWrong = serverInit.FirstKeyExchange != clientInit.FirstKeyExchange || serverInit.FirstHostKey != clientInit.FirstHostKey;
            // This reads remoteInit rather than clientInit, because only a guess the peer sends
            // can arrive here. For example, if the two FirstKeyExchange values differ and the peer
            // set FirstKexPacketFollows, its next key exchange message is dropped.
            this.ignoreGuessedPacket = remoteInit.FirstKexPacketFollows & guessWrong;
            // The hash is looked up by the negotiated key exchange name. Unlike the checks above,
            // this failure is raised with a single leading false flag.
            this.hashAlgorithm = this.settings.GetHashingAlgorithm(keyExchangeAlgorithm);
            if (this.hashAlgorithm == null) {
                throw new SshException(false, DisconnectReason.KeyExchangeFailed, "Wrong key exchange algorithms.");
            }
            HashingAlgorithmId hashId;
            int firstSize;
            int secondSize;
            string groupName;
            SshKeyExchangeAlgorithm keyExchangeKind = SshCipher.GetKeyExchangeAlgorithm(keyExchangeAlgorithm, out hashId, out firstSize, out secondSize, out groupName);
            SshHostKeyAlgorithm hostKeyKind = SshCipher.GetHostKeyAlgorithm(hostKeyAlgorithm);
            // Server-to-client objects come before client-to-server ones. Any compression name
            // other than "none" counts as compression enabled.
            this.cipher = new SshCipher(this.serverToClientMac, this.clientToServerMac, this.serverToClientEncryption, this.clientToServerEncryption, keyExchangeKind, keyExchangeAlgorithm, hostKeyKind, hostKeyAlgorithm, this.serverToClientCompression != "none", this.clientToServerCompression != "none", this.strictKeyExchange);
            this.session.Log(LogLevel.Debug, "Performing key exchange using {0} with {1}.", keyExchangeAlgorithm, hostKeyAlgorithm);
            // The cipher objects inside the returned SshCipher receive their IVs and keys only
            // later, in CompleteKeyExchange.
            this.keyExchange.Start(this.hashAlgorithm, this.clientVersion, this.serverVersion, this.clientKexInit, this.serverKexInit);
            return this.cipher;
        }

        /// <summary>
        /// Runs once the key exchange method reports that it has no more messages to handle. The
        /// method's shared secret is encoded as an mpint before derivation. On a first exchange the
        /// new exchange hash also serves as the session identifier; later exchanges keep the
        /// existing identifier. Outgoing activation is attached to the NewKeys send, while incoming
        /// activation is stored until the peer's NewKeys arrives.
        /// </summary>
        private void CompleteKeyExchange() {
            KeyActivation activation = new KeyActivation();
            activation.owner = this;
            byte[] sharedSecret = SshEncoding.EncodeMpint(this.keyExchange.SharedSecret);
            this.exchangeHash = this.keyExchange.ExchangeHash;
            byte[] sessionId = this.session.SessionIdentifier;
            if (sessionId == null) {
                sessionId = this.exchangeHash;
            }
            KeyDerivation derivation = new KeyDerivation(new KeyExchangeSecret(this.hashAlgorithm.Algorithm, sharedSecret), this.exchangeHash, sessionId);
            // Letters A and B give IVs, C and D give cipher keys, and E and F give MAC keys. Each
            // is requested at the length reported by the object that receives it.
            this.clientToServerEncryption.SetIV(derivation.DeriveKey('A', this.clientToServerEncryption.IvLength));
            this.serverToClientEncryption.SetIV(derivation.DeriveKey('B', this.serverToClientEncryption.IvLength));
            this.clientToServerEncryption.SetKey(derivation.DeriveKey('C', this.clientToServerEncryption.KeyLength));
            this.serverToClientEncryption.SetKey(derivation.DeriveKey('D', this.serverToClientEncryption.KeyLength));
            // MAC keys are derived only when a MAC object exists, which is exactly when the cipher
            // lacks IsAead.
            if (!this.clientToServerEncryption.IsAead) {
                this.clientToServerMac.Key = derivation.DeriveKey('E', this.clientToServerMac.KeyLength);
            }
            if (!this.serverToClientEncryption.IsAead) {
                this.serverToClientMac.Key = derivation.DeriveKey('F', this.serverToClientMac.KeyLength);
            }
            // Maps the client/server directions onto outgoing and incoming for this side. On the
            // Server side, outgoing traffic is server-to-client.
            if (this.side == ConnectionSide.Server) {
                activation.outgoingCompression = this.serverToClientCompression;
                activation.incomingCompression = this.clientToServerCompression;
                activation.outgoingCipher = this.serverToClientEncryption;
                activation.incomingCipher = this.clientToServerEncryption;
                activation.outgoingMac = this.serverToClientMac;
                activation.incomingMac = this.clientToServerMac;
            }
            else {
                activation.outgoingCompression = this.clientToServerCompression;
                activation.incomingCompression = this.serverToClientCompression;
                activation.outgoingCipher = this.clientToServerEncryption;
                activation.incomingCipher = this.serverToClientEncryption;
                activation.outgoingMac = this.clientToServerMac;
                activation.incomingMac = this.serverToClientMac;
            }
            NewKeysMessage newKeys = new NewKeysMessage();
            // ActivateOutgoing is passed to Send together with the NewKeys message, not called
            // directly.
            this.session.Send(newKeys, new Action(activation.ActivateOutgoing));
            this.session.Log(LogLevel.Debug, "Cipher info: {0}", this.cipher);
            this.activateIncoming = new Action(activation.ActivateIncoming);
            // From here on, HandleMessage treats messages 30–49 as unexpected.
            this.newKeysSent = true;
        }

        /// <summary>
        /// Accepts NewKeys only after our own NewKeys was sent, and messages 30–49 only before
        /// that. Every other case falls through to the ProtocolError throw at the end, which sits
        /// outside the try block and so is not rewrapped. A second NewKeys finds activateIncoming
        /// null, and the resulting exception becomes KeyExchangeFailed.
        /// </summary>
        internal void HandleMessage(MessageType messageType, SshBuffer packet) {
            try {
                if (messageType == MessageType.NewKeys) {
                    if (this.newKeysSent) {
                        NewKeysMessage newKeys = new NewKeysMessage(packet);
                        this.activateIncoming();
                        this.activateIncoming = null;
                        return;
                    }
                }
                else if (!this.newKeysSent && (int)messageType >= 30 && (int)messageType <= 49) {
                    // The flagged guess is skipped exactly once, without reaching the key exchange
                    // method.
                    if (this.ignoreGuessedPacket) {
                        this.ignoreGuessedPacket = false;
                    }
                    else if (!this.keyExchange.HandleMessage(messageType, packet)) {
                        this.CompleteKeyExchange();
                    }
                    return;
                }
            }
            catch (SshException error) {
                throw new SshException(error);
            }
            catch (Exception error) {
                throw new SshException(false, DisconnectReason.KeyExchangeFailed, "Key exchange failed.", error);
            }
            throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
        }

        /// <summary>
        /// Holds the outgoing and incoming objects after CompleteKeyExchange maps client/server
        /// directions onto this side. owner gives access to the session, the settings and the
        /// negotiated flags.
        /// </summary>
        private sealed class KeyActivation {
            public CipherServer outgoingCipher;
            public KeyExchange owner;
            public MacAlgorithm outgoingMac;
            public string outgoingCompression;
            public CipherServer incomingCipher;
            public MacAlgorithm incomingMac;
            public string incomingCompression;
            public KeyActivation() {
            }
            /// <summary>
            /// The new encryptor is built on top of the session's current outbound protector. A
            /// compression level is fetched only when the outgoing compression is not "none".
            /// </summary>
            internal void ActivateOutgoing() {
                CipherServer cipher = this.outgoingCipher;
                PacketProtector channel = this.owner.session.OutboundProtector;
                MacAlgorithm mac = this.outgoingMac;
                PacketProtector outgoing = cipher.CreateEncryptor(channel, mac, (this.outgoingCompression == "none") ? default(int?) : this.owner.settings.GetCompressionLevel(this.outgoingCompression));
                // Under strict key exchange the packet state is reset through ResetSequence at each
                // activation.
                if (this.owner.strictKeyExchange) {
                    outgoing.ResetSequence();
                }
                outgoing.OnActivating();
                // The new protector is installed before extension info is sent, and OnActivated is
                // called only after that send.
                this.owner.session.SetOutboundProtector(outgoing);
                // Extension info is sent only by the Server side, and only when the first exchange
                // found that the client wants it.
                if (this.owner.sendExtensionInfo && this.owner.side == ConnectionSide.Server) {
                    string[] extensions = this.owner.settings.GetExtensions();
                    ExtInfoMessage extensionInfo = new ExtInfoMessage();
                    extensionInfo.SetExtensions(extensions);
                    this.owner.session.Send(extensionInfo, null);
                }
                outgoing.OnActivated();
            }
            internal void ActivateIncoming() {
                // Incoming decompression is only switched on or off here, while outgoing
                // compression also takes a setting from GetCompressionLevel.
                PacketProtector incoming = this.incomingCipher.CreateDecryptor(this.owner.session.InboundProtector, this.incomingMac, this.incomingCompression != "none");
                if (this.owner.strictKeyExchange) {
                    incoming.ResetSequence();
                }
                incoming.OnActivating();
                this.owner.session.SetInboundProtector(incoming);
            }
        }
    }
}
