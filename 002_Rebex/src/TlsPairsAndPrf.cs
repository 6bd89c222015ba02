/// <summary>
/// Holds small immutable two-value records, a lock-guarded ring buffer of bytes, static byte and
/// random helpers, and two ways of deriving key material from a seed and the fixed "master secret"
/// label. The records compare and hash by both fields through EqualityComparer&lt;T&gt;.Default, so
/// they behave as values. KeyDerivationBase lets a caller request key material without knowing
/// whether it comes from a raw secret run through xli or from a DerivedKey handed an HmacRequest.
/// Dispose on either wipes or disposes the secret the instance holds. PrfDeriveBytes expands a
/// secret and seed into any number of bytes by chaining a hash object set up from the secret.
/// </summary>
sealed class ChainPair<TChain, TManagedChainCopy> {
  readonly TChain chain;
  readonly TManagedChainCopy managedChainCopy;
  public TChain Chain {
    get {
       return chain;
    }
  }
  public TManagedChainCopy ManagedChainCopy {
    get {
       return managedChainCopy;
    }
  }
  public ChainPair(TChain chain, TManagedChainCopy managedChainCopy) {
    this.chain = chain;
    this.managedChainCopy = managedChainCopy;
  }
  /// <summary>
  /// The as-cast yields null for a null argument or for any other type, including this class with
  /// different type arguments, so those cases fall through to return default, which is false. The
  /// second field is compared only when the first already matches.
  /// </summary>
  public override bool Equals(object value) {
    ChainPair<TChain, TManagedChainCopy> other = value as ChainPair<TChain, TManagedChainCopy>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TChain>.Default.Equals(chain, other.chain)) return System.Collections.Generic.EqualityComparer<TManagedChainCopy>.Default.Equals(managedChainCopy, other.managedChainCopy);
    }
    return default;
  }
  /// <summary>
  /// Uses the same comparers as Equals, so pairs that compare equal always get equal hashes. A null
  /// field contributes 0, since the default comparer hashes null as 0.
  /// </summary>
  public override int GetHashCode() => (unchecked(1735426392 * -1521134295) + System.Collections.Generic.EqualityComparer<TChain>.Default.GetHashCode(chain)) * -1521134295 + System.Collections.Generic.EqualityComparer<TManagedChainCopy>.Default.GetHashCode(managedChainCopy);
  public override string ToString() {
    string format = "{{ <>h__TransparentIdentifier0 = {0}, managedChainCopy = {1} }}";
    object[] args = new object[2];
    // A null field is passed as a null argument, which string.Format renders as empty text instead
    // of throwing.
    args[0] = chain != null ? chain.ToString() : null;
    args[1] = managedChainCopy != null ? managedChainCopy.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// Follows the same equality, hashing and formatting rules as ChainPair, here pairing app secrets
/// with a client-finished check result.
/// </summary>
sealed class SecretsResultPair<TAppSecrets, TCheckClientFinishedResult> {
  readonly TAppSecrets appSecrets;
  readonly TCheckClientFinishedResult checkClientFinishedResult;
  public TAppSecrets AppSecrets {
    get {
       return appSecrets;
    }
  }
  public TCheckClientFinishedResult CheckClientFinishedResult {
    get {
       return checkClientFinishedResult;
    }
  }
  public SecretsResultPair(TAppSecrets appSecrets, TCheckClientFinishedResult checkClientFinishedResult) {
    this.appSecrets = appSecrets;
    this.checkClientFinishedResult = checkClientFinishedResult;
  }
  public override bool Equals(object value) {
    SecretsResultPair<TAppSecrets, TCheckClientFinishedResult> other = value as SecretsResultPair<TAppSecrets, TCheckClientFinishedResult>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TAppSecrets>.Default.Equals(appSecrets, other.appSecrets)) return System.Collections.Generic.EqualityComparer<TCheckClientFinishedResult>.Default.Equals(checkClientFinishedResult, other.checkClientFinishedResult);
    }
    return default;
  }
  public override int GetHashCode() => (unchecked(-1293109682 * -1521134295) + System.Collections.Generic.EqualityComparer<TAppSecrets>.Default.GetHashCode(appSecrets)) * -1521134295 + System.Collections.Generic.EqualityComparer<TCheckClientFinishedResult>.Default.GetHashCode(checkClientFinishedResult);
  public override string ToString() {
    string format = "{{ appSecrets = {0}, checkClientFinishedResult = {1} }}";
    object[] args = new object[2];
    args[0] = appSecrets != null ? appSecrets.ToString() : null;
    args[1] = checkClientFinishedResult != null ? checkClientFinishedResult.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// Same value-pair pattern, joining an outer value with a store-message result.
/// </summary>
sealed class StoreMessagePair2<TOuter, TStoreMessageResult> {
  readonly TOuter outer;
  readonly TStoreMessageResult storeMessageResult;
  public TOuter Outer {
    get {
       return outer;
    }
  }
  public TStoreMessageResult StoreMessageResult {
    get {
       return storeMessageResult;
    }
  }
  public StoreMessagePair2(TOuter outer, TStoreMessageResult storeMessageResult) {
    this.outer = outer;
    this.storeMessageResult = storeMessageResult;
  }
  public override bool Equals(object value) {
    StoreMessagePair2<TOuter, TStoreMessageResult> other = value as StoreMessagePair2<TOuter, TStoreMessageResult>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TOuter>.Default.Equals(outer, other.outer)) return System.Collections.Generic.EqualityComparer<TStoreMessageResult>.Default.Equals(storeMessageResult, other.storeMessageResult);
    }
    return default;
  }
  public override int GetHashCode() => (unchecked(-483809210 * -1521134295) + System.Collections.Generic.EqualityComparer<TOuter>.Default.GetHashCode(outer)) * -1521134295 + System.Collections.Generic.EqualityComparer<TStoreMessageResult>.Default.GetHashCode(storeMessageResult);
  public override string ToString() {
    string format = "{{ <>h__TransparentIdentifier0 = {0}, storeMessageResult = {1} }}";
    object[] args = new object[2];
    args[0] = outer != null ? outer.ToString() : null;
    args[1] = storeMessageResult != null ? storeMessageResult.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// Same value-pair pattern, joining an outer value with app keys that carry a resumption secret.
/// </summary>
sealed class ResumptionKeysPair<TOuter, TAppKeysWithResumptionSecret> {
  readonly TOuter outer;
  readonly TAppKeysWithResumptionSecret appKeysWithResumptionSecret;
  public TOuter Outer {
    get {
       return this.outer;
    }
  }
  public TAppKeysWithResumptionSecret AppKeysWithResumptionSecret {
    get {
       return this.appKeysWithResumptionSecret;
    }
  }
  public ResumptionKeysPair(TOuter outer, TAppKeysWithResumptionSecret appKeysWithResumptionSecret) {
    this.outer = outer;
    this.appKeysWithResumptionSecret = appKeysWithResumptionSecret;
  }
  public override bool Equals(object value) {
    ResumptionKeysPair<TOuter, TAppKeysWithResumptionSecret> other = value as ResumptionKeysPair<TOuter, TAppKeysWithResumptionSecret>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TOuter>.Default.Equals(this.outer, other.outer)) return System.Collections.Generic.EqualityComparer<TAppKeysWithResumptionSecret>.Default.Equals(this.appKeysWithResumptionSecret, other.appKeysWithResumptionSecret);
    }
    return default;
  }
  public override int GetHashCode() => (unchecked(307456347 * -1521134295) + System.Collections.Generic.EqualityComparer<TOuter>.Default.GetHashCode(this.outer)) * -1521134295 + System.Collections.Generic.EqualityComparer<TAppKeysWithResumptionSecret>.Default.GetHashCode(this.appKeysWithResumptionSecret);
  public override string ToString() {
    string format = "{{ <>h__TransparentIdentifier1 = {0}, appKeysWithResumptionSecret = {1} }}";
    object[] args = new object[2];
    args[0] = this.outer != null ? this.outer.ToString() : null;
    args[1] = this.appKeysWithResumptionSecret != null ? this.appKeysWithResumptionSecret.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// Same value-pair pattern, joining an outer value with a client certificate taken from a PSK.
/// </summary>
sealed class PskCertificatePair<TOuter, TClientCertificateFromPsk> {
  readonly TOuter outer;
  readonly TClientCertificateFromPsk clientCertificateFromPsk;
  public TOuter Outer {
    get {
       return outer;
    }
  }
  public TClientCertificateFromPsk ClientCertificateFromPsk {
    get {
       return clientCertificateFromPsk;
    }
  }
  public PskCertificatePair(TOuter outer, TClientCertificateFromPsk clientCertificateFromPsk) {
    this.outer = outer;
    this.clientCertificateFromPsk = clientCertificateFromPsk;
  }
  public override bool Equals(object value) {
    PskCertificatePair<TOuter, TClientCertificateFromPsk> other = value as PskCertificatePair<TOuter, TClientCertificateFromPsk>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TOuter>.Default.Equals(outer, other.outer)) return System.Collections.Generic.EqualityComparer<TClientCertificateFromPsk>.Default.Equals(clientCertificateFromPsk, other.clientCertificateFromPsk);
    }
    return default;
  }
  public override int GetHashCode() => (unchecked(-908920399 * -1521134295) + System.Collections.Generic.EqualityComparer<TOuter>.Default.GetHashCode(outer)) * -1521134295 + System.Collections.Generic.EqualityComparer<TClientCertificateFromPsk>.Default.GetHashCode(clientCertificateFromPsk);
  public override string ToString() {
    string format = "{{ <>h__TransparentIdentifier2 = {0}, clientCertificateFromPsk = {1} }}";
    object[] args = new object[2];
    args[0] = outer != null ? outer.ToString() : null;
    args[1] = clientCertificateFromPsk != null ? clientCertificateFromPsk.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// Same value-pair pattern, joining an outer value with the next state.
/// </summary>
sealed class NextStatePair3<TOuter, TNextState> {
  readonly TOuter outer;
  readonly TNextState nextState;
  public TOuter Outer {
    get {
       return outer;
    }
  }
  public TNextState NextState {
    get {
       return nextState;
    }
  }
  public NextStatePair3(TOuter outer, TNextState nextState) {
    this.outer = outer;
    this.nextState = nextState;
  }
  public override bool Equals(object value) {
    NextStatePair3<TOuter, TNextState> other = value as NextStatePair3<TOuter, TNextState>;
    if (!(other == null)) {
      if (System.Collections.Generic.EqualityComparer<TOuter>.Default.Equals(outer, other.outer)) return System.Collections.Generic.EqualityComparer<TNextState>.Default.Equals(nextState, other.nextState);
    }
    return default;
  }
  public override int GetHashCode() => (unchecked(1241360928 * -1521134295) + System.Collections.Generic.EqualityComparer<TOuter>.Default.GetHashCode(outer)) * -1521134295 + System.Collections.Generic.EqualityComparer<TNextState>.Default.GetHashCode(nextState);
  public override string ToString() {
    string format = "{{ <>h__TransparentIdentifier3 = {0}, nextState = {1} }}";
    object[] args = new object[2];
    args[0] = outer != null ? outer.ToString() : null;
    args[1] = nextState != null ? nextState.ToString() : null;
    return string.Format(null, format, args);
  }
}
/// <summary>
/// readPosition marks the oldest stored byte and count says how many are stored. The write position
/// is derived from the two rather than kept, and a lock on syncRoot stops Read and Write from
/// interleaving.
/// </summary>
class CircularBuffer {
  readonly byte[] buffer;
  int readPosition;
  int count;
  readonly object syncRoot = new object();
  public int Capacity {
    get {
       return buffer.Length;
    }
  }
  public int FreeSpace {
    get {
       return buffer.Length - count;
    }
  }
  public int Count {
    get {
       return count;
    }
  }
  /// <summary>
  /// The array size set here stays the capacity for the buffer's lifetime.
  /// </summary>
  public CircularBuffer(int capacity) => buffer = new byte[capacity];
  public void Write(byte[] data, int offset, int length) {
    lock (syncRoot) {
      // Writes are all-or-nothing: a write that does not fit throws before any byte or count
      // changes.
      if (length > FreeSpace) throw new System.InvalidOperationException("Not enough space in the buffer.");
      // Example: with capacity 8, readPosition 6 and count 1, writePosition is 7.
      int writePosition = (readPosition + count) % buffer.Length;
      count += length;
      // Continuing with length 3: tailSpace is 1, so one byte lands at index 7 and the other two
      // wrap to indices 0 and 1.
      int tailSpace = buffer.Length - writePosition;
      if (length <= tailSpace) {
        System.Array.Copy(data, offset, buffer, writePosition, length);
        return;
      }
      System.Array.Copy(data, offset, buffer, writePosition, tailSpace);
      System.Array.Copy(data, offset + tailSpace, buffer, 0, length - tailSpace);
    }
  }
  public int Read(byte[] data, int offset, int length) {
    lock (syncRoot) {
      // Reads may be partial: a request larger than count is trimmed to count, and an empty buffer
      // returns 0 without touching data.
      length = System.Math.Min(length, count);
      if (length == 0)
        return 0;
      int tailLength = buffer.Length - readPosition;
      if (length <= tailLength) {
        System.Array.Copy(buffer, readPosition, data, offset, length);
        readPosition = (readPosition + length) % buffer.Length;
      } else {
        System.Array.Copy(buffer, readPosition, data, offset, tailLength);
        readPosition = length - tailLength;
        System.Array.Copy(buffer, 0, data, offset + tailLength, readPosition);
      }
      // Dropping count frees exactly the bytes just copied out, making that space available to
      // later Write calls.
      count -= length;
      return length;
    }
  }
}
/// <summary>
/// Only static members are used, and the private constructor keeps the class from being
/// instantiated or derived from elsewhere.
/// </summary>
abstract class TlsCryptoUtils {
  TlsCryptoUtils() {
  }
  /// <summary>
  /// Reads four bytes most significant first, so 01 02 03 04 gives 0x01020304. The shifted parts
  /// never overlap, so adding them equals OR-ing them. At least four bytes must exist from offset.
  /// </summary>
  public static uint ReadUInt32BigEndian(byte[] data, int offset) => ((uint)data[offset] << 24) + ((uint)data[offset + 1] << 16) + ((uint)data[offset + 2] << 8) + data[offset + 3];
  /// <summary>
  /// Serves bytes from a shared 1024-byte pool instead of calling the generator per request.
  /// Locking on the generator serialises callers, so no pool byte goes to two of them.
  /// </summary>
  public static void FillRandom(byte[] buffer, int offset, int count) {
    lock (RandomPool.Generator) {
      while (count > 0) {
        // The pool refills only once it is fully used, so a refill replaces only bytes already
        // handed out.
        if (RandomPool.PoolRemaining == 0) {
          RandomPool.Generator.GetBytes(RandomPool.Pool);
          RandomPool.PoolRemaining = 1024;
        }
        int chunk = count;
        if (chunk > RandomPool.PoolRemaining)
          chunk = RandomPool.PoolRemaining;
        // Unused bytes sit at the end of the pool, starting at 1024 minus PoolRemaining. Example:
        // a request for 1500 bytes with an empty pool refills and copies all 1024, then refills
        // again and copies 476, leaving 548 for the next caller.
        System.Array.Copy(RandomPool.Pool, 1024 - RandomPool.PoolRemaining, buffer, offset, chunk);
        count -= chunk;
        offset += chunk;
        RandomPool.PoolRemaining -= chunk;
      }
    }
  }
  /// <summary>
  /// Counts the bytes after any leading zeros. For example, {0, 0, 5, 0} gives 2, an all-zero array
  /// gives 0, and null gives 0.
  /// </summary>
  public static int GetSignificantLength(byte[] data) {
    if (data == null)
      return 0;
    int length = data.Length;
    for (int i = 0; i < data.Length && data[i] == 0; i++)
      length--;
    return length;
  }
  /// <summary>
  /// Null on either side, including both, counts as unequal. Otherwise the lengths must match, and
  /// bytes are compared in order until the first difference.
  /// </summary>
  public static bool ByteArraysEqual(byte[] first, byte[] second) {
    if (first == null)
      return false;
    if (second == null)
      return false;
    if (first.Length != second.Length)
      return false;
    for (int i = 0; i < first.Length; i++) {
      if (first[i] != second[i])
        return false;
    }
    return true;
  }
  /// <summary>
  /// Holds the state behind FillRandom, which reads and changes these fields under its lock on
  /// Generator. PoolRemaining starts at 0, so the first request fills the pool.
  /// </summary>
  static class RandomPool {
    public static System.Security.Cryptography.RandomNumberGenerator Generator;
    public static byte[] Pool;
    public static int PoolRemaining;
    static RandomPool() {
      Generator = AlgorithmFeatures.nkd();
      Pool = new byte[1024];
      PoolRemaining = 0;
    }
  }
}
/// <summary>
/// Subclasses derive key material for a given protocol, hash algorithm and seed, and Dispose
/// releases whatever secret the subclass holds.
/// </summary>
abstract class KeyDerivationBase : System.IDisposable {
  protected const string MasterSecretLabel = "master secret";
  public abstract byte[] DeriveKeyMaterial(Rebex.Net.TlsProtocol protocol, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm, byte[] seed);
  public abstract void Dispose();
  protected KeyDerivationBase() {
  }
}
class LegacyTlsPrf : KeyDerivationBase {
  readonly byte[] secret;
  /// <summary>
  /// Returns the stored array itself rather than a copy, so Dispose also wipes what callers
  /// received here.
  /// </summary>
  public byte[] Secret {
    get {
       return this.secret;
    }
  }
  /// <summary>
  /// The caller's array is stored without copying, and Dispose later zeroes it in place.
  /// </summary>
  public LegacyTlsPrf(byte[] secret) => this.secret = secret;
  public override byte[] DeriveKeyMaterial(Rebex.Net.TlsProtocol protocol, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm, byte[] seed) {
    // Protocol values below 771 ignore the requested hash and use MD5SHA1.
    if ((int)protocol < 771)
      hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1;
    xli prf = new xli(hashAlgorithm, this.secret, MasterSecretLabel, seed);
    try {
      // The result is always 48 bytes, and the finally resets the xli instance even if GetBytes
      // throws.
      return prf.GetBytes(48);
    }
    finally { prf.Reset(); }
  }
  public override void Dispose() => System.Array.Clear(this.secret, 0, this.secret.Length);
}
class Tls12Prf : KeyDerivationBase {
  readonly DerivedKey key;
  public Tls12Prf(DerivedKey key) => this.key = key;
  public override byte[] DeriveKeyMaterial(Rebex.Net.TlsProtocol protocol, Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm, byte[] seed) {
    // Derivation is delegated to the DerivedKey through an HmacRequest carrying the PRF name, the
    // protocol value, the seed and the label encoded by TextEncodings.bwo.
    HmacRequest request = new HmacRequest();
    request.vqu = "TLS_PRF";
    request.fxo = (int)protocol;
    request.fxn = seed;
    request.fxm = TextEncodings.bwo.GetBytes(MasterSecretLabel);
    // The hash identifier is set only for protocol 771 and above. Below that, vqv keeps its
    // default and hashAlgorithm has no effect.
    if ((int)protocol >= 771)
      request.vqv = AlgorithmIdentifiers.mzi(hashAlgorithm.ToString());
    return this.key.rgi(request);
  }
  /// <summary>
  /// The DerivedKey passed to the constructor is disposed along with this instance.
  /// </summary>
  public override void Dispose() => this.key.Dispose();
}
/// <summary>
/// chainValue carries the running value between blocks, and output holds generated bytes for
/// GetBytes to return.
/// </summary>
class PrfDeriveBytes : System.Security.Cryptography.DeriveBytes {
  byte[] chainValue;
  byte[] seed;
  IHashAlgorithm hmac;
  xlp output;
  public PrfDeriveBytes(Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm, byte[] secret, byte[] seed) {
    HashProvider provider = new HashProvider(hashAlgorithm);
    provider.xbn = SignatureMode.Encoded2;
    provider.frr(secret);
    hmac = provider.frz();
    this.seed = seed;
    output = new xlp();
    // Reset sets chainValue to the seed, which the first GetBytes call needs before it can hash
    // anything.
    Reset();
  }
  public override void Reset() {
    output.qev();
    chainValue = seed;
  }
  /// <summary>
  /// Each round first hashes chainValue to get the next chain value, then hashes that value
  /// followed by the seed to make one output block. Blocks are added until output holds at least
  /// count bytes, then count bytes are taken from its start and qeu is called with count.
  /// </summary>
  public override byte[] GetBytes(int count) {
    while (output.Length < count) {
      hmac.Update(chainValue, 0, chainValue.Length);
      chainValue = hmac.Finish2();
      // Every Finish2 is followed by Reset before the hash object is used again.
      hmac.Reset();
      hmac.Update(chainValue, 0, chainValue.Length);
      hmac.Update(seed, 0, seed.Length);
      byte[] block = hmac.Finish2();
      hmac.Reset();
      output.Write(block, 0, block.Length);
    }
    byte[] result = output.GetBytes(0, count);
    output.qeu(count);
    return result;
  }
  /// <summary>
  /// Call this only when no more bytes are needed, because hmac is disposed and chainValue and seed
  /// are dropped.
  /// </summary>
  public void ClearSecrets() {
    hmac.Dispose();
    chainValue = null;
    seed = null;
  }
}
