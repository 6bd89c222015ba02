/*
 * Answers whether a handshake may move from one state to another for a given trigger. A static
 * table maps each pair of source state and trigger to the list of permitted target states.
 * IsTransitionAllowed looks up that pair and checks the target against the list, and any pair
 * missing from the table is refused. The public IsCompatible overloads reduce their arguments to a
 * TransitionEntry and call a shared delegate, which the instance constructor installs as a wrapper
 * around that lookup. The two private structs supply the value equality and hash codes that the
 * dictionary keys rely on.
 */
using System;
using System.Collections.Generic;
using Rebex.Utils.Functional;

internal class StateTransitions : IHandshakeValidator
{
    /// <summary>
    /// Keyed by (source state, trigger), with a value that lists every target state allowed for
    /// that pair. The static constructor builds it once, and it is only read afterwards.
    /// </summary>
    private static readonly Dictionary<TransitionKey, List<HandshakeMessageType>> Transitions;
    /// <summary>
    /// This delegate is shared by all instances but assigned in the instance constructor. Each new
    /// StateTransitions therefore replaces it, and every instance then uses the latest wrapper.
    /// </summary>
    private static Func<TransitionEntry, bool> isAllowed;

    /// <summary>
    /// FuncUtils.Memoize receives IsTransitionAllowed, and its result replaces the delegate, so
    /// every IsCompatible call goes through that wrapper.
    /// </summary>
    public StateTransitions()
    {
        isAllowed = new Func<TransitionEntry, bool>(IsTransitionAllowed);
        isAllowed = FuncUtils.Memoize<bool, TransitionEntry>(isAllowed);
    }

