// Stands in for the game's class ZRpc: the connection to one other game (only its type is used here).
public class ZRpc
{
}
