/*
 * Presents a caller-supplied dictionary of users, keyed by UserName, as a collection of the
 * derived type T. The dictionary reference is kept rather than copied, so changes made here and by
 * other holders of the same dictionary affect each other. Stored entries may be plain ServerUser
 * objects: the indexer and the enumerator return an entry as is when it already is a T, and
 * otherwise pass it to the subclass's Convert.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.Net.Servers.Core
{
    internal abstract class UserCollection<T> : ICollection<T>, IEnumerable<T>, IEnumerable where T : ServerUser
    {
        private readonly IDictionary<string, ServerUser> _users;

        /// <summary>
        /// Called on each read of a stored entry that is not a T; its result is not written back to
        /// the dictionary.
        /// </summary>
        internal abstract T Convert(ServerUser serverUser);

        internal UserCollection(IDictionary<string, ServerUser> users) => _users = users;

        public void Add(T user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            // Checks the name first, so a duplicate raises InvalidOperationException before the
            // dictionary's own Add can run.
            if (_users.ContainsKey(user.UserName))
                throw new InvalidOperationException("The user with specified name already exists.");
            _users.Add(user.UserName, user);
        }

        public void Clear() => _users.Clear();

        public T this[string userName]
        {
            get
            {
                ServerUser serverUser;
                // On a miss, TryGetValue leaves serverUser null, so an unknown name returns null
                // instead of throwing.
                _users.TryGetValue(userName, out serverUser);
                if (serverUser == null)
                    return default(T);

                T user = serverUser as T;
                if (user == null)
                    user = Convert(serverUser);
                return user;
            }
        }

        public bool Contains(string userName)
        {
            if (userName == null)
                return false;
            return _users.ContainsKey(userName);
        }

        public bool Contains(T user)
        {
            if (user == null)
                return false;

            ServerUser existing;
            if (!_users.TryGetValue(user.UserName, out existing))
                return false;

            // Needs reference identity: the stored entry must be the very object that
            // user.ResolveTemplate() returns, so a different user object with the same name gives
            // false.
            return (object)user.ResolveTemplate() == (object)existing;
        }

        void ICollection<T>.CopyTo(T[] array, int index)
        {
            // Each stored user is converted to T, as the enumerator does.
            foreach (T user in this)
            {
                // Writes from index for Count items with no bounds check first, so an array that
                // is too short throws IndexOutOfRangeException after some items are already
                // copied.
                array[index++] = user;
            }
        }

        public int Count => _users.Count;

        bool ICollection<T>.IsReadOnly => false;

        public bool Remove(string userName)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");
            return _users.Remove(userName);
        }

        public bool Remove(T user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            ServerUser existing;
            if (!_users.TryGetValue(user.UserName, out existing))
                return false;

            // Uses the same identity rule as Contains; a different object under the same name
            // stays in place and false is returned.
            if ((object)user.ResolveTemplate() != (object)existing)
                return false;

            _users.Remove(user.UserName);
            return true;
        }

        public IEnumerator<T> GetEnumerator() => new ConvertingEnumerator(this);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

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
                    // Converts on every read of Current, so reading it twice for the same entry
                    // calls Convert twice.
                    T item = _inner.Current as T;
                    if (item == null)
                        item = _collection.Convert(_inner.Current);
                    return item;
                }
            }

            void IDisposable.Dispose() => _inner.Dispose();

            /// <summary>
            /// The non-generic Current returns the raw stored ServerUser without Convert, so a
            /// non-generic loop can see objects that are not T.
            /// </summary>
            object IEnumerator.Current => _inner.Current;

            bool IEnumerator.MoveNext() => _inner.MoveNext();

            void IEnumerator.Reset() => _inner.Reset();
        }
    }
}
