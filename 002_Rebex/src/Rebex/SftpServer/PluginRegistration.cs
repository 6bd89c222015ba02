using Rebex.Security.Cryptography;

namespace Rebex.SftpServer
{
    /// <summary>
    /// Plugin registration. Cryptography providers that are supplied as plugins 
    /// need to be registered. This operation must be done once before any server classes are used.
    /// </summary>
    static class PluginRegistration
    {
        private static bool _pluginsRegistered;

        /// <summary>
        /// Repeated calls register nothing more. The flag is a plain static with no locking, so the
        /// first call should complete before concurrent use.
        /// </summary>
        public static void RegisterPlugins()
        {
            if (!_pluginsRegistered)
            {
                // register Curve25519 algorithm plugin
                KeyAgreement.RegisterProvider(Curve25519.Create);

                // register Ed25519 algorithm plugin
                KeyAgreement.RegisterProvider(Ed25519.Create);

                // register the elliptic curve cryptography algorithm plugin
                KeyAgreement.RegisterProvider(EllipticCurveAlgorithm.Create);
            }

            _pluginsRegistered = true;
        }
    }
}
