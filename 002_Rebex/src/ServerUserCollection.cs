/*
 * A user collection over a caller-supplied dictionary. Items pass through Convert unchanged, and
 * AddUser creates, adds and returns a user.
 */
using System.Collections.Generic;
using Rebex.Net.Servers.Core;

internal class ServerUserCollection : UserCollection<ServerUser> {

    internal ServerUserCollection(IDictionary<string, ServerUser> users) : base(users) { }

    internal override ServerUser Convert(ServerUser serverUser) => serverUser;

    public ServerUser AddUser(string userName, string password) {
        ServerUser user = new ServerUser(userName, password);
        Add(user);
        return user;
    }
}
