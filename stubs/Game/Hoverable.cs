// Stands in for the game's interface Hoverable: an object that names itself when you look at it.
public interface Hoverable
{
    string GetHoverName();
}
