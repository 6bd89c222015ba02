/*
 * Turns TlsParameters into ordered lists of what a handshake offers. GetSupportedCurves and
 * GetSupportedSignatureAlgorithms each walk a fixed candidate array and keep the entries whose
 * mapped flag bit is set and that pass extra per-entry checks. When nothing survives,
 * FilterEnabled throws a fatal HandshakeFailure TlsException. SupportsVersion and
 * GetProtocolVersions both read the version bits from bza.
 */
using System;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Cryptography;

static class TlsAlgorithmExtensions
{
    /// <summary>
    /// The order here is the order of the returned array, because FilterEnabled keeps input order.
    /// </summary>
    private static readonly ExtensionKind[] AllCurves =
    {
        ExtensionKind.ExtendedMasterSecret,
        ExtensionKind.TokenBinding,
        ExtensionKind.SessionTicket,
        ExtensionKind.KeyShare,
        ExtensionKind.PskKeyExchangeModes,
        ExtensionKind.RenegotiationInfo,
        ExtensionKind.ServerName,
        ExtensionKind.MaxFragmentLength,
        ExtensionKind.Padding,
        ExtensionKind.Alpn,
    };

    /// <summary>
    /// Preference order of the result, as with the curves above.
    /// </summary>
    private static readonly SignatureScheme[] AllSignatureSchemes =
    {
        SignatureScheme.EcdsaSecp256r1Sha256,
        SignatureScheme.EcdsaSecp384r1Sha384,
        SignatureScheme.EcdsaSecp521r1Sha512,
        SignatureScheme.RsaPssRsaeSha256,
        SignatureScheme.RsaPssRsaeSha384,
        SignatureScheme.RsaPssRsaeSha512,
        SignatureScheme.RsaPssPssSha256,
        SignatureScheme.RsaPssPssSha384,
        SignatureScheme.RsaPssPssSha512,
        SignatureScheme.Ed25519,
        SignatureScheme.Ed448,
        SignatureScheme.RsaPkcs1Sha256,
        SignatureScheme.RsaPkcs1Sha384,
        SignatureScheme.RsaPkcs1Sha512,
        SignatureScheme.EcdsaSha1,
        SignatureScheme.RsaPkcs1Sha1,
    };

    public static bool SupportsVersion(this TlsParameters self, TlsVersion tlsVersion)
    {
        // True when at least one requested bit is enabled, so a combined mask passes if any single
        // one of its versions is set.
        return 0 != (self.bza() & tlsVersion);
    }

    /// <summary>
    /// Entries without a case, such as PskKeyExchangeModes, map to yps, so that one shared bit
    /// keeps or drops them together.
    /// </summary>
    private static CurveFlags GetCurveFlags(ExtensionKind curve) => curve switch
    {
        ExtensionKind.ExtendedMasterSecret => CurveFlags.ypy,
        ExtensionKind.TokenBinding => CurveFlags.ypz,
        ExtensionKind.SessionTicket => CurveFlags.yqa,
        ExtensionKind.KeyShare => CurveFlags.yqb,
        ExtensionKind.RenegotiationInfo => CurveFlags.ypt,
        ExtensionKind.ServerName => CurveFlags.ypu,
        ExtensionKind.MaxFragmentLength => CurveFlags.ypv,
        ExtensionKind.Padding => CurveFlags.ypw,
        ExtensionKind.Alpn => CurveFlags.ypx,
        _ => CurveFlags.yps,
    };

    /// <summary>
    /// Ed448 and any unlisted scheme fall to fnr.
    /// </summary>
    private static SignatureFlags GetSignatureFlags(SignatureScheme scheme) => scheme switch
    {
        SignatureScheme.RsaPkcs1Sha256 => SignatureFlags.fns,
        SignatureScheme.RsaPkcs1Sha384 => SignatureFlags.fnt,
        SignatureScheme.RsaPkcs1Sha512 => SignatureFlags.fnu,
        SignatureScheme.EcdsaSecp256r1Sha256 => SignatureFlags.fnv,
        SignatureScheme.EcdsaSecp384r1Sha384 => SignatureFlags.fnw,
        SignatureScheme.EcdsaSecp521r1Sha512 => SignatureFlags.fnx,
        SignatureScheme.RsaPssRsaeSha256 => SignatureFlags.fny,
        SignatureScheme.RsaPssRsaeSha384 => SignatureFlags.fnz,
        SignatureScheme.RsaPssRsaeSha512 => SignatureFlags.foa,
        SignatureScheme.RsaPssPssSha256 => SignatureFlags.fob,
        SignatureScheme.RsaPssPssSha384 => SignatureFlags.foc,
        SignatureScheme.RsaPssPssSha512 => SignatureFlags.fod,
        SignatureScheme.Ed25519 => SignatureFlags.foe,
        SignatureScheme.RsaPkcs1Sha1 => SignatureFlags.fof,
        SignatureScheme.EcdsaSha1 => SignatureFlags.fog,
        _ => SignatureFlags.fnr,
    };

