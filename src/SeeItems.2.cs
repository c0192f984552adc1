using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Tuneups
{
  // seeitems <name> [more names] [radius] - mark the things lying in the world through walls,
  // so an arrow or bolt stuck in a rock, something that rolled off a cliff or fell into a chasm
  // can be found without going near it. Like seecreatures, but for what the world holds loose
  // (ItemDrop.s_instances); running seeitems again replaces what is there, seeitems off
  // takes the marks away. A cheat command: needs devcommands on.
  internal static class SeeItems
  {
    internal const string Name = "seeitems";
    internal const string Usage = "seeitems <name> [more names] [radius]   or   seeitems all [radius]   or   seeitems off";
    internal const string Help = "<name> [more names] [radius] | all [radius] | off - " +
      "Tuneups: mark items lying in the world through walls (seeitems wood, seeitems iron silver 200, " +
      "seeitems all 50); seeitems off takes the marks away.";

    // The most markers at once. Many items can be lying around within the radius, and every
    // marker is a world-space ring, a UI label and a Follow every frame.
    internal const int MostMarkers = 64;

    internal const float RefreshSeconds = 0.5f;

    internal static string State = "not added yet";
    static Terminal.ConsoleCommand s_command;
    static readonly List<string> s_names = new List<string>();
    static bool s_all;                          // all replaces what was wanted: every item
    static string s_asked = "";
    static bool s_capTold;
    static float s_radius;
    static float s_nextRefresh;
    static int s_countLogs;
    static int s_lastCount = -1;
    static int s_logs;
    static int s_errors;
    static int s_capLogs;

    static readonly Dictionary<ItemDrop, SeeCreatures.Marker> s_marked = new Dictionary<ItemDrop, SeeCreatures.Marker>();
    static readonly Stack<SeeCreatures.Marker> s_pool = new Stack<SeeCreatures.Marker>();               // idle markers, for reuse

    // Whether an item is what is being marked, checked against its prefab name and the name the game
    // calls it lying in the world. Memoised, because one is wanted every refresh of every item loaded around.
    static readonly Dictionary<ItemDrop, bool> s_matches = new Dictionary<ItemDrop, bool>();
    static readonly Dictionary<ItemDrop, Fish> s_fish = new Dictionary<ItemDrop, Fish>();   // a fish only counts out of the water

    // Rebuilt each refresh: what is out there, and each item's stack and distance, for the
    // nearest ones to be marked and the readout to say how many and what they are.
    static readonly List<KeyValuePair<ItemDrop, float>> s_found = new List<KeyValuePair<ItemDrop, float>>();
    static int s_total;                                                                       // items in the piles found, stack by stack
    static int s_stamp;                                                                       // marks the pile found this refresh
    static readonly List<ItemDrop> s_gone = new List<ItemDrop>();                             // the piles picked up while the command waits

    static Material s_material;                                 // a material of our own, shared by every circle
    static bool s_lookTold;                                     // "the look is funny" has been said, and once is enough
    static FieldInfo s_instancesField;

    static List<KeyValuePair<string, string>> s_known;          // [prefab name, name shown in game] for every item, for names
    static List<string> s_knownPrefabs;                         // every item's prefab name, sorted, for tab completion
    static ObjectDB s_knownFrom;                                // the object database those were read from


    // What the readout's command line says.
    internal static string Status()
    {
      if (s_command == null) return State;
      if (s_names.Count == 0) return "added (nothing marked now)";
      return "added (marking " + s_asked + " within " + DevCommands.Metres(s_radius) + ": " + s_marked.Count + " marked now)";
    }

    // Adds or removes the console command, following the setting.
    internal static void Apply(bool add)
    {
      try
      {
        if (add)
        {
          // Adding again while already added does nothing.
          if (s_command != null) return;
          // Checked before adding, so the command is never there without the game's list.
          if (Instances() == null)      // the game's list of items lying in the world, like the creatures' list
          {
            State = "not added: the game's list of items lying in the world isn't the one this was made for";
            TuneupsPlugin.Log?.LogWarning("Console command seeitems not added: the game's list of items " +
              "lying in the world (ItemDrop.s_instances) wasn't found.");
            return;
          }
          string why;
          s_command = ConsoleCommands.Add(Name, Help, Run, TabOptions, out why);
          if (s_command == null)
          {
            State = "not added: " + why;
            TuneupsPlugin.Log?.LogWarning("Console command seeitems not added: " + why + ".");
            return;
          }
          State = "added";
          FileLog.Setup(TuneupsPlugin.Log, "Console command seeitems added (a cheat command: needs devcommands on): " +
            "seeitems <name> [more names] [radius]   or   seeitems all [radius]   or   seeitems off.");
        }
        else
        {
          // Markers come off before the command goes, while their state is still known.
          Clear("the seeitems command was turned off in the settings");
          ConsoleCommands.Remove(Name, s_command);
          bool was = s_command != null;
          s_command = null;
          State = "not added: turned off in the settings";
          if (was) FileLog.Setup(TuneupsPlugin.Log, "Console command seeitems removed (turned off in the settings).");
        }
      }
      catch (Exception e)
      {
        TuneupsPlugin.Log?.LogWarning("Console command seeitems: " + e.Message + "; it isn't there.");
        // Removes anything the failed attempt left behind; a failure in that removal is ignored.
        try { ConsoleCommands.Remove(Name, s_command); } catch { }
        s_command = null;
        State = "not added: an error (" + e.Message + ")";
      }
    }

    // ItemDrop.s_instances, the list of items lying in the world, or null.
    // A private static field, found once.
    internal static List<ItemDrop> Instances()
    {
      if (s_instancesField == null)
      {
        FieldInfo f = AccessTools.Field(typeof(ItemDrop), "s_instances");
        // Accepted only as a static List<ItemDrop>. Otherwise the field stays null and the lookup
        // is tried again on every call.
        s_instancesField = (f != null && f.IsStatic && f.FieldType == typeof(List<ItemDrop>)) ? f : null;
      }
      return s_instancesField?.GetValue(null) as List<ItemDrop>;
    }

    // [prefab name, name shown in game] for every item, normalised, for names, and the prefab names
    // for tab; remade when the object database changes. Needs no world and no Player, as for creatures.
    static List<KeyValuePair<string, string>> Known()
    {
      ObjectDB db = ObjectDB.instance;
      // Without an object database, the last lists are returned (or an empty one) and nothing is
      // cached.
      if (db == null) return s_known ?? new List<KeyValuePair<string, string>>();
      // A new ObjectDB instance, as after loading another world, forces a rebuild.
      if (s_known != null && ReferenceEquals(s_knownFrom, db)) return s_known;
      List<KeyValuePair<string, string>> now = new List<KeyValuePair<string, string>>();
      List<string> prefabs = new List<string>();
      foreach (GameObject prefab in db.m_items)
      {
        if (prefab == null) continue;
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        if (item == null) continue;
        if (item.m_itemData?.m_shared == null) continue;
        now.Add(new KeyValuePair<string, string>(SeeCreatures.Norm(prefab.name),
                                                 SeeCreatures.Norm(SeeCreatures.Shown(item.m_itemData.m_shared.m_name))));
        prefabs.Add(prefab.name);
      }
      prefabs.Sort(StringComparer.OrdinalIgnoreCase);
      s_known = now;
      s_knownPrefabs = prefabs;
      s_knownFrom = db;
      TuneupsPlugin.Log?.LogInfo("seeitems: " + now.Count + " kinds of item known, for names and tab completion.");
      return now;
    }

    // Whether n is part of one game item's prefab name or of the name it has in game.
    internal static bool IsKnown(string n)
    {
      // An empty name would be contained in every name, so it matches nothing instead.
      if (n.Length == 0) return false;
      foreach (KeyValuePair<string, string> p in Known())
        if (p.Key.Contains(n) || p.Value.Contains(n)) return true;
      return false;
    }

    // Tab completion: off, all, and every item's prefab name.
    static List<string> TabOptions()
    {
      List<string> options = new List<string> { "off", "all" };
      // Errors are swallowed, so tab completion still offers off and all.
      try { Known(); if (s_knownPrefabs != null) options.AddRange(s_knownPrefabs); }
      catch { }
      return options;
    }

    // The pile's name, as the game shows it when you look at it.
    static string ShownName(ItemDrop item)
    {
      return SeeCreatures.StripTags(SeeCreatures.Shown(item.m_itemData.m_shared.m_name));
    }

    // The marker's line for a pile: its name, a stack over one like the game's "x10", and how far
    // away it lies.
    internal static string LabelText(string name, int stack, float metres)
    {
      // ("Wood", 10, 31.6f) gives "Wood ×10  32 m"; a stack of one shows no count.
      return name + (stack > 1 ? " ×" + stack : "") + "  " + Mathf.RoundToInt(metres) + " m";
    }


    // === Command ======================================================================

    static void Run(Terminal.ConsoleEventArgs args)
    {
      Terminal term = args != null ? args.Context : null;
      try
      {
        Player p = Player.m_localPlayer;
        // 100 m when the setting is absent.
        float r = DevCommands.Radius != null ? DevCommands.Radius.Value : 100f;   // the cheat range
        List<string> names;
        List<string> parts;
        float radius;
        bool off;
        string why;
        if (!SeeCreatures.Parse(args != null ? args.Args : null, r, IsKnown, out names, out parts, out radius, out off, out why))
        {
          term?.AddString("seeitems: " + why + ". Usage: " + Usage);
          return;
        }
        if (off)
        {
          bool had = s_names.Count > 0;
          string was = s_asked;
          Clear("you cleared it");
          term?.AddString(had ? "seeitems: markers cleared (were on " + was + ")."
                              : "seeitems: nothing was marked. Usage: " + Usage);
          return;
        }
        if (p == null) { term?.AddString("seeitems: no character (load a world first)."); return; }
        if (Instances() == null) { term?.AddString("seeitems: the game's list of items lying in the world wasn't found."); return; }

        bool everything = SeeCreatures.IsAll(names);
        // Kept before Clear, which empties s_asked.
        string was2 = s_names.Count > 0 ? s_asked : null;

        // Must come before the new names are set, since Clear empties s_names and resets s_all.
        Clear(null);                                            // a new name replaces the old one
        if (everything) { s_names.Add("all"); s_asked = "every item"; }
        else { s_names.AddRange(names); s_asked = string.Join(", ", parts.ToArray()); }   // shown as typed ("iron ore")
        s_all = everything;
        s_radius = radius;
        // Count logging and the cap message start again for the new request.
        s_lastCount = -1;
        s_countLogs = 0;
        s_capTold = false;
        DevCommands.Runner();
        Refresh();
        // Run has just refreshed, so the next refresh waits a full interval.
        s_nextRefresh = Time.time + RefreshSeconds;

        // Uses s_found as just rebuilt by Refresh.
        string summary = Summary(p.transform.position);
        // With no items known, every name would look unknown, so nothing is said.
        if (!everything && Known().Count > 0)
          foreach (string part in names)
            if (!IsKnown(part))
              summary += " No item this game knows is called anything like '" + part + "'.";
        if (was2 != null && was2 != s_asked) summary += " (Replaces " + was2 + ".)";
        term?.AddString(summary);
        if (s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("seeitems: asked '" + args.FullLine + "' -> " +
          (everything ? "every item (all)" : string.Join(" | ", names.ToArray())) + "; " + summary);
      }
      catch (Exception e)
      {
        term?.AddString("seeitems: " + e.Message);
        TuneupsPlugin.Log?.LogWarning("seeitems: " + e);
      }
    }

    // What the readout says, after a look: how many piles were lying around within the cheat
    // radius and how many items in all, kind by kind, and the nearest one, how far and which way
    // from the player and how far below or above them ("Ancient seed ×3, 31 m southwest, 2 m below").
    static string Summary(Vector3 me)
    {
      int n = s_found.Count;
      if (n == 0)
        return "seeitems: no " + s_asked + " lying within " + DevCommands.Metres(s_radius) +
          " right now (only items loaded around you count). Markers appear when one comes " +
          "near, until seeitems off.";
      Dictionary<string, int[]> kinds = new Dictionary<string, int[]>();   // name -> [piles, items]
      List<string> order = new List<string>();
      foreach (KeyValuePair<ItemDrop, float> pair in s_found)
      {
        string name = ShownName(pair.Key);
        // A name that is empty once normalised falls back to the prefab name.
        if (SeeCreatures.Norm(name).Length == 0) name = Utils.GetPrefabName(pair.Key.gameObject);
        int[] count;
        if (!kinds.TryGetValue(name, out count)) { kinds[name] = count = new int[2]; order.Add(name); }
        count[0]++;
        // A stack of zero or less still counts as one item.
        count[1] += Math.Max(1, pair.Key.m_itemData.m_stack);   // in stacks, as the game counts them
      }
      List<string> lines = new List<string>();
      foreach (string name in order)
        lines.Add(name + " " + kinds[name][1] + (kinds[name][0] > 1 ? " in " + kinds[name][0] + " piles" : ""));
      ItemDrop nearest = s_found[0].Key;
      Vector3 at = nearest.transform.position;
      // Height differences under 3 m are left out.
      float drop = at.y - me.y;
      string near = ShownName(nearest) +
        (nearest.m_itemData.m_stack > 1 ? " ×" + nearest.m_itemData.m_stack : "") + ", " +
        DevCommands.Metres(Vector3.Distance(me, at)) + " " + SeeCreatures.Compass(me, at) +
        (Math.Abs(drop) >= 3f ? ", " + DevCommands.Metres(Math.Abs(drop)) + (drop < 0f ? " below" : " above") : "");
      return "seeitems: " + s_asked + " within " + DevCommands.Metres(s_radius) + ": found " +
        n + " (" + s_total + " items in all): " + string.Join(", ", lines.ToArray()) +
        (n > MostMarkers ? " (the " + MostMarkers + " nearest are marked)" : "") + ". Nearest: " + near + ".";
    }


    // === Markers ======================================================================

    // A 0.5s refresh: another look at what is around (a pile has landed, or been picked up, with
    // the items loaded around you being what there is), and dropping markers whose item is
    // gone. None of it continuously (a creature comes and goes; an item lies still).
    internal static void Tick()
    {
      if (s_names.Count == 0) return;
      // No ZNetScene means no world is loaded.
      if (ZNetScene.instance == null) { Clear("you logged out"); return; }   // the next world starts clean
      if (Player.m_localPlayer == null || Time.time < s_nextRefresh) return;
      s_nextRefresh = Time.time + RefreshSeconds;
      Refresh();
    }

    // Whether an item is what is being marked, checked against its prefab name and the name the
    // game calls it when lying in the world (and so when looked at). A piece is never marked. Memoised.
    static bool Matches(ItemDrop item)
    {
      bool m;
      if (s_matches.TryGetValue(item, out m)) return m;
      // A piece is never marked, not even with all.
      m = !item.IsPiece() && (s_all ||
        SeeCreatures.NameMatches(s_names, SeeCreatures.Norm(Utils.GetPrefabName(item.gameObject)),
                                 SeeCreatures.Norm(SeeCreatures.Shown(item.m_itemData.m_shared.m_name)), ""));
      s_matches[item] = m;
      // Only matching fish are kept, for the out-of-water check in Refresh.
      if (m) { Fish f = item.GetComponent<Fish>(); if (f != null) s_fish[item] = f; }
      return m;
    }

    // One look at what lies around the player, within the cheat's radius. Each matching item
    // lying loose is measured (squared distance, which keeps it cheap), the piles within the
    // radius are sorted nearest first, and the markers are reused where those piles still are
    // and pooled where they are gone.
    static void Refresh()
    {
      Player p = Player.m_localPlayer;
      List<ItemDrop> insts = Instances();
      if (p == null || insts == null) return;
      Vector3 me = p.transform.position;
      // Compared against squared distances, so no square root is taken per item; a radius of 100
      // gives 10000. Only the marked piles get a square root, for their labels.
      float max = s_radius * s_radius;

      s_found.Clear();
      s_total = 0;
      foreach (ItemDrop item in insts)
      {
        if (item == null) continue;
        if (item.m_itemData?.m_shared == null) continue;
        float d = (item.transform.position - me).sqrMagnitude;
        if (d > max) continue;
        // After the distance check, so only items within the radius are added to the matches
        // cache. Before the fish check, because s_fish is filled only by Matches.
        if (!Matches(item)) continue;
        Fish f;
        if (s_fish.TryGetValue(item, out f) && f != null && !f.IsOutOfWater()) continue;
        // After Matches, so an inactive item is still cached and is counted once it becomes active
        // again.
        if (item.gameObject.activeInHierarchy)   // an item set inactive is skipped
        {
          s_found.Add(new KeyValuePair<ItemDrop, float>(item, d));
          s_total += Math.Max(1, item.m_itemData.m_stack);
        }
      }
      // Nearest first: the first MostMarkers entries get markers, and Summary takes entry 0 as the
      // nearest.
      s_found.Sort((a, b) => a.Value.CompareTo(b.Value));
      if (s_found.Count > MostMarkers && !s_capTold)
      {
        s_capTold = true;
        if (s_capLogs++ < 10) TuneupsPlugin.Log?.LogInfo("seeitems: " + s_found.Count + " piles of " + s_asked +
          " within " + DevCommands.Metres(s_radius) + "; only the " + MostMarkers + " nearest are marked.");
      }

      // A new stamp each refresh; any marker not given it below is released. Only equality is
      // tested, so the counter wrapping does no harm.
      s_stamp++;
      int n = Math.Min(s_found.Count, MostMarkers);
      for (int i = 0; i < n; i++)
      {
        ItemDrop item = s_found[i].Key;
        SeeCreatures.Marker m;
        if (!s_marked.TryGetValue(item, out m))
        {
          m = Take();
          // Stops marking here. Piles further down that already had markers get no stamp, so they
          // are released below.
          if (m == null) break;            // a marker that cannot be made
          m.Item = item;
          s_marked[item] = m;
        }
        m.Stamp = s_stamp;

        string text = LabelText(ShownName(item), item.m_itemData.m_stack, Mathf.Sqrt(s_found[i].Value));
        // The text is written only when it changes, not on every refresh of every marker.
        if (m.Text != null && text != m.Shown) { m.Text.text = text; m.Shown = text; }
      }

      // Collected first, because Release removes from s_marked, which cannot change while it is
      // being enumerated.
      s_gone.Clear();
      foreach (KeyValuePair<ItemDrop, SeeCreatures.Marker> pair in s_marked)
        if (pair.Value.Stamp != s_stamp) s_gone.Add(pair.Key);
      foreach (ItemDrop item in s_gone) Release(item);

      // The matches cache, trimmed on the sweep so it is not what grows with a long stay.
      if (s_matches.Count > 2048)
      {
        s_gone.Clear();
        foreach (ItemDrop item in s_matches.Keys) if (item == null) s_gone.Add(item);
        foreach (ItemDrop item in s_gone) { s_matches.Remove(item); s_fish.Remove(item); }
      }

      // s_lastCount is -1 after Run, so the first refresh only records the count; Run reports it
      // itself.
      if (s_found.Count != s_lastCount)
      {
        if (s_lastCount >= 0 && s_countLogs++ < 10) TuneupsPlugin.Log?.LogInfo("seeitems: found " + s_found.Count +
          " piles of " + s_asked + " within " + DevCommands.Metres(s_radius) + " now (was " + s_lastCount + ").");
        s_lastCount = s_found.Count;
      }
    }

    // Every frame: the circle over each marked pile and its label, facing the camera, sized to
    // keep a similar size with distance, or off when its pile is gone.
    internal static void Follow()
    {
      if (s_marked.Count == 0) return;
      Camera cam = Utils.GetMainCamera();

      s_gone.Clear();
      foreach (KeyValuePair<ItemDrop, SeeCreatures.Marker> pair in s_marked)
      {
        ItemDrop item = pair.Key;
        SeeCreatures.Marker m = pair.Value;
        // A destroyed Unity object compares equal to null here but is still a key. Release tests
        // ReferenceEquals, so that key is still removed.
        if (item == null) { s_gone.Add(item); continue; }      // picked up or destroyed while the command waits
        // With no camera the label is hidden and the ring stays where it was last placed.
        if (cam == null) { if (m.Label != null && m.Label.activeSelf) m.Label.SetActive(false); continue; }

        Vector3 at = item.transform.position + Vector3.up * 0.3f;      // on the pile, a set height above the ground
        float distance = Vector3.Distance(cam.transform.position, at);
        // The ring grows with distance and never shrinks below 0.12. At 50 m it is 1.0; at 6 m or
        // closer it is 0.12.
        float s = Math.Max(0.12f, distance * 0.02f);
        // Raised by half the ring's size, so a larger ring grows upward rather than into the pile.
        Vector3 center = at + Vector3.up * (0.25f + s * 0.5f);
        if (m.OrbT != null)
        {
          m.OrbT.position = center;
          m.OrbT.rotation = cam.transform.rotation;
          m.OrbT.localScale = new Vector3(s, s, s);
        }
        if (m.Label != null)
        {
          Vector3 point = Utils.WorldToScreenPointScaled(cam, center + Vector3.up * (s * 0.55f));
          // z is not positive for a point behind the camera. Such a label is hidden rather than
          // drawn at a mirrored screen position.
          bool shown = point.z > 0f;
          if (m.Label.activeSelf != shown) m.Label.SetActive(shown);
          if (shown) m.LabelT.position = point;
        }
      }
      foreach (ItemDrop item in s_gone) Release(item);
    }

    internal static void TickFailed(Exception e)
    {
      if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("seeitems: " + e.Message);
    }

    // Takes a marker off its item, idle and unseen, into the pool for the next one; a marker whose
    // objects are gone for good is dropped rather than kept.
    static void Release(ItemDrop item)
    {
      // Only a true null is skipped. A destroyed item still referenced as a key is released.
      if (ReferenceEquals(item, null)) return;
      SeeCreatures.Marker m;
      if (!s_marked.TryGetValue(item, out m)) return;
      s_marked.Remove(item);
      m.Item = null;
      m.Shown = "";
      if (m.Orb != null) m.Orb.SetActive(false);
      if (m.Label != null) m.Label.SetActive(false);
      // Kept for reuse only while at least one of its objects survives. Take re-adds a missing
      // label.
      if (m.Orb != null || m.Label != null) s_pool.Push(m);
    }

    // The markers come off and the wanted list is forgotten (another world, the setting
    // turned off, seeitems off or seeitems with another name).
    internal static void Clear(string why)
    {
      bool had = s_names.Count > 0 || s_marked.Count > 0;
      // Marked and pooled markers are both destroyed. The shared material is kept for the next
      // command.
      foreach (SeeCreatures.Marker m in s_marked.Values) SeeCreatures.Destroy(m);
      while (s_pool.Count > 0) SeeCreatures.Destroy(s_pool.Pop());
      s_marked.Clear();
      // Cached answers depend on the wanted names, so they cannot outlive them.
      s_matches.Clear();
      s_fish.Clear();
      s_found.Clear();
      if (had && why != null && s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("seeitems: markers cleared (" + why + ")" + (s_asked.Length > 0 ? ", were on " + s_asked : "") + ".");
      s_names.Clear();
      s_asked = "";
      s_lastCount = -1;
      s_all = false;
    }

    // Forgets the markers and the wanted list without destroying anything: for when the
    // marker objects are already gone.
    internal static void Forget(string why)
    {
      s_marked.Clear();
      // The pool is dropped without destroying anything, since its objects are already gone.
      s_pool.Clear();
      s_matches.Clear();
      s_fish.Clear();
      s_found.Clear();
      if (s_names.Count > 0 && s_logs++ < 60) TuneupsPlugin.Log?.LogInfo("seeitems: markers gone (" + why + "), were on " + s_asked + ".");
      s_names.Clear();
      s_asked = "";
      s_lastCount = -1;
      s_all = false;
    }

    // The setting changed on screen: the rings and labels shown follow it now (caches made on
    // first use would otherwise keep the old colour).
    internal static void ColorChanged()
    {
      Color c = Colour();
      if (s_material != null) s_material.color = c;      // shared by all the circles, marked and pooled, so one write
      foreach (SeeCreatures.Marker m in s_marked.Values)
        if (m.Text != null) m.Text.color = c;
      foreach (SeeCreatures.Marker m in s_pool)            // pooled ones too
        if (m.Text != null) m.Text.color = c;
    }

    // The marking colour (the itemcolor setting, or its default).
    static Color Colour()
    {
      return DevCommands.ItemColor != null ? DevCommands.ItemColor.Value : DevCommands.DefaultItemColor;
    }

    // A marker to use: from the pool, or made, with its circle on and its label off until
    // Follow places it.
    static SeeCreatures.Marker Take()
    {
      bool fresh = s_pool.Count == 0;
      // Made once, only when a marker has to be built. Every marker shares it, so ColorChanged
      // needs only one write.
      if (fresh && s_material == null) s_material = SeeCreatures.MakeMaterial("sylero_tuneups_seeitems", Colour(), Name, ref s_lookTold);
      SeeCreatures.Marker m = fresh ? SeeCreatures.Make(s_material, Colour(), "sylero_tuneups_seeitems_marker") : s_pool.Pop();
      if (m == null) return null;
      if (m.Orb != null) m.Orb.SetActive(true);
      // A pooled marker whose label was lost gets a new one. A fresh one is left as Make built it.
      if (m.Label == null && !fresh) SeeCreatures.AddLabel(m, Colour());
      if (m.Label != null) m.Label.SetActive(false);   // Follow turns it on where it belongs
      return m;
    }
  }
}
