/*
 * Decides whether the handshake may move from one ConnectionInfo state to another when a given
 * HandshakeType is processed. A static table, built once, maps each pair of source state and
 * message type to a list of allowed target states. IsAllowed answers by looking the pair up and
 * checking list membership, and it rejects a pair missing from the table. Each IsValidTransition
 * overload reduces its arguments to a TransitionRule and calls the static isValidRule delegate,
 * which the instance constructor sets to IsAllowed passed through FuncUtils.Memoize. Because that
 * delegate is static, each new instance replaces it for all instances.
 */
using System.Collections.Generic;

internal class StateTransitionRules : ExtensionComparerBase
{
	/// <summary>
	/// Lookup key for the table: the state the move starts from plus the message type, compared
	/// field by field.
	/// </summary>
	private struct TransitionKey : System.IEquatable<TransitionKey>
	{
		[Sensitive]
		private HandshakeType messageType;

		[Sensitive]
		private ConnectionInfo state;

		public ConnectionInfo State => state;

		public HandshakeType MessageType => messageType;

		public TransitionKey(ConnectionInfo state, HandshakeType messageType)
		{
			this.state = state;
			this.messageType = messageType;
		}

		public bool Equals(TransitionKey other)
		{
			if (State == other.State)
			{
				return MessageType == other.MessageType;
			}
			return false;
		}

		/// <summary>
		/// Only a boxed TransitionKey can match; null or any other type gives false.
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
		/// State is multiplied by 397 and XORed with the message type's low byte. For example,
		/// state 2 and message type 5 give 794 ^ 5 = 799. The byte cast keeps only the low eight
		/// bits, so values that differ above them share a hash, while Equals still tells them
		/// apart.
		/// </summary>
		public override int GetHashCode()
		{
			return ((int)State * 397) ^ (byte)MessageType;
		}
	}

	/// <summary>
	/// The full question put to the table: from-state, to-state and message type. This is the value
	/// isValidRule receives, so its Equals and GetHashCode cover all three fields.
	/// </summary>
	private struct TransitionRule : System.IEquatable<TransitionRule>
	{
		[Sensitive]
		private ConnectionInfo fromState;

		[Sensitive]
		private ConnectionInfo toState;

		[Sensitive]
		private HandshakeType messageType;

		public ConnectionInfo FromState => fromState;

		public ConnectionInfo ToState => toState;

		public HandshakeType MessageType => messageType;

		public TransitionRule(ConnectionInfo fromState, ConnectionInfo toState, HandshakeType messageType)
		{
			this.fromState = fromState;
			this.toState = toState;
			this.messageType = messageType;
		}

		public bool Equals(TransitionRule other)
		{
			if (FromState != other.FromState)
			{
				return false;
			}
			if (ToState == other.ToState)
			{
				return MessageType == other.MessageType;
			}
			return false;
		}

		/// <summary>
		/// Uses an is-check, so only a boxed TransitionRule can be equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (obj is TransitionRule)
			{
				return Equals((TransitionRule)obj);
			}
			return false;
		}

