/*
 * Keeps user records and per-user login histories in two collections of one LiteDB file, finding
 * both by a lowercased username through a unique index on LOWER($._id). The constructor opens the
 * file, stores enum members as integers, then rebuilds indexes under a write lock, disposing the
 * database on any failure except access denial, which is logged and rethrown. Lookups, adds,
 * updates and removals resolve names through that index, so callers may pass any casing. Login
 * history is read, changed by a caller's function and saved inside one write lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LiteDB;

namespace Rebex.SftpServer.Users
{
	// ==================================================================== LiteDBUserStore

	internal class LiteDBUserStore : IUserStore, IUserLocator, IDisposable, ILoginHistoryStore
	{
        private LiteDatabase? _db;
        private readonly LiteCollection<User> _users;
        private readonly LiteCollection<UserLoginHistory> _userLoginHistory;

        private const string usernameIndexName = "ix_Username";
        /// <summary>
        /// The document id holds the username, so this key ignores case: "Alice" and "alice" both
        /// index as "alice", and with the unique flag only one of them can be stored.
        /// </summary>
        private const string usernameCaseInsensitiveIndexExpression = "LOWER($._id)";

        public LiteDBUserStore(string userfileName)
        {
            if(userfileName == null)
                throw new ArgumentNullException(nameof(userfileName));

            _db = new LiteDatabase(userfileName);
            // Each enum-typed member is written as its integer value and read back with
            // Enum.ToObject into the member's enum type.
            _db.Mapper.ResolveMember = (type, info, memberMapper) =>
            {
                if(memberMapper.DataType.IsEnum)
                {
                    memberMapper.Serialize = (obj, mapper) => new BsonValue((int) obj);
                    memberMapper.Deserialize = (value, mapper) => Enum.ToObject(memberMapper.DataType, value.AsInt32);
                }
            };

            _users = _db.GetCollection<User>();
            _userLoginHistory = _db.GetCollection<UserLoginHistory>();

            try
            {
                // The write lock is held while indexes are dropped and recreated.
                using(var transaction = _db.Engine.Locker.Write())
                {
                    EnsureIndexes();
                }
            }
            catch(UnauthorizedAccessException e)
            {
                ExceptionFactory.Log(e, "Unable to access user database file. Please ensure the service/application user has read/write access to the config folder and all files within.");
                throw;
            }
            catch
            {
                _db.Dispose();
                throw;
            }
        }

        User IUserLocator.this[string username] => GetUser(username);

        public void AddUser(User user)
        {
            lock(_users)
            {
                // The check and the insert share the lock on _users, so two AddUser calls on this
                // instance cannot both pass the check for the same name.
                if(UserExists(user.Username))
                    throw ExceptionFactory.Log(new InvalidOperationException("User already exists"), "User {Username} already exists.", user.Username);

                _users.Insert(user);
            }
        }

        public IReadOnlyCollection<User> AllUsers() => _users.FindAll().ToList().AsReadOnly();
        public int CountUsers() => _users.Count();
        public User GetUser(string username)
        {
            if(!TryGetUser(username, out var user))
                throw new KeyNotFoundException();
            return user;
        }

        /// <summary>
        /// The user is assigned the FindOne result, and the method reports whether it was non-null.
        /// </summary>
        public bool TryGetUser(string username, out User? user) => (user = _users.FindOne(UsernameLookupQuery(username))) != null;

        public bool TryRemoveUser(string username)
        {
            if(!TryGetUser(username, out var user))
                return false;

            // Delete the user's historical login data as well
            _userLoginHistory.Delete(user.Username);

            var removed = _users.Delete(user.Username);

            return removed;
        }

        public void UpdateUser(User user)
        {
	        if (!TryGetUser(user.Username, out var oldUser))
		        throw LogException();
			// Copies the stored casing onto the incoming user so Update matches the existing id;
			// updating with "ALICE" writes to the record stored as "Alice".
			user.Username = oldUser.Username;
	        if (!_users.Update(user))
		        throw LogException();

	        Exception LogException() => ExceptionFactory.Log(new InvalidOperationException("User does not exist"), "User {User} does not exist", user.Username);
        }


        public bool UserExists(string username) => _users.Exists(UsernameLookupQuery(username));

        /// <summary>
        /// Swapping _db to null first makes a second Dispose call a no-op.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _db, null)?.Dispose();

        private void EnsureIndexes()
        {
	        EnsureIndex(_users, usernameIndexName, usernameCaseInsensitiveIndexExpression, true);
	        EnsureIndex(_userLoginHistory, usernameIndexName, usernameCaseInsensitiveIndexExpression, true);
        }

        private void EnsureIndex<T>(LiteCollection<T> coll, string indexName, string expression, bool unique)
        {
	        var supportedIndexes = new[] { indexName };
	        var indexes = coll.GetIndexes().ToArray();

	        // Every index other than the requested one and the built-in _id index is dropped.
	        foreach (var unsupportedIndex in indexes.Where(index => !supportedIndexes.Contains(index.Field) && index.Field != "_id"))
		        coll.DropIndex(unsupportedIndex.Field);

	        var existingUserByNameIndex = indexes.SingleOrDefault(index => index.Field == indexName);
	        // An index with the same name and expression is kept as is; one with another
	        // expression is dropped and rebuilt below.
	        if (existingUserByNameIndex != null
	         && existingUserByNameIndex.Expression == expression)
		        return;

	        if(existingUserByNameIndex != null)
		        coll.DropIndex(existingUserByNameIndex.Field);

	        coll.EnsureIndex(indexName, expression, unique);
        }

        /// <summary>
        /// ToLowerInvariant throws on a null username, so every lookup needs a non-null name.
        /// </summary>
        private static Query UsernameLookupQuery(string username) => Query.EQ(usernameIndexName, username.ToLowerInvariant());

        // ---------------- Login History -------------------

        private UserLoginHistory GetLoginHistory(string username)
        {
	        // A missing history yields a new, unsaved object for that name.
	        return _userLoginHistory.FindOne(UsernameLookupQuery(username)) ?? new UserLoginHistory(username);
        }

        UserLoginHistory ILoginHistoryStore.Get(string username) => GetLoginHistory(username);
        IReadOnlyCollection<UserLoginHistory> ILoginHistoryStore.GetAll() => _userLoginHistory.FindAll().ToArray();

        UserLoginHistory ILoginHistoryStore.GetModifySave(string username, Func<UserLoginHistory, UserLoginHistory> modifyFunc)
        {
            // Lock the user database during this operation so the user can't have their record modified whilst we do a readmodifysave operation
            using (var transaction = _db!.Engine.Locker.Write())
            {
                var loginHistory = GetLoginHistory(username);
                var result = modifyFunc(loginHistory);
                // A null result is rejected, so nothing is saved.
                if (result == null)
                    throw new InvalidOperationException();
                // Only a different instance is upserted; returning the same object, even after
                // changing it, writes nothing.
                if (result != loginHistory)
                    _userLoginHistory.Upsert(result);
                return result;
            }
        }
    }
}
