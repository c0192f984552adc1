// Stands in for the mod BlacksmithingExpanded (GUID org.bepinex.plugins.blacksmithingexpanded): its Blacksmithing skill
// and the bonus it gives an item crafted or upgraded at a forge (damage and armor from the crafter's Blacksmithing
// level and the item's quality, the damage bonus on one damage type; an extra element from its unlock level on),
// stored with the item (ItemDataManager) and applied over the item's base stats each time it loads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ItemDataManager;

namespace BlacksmithingExpanded
{
    [BepInPlugin("org.bepinex.plugins.blacksmithingexpanded", "BlacksmithingExpanded", "1.2.4")]
    public class BlacksmithingExpanded : BaseUnityPlugin
    {
        public static ConfigEntry<bool> cfg_BoostElementalWeapons;
        public static ConfigEntry<bool> cfg_UsePercentageDamageBonus;
        public static ConfigEntry<bool> cfg_EnableDamageBonus;
        public static ConfigEntry<bool> cfg_EnableArmorBonus;
        public static ConfigEntry<bool> cfg_EnableElementalBonus;
        public static ConfigEntry<bool> cfg_AlwaysAddElementalAtMax;
        public static ConfigEntry<int> cfg_StatTierInterval;
        public static ConfigEntry<int> cfg_DamageBonusPerTier;
        public static ConfigEntry<int> cfg_ElementalUnlockLevel;
        public static ConfigEntry<float> cfg_DamagePercentageBonusPerTier;
        public static ConfigEntry<float> cfg_ArmorBonusPerTier;
        public static ConfigEntry<float> cfg_ArmorCap;
        public static ConfigEntry<float> cfg_XPPerUpgrade;

        // Its own skill, a number of its own among the game's skills.
        public static readonly Skills.SkillType Skill = (Skills.SkillType)Math.Abs("Blacksmithing".GetStableHashCode());

        // The quality part of the damage bonus: this percentage of the physical damage for each quality above the first.
        private const float QualityPercent = 5f;

        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemBaseStats> s_baseStats =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemBaseStats>();

        private void Awake()
        {
            const string s = "Bonuses";
            cfg_BoostElementalWeapons = Config.Bind(s, "Boost elemental weapons", true, "The damage bonus may go to a weapon's own element.");
            cfg_UsePercentageDamageBonus = Config.Bind(s, "Use percentage damage bonus", true, "The damage bonus is a percentage of the physical damage.");
            cfg_EnableDamageBonus = Config.Bind(s, "Enable damage bonus", true, "Weapons get a damage bonus.");
            cfg_EnableArmorBonus = Config.Bind(s, "Enable armor bonus", true, "Armor gets an armor bonus.");
            cfg_EnableElementalBonus = Config.Bind(s, "Enable elemental bonus", true, "Weapons get an extra element.");
            cfg_AlwaysAddElementalAtMax = Config.Bind(s, "Add elemental at milestone", true, "The extra element comes at the unlock level.");
            cfg_StatTierInterval = Config.Bind(s, "Stat tier interval", 5, "Levels in a tier.");
            cfg_DamageBonusPerTier = Config.Bind(s, "Damage bonus per tier", 1, "Flat damage per tier.");
            cfg_ElementalUnlockLevel = Config.Bind(s, "Elemental unlock level", 75, "Level from which the extra element comes.");
            cfg_DamagePercentageBonusPerTier = Config.Bind(s, "Damage percentage per tier", 1f, "Percent of the physical damage per tier.");
            cfg_ArmorBonusPerTier = Config.Bind(s, "Armor bonus per tier", 0.5f, "Armor per tier.");
            cfg_ArmorCap = Config.Bind(s, "Armor cap", 0f, "Most armor bonus (0: none).");
            cfg_XPPerUpgrade = Config.Bind(s, "XP per upgrade", 10f, "Blacksmithing XP for upgrading an item.");
            var harmony = new Harmony("org.bepinex.plugins.blacksmithingexpanded");
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
                prefix: new HarmonyMethod(typeof(Patch_Crafting), nameof(Patch_Crafting.Prefix)),
                postfix: new HarmonyMethod(typeof(Patch_Crafting), nameof(Patch_Crafting.Postfix)));
            ItemExtensions.Hook(harmony);
        }

        public class BlacksmithingItemData : ItemDataManager.ItemData
        {
            public float damageBlunt, damageSlash, damagePierce, damageFire, damageFrost, damageLightning, damagePoison, damageSpirit;
            public int level;
            public float armorBonus;
            public string infusion;
            public float maxDurability;
            public int lastKnownQuality;

            internal void Save()
            {
                float[] v = { damageBlunt, damageSlash, damagePierce, damageFire, damageFrost, damageLightning,
                    damagePoison, damageSpirit, level, armorBonus, maxDurability, lastKnownQuality };
                Value = string.Join(";", Array.ConvertAll(v, f => f.ToString("R", CultureInfo.InvariantCulture))) + ";" + infusion;
            }

