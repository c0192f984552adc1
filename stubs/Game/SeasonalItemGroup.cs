// Stands in for the game's class SeasonalItemGroup: recipes and pieces offered only in their season (e.g. Yule).
using System.Collections.Generic;
using UnityEngine;

public class SeasonalItemGroup
{
    public string name = "";
    public List<Recipe> Recipes = new List<Recipe>();
    public List<GameObject> Pieces = new List<GameObject>();

    // Whether today falls in the group's season.
    public bool m_inSeason;

    public bool IsInSeason() => m_inSeason;
}
