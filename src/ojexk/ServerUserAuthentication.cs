/*
 * Carries out server-side SSH user authentication for one session. Each authentication request
 * picks an authenticator from the callbacks for its user and service pair, and handles one of the
 * password, keyboard-interactive, GSS-API with MIC, public key or none methods. A method counts
 * only while it is still in that authenticator's list. Keyboard-interactive and GSS-API span
 * several messages, so their exchanges live in fields until they finish, fail or the user or
 * service changes. HandleMessage returns true while authentication continues and false once a
 * success message has been sent, after which GetResult builds the requested service. Failed
 * attempts are counted, and the session is dropped once the allowance runs out.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers;
using Rebex.Security.Cryptography;
using Rebex.Security.Authentication;
using Rebex.Security.Certificates;
namespace ojexk
{
    internal class ServerUserAuthentication : UserAuthentication
    {
        private readonly SshTransport session;
        private readonly ISshServerCallbacks authenticatorFactory;
        private readonly ISspiProvider sspiProvider;
        /// <summary>
        /// Created for the current user and service pair and replaced whenever either changes.
        /// </summary>
        private IUserAuthenticationServer authenticator;
        private string userName;
        private string serviceName;
        /// <summary>
        /// Methods still open to the client. It starts as the authenticator's list, and each method
        /// that succeeds, even partly, is removed.
        /// </summary>
        private IList<string> remainingMethods;
        /// <summary>
        /// Set only on full success; GetResult needs it.
        /// </summary>
        private IChannelProvider authenticatedUser;
        /// <summary>
        /// The keyboard-interactive exchange in progress, or null. While set, info-response packets
        /// are routed to it.
        /// </summary>
        private IKeyboardInteractive keyboardInteractive;
        private SspiAuthentication gssapi;
        /// <summary>
        /// Becomes true when the GSS-API context reports the token exchange finished. Only then is
        /// a MIC accepted, and no further tokens are.
        /// </summary>
        private bool gssapiComplete;
        /// <summary>
        /// Failures left before disconnect. A session limit of zero or less means 32767.
        /// </summary>
        private int attemptsLeft;
        /// <summary>
        /// Makes sure the banner goes out at most once, before the first reply to any request.
        /// </summary>
        private bool bannerSent;
        private string banner;
        /// <summary>
        /// Drops carriage returns, trims, and ends the text with a newline. "Welcome\r\n" becomes
        /// "Welcome\n", and an empty or whitespace-only text turns the banner off.
        /// </summary>
        public void SetBanner(string text)
        {
            if (text != null)
            {
                text = text.Replace("\r", "").Trim();
            }
            if (string.IsNullOrEmpty(text))
            {
                banner = null;
                return;
            }
            banner = text + "\n";
        }
        /// <summary>
        /// Valid only after full success. It then creates the service named in the last request for
        /// the authenticated user.
        /// </summary>
        public override SshService GetResult()
        {
            if (authenticatedUser == null)
            {
                throw new SshException(true, DisconnectReason.ByApplication, "Not authenticated yet.");
            }
            return session.CreateService(serviceName, authenticatedUser);
        }
        public override string UserName
        {
            get
            {
                return userName;
            }
        }
        public ServerUserAuthentication(SshTransport session, ISshServerCallbacks authenticatorFactory, ISspiProvider sspiProvider)
        {
            this.session = session;
            this.authenticatorFactory = authenticatorFactory;
            this.sspiProvider = sspiProvider;
            attemptsLeft = session.MaxAuthenticationAttempts;
            if (attemptsLeft <= 0)
            {
                attemptsLeft = 32767;
            }
        }
        /// <summary>
        /// Returns true while authentication goes on and false once success has been sent. Any
        /// packet type not handled below throws a protocol error.
        /// </summary>
        public override bool HandleMessage(MessageType messageType, SshBuffer reader)
        {
            switch (messageType)
            {
                case MessageType.UserAuthRequest:
                    UserAuthRequestMessage request = new UserAuthRequestMessage(reader);
                    return ProcessRequest(request);
                // One packet type serves both keyboard-interactive responses and GSS-API tokens,
                // so it is routed to whichever exchange is active, with keyboard-interactive
                // checked first. With neither active, it is a protocol error.
                case MessageType.UserAuthInfoResponse:
                    if (keyboardInteractive != null)
                    {
                        UserAuthInfoResponseMessage response = new UserAuthInfoResponseMessage(reader);
                        return ProcessInfoResponse(response);
                    }
                    if (gssapi != null)
                    {
                        GssApiTokenMessage token = new GssApiTokenMessage(reader);
                        return ProcessGssapiToken(token);
                    }
                    break;
                case MessageType.UserAuthGssApiMic:
                    {
                        GssApiMicMessage mic = new GssApiMicMessage(reader);
                        return ProcessGssapiMic(mic);
                    }
                case MessageType.UserAuthGssApiExchangeComplete:
                    // Exchange-complete needs no action here; the MIC or the next request drives
                    // what follows.
                    return true;
            }
            throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet.");
        }
        /// <summary>
        /// Handles one authentication request and returns true to continue or false after sending
        /// success.
        /// </summary>
        private bool ProcessRequest(UserAuthRequestMessage request)
        {
            EndPoint remoteEndPoint = session.SocketChannel.RemoteEndPoint;
            // A new user or service name restarts authentication. It gets a new authenticator,
            // drops any half-done keyboard-interactive or GSS-API exchange, and reloads the method
            // list. The attempt counter carries over.
            if (userName != request.UserName || serviceName != request.ServiceName)
            {
                authenticator = authenticatorFactory.CreateAuthenticationServer(session, remoteEndPoint, request.ServiceName, request.UserName);
                if (authenticator == null)
                {
                    throw new SshException(true, DisconnectReason.ByApplication, "Authentication is not possible.");
                }
                userName = request.UserName;
                serviceName = request.ServiceName;
                if (keyboardInteractive != null)
                {
                    keyboardInteractive.Reset();
                    keyboardInteractive = null;
                }
                if (gssapi != null)
                {
                    gssapi.Dispose();
                    gssapi = null;
                }
                session.Log(LogLevel.Debug, "Starting authentication as '{0}' for '{1}'.", userName, serviceName);
                remainingMethods = authenticator.GetMethods();
            }
            // The service check runs on every request, not only when the pair changes.
            if (!authenticator.IsServiceSupported())
            {
                throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Unsupported service.");
            }
            UserAuthBannerMessage bannerMessage;
            if (!bannerSent)
            {
                if (banner != null)
                {
                    bannerMessage = new UserAuthBannerMessage(banner);
                    session.Send(bannerMessage, null);
                }
                bannerSent = true;
            }
            string method = request.Method;
            // A method not in the remaining list becomes "", which lands in the default case and
            // sends a plain failure without counting an attempt.
            if (method != null && !remainingMethods.Contains(method))
            {
                method = "";
            }
            switch (method)
            {
                // With a new password, the old one must first be changed successfully, and the new
                // one is then used to log in. A failed change counts as an attempt.
                case Password:
                    {
                        string password = request.Password;
                        if (request.NewPassword != null)
                        {
                            string newPassword = request.NewPassword;
                            if (!authenticator.ChangePassword(password, newPassword))
                            {
                                ReportFailedAttempt();
                                return true;
                            }
                            session.Log(LogLevel.Debug, "Password changed for '{0}'.", userName);
                            password = newPassword;
                        }
                        AuthenticationResult result = authenticator.AuthenticatePassword(password);
                        if (result == null)
                        {
                            session.Log(LogLevel.Debug, "Invalid password for '{0}'.", userName);
                            ReportFailedAttempt();
                            return true;
                        }
                        // Even a partial success removes the method. The partial-success failure
                        // then lists the result's own remaining methods rather than this field.
                        remainingMethods.Remove(Password);
                        if (result.IsPartial)
                        {
                            session.Log(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
                            session.Send(new UserAuthFailureMessage(true, result.RemainingMethods), null);
                            return true;
                        }
                        authenticatedUser = result.Provider;
                        session.Send(new UserAuthSuccessMessage(), null);
                        return false;
                    }
                // A second keyboard-interactive request while one is running counts as a failed
                // attempt and leaves the running exchange in place.
                case KeyboardInteractive:
                    if (keyboardInteractive != null)
                    {
                        ReportFailedAttempt();
                        return true;
                    }
                    // An authenticator without its own keyboard-interactive handler gets a single
                    // password prompt, possibly followed by a verification code.
                    keyboardInteractive = authenticator.CreateKeyboardInteractive();
                    if (keyboardInteractive == null)
                    {
                        keyboardInteractive = new PasswordPrompt(authenticator, serviceName, userName);
                    }
                    SendInfoRequest();
                    return true;
                // Only one GSS-API context at a time; a repeated request counts as a failed
                // attempt. The response tells the client which of its offered mechanisms the
                // authenticator picked.
                case GssapiWithMic:
                    {
                        if (gssapi != null)
                        {
                            ReportFailedAttempt();
                            return true;
                        }
                        ObjectIdentifier mechanism;
                        gssapi = authenticator.CreateGssapiContext(request.Mechanisms, out mechanism);
                        // A new exchange starts incomplete, whatever an earlier one reached.
                        gssapiComplete = false;
                        if (gssapi == null)
                        {
                            ReportFailedAttempt();
                            return true;
                        }
                        session.Send(new GssApiResponseMessage(mechanism), null);
                        return true;
                    }
                // Handles both the key query (no signature) and the signed login with the same key
                // checks.
                case PublicKey:
                    {
                        SshHostKeyAlgorithm algorithm = SshPublicKey.GetKeyAlgorithm(request.KeyAlgorithm);
                        bool supported;
                        // RSA, DSA and certificates are always accepted. Each elliptic-curve and
                        // EdDSA algorithm is accepted only if the platform reports support for its
                        // curve. An unsupported algorithm gets a plain failure and counts no
                        // attempt.
                        switch (algorithm)
                        {
                            case SshHostKeyAlgorithm.RSA:
                            case SshHostKeyAlgorithm.DSA:
                            case SshHostKeyAlgorithm.Certificate:
                                supported = true;
                                break;
                            case SshHostKeyAlgorithm.ECDsaNistP256:
                                supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0);
                                break;
                            case SshHostKeyAlgorithm.ECDsaNistP384:
                                supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0);
                                break;
                            case SshHostKeyAlgorithm.ECDsaNistP521:
                                supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0);
                                break;
                            case SshHostKeyAlgorithm.ECDsaSecp256k1:
                                supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.10", 0);
                                break;
                            case SshHostKeyAlgorithm.ED25519:
                                supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0);
                                break;
                            default:
                                supported = false;
                                break;
                        }
                        if (!supported)
                        {
                            SendFailure();
                            return true;
                        }
                        byte[] keyBlob = request.KeyBlob;
                        SshPublicKey key;
                        // A certificate blob must yield a key with a certificate, and a plain blob
                        // must hold the same algorithm the client named; otherwise the session is
                        // dropped with a protocol error.
                        if (algorithm == SshHostKeyAlgorithm.Certificate)
                        {
                            key = SshPublicKey.FromCertificateBlob(keyBlob, request.KeyAlgorithm);
                            if ((key != null ? key.GetCertificate() : null) == null)
                            {
                                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected key algorithm.");
                            }
                        }
                        else
                        {
                            key = new SshPublicKey(keyBlob);
                            if (key.KeyAlgorithm != algorithm)
                            {
                                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected key algorithm.");
                            }
                        }
                        byte[] signature = request.Signature;
                        // Without a signature the client is only asking whether this key would be
                        // accepted. An acceptable key gets PK_OK with the algorithm and blob
                        // echoed back, and no attempt is counted either way.
                        if (signature == null)
                        {
                            if (!authenticator.QueryPublicKey(key))
                            {
                                SendFailure();
                                return true;
                            }
                            session.Send(new UserAuthPkOkMessage(request.KeyAlgorithm, keyBlob), null);
                            return true;
                        }
                        // Rebuilds the data the client signed: session id, request type, user,
                        // service, method, the true flag marking a signed request, algorithm name
                        // and key blob, in this order. The signature is checked against exactly
                        // these bytes.
                        SshBuffer writer = new SshBuffer();
                        writer.WriteByteString(session.SessionIdentifier);
                        writer.WriteByte((byte)MessageType.UserAuthRequest);
                        writer.WriteString(userName);
                        writer.WriteString(serviceName);
                        writer.WriteString(request.Method);
                        writer.WriteBoolean(true);
                        writer.WriteString(request.KeyAlgorithm);
                        writer.WriteByteString(keyBlob);
                        byte[] signedData = writer.ToArray();
                        AuthenticationResult result = authenticator.AuthenticatePublicKey(key, signedData, signature, request.KeyAlgorithm);
                        if (result == null)
                        {
                            session.Log(LogLevel.Debug, "Unable to authenticate '{0}' using a private key.", userName);
                            ReportFailedAttempt();
                            return true;
                        }
                        remainingMethods.Remove(PublicKey);
                        if (result.IsPartial)
                        {
                            session.Log(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
                            session.Send(new UserAuthFailureMessage(true, result.RemainingMethods), null);
                            return true;
                        }
                        authenticatedUser = result.Provider;
                        session.Send(new UserAuthSuccessMessage(), null);
                        return false;
                    }
                // Succeeds at once if the authenticator hands out a provider without credentials;
                // otherwise it sends a plain failure that counts no attempt.
                case None:
                    authenticatedUser = authenticator.GetChannelProvider();
                    if (authenticatedUser == null)
                    {
                        SendFailure();
                        return true;
                    }
                    session.Send(new UserAuthSuccessMessage(), null);
                    return false;
                // A request with no method counts as a failed attempt.
                case null:
                    ReportFailedAttempt();
                    return true;
                default:
                    SendFailure();
                    return true;
            }
        }
        /// <summary>
        /// Lists this object's remaining methods and does not flag a partial success.
        /// </summary>
        private void SendFailure()
        {
            session.Send(new UserAuthFailureMessage(false, remainingMethods), null);
        }
        /// <summary>
        /// With a limit of 3, the first and second failures send a failure message (2, then 1
        /// left). The third throws and disconnects without sending one.
        /// </summary>
        private void ReportFailedAttempt()
        {
            attemptsLeft--;
            if (attemptsLeft <= 0)
            {
                throw new SshException(true, true, DisconnectReason.ByApplication, "Too many authentication attempts.");
            }
            SendFailure();
        }
        /// <summary>
        /// Feeds one client token to the context, which reports whether the exchange is finished. A
        /// reply token is sent only when the context produced one.
        /// </summary>
        private bool ProcessGssapiToken(GssApiTokenMessage token)
        {
            if (gssapi == null || gssapiComplete)
            {
                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet.");
            }
            byte[] input = token.Token;
            byte[] output = gssapi.GetNextMessage(input, out gssapiComplete);
            if (output.Length != 0L)
            {
                session.Send(new GssApiTokenMessage(output), null);
            }
            return true;
        }
        /// <summary>
        /// Checks the client's MIC over the session id, request type, user, the fixed service name
        /// "ssh-connection" and the method name. Then it authenticates with the context handle.
        /// </summary>
        private bool ProcessGssapiMic(GssApiMicMessage mic)
        {
            if (gssapi == null || !gssapiComplete)
            {
                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet.");
            }
            SshBuffer writer = new SshBuffer();
            writer.WriteByteString(session.SessionIdentifier);
            writer.WriteByte((byte)MessageType.UserAuthRequest);
            writer.WriteString(userName);
            writer.WriteString("ssh-connection");
            writer.WriteString(GssapiWithMic);
            bool valid = gssapi.VerifySignature(mic.Mic, writer.ToArray());
            // Every outcome after the signature check, including an exception from the
            // authenticator, disposes the context. The client must send a new GSS-API request to
            // try again.
            try
            {
                if (!valid)
                {
                    SendFailure();
                    return true;
                }
                AuthenticationResult result = authenticator.AuthenticateGssapi(gssapi.GetContextHandle());
                if (result == null)
                {
                    session.Log(LogLevel.Debug, "Unable to authenticate '{0}' using GSS-API.", userName);
                    ReportFailedAttempt();
                    return true;
                }
                remainingMethods.Remove(GssapiWithMic);
                if (result.IsPartial)
                {
                    session.Log(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
                    session.Send(new UserAuthFailureMessage(true, result.RemainingMethods), null);
                    return true;
                }
                authenticatedUser = result.Provider;
                session.Send(new UserAuthSuccessMessage(), null);
                return false;
            }
            finally
            {
                gssapi.Dispose();
                gssapi = null;
            }
        }
        /// <summary>
        /// Rejected responses end the exchange and count an attempt. A null result means more
        /// prompts are needed, as in a verification-code step, so the next info request goes out. A
        /// result ends in partial or full success.
        /// </summary>
        private bool ProcessInfoResponse(UserAuthInfoResponseMessage response)
        {
            if (!keyboardInteractive.ProcessResponses(response.Responses))
            {
                session.Log(LogLevel.Debug, "Response from '{0}' not accepted.", userName);
                keyboardInteractive = null;
                ReportFailedAttempt();
            }
            else
            {
                AuthenticationResult result = keyboardInteractive.GetResult();
                if (result == null)
                {
                    SendInfoRequest();
                }
                else
                {
                    remainingMethods.Remove(KeyboardInteractive);
                    if (result.IsPartial)
                    {
                        // The finished exchange is closed, so later tokens are not routed to it.
                        keyboardInteractive = null;
                        session.Log(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
                        session.Send(new UserAuthFailureMessage(true, result.RemainingMethods), null);
                    }
                    else
                    {
                        authenticatedUser = result.Provider;
                        session.Send(new UserAuthSuccessMessage(), null);
                        return false;
                    }
                }
            }
            return true;
        }
        private void SendInfoRequest()
        {
            string name;
            string instruction;
            string[] prompts;
            bool[] echo;
            keyboardInteractive.GetPrompts(out name, out instruction, out prompts, out echo);
            session.Send(new UserAuthInfoRequestMessage(name, instruction, prompts, echo), null);
        }
        /// <summary>
        /// Default keyboard-interactive exchange. The first round asks for a password. If that
        /// succeeds for a FileServerUser that has an MFA provider, further rounds ask for a code
        /// until the provider accepts or rejects it.
        /// </summary>
        private class PasswordPrompt : IKeyboardInteractive
        {
            private readonly IUserAuthenticationServer authenticator;
            private readonly string serviceName;
            private readonly string userName;
            private bool prompted;
            private AuthenticationResult result;
            private Func<string, bool?> codeVerifier;
            private IDictionary<string, object> codeOptions;
            public PasswordPrompt(IUserAuthenticationServer authenticator, string serviceName, string userName)
            {
                this.authenticator = authenticator;
                this.serviceName = serviceName;
                this.userName = userName;
            }
            /// <summary>
            /// In the code phase, name, instruction, prompt and echo come from the provider's
            /// options, with fixed defaults where an option is missing. In the password phase, the
            /// first call asks for a password with echo off, and later calls return nulls.
            /// </summary>
            void IKeyboardInteractive.GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo)
            {
                if (codeVerifier != null)
                {
                    name = GetOption("name") as string ?? "";
                    instruction = GetOption("instruction") as string ?? "Verification code:";
                    prompts = new string[] { GetOption("prompt") as string ?? "Enter code:" };
                    object echoOption = GetOption("echo");
                    // Echo is on only when the option is a boxed true. A missing or non-bool value
                    // means off.
                    echo = new bool[] { echoOption is bool && (bool)echoOption };
                }
                else
                {
                    if (prompted)
                    {
                        name = null;
                        instruction = null;
                        prompts = null;
                        echo = null;
                    }
                    else
                    {
                        prompted = true;
                        name = "";
                        instruction = "";
                        prompts = new string[] { "Password: " };
                        echo = new bool[1];
                    }
                }
            }
            private object GetOption(string key)
            {
                object value;
                if (codeOptions == null || !codeOptions.TryGetValue(key, out value))
                {
                    value = null;
                }
                return value;
            }
            /// <summary>
            /// Stays null while a code is pending, so ProcessInfoResponse sends another info
            /// request (now the code prompt) instead of finishing.
            /// </summary>
            AuthenticationResult IKeyboardInteractive.GetResult()
            {
                if (codeVerifier != null)
                {
                    return null;
                }
                return result;
            }
            /// <summary>
            /// Returns false to make the caller end the exchange and count an attempt, and true to
            /// keep going.
            /// </summary>
            bool IKeyboardInteractive.ProcessResponses(string[] responses)
            {
                if (codeVerifier != null)
                {
                    if (responses.Length != 1)
                    {
                        return false;
                    }
                    string code = responses[0];
                    bool? verified = codeVerifier(code);
                    bool? current = verified;
                    bool expected = true;
                    // An accepted code clears the verifier, so GetResult now returns the password
                    // result and the login finishes.
                    if (current.GetValueOrDefault() == expected & current.HasValue)
                    {
                        codeVerifier = null;
                        return true;
                    }
                    current = verified;
                    expected = false;
                    // A rejected code discards the password result as well.
                    if (current.GetValueOrDefault() == expected & current.HasValue)
                    {
                        result = null;
                        codeVerifier = null;
                        return false;
                    }
                    // A null verdict keeps the verifier, so the code is asked for again.
                    return true;
                }
                // The password phase takes exactly one response and only one successful password.
                // A second answer after success is rejected.
                if (responses.Length != 1 || result != null)
                {
                    return false;
                }
                string password = responses[0];
                result = authenticator.AuthenticatePassword(password);
                if (result != null)
                {
                    IChannelProvider user = result.Provider;
                    if (user != null)
                    {
                        // A code phase is set up only for a FileServerUser whose provider returns
                        // a verifier. The options go with it for building the prompts.
                        FileServerUser fileServerUser = user.GetUser() as FileServerUser;
                        if (fileServerUser != null)
                        {
                            IDictionary<string, object> options;
                            Func<string, bool?> verifier = fileServerUser.GetMfaProvider(out options);
                            if (verifier != null)
                            {
                                codeVerifier = verifier;
                                codeOptions = options;
                            }
                        }
                    }
                }
                return result != null;
            }
            /// <summary>
            /// Clears the password result and any code phase. The prompted flag is left as it is.
            /// </summary>
            void IKeyboardInteractive.Reset()
            {
                result = null;
                codeVerifier = null;
                codeOptions = null;
            }
        }
    }
}
