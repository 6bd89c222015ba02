/*
 * Supplies one socket's certificate choices to the TLS settings, working through members of the
 * Provider given at construction. It can pick a client chain by issuer names through a provider
 * callback. It can choose among offered chains by matching signature schemes. It can validate a
 * peer chain against the server's host name and list the provider's distinguished names.
 * ValidateCertificateChain and GetDistinguishedNames call ThrowIfDisposed first.
 */
using System;
using System.Linq;
using Rebex.Security.Certificates;

internal class TlsClientCertificateSelector : SettingsStore
{
  private readonly TlsSocket socket;

  private readonly Provider parameters;

  public TlsClientCertificateSelector(TlsSocket socket, Provider parameters)
  {
    // This evaluates to socket == null, since 0 != 0 is false; both arguments must be non-null.
    bool flag = socket == null ? true : 0 != 0;
    if (flag)
      throw new ArgumentNullException("socket");
    bool flag2 = parameters == null ? true : 0 != 0;
    if (flag2)
      throw new ArgumentNullException("parameters");
    this.socket = socket;
    this.parameters = parameters;
  }

  public override Optional<CertificateChain> SelectByAuthorities(Segment<DistinguishedName> issuers)
  {
    // A result counts only if it has a leaf certificate; a null chain or a chain without a leaf
    // becomes None.
    CertificateChain certificateChain = parameters.ixf.qxh(socket, issuers.ToArray());
    bool flag = certificateChain != null && certificateChain.LeafCertificate != null;
    if (flag)
      return certificateChain;
    return Optional<CertificateChain>.None;
  }

  public override Segment<CertificateEntry> GetCertificateEntries(CertificateChain chain)
  {
    return GetCertificateEntries(chain, parameters.ixp);
  }

  /// <summary>
  /// Tries three passes, strictest first: every link signed with a mutually supported scheme, then
  /// only the leaf, then any leaf whose scheme is known and passes the IsSha1Signature check. Returns empty
  /// when no chain qualifies.
  /// </summary>
  public override Optional<CertificateChain> SelectChain(Segment<CertificateChain> chains, Segment<SignatureScheme> signatureSchemes, Segment<SignatureScheme> certificateSchemes)
  {
    // supported holds the schemes found both locally and in the peer's signatureSchemes, in local
    // order with duplicates dropped, as Intersect yields them.
    SignatureScheme[] localSchemes = TlsCapabilityExtensions.GetSignatureAlgorithms(parameters);
    Segment<SignatureScheme> supported = ArrayExtensions2.AsSegment<SignatureScheme>(localSchemes.Intersect(signatureSchemes).ToArray<SignatureScheme>());
    parameters.wzj(chains.ToArray());
    // A chain is kept only if its leaf's schemes also appear in certificateSchemes and
    // localSchemes; for example, leaf schemes {A, B}, certificate schemes {B} and local {B, C}
    // keep it. Null chains and chains without a leaf are dropped.
    CertificateChain[] array = chains.Where(delegate(CertificateChain candidate)
    {
      bool flag = candidate != null && candidate.LeafCertificate != null;
      if (flag)
      {
        return SettingsStore.GetSupportedSignatureSchemes(candidate.LeafCertificate, false).Intersect(certificateSchemes).Intersect(localSchemes).Any<SignatureScheme>();
      }
      return false;
    }).ToArray<CertificateChain>();
    bool flag4 = array.Length == 0;
    if (flag4)
      return Optional<CertificateChain>.None;
    for (int i = 0; i < array.Length; i++)
    {
      CertificateChain certificateChain = array[i];
      bool flag6 = true;
      // In the first pass, the inner loop stops at the first certificate whose signature is not
      // supported, and the first chain with no such certificate is returned.
      for (int num = 0; flag6 && num < certificateChain.Count; num++)
      {
        if (!IsSignatureSupported(certificateChain, num, supported))
          flag6 = false;
      }
      if (flag6)
        return certificateChain;
    }
    for (int i = 0; i < array.Length; i++)
    {
      CertificateChain certificateChain2 = array[i];
      // In the second pass, only index 0, the leaf, must be self-issued or signed with a supported
      // scheme.
      bool flag10 = IsSignatureSupported(certificateChain2, 0, supported);
      if (flag10)
        return certificateChain2;
    }
    for (int i = 0; i < array.Length; i++)
    {
      CertificateChain certificateChain3 = array[i];
      // In the third pass, the scheme is derived from the leaf and the next certificate, or null
      // for a one-certificate chain, without checking supported; the default value and schemes
      // flagged by IsSha1Signature are skipped.
      Certificate anotherCertificate = certificateChain3.Count > 1 ? certificateChain3[1] : null;
      SignatureScheme signatureScheme = SettingsStore.GetSignatureScheme(certificateChain3[0], anotherCertificate);
      bool flag12 = signatureScheme == default(SignatureScheme);
      if (!flag12)
      {
        bool flag14 = SettingsStore.IsSha1Signature(signatureScheme);
        if (!flag14)
          return certificateChain3;
      }
    }
    return Optional<CertificateChain>.None;
  }

  private static bool IsSignatureSupported(CertificateChain chain, int index, Segment<SignatureScheme> supported)
  {
    // A certificate flagged IsSelfIssued passes without any check of its signature scheme.
    Certificate certificate = chain[index];
    if (certificate.IsSelfIssued)
      return true;
    // The certificate after index goes to GetSignatureScheme, or null at the chain's end; for
    // example, index 2 in a three-certificate chain gives null.
    index++;
    Certificate anotherCertificate = index < chain.Count ? chain[index] : null;
    SignatureScheme signatureScheme = SettingsStore.GetSignatureScheme(certificate, anotherCertificate);
    // A scheme that could not be derived, the default value, fails the check.
    bool flag5 = signatureScheme == default(SignatureScheme);
    if (flag5)
      return false;
    return supported.Exists((SignatureScheme candidate) => candidate == signatureScheme);
  }

  public override HashAlgorithmType ValidateCertificateChain(CertificateChain chain, ServerName2 serverName)
  {
    this.ThrowIfDisposed();
    // The provider gets the host name only when one is present, and null otherwise.
    string name = serverName.HasHostName ? (string)serverName : null;
    return parameters.ixb.wez(socket, name, chain);
  }

  public override Segment<DistinguishedName> GetDistinguishedNames(ServerName2 serverName)
  {
    this.ThrowIfDisposed();
    DistinguishedName[] array = parameters.ixi;
    // A null list from the provider becomes an empty array, so this never returns a null array.
    bool flag = array == null;
    if (flag)
      array = new DistinguishedName[0];
    return array;
  }
}
