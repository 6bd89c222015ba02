/// <summary>
/// Provides sixty-two process-wide object instances, each usable as a key or marker that compares
/// equal only to itself. Every field is static and readonly, so each instance is created once when
/// the type is initialized and the reference can never be replaced. The class holds no other state,
/// so creating instances of it gives nothing beyond these static fields.
/// </summary>
internal class SentinelKeys {
  /// <summary>
  /// A plain new object() uses reference equality and an identity hash code, so no other value, not
  /// even another new object(), ever equals this key.
  /// </summary>
  public static readonly object LookupKey01 = new object();
  public static readonly object LookupKey02 = new object();
  public static readonly object LookupKey03 = new object();
  public static readonly object LookupKey04 = new object();
  public static readonly object LookupKey05 = new object();
  public static readonly object LookupKey06 = new object();
  public static readonly object LookupKey07 = new object();
  public static readonly object LookupKey08 = new object();
  public static readonly object LookupKey09 = new object();
  public static readonly object LookupKey10 = new object();
  public static readonly object LookupKey11 = new object();
  public static readonly object LookupKey12 = new object();
  public static readonly object LookupKey13 = new object();
  public static readonly object LookupKey14 = new object();
  public static readonly object LookupKey15 = new object();
  public static readonly object LookupKey16 = new object();
  public static readonly object LookupKey17 = new object();
  public static readonly object LookupKey18 = new object();
  public static readonly object LookupKey19 = new object();
  public static readonly object LookupKey20 = new object();
  public static readonly object LookupKey21 = new object();
  public static readonly object LookupKey22 = new object();
  public static readonly object LookupKey23 = new object();
  public static readonly object LookupKey24 = new object();
  public static readonly object LookupKey25 = new object();
  public static readonly object LookupKey26 = new object();
  public static readonly object LookupKey27 = new object();
  public static readonly object LookupKey28 = new object();
  public static readonly object LookupKey29 = new object();
  public static readonly object LookupKey30 = new object();
  public static readonly object LookupKey31 = new object();
  public static readonly object LookupKey32 = new object();
  public static readonly object LookupKey33 = new object();
  public static readonly object LookupKey34 = new object();
  /// <summary>
  /// The keys carry no data and look alike; they differ only by identity, so using one field in
  /// place of another changes which entry a lookup finds.
  /// </summary>
  public static readonly object LookupKey35 = new object();
  public static readonly object LookupKey36 = new object();
  public static readonly object LookupKey37 = new object();
  public static readonly object LookupKey38 = new object();
  public static readonly object LookupKey39 = new object();
  public static readonly object LookupKey40 = new object();
  public static readonly object LookupKey41 = new object();
  public static readonly object LookupKey42 = new object();
  public static readonly object LookupKey43 = new object();
  public static readonly object LookupKey44 = new object();
  public static readonly object LookupKey45 = new object();
  public static readonly object LookupKey46 = new object();
  public static readonly object LookupKey47 = new object();
  public static readonly object LookupKey48 = new object();
  public static readonly object LookupKey49 = new object();
  public static readonly object LookupKey50 = new object();
  public static readonly object LookupKey51 = new object();
  public static readonly object LookupKey52 = new object();
  public static readonly object LookupKey53 = new object();
  public static readonly object LookupKey54 = new object();
  public static readonly object LookupKey55 = new object();
  public static readonly object LookupKey56 = new object();
  public static readonly object LookupKey57 = new object();
  public static readonly object LookupKey58 = new object();
  public static readonly object LookupKey59 = new object();
  public static readonly object LookupKey60 = new object();
  public static readonly object LookupKey61 = new object();
  /// <summary>
  /// Identity lasts only for the running process: a key's reference and hash code differ between
  /// runs, so these keys cannot be saved and later restored with their meaning intact.
  /// </summary>
  public static readonly object LookupKey62 = new object();
}
