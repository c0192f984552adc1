// Stands in for the game's interface Interactable: what the player uses with the use key (E, or Shift+E for the
// alternative use).
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
