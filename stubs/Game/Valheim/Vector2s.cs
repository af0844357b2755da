// Stand-in for Valheim's Vector2s: a pair of small ints (a zone's coordinates).
public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
