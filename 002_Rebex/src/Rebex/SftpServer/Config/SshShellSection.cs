/*
 * Holds the single on/off switch for the SSH shell.
 */
namespace Rebex.SftpServer.Config
{
    public class SshShellSection
    {
        private bool _enabled;

        public bool Enabled { get => _enabled; set => _enabled = value; }
    }
}
