/// <summary>
/// Mutable value types: a rectangle, and an algorithm name with key and signature bytes.
/// </summary>
internal struct Rectangle4
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
}

internal struct KeyMaterial
{
    public string Algorithm;
    public byte[] PublicData;
    public byte[] PrivateData;
    public byte[] Signature;
}
