// Stands in for the game's struct Vector2s: a pair of small whole numbers (a zone's grid position).
public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }
}