            public override void Load()
            {
                string[] v = Value.Split(';');
                if (v.Length < 13) return;
                float F(int i) => float.Parse(v[i], CultureInfo.InvariantCulture);
                damageBlunt = F(0); damageSlash = F(1); damagePierce = F(2); damageFire = F(3); damageFrost = F(4);
                damageLightning = F(5); damagePoison = F(6); damageSpirit = F(7); level = (int)F(8); armorBonus = F(9);
                maxDurability = F(10); lastKnownQuality = (int)F(11); infusion = v[12];
                ApplyStoredStats();
            }

            // The item's damage and armor: its base stats with the stored bonus on top.
            public void ApplyStoredStats()
            {
                ItemDrop.ItemData item = Item;
                if (item == null) return;
                ItemBaseStats st = GetBaseStats(item);
                HitData.DamageTypes d = st.damages;
                d.m_blunt += damageBlunt;
                d.m_slash += damageSlash;
                d.m_pierce += damagePierce;
                d.m_fire += damageFire;
                d.m_frost += damageFrost;
                d.m_lightning += damageLightning;
                d.m_poison += damagePoison;
                d.m_spirit += damageSpirit;
                item.m_shared.m_damages = d;
                item.m_shared.m_armor = st.armor + armorBonus;
            }
        }

        public class ItemBaseStats
        {
            public HitData.DamageTypes damages;
            public bool isCached;
            public float armor;
        }

        public static class ItemEligibilityCache
        {
            private static readonly Dictionary<string, bool> s_eligible = new Dictionary<string, bool>();

            // Items that don't stack and wear down: weapons, shields and armor.
            public static bool IsEligibleForBlacksmithingBonuses(ItemDrop.ItemData item)
            {
                if (item == null || item.m_shared == null) return false;
                if (s_eligible.TryGetValue(item.m_shared.m_name, out bool yes)) return yes;
                ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
                yes = item.m_shared.m_maxStackSize <= 1 && item.m_shared.m_useDurability
                    && (item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Helmet
                        || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs);
                s_eligible[item.m_shared.m_name] = yes;
                return yes;
            }
        }

        // The crafting window: the item crafted gets the bonus; an upgraded one only when it has the bonus already.
        public static class Patch_Crafting
        {
            public sealed class Before
            {
                public HashSet<ItemDrop.ItemData> Items;
                public ItemDrop.ItemData Upgrade;
            }

            public static void Prefix(InventoryGui __instance, Player player, out Before __state)
            {
                __state = player == null ? null : new Before
                {
                    Items = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()),
                    Upgrade = __instance.m_craftUpgradeItem,
                };
            }

