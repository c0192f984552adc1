using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Valharvest's feeding trough only accepts food on its list (FeedItems). This makes it take
    // everything else too: food any creature in the game can eat (their m_consumeItems), the food
    // any player can eat (cooked food, bread, jam, honey, soups...), and what LetMeTameYou gives
    // creatures to eat; food other mods add late is checked again when it's put in. Food
    // Valharvest has no pile of its own for shows in the trough as the pile nearest it
    // (grain/meat/fish/berries/mushrooms/seeds) instead of an empty-looking trough. Turning off
    // gives the trough back Valharvest's own list.
    internal static class TroughAllFood
    {
        internal const string Key = "Troughs take all food";

        internal const string Description =
            "Valharvest's feeding trough only takes food that some tame animal eats (about " +
            "40 kinds: seeds, crops, berries, mushrooms, raw meat and the like). This makes it " +
            "take every food: everything you can eat yourself (cooked food, bread, jam, honey, " +
            "soups and so on) and everything any creature in the game eats, also what " +
            "LetMeTameYou's tame list gives creatures to eat (wolf meat, serpent meat, " +
            "bloodbags, raw fish and so on) and food other mods add late. The list is made " +
            "again once the game's items and LetMeTameYou's tame list are in (and when the " +
            "host's tame list arrives after you join), and food put in that isn't on it yet is " +
            "checked right then. Animals still only eat what they eat anyway: a boar won't eat " +
            "cooked meat, so food no animal near the trough eats just stays in it (take it out " +
            "again with Shift+E, see Take food out of troughs). Food Valharvest has no pile of " +
            "its own for shows in the trough as the pile closest to it (grain, meat, fish, " +
            "berries, mushrooms or seeds) instead of an empty-looking trough (players without " +
            "this see such a trough as empty, but the food is in it). Only the player who puts " +
            "the food in needs this; everyone else uses the trough as before, and animals eat " +
            "from it on every game. Only switches on with Valharvest's trough as this was made " +
            "for (Valharvest 3.4.4, or code exactly like it). Off: the trough takes only " +
            "Valharvest's own list, as before. Can be turned on and off while you play. Each " +
            "player's own setting.";

        internal static ConfigEntry<bool> Setting;

        // Makes the setting, in a "Valharvest troughs" section.
        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return Setting = config.Bind(
                "11 - Valharvest troughs",
                Key,
                true,
                Description);
        }

        // Everything creatures eat, gathered over every time the list is made; emptied when
        // this is turned off.
        private static readonly HashSet<string> s_animalFood = new HashSet<string>();

        // What the mod list shows: "on", or why it's off.
        internal static string State = "off: not set up yet";

        // Kinds of food, -1 when nothing happened yet. Now also counts food put in late.
        internal static int Before = -1;
        internal static int Now = -1;

        // Kinds of food LetMeTameYou's own tame list (the list it gives creatures to eat) names,
        // -1 when that mod isn't in this game or its list isn't one this was made for.
        internal static int FromLmty = -1;

        // How many times the list has been made this session and why the last time was.
        internal static int Rebuilds;
        internal static string LastRebuild = "";

        // Words in a prefab's name that mark it as meat.
        private static readonly string[] MeatWords =
        {
            "meat", "steak", "chop", "pork", "ham", "bacon", "jerky", "kebab", "kabob", "loin",
            "neck", "lox", "wolf", "hare", "chicken", "boar", "deer", "serpent", "bonemaw",
            "asksvin", "voltureliver",
        };

        internal static bool Active { get; private set; }

        // Turns it on or off: finds what to patch, patches exactly those, turns off cleanly.
        internal static void Apply(bool on)
        {
            try
            {
                if (!on)
                {
                    // Turning off makes the trough's list again, so it holds only Valharvest's
                    // own list.
                    bool was = Active;
                    Active = false;
                    State = "off: turned off in the settings";
                    s_animalFood.Clear();
                    FileLog.Setup(TuneupsPlugin.Log,
                        "Troughs take all food off: the trough takes only Valharvest's own list.");
                    // The list is made again only if this was on before, so a trough that never
                    // had extra food isn't rebuilt for nothing. Because s_animalFood was cleared
                    // first, the rebuild holds Valharvest's own list.
                    if (was) Recollect("turned off");
                    return;
                }

                // Patching happens once per session. The looks and remake patches are only added
                // along with the first successful pair.
                if (!s_patched)
                {
                    // Not patched yet: if Valharvest's trough isn't as this was made for,
                    // nothing is changed.
                    string why;
                    if (!Find(out why))
                    {
                        State = "off: " + why;
                        FileLog.Setup(TuneupsPlugin.Log,
                            "Troughs take all food not used: " + why + ".");
                        return;
                    }

                    var harmony = TuneupsPlugin.Harmony;
                    try
                    {
                        // The postfix and the prefix go on as a pair. If the second fails, both
                        // are taken off again and the error goes to the outer catch, so the trough
                        // is never left half patched.
                        harmony.Patch(ValharvestTrough.Collect,
                            postfix: new HarmonyMethod(typeof(TroughAllFood)
                                .GetMethod(nameof(AfterCollect),
                                    BindingFlags.Static | BindingFlags.NonPublic)));
                        harmony.Patch(ValharvestTrough.UseItem,
                            prefix: new HarmonyMethod(typeof(TroughAllFood)
                                .GetMethod(nameof(BeforeUseItem),
                                    BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                    catch { Unpatch(); throw; }
                    // Set only after both patches are on. From here on, later turn-ons skip Find
                    // and patching. Turning off never unpatches: every patch checks Active and
                    // does nothing while it is false.
                    s_patched = true;

                    // Where Valharvest has no pile of its own for food, this shows the closest
                    // pile instead of leaving the trough looking empty (the food is in it
                    // either way).
                    s_looks = PatchLooks();

                    // The list also has to be made again when the game's and LetMeTameYou's
                    // items are in, and when the host's LetMeTameYou tame list arrives after
                    // you join; food put in that's still not on the list is checked then.
                    PatchRemakes();
                }

                bool alreadyOn = Active;
                Active = true;
                State = "on";
                FileLog.Setup(TuneupsPlugin.Log,
                    "Troughs take all food on: Valharvest's feeding trough takes every food a " +
                    "player can eat and everything any creature eats" +
                    (s_looks ? "; food with no pile of its own shows as the closest pile." :
                        " (food with no pile of its own leaves the trough looking empty: " +
                        "Valharvest's pile parts weren't found)."));
                // This rebuild picks up every food right away instead of waiting for the next
                // world load. A second turn-on while already on does not rebuild.
                if (!alreadyOn) Recollect("turned on");
            }
            catch (Exception e)
            {
                // Anything wrong leaves the trough as Valharvest's own copy made it.
                Active = false;
                State = "off: an error (" + e.Message + ")";
                TuneupsPlugin.Log?.LogWarning(
                    "Troughs take all food: " + e.Message + "; the trough takes only Valharvest's own list.");
            }
        }

        // What the mod list and the patch status show about the trough. Beats the word "on" where
        // the numbers are known, so players can see what was changed.
        internal static string Status()
        {
            if (!Active) return State;
            var parts = new List<string>();
            if (Now >= 0) parts.Add(Before + " kinds of food before, " + Now + " now");
            if (FromLmty >= 0) parts.Add(FromLmty + " from LetMeTameYou's tame list");
            if (Rebuilds > 0)
                parts.Add("list made " + Rebuilds + (Rebuilds == 1 ? " time" : " times") +
                    " this session, last " + LastRebuild);
            return "on" + (parts.Count > 0 ? " (" + string.Join("; ", parts.ToArray()) + ")" : "");
        }

        // Checks that Valharvest's trough is there and decides what it takes by asking its own
        // list.
        internal static bool Find(out string why)
        {
            // Valharvest's own check of its trough comes first. The rest reads UseItem's
            // instructions, looking for both a load of FeedItems and a call to
            // HashSet<string>.Contains. Adding names to that set only widens what it takes if both
            // are there.
            if (!ValharvestTrough.Find(out why)) return false;

            // Valharvest's take copy decides what it takes with a Contains of its own list
            // (UseItem). If a newer Valharvest took by another rule, this couldn't help.
            bool loadsTheList = false, asksTheList = false;
            foreach (var instruction in ValharvestTrough.Code(ValharvestTrough.UseItem))
            {
                var field = instruction.operand as FieldInfo;
                if (field != null && field == ValharvestTrough.FeedItemsField) loadsTheList = true;
                var call = instruction.operand as MethodInfo;
                if (call != null && call.Name == "Contains" &&
                    call.DeclaringType == typeof(HashSet<string>)) asksTheList = true;
            }
            // Either one missing means the trough takes by some other rule, so nothing is patched.
            if (!loadsTheList || !asksTheList)
            {
                why = "Valharvest's trough decides what it takes in a way this wasn't made for";
                return false;
            }
            return true;
        }

        private static string s_remaking;
        private static bool s_patched;
        private static bool s_looks;

        private static void Unpatch()
        {
            foreach (var target in new[] { ValharvestTrough.Collect, ValharvestTrough.UseItem })
            foreach (var name in new[] { "AfterCollect", "BeforeUseItem" })
                try
                {
                    if (target != null)
                        TuneupsPlugin.Harmony.Unpatch(target,
                            AccessTools.Method(typeof(TroughAllFood), name));
                }
                catch { }
        }

        // When the list is made again as well as in Valharvest's world load: after the game's
        // items are in, and after the host's LetMeTameYou tame list arrives; food put in that's
        // still not on either is checked as it's put in.
        private static void PatchRemakes()
        {
            var harmony = TuneupsPlugin.Harmony;
            bool withItems = false, withTameList = false;
            try
            {
                var awake = AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake",
                    Type.EmptyTypes);
                if (awake == null) throw new Exception("the game's ObjectDB.Awake isn't there");
                harmony.Patch(awake,
                    postfix: new HarmonyMethod(typeof(TroughAllFood)
                        .GetMethod(nameof(AfterObjectDB),
                            BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last,
                        after = new[] { LmtyReload.Guid } });
                withItems = true;
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning(
                    "Troughs take all food: couldn't make the list again after the game's items " +
                    "load (" + e.Message + "); food put in is still checked then.");
            }
            try
            {
                var tameList = OtherMods.Find(LmtyReload.Guid, "LetMeTameYou",
                    "LetMeTameYou.TameManager");
                var update = tameList != null
                    ? AccessTools.DeclaredMethod(tameList, "UpdatesFromServer", Type.EmptyTypes)
                    : null;
                // Without LetMeTameYou there is nothing to patch and nothing to log. With it, only
                // a static, parameterless UpdatesFromServer is patched. Any other shape falls to
                // the log below.
                if (tameList == null || (update != null && update.IsStatic))
                {
                    if (update != null)
                        harmony.Patch(update,
                            postfix: new HarmonyMethod(typeof(TroughAllFood)
                                .GetMethod(nameof(AfterTameList),
                                    BindingFlags.Static | BindingFlags.NonPublic))
                                { priority = Priority.Last });
                    if (update != null) withTameList = true;
                }
                else
                    FileLog.Setup(TuneupsPlugin.Log,
                        "Troughs take all food: LetMeTameYou's tame list code isn't the one " +
                        "this was made for; the list isn't made again when the host's tame list " +
                        "arrives (food put in is still checked then).");
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning(
                    "Troughs take all food: couldn't make the list again when the host's tame " +
                    "list arrives (" + e.Message + "); food put in is still checked then.");
            }
            FileLog.Setup(TuneupsPlugin.Log,
                "Troughs take all food: the trough's list is made when the world loads (" +
                "Valharvest)" + (withItems
                    ? ", again once the game's items and LetMeTameYou's foods are in" : "") +
                (withTameList ? ", and again when a host's LetMeTameYou tame list arrives " +
                    "after you join" : "") +
                "; food put in that isn't on it is checked then.");
        }

        // Makes the list again once the game's items are in (after LetMeTameYou's own patch).
        private static void AfterObjectDB()
        {
            // Collect reads the world's prefabs. During ObjectDB.Awake on the main menu there is
            // no ZNetScene yet, so this returns.
            if (!Active || ZNetScene.instance == null) return;
            Recollect("after the game's items and LetMeTameYou's tame list loaded");
        }

        private static void AfterTameList()
        {
            if (!Active || ZNetScene.instance == null) return;
            Recollect("after the host's LetMeTameYou tame list arrived");
        }

        // Shows the closest pile for food with no pile of its own: marks when the trough
        // redraws its piles and answers the pile question again for such food.
        private static bool PatchLooks()
        {
            if (ValharvestTrough.Refresh == null || ValharvestTrough.PileMaterial == null)
            {
                FileLog.Setup(TuneupsPlugin.Log,
                    "Troughs take all food: Valharvest's trough piles weren't found; food with no " +
                    "pile of its own leaves the trough looking empty (it's still in it).");
                return false;
            }
            var harmony = TuneupsPlugin.Harmony;
            try
            {
                harmony.Patch(ValharvestTrough.Refresh,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(TroughAllFood),
                        nameof(BeforeRefresh))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(TroughAllFood),
                        nameof(AfterRefresh))));
                harmony.Patch(ValharvestTrough.PileMaterial,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(TroughAllFood),
                        nameof(AfterPile))));
                return true;
            }
            catch (Exception e)
            {
                try
                {
                    harmony.Unpatch(ValharvestTrough.Refresh,
                        AccessTools.Method(typeof(TroughAllFood), nameof(BeforeRefresh)));
                }
                catch { }
                try
                {
                    harmony.Unpatch(ValharvestTrough.Refresh,
                        AccessTools.Method(typeof(TroughAllFood), nameof(AfterRefresh)));
                }
                catch { }
                try
                {
                    harmony.Unpatch(ValharvestTrough.PileMaterial,
                        AccessTools.Method(typeof(TroughAllFood), nameof(AfterPile)));
                }
                catch { }
                TuneupsPlugin.Log?.LogWarning(
                    "Troughs take all food: the trough piles couldn't be set up (" + e.Message +
                    "); food with no pile of its own leaves the trough looking empty.");
                return false;
            }
        }

        // Re-does Valharvest's feeding trough's collection (its own pass when a world loads),
        // with a mark saying why it was made again.
        internal static void Recollect(string why)
        {
            try
            {
                if (ZNetScene.instance == null || ValharvestTrough.Collect == null) return;
                // AfterCollect reads this to record why the list was made. The finally clears it
                // even if Collect throws, so Valharvest's own world-load pass is still logged as
                // its own.
                s_remaking = why;
                // A throw inside Collect comes back wrapped by Invoke. That is why the warning
                // below shows the inner exception's message.
                try { ValharvestTrough.Collect.Invoke(null, null); }
                finally { s_remaking = null; }
                var list = ValharvestTrough.FeedItems;
                // At most 20 of these lines per session. The counter still goes up past that.
                if (s_remadeLogs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Troughs take all food " + why + ": the trough's " +
                        "list made again, " + (list != null
                            ? list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            : "?") + " kinds of food.");
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("Troughs take all food " + why + ": the trough's " +
                    "list changes when the world next loads (" + (e.InnerException ?? e).Message + ").");
            }
        }

        // Valharvest just made its list; add the food this mod can see that's missing: player
        // food first, then what creatures eat, each in name order.
        private static void AfterCollect()
        {
            if (!Active) return;
            try
            {
                var list = ValharvestTrough.FeedItems;
                if (list == null || ZNetScene.instance == null) return;
                int before = list.Count;

                // The world's prefabs and the game's items, one pass: what their itemType says a
                // player eats, and what any creature eats.
                var playerFood = new SortedSet<string>(StringComparer.Ordinal);
                // s_animalFood keeps everything creatures ate in earlier rebuilds too. A
                // creature's food stays on the list after its prefab is gone, until this is turned
                // off.
                foreach (var listed in list) s_animalFood.Add(listed);
                var objects = new List<GameObject>();
                if (ZNetScene.instance.m_prefabs != null)
                    objects.AddRange(ZNetScene.instance.m_prefabs);
                if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                    objects.AddRange(ObjectDB.instance.m_items);
                foreach (var root in objects)
                {
                    // Unity's null check also catches destroyed objects in the prefab lists.
                    if (root == null) continue;

                    var item = root.GetComponent<ItemDrop>();
                    if (item != null && IsPlayerFood(item.m_itemData?.m_shared))
                        playerFood.Add(Utils.GetPrefabName(root));

                    var ai = root.GetComponent<MonsterAI>();
                    if (ai == null || ai.m_consumeItems == null) continue;
                    foreach (var drop in ai.m_consumeItems)
                        if (drop != null) s_animalFood.Add(Utils.GetPrefabName(drop.gameObject));
                }

                // LetMeTameYou's tame list: what the player gives creatures to eat, so what that
                // mod adds is covered without it being in this world yet.
                var unknown = new List<string>();
                var lmtyFood = new HashSet<string>();
                LmtyFoods(lmtyFood, unknown);
                foreach (var food in lmtyFood) s_animalFood.Add(food);

                var added = new List<string>();
                // Player food comes first, then creature food, each in ordinal order. HashSet.Add
                // returns false for a name already there, so names listed twice or already in
                // Valharvest's list aren't counted in added.
                foreach (var name in playerFood.Concat(s_animalFood
                    .OrderBy(n => n, StringComparer.Ordinal)))
                    if (list.Add(name)) added.Add(name);

                Before = before;
                Now = list.Count;
                // Counts LetMeTameYou foods that are items here. The count stays -1 when its tame
                // list can't be read.
                FromLmty = LmtyHere ? lmtyFood.Count : -1;
                Rebuilds++;
                LastRebuild = s_remaking ?? "by Valharvest itself (a world loading)";
                if (s_logs++ < 12)
                    FileLog.Info(TuneupsPlugin.Log,
                        "Troughs take all food: Valharvest's feeding trough took " + before +
                        " kinds of food; now it takes " + list.Count + " (" + added.Count +
                        " added; " + playerFood.Count + " foods a player can eat, " +
                        s_animalFood.Count + " things creatures eat" +
                        (LmtyHere ? ", " + lmtyFood.Count + " of them on LetMeTameYou's tame list" : "") +
                        (added.Count > 0 ? "; for example " + string.Join(", ",
                            Examples(added, 8).ToArray()) : "") + ").");

                // What only creatures eat, logged again only when it changes.
                var animalOnly = s_animalFood.Where(n => !playerFood.Contains(n))
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();
                // The joined names act as a fingerprint. The list of food only creatures eat is
                // logged again only when the fingerprint changes, at most 6 times.
                string key = string.Join(",", animalOnly.ToArray());
                if (key != s_lastOnly && s_onlyLogs++ < 6)
                {
                    s_lastOnly = key;
                    FileLog.Info(TuneupsPlugin.Log,
                        "Troughs take all food: the trough takes these " + animalOnly.Count +
                        " things only creatures eat: " + string.Join(", ", animalOnly.ToArray()) + ".");
                }

                // What the names LetMeTameYou's list gives didn't match: it skips these itself too.
                if (unknown.Count > 0 && s_unknownLogs++ < 3)
                    FileLog.Info(TuneupsPlugin.Log,
                        "Troughs take all food: LetMeTameYou's tame list names " + unknown.Count +
                        " foods that aren't items in this game (LetMeTameYou leaves them out " +
                        "too): " + string.Join(", ", unknown.Take(20).ToArray()) + (unknown.Count > 20 ? ", ..." : "") + ".");
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning(
                        "Troughs take all food, making the list: " + e.Message +
                        "; the trough takes Valharvest's own list.");
            }
        }

        // Up to count names, spread evenly over the list.
        internal static IEnumerable<string> Examples(IList<string> names, int count)
        {
            if (names == null || names.Count == 0 || count <= 0) yield break;
            if (names.Count <= count)
            {
                foreach (var name in names) yield return name;
            }
            else
            {
                // The names are spread evenly by index. For example, 20 names and a count of 8
                // give indices 0, 2, 5, 7, 10, 12, 15 and 17. Integer division keeps every index
                // below names.Count.
                for (int i = 0; i < count; i++)
                    yield return names[i * names.Count / count];
            }
        }

        // Food put in that isn't on the trough's list now (another mod's food, animal food added
        // by a player taming, or anything the list wasn't ready for when it was made) gets
        // added when a player or a creature eats it; the reason is logged.
        private static void BeforeUseItem(ItemDrop.ItemData __1)
        {
            // __1 is UseItem's second argument, the item being put in. Items with no shared data
            // or no drop prefab have no prefab name to check, so they are left to Valharvest.
            if (!Active || __1 == null || __1.m_shared == null || __1.m_dropPrefab == null) return;
            try
            {
                var list = ValharvestTrough.FeedItems;
                if (list == null) return;
                // Food put in before Valharvest made its list: make the whole list now.
                if (list.Count == 0) Recollect("when food was put in before the list was made");
                // Still empty means the rebuild couldn't run (no world or no Collect).
                // Valharvest's own check then decides.
                if (list.Count == 0) return;
                string name = Utils.GetPrefabName(__1.m_dropPrefab);
                if (list.Contains(name)) return;

                string why = WhyFood(__1.m_shared, name);
                if (why == null) return;
                // Only Now moves here. Before stays at what Valharvest's list held when it was
                // last made.
                list.Add(name);
                Now = list.Count;
                if (s_lateLogs++ < 20)
                    TuneupsPlugin.Log?.LogInfo("Troughs take all food: " + name +
                        " wasn't on the trough's list yet; added (" + why + ").");
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Troughs take all food, putting food in: " + e.Message);
            }
        }

        // Why a food counts: a player can eat it, or some creature eats it; null when neither.
        internal static string WhyFood(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // The order of checks sets the reason logged: player food, then a known creature food,
            // then LetMeTameYou's list, then a creature loaded right now.
            if (shared == null || string.IsNullOrEmpty(prefab)) return null;
            if (IsPlayerFood(shared)) return "a player can eat it";
            if (s_animalFood.Contains(prefab)) return "a creature eats it";
            // LetMeTameYou gives creatures to eat what its list says, item or not.
            string eater = LmtyEater(prefab);
            if (eater != null) return eater + " eats it on LetMeTameYou's tame list";
            // A creature loaded here that eats an item with the same name.
            string fellow = LoadedEater(shared.m_name);
            return fellow != null ? fellow + " here eats it" : null;
        }

        // A loaded creature that eats an item with this name, or null.
        internal static string LoadedEater(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName)) return null;
            var all = BaseAI.GetAllInstances();
            if (all == null) return null;
            foreach (var ba in all)
            {
                var ai = ba as MonsterAI;
                // Unity's null check skips creatures already destroyed but still in the
                // instance list.
                if (ai == null) continue;
                if (ai.m_consumeItems == null) continue;
                foreach (var drop in ai.m_consumeItems)
                {
                    if (drop == null) continue;
                    if (drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == sharedName)
                        return Utils.GetPrefabName(ai.gameObject);
                }
            }
            return null;
        }

        // LetMeTameYou's tame list, looked up once; null when that mod isn't here or its list
        // isn't the one this was made for.
        private static PropertyInfo s_lmtyRemove;
        internal static bool LmtyHere { get { return LmtyList() != null; } }

        internal static IDictionary LmtyList()
        {
            // The lookup is done once per session, even if it failed. After a failure the fields
            // stay null and LetMeTameYou's foods only count through m_consumeItems.
            if (!s_lmtyLooked)
            {
                s_lmtyLooked = true;
                try
                {
                    var table = OtherMods.Find(LmtyReload.Guid, "LetMeTameYou",
                        "LetMeTameYou.LetMeTameYou");
                    var entry = table != null ? table.GetNestedType("TameConfig",
                        BindingFlags.Public | BindingFlags.NonPublic) : null;
                    var list = table != null ? AccessTools.DeclaredField(table, "customTamesList") : null;
                    var foods = entry != null ? AccessTools.DeclaredProperty(entry, "consumeItems") : null;
                    // If LetMeTameYou isn't here, the fields stay null without a log. If it is
                    // here, customTamesList must be a static IDictionary and consumeItems a string
                    // property. Otherwise nothing is read from it.
                    if (table == null || (list != null && list.IsStatic
                        && typeof(IDictionary).IsAssignableFrom(list.FieldType)
                        && foods != null && foods.PropertyType == typeof(string)))
                    {
                        s_lmtyList = list;
                        s_lmtyFoods = foods;
                        var remove = entry != null
                            ? AccessTools.DeclaredProperty(entry, "removeTameable") : null;
                        // removeTameable is optional. When it is missing or not a bool, no entry
                        // is treated as removed.
                        s_lmtyRemove = remove != null && remove.PropertyType == typeof(bool)
                            ? remove : null;
                    }
                    else FileLog.Setup(TuneupsPlugin.Log,
                        "Troughs take all food: LetMeTameYou's tame list isn't the one this was " +
                        "made for; its foods count once LetMeTameYou has given them to the " +
                        "creatures.");
                }
                catch (Exception e)
                {
                    TuneupsPlugin.Log?.LogWarning("Troughs take all food, reading LetMeTameYou's " +
                        "tame list: " + e.Message + "; its foods count once LetMeTameYou has " +
                        "given them to the creatures.");
                }
            }
            // The field's value is read on every call rather than kept. The host's tame list can
            // replace it after joining, and this always sees the current one.
            try { return s_lmtyList != null ? s_lmtyList.GetValue(null) as IDictionary : null; }
            catch { return null; }
        }

        // LetMeTameYou's tame list, entry by entry: creature and its foods; groups, removed
        // tames and entries without foods left out.
        private static IEnumerable<KeyValuePair<string, string>> LmtyEntries()
        {
            var table = LmtyList();
            if (table == null) yield break;
            foreach (var record in table)
            {
                // A non-generic IDictionary hands out boxed DictionaryEntry values. Anything else
                // is skipped.
                var entry = record as DictionaryEntry?;
                if (entry == null) continue;
                string creature = entry.Value.Key as string;
                // Entries whose key starts with "group_" are skipped, as are entries with no
                // value.
                if (string.IsNullOrEmpty(creature) || creature.StartsWith("group_",
                    StringComparison.Ordinal) || entry.Value.Value == null) continue;
                string foods;
                try
                {
                    // Entries marked removed are left out. An entry whose properties throw is
                    // skipped rather than ending the whole walk.
                    if (s_lmtyRemove != null && s_lmtyRemove.GetValue(entry.Value.Value, null) is bool
                        && (bool)s_lmtyRemove.GetValue(entry.Value.Value, null)) continue;
                    foods = s_lmtyFoods.GetValue(entry.Value.Value, null) as string;
                }
                catch { continue; }
                if (string.IsNullOrEmpty(foods)) continue;
                yield return new KeyValuePair<string, string>(creature, foods);
            }
        }

        // LetMeTameYou's tame list's food prefab names that are items in this game, into the
        // given set; the names it lists that aren't, into unknown. The prefab lookup is the
        // trough's own.
        internal static void LmtyFoods(HashSet<string> into, List<string> unknown)
        {
            try
            {
                foreach (var entry in LmtyEntries())
                    foreach (string prefab in entry.Value.Split(','))
                    {
                        if (prefab.Length == 0 || into.Contains(prefab)) continue;
                        // A name counts only if the trough's prefab lookup finds it and it has an
                        // ItemDrop. Each unknown name is recorded once.
                        var food = ValharvestTrough.Prefab(prefab);
                        if (food != null && food.GetComponent<ItemDrop>() != null) into.Add(prefab);
                        else if (unknown != null && !unknown.Contains(prefab)) unknown.Add(prefab);
                    }
            }
            catch (Exception e)
            {
                if (s_errors++ < 3) TuneupsPlugin.Log?.LogWarning(
                    "Troughs take all food, reading LetMeTameYou's tame list: " + e.Message);
            }
        }

        // The creature that eats a food on LetMeTameYou's tame list, so the log line can say
        // which (null when none has it).
        internal static string LmtyEater(string prefab)
        {
            try
            {
                foreach (var entry in LmtyEntries())
                    if (entry.Value.Split(',').Contains(prefab)) return entry.Key;
            }
            catch { }
            return null;
        }

        private static bool s_inTrough;
        private static bool s_inFallback;

        // While the trough redraws its piles, a food with no pile of its own is answered again
        // with the pile nearest it; any error is handed back unchanged.
        private static void BeforeRefresh() { s_inTrough = true; }
        /// <summary>
        /// As a finalizer this runs even when Refresh throws, so s_inTrough never stays set.
        /// Returning __exception hands the same error back.
        /// </summary>
        private static Exception AfterRefresh(Exception __exception)
        {
            s_inTrough = false;
            return __exception;
        }

        private static void AfterPile(string __0, Material __1, ref Material __result)
        {
            // Only acts during a trough redraw, and only when Valharvest found no pile for this
            // food. Piles Valharvest does have are never replaced.
            if (!Active || !s_inTrough || s_inFallback || __result != null ||
                string.IsNullOrEmpty(__0)) return;
            string nearby = FallbackPile(__0);
            // If the fallback is the same name, it would just fail again, so that case is left
            // alone.
            if (nearby == null || string.Equals(nearby, __0, StringComparison.OrdinalIgnoreCase)) return;

            // Invoking PileMaterial runs this postfix again on the nested call. The flag makes
            // that inner call return at once, so a missing fallback can't recurse.
            s_inFallback = true;
            try
            {
                __result = ValharvestTrough.PileMaterial.Invoke(null, new object[] { nearby, __1 })
                    as Material;
                if (s_lookLogs++ < 10)
                    TuneupsPlugin.Log?.LogInfo("Troughs take all food: " + __0 + " has no pile of " +
                        "its own in the trough; shown as " + nearby + (__result != null
                            ? "." : " (not found either: the trough looks empty)."));
            }
            catch (Exception e)
            {
                if (s_errors++ < 3)
                    TuneupsPlugin.Log?.LogWarning("Troughs take all food, the pile: " + e.Message);
            }
            finally
            {
                s_inFallback = false;
            }
        }

        // Whether a thing is player food: the game's itemType (being eaten; crafting materials
        // are another type) with food to refill some part of you.
        internal static bool IsPlayerFood(ItemDrop.ItemData.ItemType type,
            float food, float stamina, float eitr)
        {
            // The item must be a Consumable that refills something. For example, a Consumable with
            // 0 food, 0 stamina and 0 eitr does not count.
            return type == ItemDrop.ItemData.ItemType.Consumable
                && (food > 0f || stamina > 0f || eitr > 0f);
        }

        internal static bool IsPlayerFood(ItemDrop.ItemData.SharedData s)
        {
            return s != null && IsPlayerFood(s.m_itemType, s.m_food, s.m_foodStamina, s.m_foodEitr);
        }

        // The pile Valharvest does have that is nearest the food, chosen by what its prefab name
        // says (nothing recognised: grain).
        internal static string FallbackPile(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            string lower = prefab.ToLowerInvariant();
            // The first match wins, so the order sets the pile. A name containing both "seed" and
            // "mushroom" shows as seeds.
            if (lower.Contains("seed")) return "CarrotSeeds";
            if (lower.Contains("mushroom") || lower.Contains("puff") || lower.Contains("magecap"))
                return "Mushroom";
            if (lower.Contains("berr")) return "Raspberry";
            if (lower.Contains("fish") || lower.Contains("eel") || lower.Contains("salmon"))
                return "FishRaw";
            if (lower.Contains("sausage")) return "Sausages";
            // Meat words come after fish. A name with both "fish" and "meat" shows as fish.
            foreach (var word in MeatWords)
                if (lower.Contains(word)) return "RawMeat";
            return "Barley";
        }

        /// <summary>
        /// Counters that cap how often each message is logged per session, so repeated rebuilds and
        /// put-ins don't flood the log.
        /// </summary>
        private static int s_logs, s_errors, s_lateLogs, s_lookLogs, s_remadeLogs, s_onlyLogs, s_unknownLogs;
        private static string s_lastOnly;
        private static bool s_lmtyLooked;
        private static FieldInfo s_lmtyList;
        private static PropertyInfo s_lmtyFoods;
    }
}
