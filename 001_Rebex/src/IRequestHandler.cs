/// <summary>
/// Configures a ClientSession and handles each command for a given user.
/// </summary>
public interface IRequestHandler
{
    void Configure(ClientSession session);

    void Handle(CommandContext value, Rebex.SftpServer.Users.User user);
}