            public static void Postfix(InventoryGui __instance, Player player, Before __state)
            {
                if (__state == null) return;
                ItemDrop.ItemData item = null;
                foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                    if (!__state.Items.Contains(it)) { item = it; break; }
                if (item == null) return;
                bool upgrade = __state.Upgrade != null;
                BlacksmithingItemData had = item.Data().Get<BlacksmithingItemData>();
                if (upgrade && (had == null || had.level <= 0)) return;
                int lvl = Math.Max(GetPlayerBlacksmithingLevel(player), 1);
                ApplyCraftingBonuses(item, lvl);
                item.m_durability = item.GetMaxDurability();
                if (!upgrade) HandleCraftingXP(player, item);
                else if (ItemEligibilityCache.IsEligibleForBlacksmithingBonuses(item)) GiveBlacksmithingXP(player, cfg_XPPerUpgrade.Value);
            }
        }

        // An item's stats without any bonus, taken the first time its kind's data is seen.
        public static ItemBaseStats GetBaseStats(ItemDrop.ItemData item)
        {
            return s_baseStats.GetValue(item.m_shared, sh => new ItemBaseStats { damages = sh.m_damages, armor = sh.m_armor, isCached = true });
        }

        public static void ApplyStoredBlacksmithingStats(ItemDrop.ItemData item, BlacksmithingItemData data)
        {
            if (item == null || data == null) return;
            ItemBaseStats st = GetBaseStats(item);
            HitData.DamageTypes d = st.damages;
            d.m_blunt += data.damageBlunt;
            d.m_slash += data.damageSlash;
            d.m_pierce += data.damagePierce;
            d.m_fire += data.damageFire;
            d.m_frost += data.damageFrost;
            d.m_lightning += data.damageLightning;
            d.m_poison += data.damagePoison;
            d.m_spirit += data.damageSpirit;
            item.m_shared.m_damages = d;
            item.m_shared.m_armor = st.armor + data.armorBonus;
        }

        public static int GetPlayerBlacksmithingLevel(Player p) => p == null ? 0 : (int)p.GetSkillLevel(Skill);

        // Works out and stores an item's bonus for a Blacksmithing level and the item's quality, then applies it.
        public static void ApplyCraftingBonuses(ItemDrop.ItemData item, int level)
        {
            if (!ItemEligibilityCache.IsEligibleForBlacksmithingBonuses(item)) return;
            ItemInfo info = item.Data();
            BlacksmithingItemData data = info.Get<BlacksmithingItemData>() ?? info.Add<BlacksmithingItemData>();
            ItemBaseStats st = GetBaseStats(item);
            int every = cfg_StatTierInterval.Value;
            int tiers = every > 0 ? level / every : 0;
            data.level = level;
            data.lastKnownQuality = item.m_quality;
            data.maxDurability = item.GetMaxDurability();
            if (cfg_EnableArmorBonus.Value)
            {
                float a = tiers * cfg_ArmorBonusPerTier.Value;
                if (cfg_ArmorCap.Value > 0f) a = Math.Min(a, cfg_ArmorCap.Value);
                data.armorBonus = st.armor > 0f ? a : 0f;
            }
            if (cfg_EnableDamageBonus.Value) ApplyDamageBonuses(item, data, st, tiers);
            if (item.IsWeapon() && cfg_EnableElementalBonus.Value && level >= cfg_ElementalUnlockLevel.Value
                && cfg_AlwaysAddElementalAtMax.Value && string.IsNullOrEmpty(data.infusion) && !HasElementalDamageBonus(data))
            {
                string el = ApplyElementalInfusion(st);
                if (el != null) ApplySpecificInfusion(el, st, CalculateElementalEffectiveTier(tiers, item.m_quality), data);
            }
            data.Save();
            data.ApplyStoredStats();
        }

        // The damage bonus (level part and quality part) goes to one damage type the weapon has: its strongest
        // physical type, or its element when that is stronger and Boost elemental weapons is on.
        public static void ApplyDamageBonuses(ItemDrop.ItemData item, BlacksmithingItemData data, ItemBaseStats st, int tiers)
        {
            HitData.DamageTypes b = st.damages;
            float phys = b.GetTotalPhysicalDamage();
            float v = cfg_UsePercentageDamageBonus.Value
                ? phys * (tiers * cfg_DamagePercentageBonusPerTier.Value / 100f)
                : tiers * cfg_DamageBonusPerTier.Value;
            v += phys * Math.Max(0, item.m_quality - 1) * QualityPercent / 100f;
            float[] bases = { b.m_blunt, b.m_slash, b.m_pierce, b.m_fire, b.m_frost, b.m_lightning, b.m_poison, b.m_spirit };
            int pick = -1;
            for (int i = 0; i < bases.Length; i++)
            {
                if (bases[i] <= 0f) continue;
                SetBonus(data, i, 0f);
                if ((i < 3 || cfg_BoostElementalWeapons.Value) && (pick < 0 || bases[i] > bases[pick])) pick = i;
            }
            if (pick >= 0 && v > 0f) SetBonus(data, pick, v);
        }

        private static void SetBonus(BlacksmithingItemData data, int type, float v)
        {
            switch (type)
            {
                case 0: data.damageBlunt = v; break;
                case 1: data.damageSlash = v; break;
                case 2: data.damagePierce = v; break;
                case 3: data.damageFire = v; break;
                case 4: data.damageFrost = v; break;
                case 5: data.damageLightning = v; break;
                case 6: data.damagePoison = v; break;
                default: data.damageSpirit = v; break;
            }
        }

        public static float HandleCraftingXP(Player p, ItemDrop.ItemData item)
        {
            if (!ItemEligibilityCache.IsEligibleForBlacksmithingBonuses(item)) return 0f;
            GiveBlacksmithingXP(p, 5f);
            return 5f;
        }

        public static void GiveBlacksmithingXP(Player p, float xp)
        {
            if (p != null) p.RaiseSkill(Skill, xp);
        }

        public static bool HasElementalDamageBonus(BlacksmithingItemData d)
        {
            return d.damageFire > 0f || d.damageFrost > 0f || d.damageLightning > 0f || d.damagePoison > 0f || d.damageSpirit > 0f;
        }

        public static float CalculateElementalEffectiveTier(int levelTier, int quality) => levelTier + quality;

        // The first element the weapon has none of.
        public static string ApplyElementalInfusion(ItemBaseStats st)
        {
            if (st.damages.m_fire <= 0f) return "Fire";
            if (st.damages.m_frost <= 0f) return "Frost";
            if (st.damages.m_lightning <= 0f) return "Lightning";
            if (st.damages.m_poison <= 0f) return "Poison";
            if (st.damages.m_spirit <= 0f) return "Spirit";
            return null;
        }

        public static void ApplySpecificInfusion(string element, ItemBaseStats st, float tier, BlacksmithingItemData data)
        {
            float amount = st.damages.GetTotalPhysicalDamage() * tier / 100f;
            if (element == "Fire") data.damageFire = amount;
            else if (element == "Frost") data.damageFrost = amount;
            else if (element == "Lightning") data.damageLightning = amount;
            else if (element == "Poison") data.damagePoison = amount;
            else if (element == "Spirit") data.damageSpirit = amount;
            data.infusion = element;
        }
    }
}
