/// <summary>
/// Exposes the server's users as VirtualRootLocation objects over the dictionary handed in by the
/// server, with Convert wrapping each stored ServerUser. Every public add method funnels into
/// CreateAndAddUser, which builds the location, adds it and returns it. Omitted arguments are
/// filled in along the way: home directory and details become null, and the authentication method
/// defaults to AuthMethod2.Password. For example, AddUser("a", "p") goes through AddUserWithDetails
/// and reaches CreateAndAddUser("a", "p", null, null, AuthMethod2.Password).
/// </summary>
internal class UserStore2 : global::Rebex.Net.Servers.Core.UserCollection<VirtualRootLocation>
	{
		internal UserStore2(global::System.Collections.Generic.IDictionary<string, ServerUser> users) : base(users)
		{
		}

		internal override VirtualRootLocation Convert(ServerUser serverUser)
		{
			return VirtualRootLocation.Wrap(serverUser);
		}

		public VirtualRootLocation AddUser(string userName, string password)
		{
			return this.AddUserWithDetails(userName, password, null, null);
		}

		public VirtualRootLocation AddUserWithHome(string userName, string password, string homeDirectory)
		{
			return this.CreateAndAddUser(userName, password, homeDirectory, null, AuthMethod2.Password);
		}

		public VirtualRootLocation AddUserWithAuth(string userName, string password, AuthMethod2 authMethod)
		{
			return this.CreateAndAddUser(userName, password, null, null, authMethod);
		}

		public VirtualRootLocation AddUserWithHomeAuth(string userName, string password, string homeDirectory, AuthMethod2 authMethod)
		{
			return this.CreateAndAddUser(userName, password, homeDirectory, null, authMethod);
		}

		public VirtualRootLocation AddUserWithDetails(string userName, string password, string homeDirectory, string details)
		{
			return this.CreateAndAddUser(userName, password, homeDirectory, details, AuthMethod2.Password);
		}

		/// <summary>
		/// Returns the same instance that was added, so callers can keep configuring the user after
		/// insertion.
		/// </summary>
		internal VirtualRootLocation CreateAndAddUser(string userName, string password, string homeDirectory, string details, AuthMethod2 authMethod)
		{
			VirtualRootLocation user = new VirtualRootLocation(userName, password, homeDirectory, details, authMethod);
			this.Add(user);
			return user;
		}
}
