/*
 * Keeps a process-wide, lock-guarded table of resumable TLS sessions keyed by string, plus
 * per-session usage counters read by the expiry sweep. A caller can first reserve a key with a
 * placeholder session (no id, no master secret), then replace it via AddSession; GetSession treats
 * placeholders as absent. RemoveExpiredSessions prunes entries by idle time, total age and ticket
 * expiry, and throttles itself by time and table size. All time values are Environment.TickCount
 * milliseconds compared by subtraction.
 */
using System;
using System.Collections;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
    public class TlsSession
    {
        private readonly Optional<PskSessionTicket> _pskSessionTicket;
        private string _id;
        private int _lastUsed;
        private int _firstUsed;
        private byte[] _ID;
        private byte[] _masterSecret;
        private CertificateChain _clientCertificateChain;
        private CertificateChain _serverCertificateChain;
        private int _useCount;
        // internal
        internal string SessionId => _id;
        internal int LastUsedTime => _lastUsed;
        internal int FirstUsedTime => _firstUsed;

        public override string ToString() => _id;

        /// <summary>
        /// Records a resumption: the count stops at int.MaxValue instead of wrapping negative, and
        /// the idle clock restarts.
        /// </summary>
        internal void MarkUsed()
        {
            if (_useCount < int.MaxValue)
            {
                _useCount++;
            }
            _lastUsed = Environment.TickCount;
        }

        #region cache

        /// <summary>
        /// Holds TlsSession values only, which is why the expiry sweep casts each entry without
        /// checking.
        /// </summary>
        private static Hashtable _cache = new Hashtable();
        private static int _lastRemoved = Environment.TickCount;

        internal static object CacheLock => _cache.SyncRoot;

        internal static bool ContainsSession(string key)
        {
            lock (CacheLock)
            {
                return _cache.ContainsKey(key);
            }
        }

        /// <summary>
        /// A key may be overwritten only while it is empty or holds a placeholder (null SessionId);
        /// a stored real session causes an ArgumentException.
        /// </summary>
        internal static void AddSession(string key, TlsSession session)
        {
            lock (CacheLock)
            {
                if (_cache[key] is TlsSession tlsSession && tlsSession.SessionId != null)
                {
                    throw new ArgumentException("This session was already added into session cache.");
                }
                _cache[key] = session;
            }
        }

        internal static void ReserveSession(string key)
        {
            lock (CacheLock)
            {
                // Hashtable.Add throws on a duplicate key, so a key can be reserved only while it
                // is absent.
                _cache.Add(key, new TlsSession((string)null, (byte[])null, (byte[])null, (CertificateChain)null, (CertificateChain)null));
            }
        }

        /// <summary>
        /// Returns null both for unknown keys and for reserved placeholders, since those have no
        /// master secret; a hit counts as a use.
        /// </summary>
        internal static TlsSession GetSession(string key)
        {
            TlsSession tlsSession;
            lock (CacheLock)
            {
                tlsSession = (_cache[key] as TlsSession);
            }
            if (tlsSession != null && tlsSession._masterSecret != null)
            {
                tlsSession.MarkUsed();
            }
            else
            {
                tlsSession = null;
            }
            return tlsSession;
        }

        /// <summary>
        /// Produces unpadded Base64, e.g. a 32-byte id becomes 44 characters with one trailing '='
        /// that is trimmed, leaving 43; null or empty input yields null.
        /// </summary>
        internal static string EncodeSessionId(byte[] sessionId)
        {
            if (sessionId == null || sessionId.Length <= 0)
            {
                return null;
            }
            return Convert.ToBase64String(sessionId, 0, sessionId.Length).TrimEnd(new char[]
            {
                '='
            });
        }

        internal static void RemoveExpiredSessions()
        {
            lock (CacheLock)
            {
                int tickCount = Environment.TickCount;
                // Sweeps run at most once per 60 seconds and only when 100 or more entries exist.
                if (tickCount - _lastRemoved < 60000)
                {
                    return;
                }
                if (_cache.Count < 100)
                {
                    return;
                }
                ArrayList expired = new ArrayList();
                foreach (DictionaryEntry entry in _cache)
                {
                    TlsSession tlsSession = (TlsSession)entry.Value;
                    // Subtracting tick counts keeps elapsed time correct across TickCount
                    // wraparound while the real gap is under about 24.8 days.
                    int idle = tickCount - tlsSession.LastUsedTime;
                    // Never-resumed entries, including placeholders, expire after 5 idle minutes;
                    // used ones after 30 idle minutes or 24 hours since creation.
                    if (tlsSession.UseCount == 0)
                    {
                        if (idle > 300000)
                        {
                            expired.Add(entry.Key);
                        }
                    }
                    else if (idle > 1800000)
                    {
                        expired.Add(entry.Key);
                    }
                    else if (tickCount - tlsSession.FirstUsedTime > 86400000)
                    {
                        expired.Add(entry.Key);
                    }
                    else if (tlsSession.PskSessionTicket.ibq<bool>(ticket => ticket.IsExpired, () => false))
                    {
                        expired.Add(entry.Key);
                    }
                }
                // Keys are collected first and removed afterwards because a Hashtable cannot be
                // modified while it is being enumerated.
                string[] array = (string[])expired.ToArray(typeof(string));
                for (int i = 0;i < array.Length;i++)
                {
                    _cache.Remove(array[i]);
                }
            }
        }
        #endregion

        // internal
        internal byte[] SessionIdBytes => _ID;
        internal byte[] MasterSecret => _masterSecret;
        internal CertificateChain ClientCertificateChain => _clientCertificateChain;
        internal CertificateChain ServerCertificateChain => _serverCertificateChain;
        internal int UseCount => _useCount;
        internal Optional<PskSessionTicket> PskSessionTicket => _pskSessionTicket;
        internal bool IsPskTicketValid => PskSessionTicket.sxz;

        // constructors
        internal TlsSession(byte[] sessionId, byte[] masterSecret, CertificateChain serverCertificateChain, CertificateChain clientCertificateChain) : this(TlsSession.EncodeSessionId(sessionId), sessionId, masterSecret, serverCertificateChain, clientCertificateChain)
        {
        }
        private TlsSession(string id, byte[] sessionId, byte[] masterSecret, CertificateChain serverCertificateChain, CertificateChain clientCertificateChain)
        {
            _id = id;
            _ID = sessionId;
            _masterSecret = masterSecret;
            _clientCertificateChain = clientCertificateChain;
            _serverCertificateChain = serverCertificateChain;
            _useCount = 0;
            _pskSessionTicket = Optional<PskSessionTicket>.nen;
            // First-use and last-use times start equal, so a fresh session's idle time and age are
            // both measured from its creation.
            int t = Environment.TickCount;
            _firstUsed = t;
            _lastUsed = t;
        }
        /// <summary>
        /// Builds a session identified by the ticket's Id, with no raw id bytes, master secret or
        /// certificate chains.
        /// </summary>
        internal TlsSession(PskSessionTicket pskSessionTicket) : this(pskSessionTicket.Id, null, null, null, null)
        {
            if (pskSessionTicket == null)
            {
                throw new ArgumentNullException("pskSessionTicket");
            }
            _pskSessionTicket = pskSessionTicket;
        }
    }
}
