// Stands in for the game's interface IWaterInteractable: what water and tar count in and out (characters here).
using UnityEngine;

public interface IWaterInteractable
{
    Transform GetTransform();

    int Decrement(LiquidType type);
}
