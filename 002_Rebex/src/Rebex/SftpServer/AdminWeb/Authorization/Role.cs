namespace Rebex.SftpServer.AdminWeb.Authorization
{
	/// <summary>
	/// A role a user holds, named as in <see cref="Rebex.SftpServer.Users.User.Roles"/> (e.g. "webadmin").
	/// </summary>
	public class Role
	{
		public Role()
		{
		}

		public Role(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}
}
