/// <summary>
/// Right and Bottom are stored as edges, not as width and height.
/// </summary>
internal struct Bounds
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
