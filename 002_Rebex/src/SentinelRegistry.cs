/// <summary>
/// Holds 62 distinct object instances, exposed as public static readonly fields, whose only
/// meaningful trait is their own reference identity. The static constructor creates one new object
/// for each field, so no two fields refer to the same instance and none is still null when code can
/// read it. Nothing else in the class reads or changes them. Callers can compare a value against a
/// field by reference, since object's default Equals compares references. The class has no instance
/// members, so an instance of it carries no state.
/// </summary>
internal class SentinelRegistry {
    /// <summary>
    /// A plain object carries no data, so a match against this field means only that the value is
    /// this exact instance; any other new object never equals it.
    /// </summary>
    public static readonly object Sentinel01;
    
    public static readonly object Sentinel02;
    
    public static readonly object Sentinel03;
    
    public static readonly object Sentinel04;
    
    public static readonly object Sentinel05;
    
    public static readonly object Sentinel06;
    
    public static readonly object Sentinel07;
    
    public static readonly object Sentinel08;
    
    public static readonly object Sentinel09;
    
    public static readonly object Sentinel10;
    
    public static readonly object Sentinel11;
    
    public static readonly object Sentinel12;
    
    public static readonly object Sentinel13;
    
    public static readonly object Sentinel14;
    
    public static readonly object Sentinel15;
    
    public static readonly object Sentinel16;
    
    public static readonly object Sentinel17;
    
    public static readonly object Sentinel18;
    
    public static readonly object Sentinel19;
    
    public static readonly object Sentinel20;
    
    public static readonly object Sentinel21;
    
    public static readonly object Sentinel22;
    
    public static readonly object Sentinel23;
    
    public static readonly object Sentinel24;
    
    public static readonly object Sentinel25;
    
    public static readonly object Sentinel26;
    
    public static readonly object Sentinel27;
    
    public static readonly object Sentinel28;
    
    public static readonly object Sentinel29;
    
    public static readonly object Sentinel30;
    
    /// <summary>
    /// Readonly lets only the static constructor assign these fields, so the instance each one
    /// holds cannot be swapped later by other code; this holds for every field through Sentinel62.
    /// </summary>
    public static readonly object Sentinel31;
    
    public static readonly object Sentinel32;
    
    public static readonly object Sentinel33;
    
    public static readonly object Sentinel34;
    
    public static readonly object Sentinel35;
    
    public static readonly object Sentinel36;
    
    public static readonly object Sentinel37;
    
    public static readonly object Sentinel38;
    
    public static readonly object Sentinel39;
    
    public static readonly object Sentinel40;
    
    public static readonly object Sentinel41;
    
    public static readonly object Sentinel42;
    
    public static readonly object Sentinel43;
    
    public static readonly object Sentinel44;
    
    public static readonly object Sentinel45;
    
    public static readonly object Sentinel46;
    
    public static readonly object Sentinel47;
    
    public static readonly object Sentinel48;
    
    public static readonly object Sentinel49;
    
    public static readonly object Sentinel50;
    
    public static readonly object Sentinel51;
    
    public static readonly object Sentinel52;
    
    public static readonly object Sentinel53;
    
    public static readonly object Sentinel54;
    
    public static readonly object Sentinel55;
    
    public static readonly object Sentinel56;
    
    public static readonly object Sentinel57;
    
    public static readonly object Sentinel58;
    
    public static readonly object Sentinel59;
    
    public static readonly object Sentinel60;
    
    public static readonly object Sentinel61;
    
    /// <summary>
    /// The assignments below can run in any order, since no field's value depends on another field.
    /// </summary>
    public static readonly object Sentinel62;
    /// <summary>
    /// Because this constructor is declared explicitly, the runtime runs it once, just before the
    /// first access to any static member, and makes other threads wait until it finishes; readers
    /// therefore see every field filled.
    /// </summary>
    static SentinelRegistry() {
        // Each assignment makes its own allocation; reusing one object for two fields would make
        // those two compare equal and impossible to tell apart.
        Sentinel01 = new object();
        Sentinel02 = new object();
        Sentinel03 = new object();
        Sentinel04 = new object();
        Sentinel05 = new object();
        Sentinel06 = new object();
        Sentinel07 = new object();
        Sentinel08 = new object();
        Sentinel09 = new object();
        Sentinel10 = new object();
        Sentinel11 = new object();
        Sentinel12 = new object();
        Sentinel13 = new object();
        Sentinel14 = new object();
        Sentinel15 = new object();
        Sentinel16 = new object();
        Sentinel17 = new object();
        Sentinel18 = new object();
        Sentinel19 = new object();
        Sentinel20 = new object();
        Sentinel21 = new object();
        Sentinel22 = new object();
        Sentinel23 = new object();
        Sentinel24 = new object();
        Sentinel25 = new object();
        Sentinel26 = new object();
        Sentinel27 = new object();
        Sentinel28 = new object();
        Sentinel29 = new object();
        Sentinel30 = new object();
        Sentinel31 = new object();
        Sentinel32 = new object();
        Sentinel33 = new object();
        Sentinel34 = new object();
        Sentinel35 = new object();
        Sentinel36 = new object();
        Sentinel37 = new object();
        Sentinel38 = new object();
        Sentinel39 = new object();
        Sentinel40 = new object();
        Sentinel41 = new object();
        Sentinel42 = new object();
        Sentinel43 = new object();
        Sentinel44 = new object();
        Sentinel45 = new object();
        Sentinel46 = new object();
        Sentinel47 = new object();
        Sentinel48 = new object();
        Sentinel49 = new object();
        Sentinel50 = new object();
        Sentinel51 = new object();
        Sentinel52 = new object();
        Sentinel53 = new object();
        Sentinel54 = new object();
        Sentinel55 = new object();
        Sentinel56 = new object();
        Sentinel57 = new object();
        Sentinel58 = new object();
        Sentinel59 = new object();
        Sentinel60 = new object();
        Sentinel61 = new object();
        // This is the last field assigned; a field added to the class without a matching line here
        // would stay null.
        Sentinel62 = new object();
    }
}