    static StateTransitions()
    {
        // Example: from ClientHello with trigger ProtocolVersionAlert, the targets are ServerHello
        // and ServerKeyExchange, so a move to ServerHello passes. The same move under
        // NoRenegotiation finds only ClientHello and ServerKeyExchange and fails. Every list
        // includes ServerKeyExchange or MessageHash. A list may repeat a type, as the
        // ServerHelloDone entry does with CertificateRequest, and Contains still answers the same.
        // Pairs not listed, such as Finished with HandshakeFailure, are refused. A second entry
        // with an existing key would make this initializer throw and fail the static constructor.
        Transitions = new Dictionary<TransitionKey, List<HandshakeMessageType>>
        {
            { new TransitionKey(HandshakeMessageType.ClientHello, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.ClientHello, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.ClientHello, AlertDescription2.ProtocolVersionAlert), new List<HandshakeMessageType> { HandshakeMessageType.ServerHello, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.ServerHello, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.ServerHello, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.ServerHello, AlertDescription2.BadRecordMac), new List<HandshakeMessageType> { HandshakeMessageType.ServerHello, HandshakeMessageType.HelloVerifyRequest, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.HelloVerifyRequest, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.HelloVerifyRequest, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.HelloVerifyRequest, AlertDescription2.DecompressionFailure), new List<HandshakeMessageType> { HandshakeMessageType.EndOfEarlyData, HandshakeMessageType.NewSessionTicket, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.EndOfEarlyData, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.EndOfEarlyData, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.EndOfEarlyData, AlertDescription2.BadCertificate), new List<HandshakeMessageType> { HandshakeMessageType.HelloRetryRequest, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.EndOfEarlyData, AlertDescription2.HandshakeFailure), new List<HandshakeMessageType> { HandshakeMessageType.EncryptedExtensions, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.HelloRetryRequest, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.HelloRetryRequest, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.HelloRetryRequest, AlertDescription2.HandshakeFailure), new List<HandshakeMessageType> { HandshakeMessageType.EncryptedExtensions, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.EncryptedExtensions, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.EncryptedExtensions, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.EncryptedExtensions, AlertDescription2.UnsupportedCertificate), new List<HandshakeMessageType> { HandshakeMessageType.NewSessionTicket, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.NewSessionTicket, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.NewSessionTicket, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.NewSessionTicket, AlertDescription2.CertificateRevoked), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.Certificate, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.Certificate, AlertDescription2.DecryptionFailed), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.Certificate, AlertDescription2.CertificateExpired), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.Certificate, AlertDescription2.BadCertificate), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.Certificate, AlertDescription2.UnsupportedExtension), new List<HandshakeMessageType> { HandshakeMessageType.Certificate, HandshakeMessageType.ServerKeyExchange } },
            { new TransitionKey(HandshakeMessageType.CertificateRequest, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateRequest, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateRequest, AlertDescription2.UnexpectedMessage), new List<HandshakeMessageType> { HandshakeMessageType.ServerHelloDone, HandshakeMessageType.CertificateRequest, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateRequest, AlertDescription2.InappropriateFallback), new List<HandshakeMessageType> { HandshakeMessageType.CertificateRequest, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.ServerHelloDone, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateRequest, HandshakeMessageType.CertificateVerify, HandshakeMessageType.CertificateRequest, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateVerify, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateVerify, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateVerify, AlertDescription2.UserCanceled), new List<HandshakeMessageType> { HandshakeMessageType.Finished, HandshakeMessageType.ClientKeyExchange, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.ClientKeyExchange, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.ClientKeyExchange, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.ClientKeyExchange, AlertDescription2.RecordOverflow), new List<HandshakeMessageType> { HandshakeMessageType.Finished, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.Finished, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateUrl, HandshakeMessageType.CertificateStatus, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateStatus, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateStatus, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateStatus, AlertDescription2.HandshakeFailure), new List<HandshakeMessageType> { HandshakeMessageType.CertificateUrl, HandshakeMessageType.SupplementalData, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.SupplementalData, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.SupplementalData, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.SupplementalData, AlertDescription2.UnsupportedCertificate), new List<HandshakeMessageType> { HandshakeMessageType.CertificateUrl, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateUrl, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.CertificateUrl, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.CertificateUrl, AlertDescription2.CertificateRevoked), new List<HandshakeMessageType> { HandshakeMessageType.KeyUpdate, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.KeyUpdate, AlertDescription2.NoRenegotiation), new List<HandshakeMessageType> { HandshakeMessageType.KeyUpdate, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.KeyUpdate, AlertDescription2.CertificateExpired), new List<HandshakeMessageType> { HandshakeMessageType.KeyUpdate, HandshakeMessageType.MessageHash } },
            { new TransitionKey(HandshakeMessageType.KeyUpdate, AlertDescription2.UnsupportedExtension), new List<HandshakeMessageType> { HandshakeMessageType.KeyUpdate, HandshakeMessageType.MessageHash } },
        };
    }

    /// <summary>
    /// Packs the three values into a TransitionEntry and runs it through the shared delegate; every
    /// overload ends up on this path.
    /// </summary>
    public bool IsCompatible(HandshakeMessageType oldState, HandshakeMessageType newState, AlertDescription2 trigger)
    {
        TransitionEntry entry = new TransitionEntry(oldState, newState, trigger);
        return isAllowed(entry);
    }

    /// <summary>
    /// Reduces both states to their MessageType before the check, rejecting null states here rather
    /// than in the lookup.
    /// </summary>
    public bool IsCompatible(IHandshakeMessage oldState, IHandshakeMessage newState, AlertDescription2 trigger)
    {
        if (oldState == null)
        {
            throw new ArgumentNullException("oldState");
        }
        if (newState == null)
        {
            throw new ArgumentNullException("newState");
        }
        return IsCompatible(oldState.MessageType, newState.MessageType, trigger);
    }

    /// <summary>
    /// Uses the message header's Type as the trigger; the overload called here performs the null
    /// checks on the two states.
    /// </summary>
    public bool IsCompatible(IHandshakeMessage oldState, IHandshakeMessage newState, HandshakeMessage2 handshakeMessageBase)
    {
        if (handshakeMessageBase == null)
        {
            throw new ArgumentNullException("handshakeMessageBase");
        }
        return IsCompatible(oldState, newState, handshakeMessageBase.Header.Type);
    }

    /// <summary>
    /// Looks up the list for (FromState, Trigger) and checks ToState against it; a missing pair
    /// returns false rather than throwing. Example: (CertificateUrl to KeyUpdate,
    /// CertificateRevoked) finds {KeyUpdate, MessageHash} and returns true.
    /// </summary>
    private static bool IsTransitionAllowed(TransitionEntry entry)
    {
        List<HandshakeMessageType> allowed;
        if (Transitions.TryGetValue(new TransitionKey(entry.FromState, entry.Trigger), out allowed))
        {
            return allowed.Contains(entry.ToState);
        }
        return false;
    }

    /// <summary>
    /// Dictionary key for the table: equality compares state and trigger, and the hash mixes both.
    /// </summary>
    private struct TransitionKey : IEquatable<TransitionKey>
    {
        [Persisted]
        private AlertDescription2 trigger;
        [Persisted]
        private HandshakeMessageType state;

        public TransitionKey(HandshakeMessageType state, AlertDescription2 trigger)
        {
            this.state = state;
            this.trigger = trigger;
        }

        public HandshakeMessageType State
        {
            get { return state; }
        }

        public AlertDescription2 Trigger
        {
            get { return trigger; }
        }

        public bool Equals(TransitionKey other)
        {
            return State == other.State && Trigger == other.Trigger;
        }

        /// <summary>
        /// Returns false for null or for a boxed value of any other type, and otherwise compares
        /// the fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((TransitionKey)obj);
        }

        /// <summary>
        /// Multiplication binds tighter than XOR, so this computes (State * 397) ^ (low byte of
        /// Trigger). Example with State 2 and Trigger 10: 2 * 397 = 794, and 794 ^ 10 = 784. The
        /// byte cast keeps only Trigger's low eight bits, so triggers that differ only above those
        /// bits hash alike but still differ under Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)State * 397 ^ (byte)Trigger;
        }
    }

    /// <summary>
    /// Argument of the wrapped check. All three fields take part in equality and hashing, so two
    /// calls with the same states and trigger produce equal entries.
    /// </summary>
    private struct TransitionEntry : IEquatable<TransitionEntry>
    {
        [Persisted]
        private HandshakeMessageType fromState;
        [Persisted]
        private HandshakeMessageType toState;
        [Persisted]
        private AlertDescription2 trigger;

        public TransitionEntry(HandshakeMessageType fromState, HandshakeMessageType toState, AlertDescription2 trigger)
        {
            this.fromState = fromState;
            this.toState = toState;
            this.trigger = trigger;
        }

        public HandshakeMessageType FromState
        {
            get { return fromState; }
        }

        public HandshakeMessageType ToState
        {
            get { return toState; }
        }

        public AlertDescription2 Trigger
        {
            get { return trigger; }
        }

        public bool Equals(TransitionEntry other)
        {
            return FromState == other.FromState && ToState == other.ToState && Trigger == other.Trigger;
        }

        /// <summary>
        /// Accepts only a boxed TransitionEntry; anything else, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj is TransitionEntry)
            {
                return Equals((TransitionEntry)obj);
            }
            return false;
        }

        /// <summary>
        /// Folds the fields in order as ((FromState * 397) ^ ToState) * 397 ^ (low byte of
        /// Trigger). Example with 1, 2 and 3: 397 ^ 2 = 399, 399 * 397 = 158403, and 158403 ^ 3 =
        /// 158400. Under C#'s default unchecked context, large products wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            return ((int)FromState * 397 ^ (int)ToState) * 397 ^ (byte)Trigger;
        }
    }
}
