using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LiteDB;

namespace Rebex.SftpServer.Users {
	/// <summary>
	/// <see cref="IUserStore"/> implementation using a <c>litedb</c> embedded database.
	/// </summary>
	class LiteDBUserStore : IUserStore, IUserLocator, IDisposable, ILoginHistoryStore {
		const string usernameIndexName = "ix_Username";
		const string usernameCaseInsensitiveIndexExpression = "LOWER($._id)"; // special-case index on "_id" field (which is the username)

		LiteDatabase _db;
		readonly LiteCollection<User> _users;
		readonly LiteCollection<UserLoginHistory> _userLoginHistory;

		/// <summary>
		/// Initializes the user store.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="userfileName"/> is <see langword="null"/>.</exception>
		public LiteDBUserStore(string userfileName) {
			if (userfileName == null) throw new ArgumentNullException(nameof(userfileName));

			// Each store maps its types with a mapper of its own: the shared global mapper can hand
			// a half-built type map to a second store being opened at the same time. The file is
			// opened shared: the running server and a command-line verb both write it, and a store
			// that kept the file to itself would read and write back its own stale copy.
			_db = new LiteDatabase(new ConnectionString { Filename = userfileName, Connection = ConnectionType.Shared }, new BsonMapper());
			_db.Mapper.ResolveMember = (type, info, memberMapper) => {
				if (memberMapper.DataType.IsEnum) {
					// Enums are stored as ints, so renaming members keeps data but reordering or
					// renumbering changes meaning.
					memberMapper.Serialize = (obj, mapper) => new BsonValue((int) obj); //  store enums as ints, default behavior is strings
					memberMapper.Deserialize = (value, mapper) => Enum.ToObject(memberMapper.DataType, (int) value);
				}
			};
			_users = (LiteCollection<User>)_db.GetCollection<User>();
			_userLoginHistory = (LiteCollection<UserLoginHistory>)_db.GetCollection<UserLoginHistory>();

			try {
				// Holds the database lock so index repair does not interleave with other
				// writes.
				lock (_db) {
					EnsureIndexes();
				}
			}
			catch (UnauthorizedAccessException ex) {
				ExceptionTracker.LogErrorFormat(ex, "Unable to access user database file. Please ensure the service/application user has read/write access to the config folder and all files within.");
				throw;
			}
			catch {
				_db.Dispose();
				throw;
			}
		}

		User IUserLocator.this[string username] => GetUser(username);

		/// <summary>
		/// Add a user to the store.
		/// </summary>
		public void AddUser(User user) {
			// LiteDB is not quite thread safe, we need to synchronize inserts manually
			// see https://groups.google.com/forum/#!topic/litedb/uetrHgh2ly4
			lock (_users) {
				// The existence check and insert share the lock, so two concurrent adds of the
				// same name cannot both pass the check.
				if (UserExists(user.Username)) throw ExceptionTracker.LogErrorFormat(new InvalidOperationException("User already exists"), "User {Username} already exists.", user.Username);
				_users.Insert(user);
			}
		}

		/// <summary>
		/// Return all configured users.
		/// </summary>
		public IReadOnlyCollection<User> AllUsers() {
			return _users.FindAll().ToList().AsReadOnly();
		}

		public int CountUsers() {
			return _users.Count();
		}

		/// <summary>
		/// Return user data for the specified user. Throws <see cref="KeyNotFoundException"/> when
		/// user is not found.
		/// </summary>
		public User GetUser(string username) {
			if (!TryGetUser(username, out var user)) throw new KeyNotFoundException();
			return user;
		}

		/// <summary>
		/// Attempt to return user data for the specified user.
		/// </summary>
		public bool TryGetUser(string username, out User user) {
			user = _users.FindOne(UsernameLookupQuery(username));
			return user != null;
		}

		/// <summary>
		/// Remove user from the store.
		/// </summary>
		/// <returns>
		/// <c>true</c> if a user was removed; <c>false</c> otherwise.
		/// </returns>
		public bool TryRemoveUser(string username) {
			bool res;
			if (TryGetUser(username, out var user)) {
				// History is keyed by the stored username, so it is deleted with the stored casing
				// rather than the caller's casing.
				_userLoginHistory.Delete(user.Username);
				res = _users.Delete(user.Username);
			}
			else res = false;

			return res;
		}