    public static ExtensionKind[] GetSupportedCurves(this TlsParameters self)
    {
        CurveFlags allowedCurves = self.tkh;
        // Without LegacyRenegotiation the five lowest flag bits are cleared, so every entry whose
        // flag lies in them is dropped whatever tkh allows.
        if (!FeatureFlags3.LegacyRenegotiation)
            allowedCurves &= ~(CurveFlags)0x1F;

        // Each bzl check ties one of the first four candidates to a BrainpoolCurve value for TLS
        // 1.3; the filter below uses these results after the flag test.
        bool firstCurveAllowed = self.bzl(BrainpoolCurve.mvg, TlsProtocol.TLS13);
        bool secondCurveAllowed = self.bzl(BrainpoolCurve.mvh, TlsProtocol.TLS13);
        bool thirdCurveAllowed = self.bzl(BrainpoolCurve.mvi, TlsProtocol.TLS13);
        bool fourthCurveAllowed = self.bzl(BrainpoolCurve.mvm, TlsProtocol.TLS13);

        // The message depends on whether any of the four checks passed. If none did, the error
        // points to a missing elliptic curve plugin; otherwise it reports that usable curves were
        // disabled.
        string errorHasNoCurve = (firstCurveAllowed | secondCurveAllowed | thirdCurveAllowed | fourthCurveAllowed)
            ? "All usable elliptic curves have been disabled."
            : "TLS 1.3 requires elliptic curve cryptography, "
              + "which needs a plugin on this platform. See https://www.rebex.net/kb/elliptic-curve-plugins/ "
              + "for more information.";

        return FilterEnabled(AllCurves, curve =>
        {
            // An entry must pass its flag bit and, for the first four, its bzl result too; for
            // example, KeyShare with yqb set but fourthCurveAllowed false is dropped.
            if ((GetCurveFlags(curve) & allowedCurves) == 0)
                return false;

            switch (curve)
            {
                case ExtensionKind.ExtendedMasterSecret:
                    return firstCurveAllowed;
                case ExtensionKind.TokenBinding:
                    return secondCurveAllowed;
                case ExtensionKind.SessionTicket:
                    return thirdCurveAllowed;
                case ExtensionKind.KeyShare:
                    return fourthCurveAllowed;
                default:
                    return true;
            }
        }, errorHasNoCurve);
    }

    public static SignatureScheme[] GetSupportedSignatureAlgorithms(this TlsParameters self)
    {
        SignatureFlags allowedSignatures = self.tki;
        return FilterEnabled(
            AllSignatureSchemes,
            scheme => IsSignatureAllowed(self, allowedSignatures, scheme),
            "All usable signature algorithms have been disabled.");
    }

    /// <summary>
    /// The flag bit is tested first, then each scheme on its own terms. The three ECDSA curve
    /// schemes each need bzk to accept ECDsa with their OID. Ed25519 and the three RsaPssPss
    /// schemes are always refused, and the rest pass.
    /// </summary>
    private static bool IsSignatureAllowed(TlsParameters parameters, SignatureFlags allowedSignatures, SignatureScheme scheme)
    {
        if ((GetSignatureFlags(scheme) & allowedSignatures) == 0)
            return false;

        switch (scheme)
        {
            case SignatureScheme.EcdsaSecp256r1Sha256:
                return parameters.bzk(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7");
            case SignatureScheme.EcdsaSecp384r1Sha384:
                return parameters.bzk(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34");
            case SignatureScheme.EcdsaSecp521r1Sha512:
                return parameters.bzk(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35");
            case SignatureScheme.Ed25519:
            case SignatureScheme.RsaPssPssSha256:
            case SignatureScheme.RsaPssPssSha384:
            case SignatureScheme.RsaPssPssSha512:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Keeps items in input order; an empty result throws with the given message instead of
    /// returning an empty array.
    /// </summary>
    private static T[] FilterEnabled<T>(T[] items, Func<T, bool> isEnabled, string errorMessage)
    {
        var enabled = new List<T>();
        foreach (T item in items)
        {
            if (isEnabled(item))
                enabled.Add(item);
        }

        if (enabled.Count == 0)
            throw new TlsException(TlsAlertLevel.Fatal, AlertDescription.HandshakeFailure, errorMessage, null);

        return enabled.ToArray();
    }

    /// <summary>
    /// Newest version comes first; for example, bits TLS12 and TLS10 give [Tls12, Tls10]. Unlike
    /// the filters above, no enabled version yields an empty array rather than an exception.
    /// </summary>
    public static ProtocolVersion[] GetProtocolVersions(this TlsParameters self)
    {
        TlsVersion versions = self.bza();
        var result = new List<ProtocolVersion>();
        if ((versions & TlsVersion.TLS13) != 0)
            result.Add(ProtocolVersion.Tls13);
        if ((versions & TlsVersion.TLS12) != 0)
            result.Add(ProtocolVersion.Tls12);
        if ((versions & TlsVersion.TLS11) != 0)
            result.Add(ProtocolVersion.Tls11);
        if ((versions & TlsVersion.TLS10) != 0)
            result.Add(ProtocolVersion.Tls10);
        return result.ToArray();
    }
}
