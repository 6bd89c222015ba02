/*
 * Implements IRequestHandler; both methods are empty and do nothing.
 */
using Rebex.SftpServer.Users;

public sealed class UserEventHandler : IRequestHandler
{
    public void Configure(ClientSession session)
    {
    }

    public void Handle(CommandContext value, User user)
    {
    }
}
