using System;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer
{
    internal static class PluginRegistration
    {
        private static bool _pluginsRegistered;

        /// <summary>
        /// This method registers custom plugins (algorithm classes) into the cryptography provider.
        /// </summary>
        public static void RegisterPlugins()
        {
            // Repeat calls return here, so each algorithm factory is registered with the crypto
            // provider at most once per process; the flag is not synchronized, so concurrent first
            // calls can both register.
            if (_pluginsRegistered) return;

            // register additional algorithms: Curve25519, Ed25519 and elliptic curves
            CryptoProvider.RegisterAlgorithm(new Func<string, object>(Curve25519.Create));
            CryptoProvider.RegisterAlgorithm(new Func<string, object>(Ed25519.Create));
            CryptoProvider.RegisterAlgorithm(new Func<string, object>(EllipticCurveAlgorithm.Create));

            _pluginsRegistered = true;
        }
    }
}
