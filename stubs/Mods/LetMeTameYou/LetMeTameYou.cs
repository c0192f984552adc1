// Stands in for the mod LetMeTameYou (GUID meldurson.LetMeTameYou): its plugin with the tame list (creature prefab
// name -> what it eats to be tamed) and its taming stick's reach setting, the tame list's pass that makes the listed
// creatures tameable (run when the host's list arrives on a game that joined), and its taming hover text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace LetMeTameYou
{
    [BepInPlugin("meldurson.LetMeTameYou", "LetMeTameYou", "1.0.0")]
    public class LetMeTameYou : BaseUnityPlugin
    {
        public class TameConfig
        {
            // Item prefab names, comma separated.
            public string consumeItems { get; set; } = "";
            public bool removeTameable { get; set; }
        }

        // The tame list; on a game that joined, the host's list replaces it when it arrives.
        public static Dictionary<string, TameConfig> customTamesList = new Dictionary<string, TameConfig>();

        public static ConfigEntry<float> increasedInteractDistance;

        private void Awake()
        {
            increasedInteractDistance = Config.Bind("General", "Increased Interact Distance", 6f,
                "The taming stick's reach.");
        }
    }

    public static class TameManager
    {
        // The tame list's pass over the game's creature prefabs: a listed creature gets taming (or loses it) and eats
        // what the list says. Creatures already loaded are left as they loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdatesFromServer()
        {
            if (ZNetScene.instance == null) return;
            foreach (KeyValuePair<string, LetMeTameYou.TameConfig> tame in LetMeTameYou.customTamesList)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(tame.Key);
                if (prefab == null || tame.Value == null) continue;
                Tameable tameable = prefab.GetComponent<Tameable>();
                if (tame.Value.removeTameable)
                {
                    if (tameable != null) Object.Destroy(tameable);
                    continue;
                }
                if (tameable == null) prefab.AddComponent<Tameable>();
                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                if (ai == null) continue;
                foreach (string food in tame.Value.consumeItems.Split(','))
                {
                    GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(food) : null;
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop != null && !ai.m_consumeItems.Contains(drop)) ai.m_consumeItems.Add(drop);
                }
            }
        }
    }

    public static class BetterTameHover
    {
        // The taming line of a creature's hover text.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GetTamingText(Character character, ref string text)
        {
            if (character == null) return;
            text += character.GetComponent<Tameable>() != null
                ? (character.IsTamed() ? "\nTamed" : "\nCan be tamed")
                : "\nCan't be tamed";
        }
    }
}
