// Stands in for the game's enum UGCType: the kinds of player-made text the game filters.
public enum UGCType
{
    CharacterName,
}
