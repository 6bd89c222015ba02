/// <summary>
/// Groups an algorithm name with public, private and hash byte arrays.
/// </summary>
internal struct KeyMaterial
{
    public string AlgorithmName;
    public byte[] PublicBlob;
    public byte[] PrivateBlob;
    public byte[] Hash;
}