		/// <summary>
		/// Save changes on provided user.
		/// </summary>
		public void UpdateUser(User user) {
			if (!TryGetUser(user.Username, out var oldUser)) throw ThrowUserNotExists(user);
			// Keeps the stored username casing so the update targets the existing "_id" instead of
			// a differently cased key.
			user.Username = oldUser.Username; // poor man's field immutability
			if (!_users.Update(user)) throw ThrowUserNotExists(user);
		}

		public bool UserExists(string username) {
			return _users.Exists(UsernameLookupQuery(username));
		}

		public void Dispose() {
			// Exchange makes repeated or concurrent Dispose calls dispose the database at most
			// once.
			var db = Interlocked.Exchange(ref _db, null);
			db?.Dispose();
		}
		
		void EnsureIndexes() {
			// Both indexes are unique over the lowercased username, so two accounts differing only
			// in case cannot coexist.
			this.EnsureIndex(_users, usernameIndexName, usernameCaseInsensitiveIndexExpression, unique: true);
			this.EnsureIndex(_userLoginHistory, usernameIndexName, usernameCaseInsensitiveIndexExpression, unique: true);
		}

		void EnsureIndex<T>(LiteCollection<T> coll, string indexName, string expression, bool unique) {
			var supportedIndexes = new[] { indexName }; // for now, we only need to index primary key ("Username")
			string indexName1 = indexName;

			// find existing indexes
			// if anything is not compliant with our new desired indexes, drop it
			var indexes = _db.GetCollection("$indexes").Find(Query.EQ("collection", coll.Name)).Select(i => (Field: i["name"].AsString, Expression: i["expression"].AsString)).ToArray();
			// Drops every index except the supported one and the built-in "_id" index, so stale
			// indexes are removed at startup.
			foreach (var index in indexes.Where(index => !supportedIndexes.Contains(index.Field) && index.Field != "_id")) {
				coll.DropIndex(index.Field);
			}

			var index1 = indexes.Where(index => index.Field == indexName1).Select(index => ((string Field, string Expression)?)index).SingleOrDefault();
			// An index with the right name but a different expression is dropped and rebuilt
			// below.
			if (index1 != null && index1.Value.Expression == expression) {
				// good index
				return;
			}

			if (index1 != null) {
				coll.DropIndex(index1.Value.Field);
			}

			coll.EnsureIndex(indexName, expression, unique);
		}

		/// <summary>
		/// Lowercases the name so it matches the LOWER($._id) index; "Alice" and "ALICE" both look
		/// up "alice".
		/// </summary>
		static BsonExpression UsernameLookupQuery(string username) => Query.EQ(usernameCaseInsensitiveIndexExpression, username.ToLowerInvariant());

		UserLoginHistory GetLoginHistory(string username) {
			var hist = _userLoginHistory.FindOne(UsernameLookupQuery(username));
			// A missing history yields a new unsaved record; it is stored only when GetModifySave
			// returns a different instance.
			if (hist == null) hist = new UserLoginHistory(username);
			return hist;
		}

		UserLoginHistory ILoginHistoryStore.Get(string username) => GetLoginHistory(username);

		IReadOnlyCollection<UserLoginHistory> ILoginHistoryStore.GetAll() => _userLoginHistory.FindAll().ToArray();

		UserLoginHistory ILoginHistoryStore.GetModifySave(string username, Func<UserLoginHistory, UserLoginHistory> modifyFunc) {
			// The read, modify and save run under one database lock, so concurrent changes to the
			// same history are not lost.
			lock (_db) {
				UserLoginHistory info = GetLoginHistory(username), modified;
				// A null result from modifyFunc throws; returning the same instance skips the
				// save.
				if ((modified = modifyFunc(info)) == null) throw new InvalidOperationException();
				if (!ReferenceEquals(modified, info)) _userLoginHistory.Upsert(modified);
				return modified;
			}
		}

		private static Exception ThrowUserNotExists(User user) => ExceptionTracker.LogErrorFormat(new InvalidOperationException("User does not exist"), "User {User} does not exist", user.Username);
	}
}
