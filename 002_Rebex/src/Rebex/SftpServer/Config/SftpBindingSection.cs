namespace Rebex.SftpServer.Config
{
    /// <summary>
    /// SFTP / SCP network binding.
    /// </summary>
    public class SftpBindingSection : BindingSection
    {
        private bool _scp;
        private bool _sftp;

        /// <summary>
        /// Whether accept SCP clients.
        /// </summary>
        public bool Scp { get => _scp; set => _scp = value; }

        /// <summary>
        /// Whether accept SFTP clients.
        /// </summary>
        public bool Sftp { get => _sftp; set => _sftp = value; }

        /// <summary>
        /// Creates a default <see cref="SftpBindingSection"/> instance that accepts SCP and SFTP clients.
        /// </summary>
        public static SftpBindingSection CreateDefault()
        {
            // Both protocols on; the address and port come from the BindingSection defaults.
            SftpBindingSection binding = new() { Sftp = true, Scp = true };
            return binding;
        }
    }
}
