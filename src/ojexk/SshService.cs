namespace ojexk {
    /// <summary>
    /// Base type for the service that runs once authentication is done (ssh-connection). The
    /// session feeds it packets through HandleMessage.
    /// </summary>
    internal abstract class SshService {
        public abstract string Name {get;}

        public abstract IChannelInfo[] GetChannels();

        protected internal abstract void Start(ServerTransport session);

        protected internal abstract void HandleMessage(MessageType messageType, SshBuffer packet, int count);

        protected internal abstract void Close();
    }
}
