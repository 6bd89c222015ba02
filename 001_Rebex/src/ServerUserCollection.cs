using System;
using System.Collections.Generic;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

/// <summary>
/// Class that provides access to the user accounts of the server.
/// </summary>
/// <remarks>
/// <para>
/// You can use accounts in this collection to implement an authentication
/// procedure for the server and also to query and modify their properties.
/// </para>
/// </remarks>
public class ServerUserCollection : UserCollection<ServerUser>
{
	/// <summary>
	/// Shares the given dictionary with other collections built over it.
	/// </summary>
	internal ServerUserCollection(IDictionary<string, ServerUser> users)
		: base(users)
	{
	}

	/// <summary>
	/// Accounts are exposed as stored, with no wrapper.
	/// </summary>
	internal override ServerUser Convert(ServerUser serverUser)
	{
		return serverUser;
	}

	/// <summary>
	/// Adds a new user account with given name and password.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <returns>A new instance of the ServerUser class that holds information about newly created account.</returns>
	public ServerUser CreateUser(string userName, string password)
	{
		// The constructor throws on a null name, so nothing is added in that case; a null password
		// gives an account that can never verify.
		ServerUser newUser = new ServerUser(userName, password);
		Add(newUser);
		return newUser;
	}
}
