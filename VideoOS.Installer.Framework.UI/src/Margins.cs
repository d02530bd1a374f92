/// <summary>
/// Four integer edge values, stored in the order Left, Right, Top, Bottom.
/// </summary>
internal struct Margins
{
    public int Left;
    public int Right;
    public int Top;
    public int Bottom;
}
