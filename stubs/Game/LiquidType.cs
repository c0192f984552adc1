// Stands in for the game's enum LiquidType: the liquids a character can be in (the value is the index of its counter).
public enum LiquidType
{
    Water,
    Tar
}
