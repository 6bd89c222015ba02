using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

/// <summary>
/// Class that provides access to the user accounts of the file server.
/// </summary>
/// <remarks>
/// <para>
/// You can use accounts in this collection to implement an authentication
/// procedure for the file server that owns this collection.
/// </para>
/// </remarks>
public class UserAccountCollection : UserCollection<VirtualPathHost>
{
	/// <summary>
	/// Takes the shared name-to-account dictionary so this view and other collections over the same
	/// dictionary see the same accounts.
	/// </summary>
	internal UserAccountCollection(IDictionary<string, ServerUser> users)
		: base(users)
	{
	}

	/// <summary>
	/// Each stored ServerUser is exposed to callers as a VirtualPathHost built from it.
	/// </summary>
	internal override VirtualPathHost Convert(ServerUser serverUser)
	{
		return VirtualPathHost.FromHostingContext(serverUser);
	}

	/// <summary>
	/// Adds a new user account with given name and password.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <returns>A new instance of VirtualPathHost that holds information about newly created account.</returns>
	public VirtualPathHost AddUser(string userName, string password)
	{
		// No home or working directory is given, so the account gets full permissions through
		// AddUserWithDetails.
		return AddUserWithDetails(userName, password, null, null);
	}

	/// <summary>
	/// Adds a new user account with given name, password and home directory.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <param name="homeDir">The user's virtual home directory.</param>
	/// <returns>A new instance of VirtualPathHost that holds information about newly created account.</returns>
	public VirtualPathHost AddUserWithHome(string userName, string password, string homeDir)
	{
		// Only the home directory is set; the working directory stays null and permissions default
		// to AccessLevel2.All.
		return CreateAndAdd(userName, password, homeDir, null, AccessLevel2.All);
	}

	/// <summary>
	/// Adds a new user account with given name, password and permissions mask.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <param name="permissions">The mask of permissions that user has.</param>
	/// <returns>A new instance of VirtualPathHost that holds information about newly created account.</returns>
	public VirtualPathHost AddUserWithAccess(string userName, string password, AccessLevel2 permissions)
	{
		// Neither directory is set; only the permission mask differs from the plain overload.
		return CreateAndAdd(userName, password, null, null, permissions);
	}

	/// <summary>
	/// Adds a new user account with given name, password, home directory and permissions mask.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <param name="homeDir">The user's virtual home directory.</param>
	/// <param name="permissions">The mask of permissions that user has.</param>
	/// <returns>A new instance of VirtualPathHost that holds information about newly created account.</returns>
	public VirtualPathHost AddUserWithHomeAndAccess(string userName, string password, string homeDir, AccessLevel2 permissions)
	{
		return CreateAndAdd(userName, password, homeDir, null, permissions);
	}

	/// <summary>
	/// Adds a new user account with given name, password, home directory and working directory.
	/// </summary>
	/// <param name="userName">The user name (case insensitive).</param>
	/// <param name="password">The password.</param>
	/// <param name="homeDir">The user's virtual home directory.</param>
	/// <param name="workDir">The user's current directory upon login.</param>
	/// <returns>A new instance of VirtualPathHost that holds information about newly created account.</returns>
	public VirtualPathHost AddUserWithDetails(string userName, string password, string homeDir, string workDir)
	{
		// All public overloads funnel into CreateAndAdd, so any rule for new accounts belongs
		// there.
		return CreateAndAdd(userName, password, homeDir, workDir, AccessLevel2.All);
	}

	/// <summary>
	/// Builds the account first and adds it afterwards, so a constructor failure leaves the
	/// collection unchanged; any check Add makes applies after construction.
	/// </summary>
	internal VirtualPathHost CreateAndAdd(string userName, string password, string homeDir, string workDir, AccessLevel2 permissions)
	{
		VirtualPathHost newUser = new VirtualPathHost(userName, password, homeDir, workDir,
			permissions);
		Add(newUser);
		// Returns the same instance that was added, so later changes to it affect the stored
		// account.
		return newUser;
	}
}
