namespace ojexk {
    /// <summary>
    /// Base type for a key exchange method that is driven by the session and fed packets through
    /// muekn.
    /// </summary>
    internal abstract class wmuya {
        public abstract string wejhy {get;}

        public abstract lnied[] jummn();

        protected internal abstract void rbite(ServerTransport session);

        protected internal abstract void muekn(MessageType messageType, SshBuffer packet, int count);

        protected internal abstract void zthfv();
    }
}
