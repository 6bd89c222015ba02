using System;
using System.Collections.Generic;

namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// Stores the login history of each user (failed logins, lockout).
	/// </summary>
	public interface ILoginHistoryStore
	{
		/// <summary>
		/// The history of the user, or a new empty one when none is stored.
		/// </summary>
		UserLoginHistory Get(string username);

		IReadOnlyCollection<UserLoginHistory> GetAll();

		/// <summary>
		/// Reads the history, lets <paramref name="modifyFunc"/> change it and stores the result when it
		/// is another instance; the three steps are atomic.
		/// </summary>
		UserLoginHistory GetModifySave(string username, Func<UserLoginHistory, UserLoginHistory> modifyFunc);
	}
}
