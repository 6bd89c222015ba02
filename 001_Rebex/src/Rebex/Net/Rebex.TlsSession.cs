using System;
using System.Collections;

using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// SSL/TLS session.
	/// </summary>
	public class TlsSession
	{
		private static Hashtable _cache = new Hashtable();
		private static int _lastRemoved = Environment.TickCount;

		// ticket used for PSK key exchange
		private readonly Optional<SessionTicket> _pskSessionTicket;

		// key /part of a key to the session cache/
		private string _id;

		// timestamps
		private int _lastUsed;
		private int _firstUsed;

		// session reuse identifier
		private byte[] _ID;

		// master secret for the session
		private byte[] _masterSecret;

		// certificate chains
		private CertificateChain _clientCertificateChain;
		private CertificateChain _serverCertificateChain;

		// session use counter
		private int _useCount;

		internal string SessionId
		{
			get { return _id; }
		}

		/// <summary>
		/// Returns a string containing the Base64 encoding of the session ID.
		/// </summary>
		public override string ToString()
		{
			return _id;
		}

		internal int LastUsed
		{
			get
			{
				return _lastUsed;
			}
		}

		internal int FirstUsed
		{
			get
			{
				return _firstUsed;
			}
		}

		internal void Touch()
		{
			int uses = _useCount;
			// The counter saturates instead of wrapping to a negative value, so a used session
			// never reads as unused again.
			if (uses < Int32.MaxValue)
			{
				_useCount++;
			}
			_lastUsed = Environment.TickCount;
		}

		internal static object SyncRoot
		{
			get
			{
				return _cache.SyncRoot;
			}
		}

		internal static bool ContainsSession(string key)
		{
			lock (SyncRoot)
			{
				return _cache.ContainsKey(key);
			}
		}

		// put the new session into cache
		internal static void AddSession(string key, TlsSession session)
		{
			lock (SyncRoot)
			{
				TlsSession existing = _cache[key] as TlsSession;

				// 'add' method should be used to add new sessions, not to replace the old ones
				if (existing != null && existing.SessionId != null)
					throw new ArgumentException("This session was already added into session cache.");

				_cache[key] = session;
			}
		}

		// do not create any new session, just reserve a place for it in the cache
		internal static void AddEmptySession(string key)
		{
			lock (SyncRoot)
			{
				// Hashtable.Add throws on a duplicate key, so a key can be reserved only once. The
				// null master secret keeps GetSession from returning the placeholder.
				_cache.Add(key, new TlsSession((string)null, null, null, null, null));
			}
		}

		internal static TlsSession GetSession(string key)
		{
			TlsSession session;
			lock (SyncRoot)
			{
				// get the session
				session = _cache[key] as TlsSession;
			}

			// check is not null and has been fully established
			if (session != null && session._masterSecret != null)
			{
				session.Touch();
			}
			else
				return null;

			return session;
		}

		internal static string ComputeSessionId(byte[] id)
		{
			// A null or empty identifier yields null, and that null SessionId is what marks an
			// entry as a placeholder.
			if (id == null || id.Length == 0)
				return null;

			// Padding is trimmed, so three bytes {1,2,3} give "AQID" and one byte {1} gives "AQ"
			// rather than "AQ==". Restore the padding before decoding this string.
			return Convert.ToBase64String(id, 0, id.Length).TrimEnd('=');
		}

		internal static void RemoveExpired()
		{
			lock (SyncRoot)
			{
				int now = Environment.TickCount;

				// check if refresh is really needed
				if (now - _lastRemoved < 60000)
					return;

				if (_cache.Count < 100)
					return;

				// list the entries we want to delete
				ArrayList delete_list = new ArrayList();
				foreach (DictionaryEntry entry in _cache)
				{
					TlsSession session = (TlsSession)entry.Value;
					int inactive_time = now - session.LastUsed;

					// A use count of zero means GetSession never handed the entry out, which
					// covers reserved or not yet established entries.
					if (session.UseCount != 0)
					{
						// delete entries that have not active for 30 min.
						if (inactive_time > 1800000)
							delete_list.Add(entry.Key);

						// delete entries that are older than 24h.
						else if (now - session.FirstUsed > 86400000)
							delete_list.Add(entry.Key);

						else if (session.PskTicket.Match<bool>(ticket => !ticket.IsValid, () => false))
							delete_list.Add(entry.Key);
					}
					// delete entries that are waiting for session establishment for over 5 min.
					else if (inactive_time > 300000)
						delete_list.Add(entry.Key);
				}
				// Keys are gathered first because a Hashtable cannot be modified while its values
				// are being enumerated.
				string[] keys = (string[])delete_list.ToArray(typeof(string));

				for (int i = 0; i < keys.Length; i++)
					_cache.Remove(keys[i]);
			}
		}

		internal byte[] IdBytes
		{
			get { return _ID; }
		}

		internal byte[] MasterSecret
		{
			get { return _masterSecret; }
		}

		internal CertificateChain ClientCertificateChain
		{
			get { return _clientCertificateChain; }
		}

		internal CertificateChain ServerCertificateChain
		{
			get { return _serverCertificateChain; }
		}

		internal int UseCount
		{
			get
			{
				return _useCount;
			}
		}

		// psk session ticket
		internal Optional<SessionTicket> PskTicket
		{
			get { return _pskSessionTicket; }
		}

		internal bool HasTicket
		{
			get { return PskTicket.HasValue; }
		}

		/// <summary>
		/// Creates regular session.
		/// </summary>
		/// <param name="id">Session identifier.</param>
		/// <param name="masterSecret">Master secret.</param>
		/// <param name="serverCertificateChain">Server certificate chain.</param>
		/// <param name="clientCertificateChain">Client certificate chain.</param>
		internal TlsSession(byte[] id, byte[] masterSecret, CertificateChain serverCertificateChain, CertificateChain clientCertificateChain)
			: this(TlsSession.ComputeSessionId(id), id, masterSecret, serverCertificateChain, clientCertificateChain)
		{
		}

		// private constructor, assumes initialized timestamps and session id
		private TlsSession(string sessionIdentifier, byte[] id, byte[] masterSecret, CertificateChain serverCertificateChain, CertificateChain clientCertificateChain)
		{
			this._id = sessionIdentifier;

			_masterSecret = masterSecret;
			_clientCertificateChain = clientCertificateChain;
			_serverCertificateChain = serverCertificateChain;
			_pskSessionTicket = Optional<SessionTicket>.None;
			_useCount = 0;

			// Both timestamps start equal, so a new entry ages from its creation time.
			_firstUsed = _lastUsed = Environment.TickCount;
			_ID = id;
		}

		/// <summary>
		/// Creates session for a psk session ticket.
		/// </summary>
		/// <param name="pskSessionTicket">Psk session ticket.</param>
		internal TlsSession(SessionTicket pskSessionTicket)
			: this(pskSessionTicket.Id, null, null, null, null)
		{
			if (pskSessionTicket == null)
				throw new ArgumentNullException("pskSessionTicket");

			_pskSessionTicket = pskSessionTicket;
		}
	}
}