		/// <summary>
		/// Mixes the from-state, to-state and the message type's low byte with 397. For example,
		/// from 1, to 2 and message 3 give 397 ^ 2 = 399, then 399 * 397 = 158403, then 158403 ^ 3
		/// = 158400.
		/// </summary>
		public override int GetHashCode()
		{
			return (((int)FromState * 397) ^ (int)ToState) * 397 ^ (byte)MessageType;
		}
	}

	/// <summary>
	/// Built once in the static constructor and only read afterwards; each key's list holds the
	/// states the move may end in.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<TransitionKey, System.Collections.Generic.List<ConnectionInfo>> Transitions;

	/// <summary>
	/// Static, yet assigned by the instance constructor, so every new StateTransitionRules swaps in
	/// a fresh wrapped delegate that all existing instances then share.
	/// </summary>
	private static System.Func<TransitionRule, bool> isValidRule;

	public StateTransitionRules()
	{
		// IsAllowed is assigned first and then replaced by its FuncUtils.Memoize wrapper, so calls
		// go through the wrapper with TransitionRule values as arguments.
		isValidRule = IsAllowed;
		isValidRule = Rebex.Utils.Functional.FuncUtils.Memoize(isValidRule);
	}

	/// <summary>
	/// Packs the three values into a TransitionRule and asks the shared delegate; this path does no
	/// argument checks.
	/// </summary>
	public bool IsValidTransition(ConnectionInfo fromState, ConnectionInfo toState, HandshakeType messageType)
	{
		TransitionRule arg = new TransitionRule(fromState, toState, messageType);
		return isValidRule(arg);
	}

	/// <summary>
	/// Both states are null-checked and reduced to their StateId before the value-based overload
	/// runs.
	/// </summary>
	public bool IsValidTransition(ConnectionState oldState, ConnectionState newState, HandshakeType messageType)
	{
		if (oldState == null)
		{
			throw new System.ArgumentNullException("oldState");
		}
		if (newState == null)
		{
			throw new System.ArgumentNullException("newState");
		}
		return this.IsValidTransition(oldState.StateId, newState.StateId, messageType);
	}

	/// <summary>
	/// Only the message is checked here. Null states are rejected by the next overload, which
	/// receives the message type read from the header.
	/// </summary>
	public bool IsValidTransition(ConnectionState oldState, ConnectionState newState, HandshakeMessage handshakeMessageBase)
	{
		if (handshakeMessageBase == null)
		{
			throw new System.ArgumentNullException("handshakeMessageBase");
		}
		return this.IsValidTransition(oldState, newState, handshakeMessageBase.Header.MessageType);
	}

	/// <summary>
	/// Every source state in the table has an EntryNewState key. For most states it allows staying
	/// in place or going to that side's error state, while ServerReceivedClientHello and
	/// ServerWaitFlight2 use it to move on. ClientError and ServerError have no keys at all, so no
	/// move out of them passes.
	/// </summary>
	static StateTransitionRules()
	{
		// ServerStart on ClientHello may stay at ServerStart as well as move to
		// ServerReceivedClientHello. ServerNegotiated on ServerNegotiatedParams may go to
		// ServerWaitFlight2 or to ServerWaitEndOfEarlyData.
		Transitions = new System.Collections.Generic.Dictionary<TransitionKey, System.Collections.Generic.List<ConnectionInfo>>
		{
			{
				new TransitionKey(ConnectionInfo.ClientStart, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientStart,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientStart, HandshakeType.ClientHandshakeStart),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitServerHello,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitServerHello, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitServerHello,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitServerHello, HandshakeType.ServerHello),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitServerHello,
					ConnectionInfo.ClientWaitEncryptedExtensions,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitEncryptedExtensions, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitEncryptedExtensions,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitEncryptedExtensions, HandshakeType.EncryptedExtensions),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificateOrRequest,
					ConnectionInfo.ClientWaitFinished,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificateOrRequest, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificateOrRequest,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificateOrRequest, HandshakeType.CertificateRequest),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificate,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificateOrRequest, HandshakeType.Certificate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificateVerify,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificate, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificate,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificate, HandshakeType.Certificate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificateVerify,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificateVerify, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitCertificateVerify,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitCertificateVerify, HandshakeType.CertificateVerify),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitFinished,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitFinished, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientWaitFinished,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientWaitFinished, HandshakeType.Finished),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientConnected, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientConnected, HandshakeType.NewSessionTicket),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientConnected, HandshakeType.KeyUpdate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientConnected, HandshakeType.CertificateRequest),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ClientConnected, HandshakeType.InitKeyUpdate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ClientConnected,
					ConnectionInfo.ClientError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerStart, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerStart,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerStart, HandshakeType.ClientHello),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerReceivedClientHello,
					ConnectionInfo.ServerStart,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerStart, HandshakeType.ServerHandshakeStart),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerStart,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerReceivedClientHello, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerStart,
					ConnectionInfo.ServerNegotiated,
					ConnectionInfo.ServerStart,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerNegotiated, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerNegotiated,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerNegotiated, HandshakeType.ServerNegotiatedParams),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFlight2,
					ConnectionInfo.ServerWaitEndOfEarlyData,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitEndOfEarlyData, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitEndOfEarlyData,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitEndOfEarlyData, HandshakeType.Certificate2),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFlight2,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitFlight2, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFinished,
					ConnectionInfo.ServerWaitCertificate,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitCertificate, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitCertificate,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitCertificate, HandshakeType.Certificate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFinished,
					ConnectionInfo.ServerWaitCertificateVerify,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitCertificateVerify, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitCertificateVerify,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitCertificateVerify, HandshakeType.CertificateVerify),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFinished,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitFinished, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerWaitFinished,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerWaitFinished, HandshakeType.Finished),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerConnected,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerConnected, HandshakeType.EntryNewState),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerConnected,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerConnected, HandshakeType.KeyUpdate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerConnected,
					ConnectionInfo.ServerError
				}
			},
			{
				new TransitionKey(ConnectionInfo.ServerConnected, HandshakeType.InitKeyUpdate),
				new System.Collections.Generic.List<ConnectionInfo>
				{
					ConnectionInfo.ServerConnected,
					ConnectionInfo.ServerError
				}
			}
		};
	}

	/// <summary>
	/// Looks up the key for the rule's from-state and message type and checks whether its list
	/// holds the to-state; only membership counts, so order and repeats in a list do not matter.
	/// For example, ClientWaitFinished to ClientConnected on Finished finds [ClientConnected,
	/// ClientError] and returns true. The same key with ClientWaitFinished as the target returns
	/// false, and ClientConnected on ServerHello has no key and returns false.
	/// </summary>
	private static bool IsAllowed(TransitionRule rule)
	{
		System.Collections.Generic.List<ConnectionInfo> value;
		if (Transitions.TryGetValue(new TransitionKey(rule.FromState, rule.MessageType), out value))
		{
			return value.Contains(rule.ToState);
		}
		return false;
	}
}
