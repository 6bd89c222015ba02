/*
 * Configures SSH tunnelling: an on/off switch and bindings that default to an empty array, not
 * null.
 */
using System;

namespace Rebex.SftpServer.Config
{
    public class SshTunnellingSection
    {
        private bool _enabled;
        private BindingSection[] _bindings = Array.Empty<BindingSection>();

        public bool Enabled { get => _enabled; set => _enabled = value; }
        public BindingSection[] Bindings { get => _bindings; set => _bindings = value; }
    }
}
