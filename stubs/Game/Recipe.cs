// Stands in for the game's class Recipe: what a crafting station can make, and whether it is offered.
public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
}
