/*
 * Presents a shared dictionary of ServerUser objects, keyed by user name, as a typed collection of
 * T. Lookups and enumeration return each stored user directly when it is already a T and otherwise
 * pass it through the abstract Convert. Membership and removal by object compare the stored entry
 * with the user's GetRootUser result by reference, so only the exact stored object counts as a
 * match. Changes go straight to the dictionary passed to the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.Net.Servers.Core
{
	public abstract class UserCollection<T> : ICollection<T> where T : ServerUser
	{
		private readonly IDictionary<string, ServerUser> _users;

		internal UserCollection(IDictionary<string, ServerUser> users)
		{
			_users = users;
		}

		public void Add(T user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			// Names must be unique; a duplicate is rejected here with a clear message instead of
			// by the dictionary's own Add.
			if (_users.ContainsKey(user.UserName))
			{
				throw new InvalidOperationException("The user with specified name already exists.");
			}
			_users.Add(user.UserName, user);
		}

		public void Clear()
		{
			_users.Clear();
		}

		public T this[string userName]
		{
			get
			{
				ServerUser serverUser;
				// A missing name leaves serverUser null, so the indexer returns null instead of
				// throwing.
				_users.TryGetValue(userName, out serverUser);
				if (serverUser != null)
				{
					T val = serverUser as T;
					if (val == null)
					{
						val = Convert(serverUser);
					}
					return val;
				}
				return null;
			}
		}

		public bool Contains(string userName)
		{
			if (userName == null)
			{
				return false;
			}
			return _users.ContainsKey(userName);
		}

		public bool Contains(T user)
		{
			if (user == null)
			{
				return false;
			}
			if (!_users.TryGetValue(user.UserName, out var value))
			{
				return false;
			}
			if ((object)user.GetRootUser() == value)
			{
				return true;
			}
			return false;
		}

		void ICollection<T>.CopyTo(T[] array, int index)
		{
			// Fills array from index onward in enumeration order, converting each user the same
			// way the enumerator does.
			foreach (T user in this)
			{
				array[index++] = user;
			}
		}

		public int Count
		{
			get
			{
				return _users.Count;
			}
		}

		bool ICollection<T>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(string userName)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			return _users.Remove(userName);
		}

		public bool Remove(T user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			if (!_users.TryGetValue(user.UserName, out var value))
			{
				return false;
			}
			// If the user's root object is not the stored entry for that name, the entry stays and
			// false is returned.
			if ((object)user.GetRootUser() != value)
			{
				return false;
			}
			_users.Remove(user.UserName);
			return true;
		}

		internal abstract T Convert(ServerUser serverUser);

		public IEnumerator<T> GetEnumerator()
		{
			return new ConvertingEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private class ConvertingEnumerator : IEnumerator<T>, IEnumerator, IDisposable
		{
			private readonly UserCollection<T> _collection;

			private readonly IEnumerator<ServerUser> _inner;

			public ConvertingEnumerator(UserCollection<T> collection)
			{
				_collection = collection;
				_inner = _collection._users.Values.GetEnumerator();
			}

			T IEnumerator<T>.Current
			{
				get
				{
					T val = _inner.Current as T;
					if (val == null)
					{
						val = _collection.Convert(_inner.Current);
					}
					return val;
				}
			}

			void IDisposable.Dispose()
			{
				_inner.Dispose();
			}

			object IEnumerator.Current
			{
				get
				{
					// The non-generic Current returns the stored ServerUser without conversion.
					return _inner.Current;
				}
			}

			bool IEnumerator.MoveNext()
			{
				return _inner.MoveNext();
			}

			void IEnumerator.Reset()
			{
				_inner.Reset();
			}
		}
	}
}
