// Stands in for the game's struct Vector2i: a pair of whole numbers (an inventory grid position).
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
