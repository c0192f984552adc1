/*
 * Three Harmony postfixes do the work once Apply turns the feature on. The game's peer-info
 * handler stamps the join time on a client. The other mod's tame-list pass starts a sweep of the
 * scene's loaded objects. The other mod's taming-text method writes a few diagnostic log lines.
 * The sweep builds Facts for each creature whose prefab has a Tameable but whose loaded instance
 * lacks one, and asks Decide for a Verdict. It then resets and destroys the Reload ones and drops
 * them from the scene's instance table. Find must succeed before anything is patched, and the
 * counters and log caps are static for the whole session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups;

/// <summary>When you join someone else's world, LetMeTameYou makes creatures tameable on your game only once the host's
///  tame list arrives; creatures that loaded before that stay untameable until they unload. When the list arrives, this
///  unloads those creatures so the game loads them again, which makes them tameable. Creatures not saved with the world,
///  dying ones, your mount, ridden ones and ones held by PackBeasts (leashed, tied up, dragged or hung up) are left alone.
///  It also logs what the taming stick finds on its first look and on creatures still left untameable.</summary>
internal static class LmtyReload
{
  /// <summary>
  /// Filled in by Bind; Apply gets the on/off value as an argument rather than reading this entry.
  /// </summary>
  internal static ConfigEntry<bool> Setting;
  internal const string Section = "13 - LetMeTameYou";
  /// <summary>
  /// Passed to OtherMods.Find with each type name to locate the other mod's types.
  /// </summary>
  internal const string Guid = "meldurson.LetMeTameYou";
  internal const string Key = "Reload creatures loaded before the tame list";
  internal const string Description =
    @"When you join someone else's world, LetMeTameYou makes its creatures tameable on your game only once the host's tame list arrives, a few seconds after you join. Creatures already loaded around you by then stay untameable on your game until they unload: no taming info with the taming stick, no petting or commands. This loads those creatures again as soon as the list arrives (as the game does when you walk away and come back), so they are tameable right away. Creatures on a leash or rope, dragged, or ridden are left alone. Does nothing when you host or play alone, or without LetMeTameYou. Off: as LetMeTameYou does it. Counts from the next time you join. Each player's own setting.";

  /// <summary>
  /// The target methods are stored by Find only after every required lookup has passed; TurnOff
  /// unpatches only those that are not null.
  /// </summary>
  private static MethodInfo s_updates;
  private static MethodInfo s_tamingText;
  private static MethodInfo s_peerInfo;
  private static Type s_plugin;
  /// <summary>
  /// The scene's ZDO-to-view table, which the sweep both reads and removes entries from.
  /// </summary>
  private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances;
  /// <summary>
  /// SomeoneOn reads each player's attach point through this to see whether it sits under a
  /// creature.
  /// </summary>
  private static AccessTools.FieldRef<Player, Transform> s_attachPoint;
  /// <summary>
  /// Hash of the ZDO int key that Decide reads as the leash mode: 0 means none, 1 means led on a
  /// leash, and any other value means tied up.
  /// </summary>
  private static readonly int KeyLeash = "anwo_pb_leash".GetStableHashCode();
  /// <summary>
  /// Compared with the name of the held item's drop prefab, and looked up in the scene's prefab
  /// list for the first-look log.
  /// </summary>
  private const string TamingTool = "LMTY_TamingTool";

  internal enum Verdict
  {
    /// <summary>
    /// Not a case for the sweep: the prefab cannot tame, or the instance already has taming.
    /// </summary>
    Leave,
    Reload,
    /// <summary>
    /// It would be reloaded, but a reason from Decide keeps it as it is.
    /// </summary>
    Skip,
  }

  /// <summary>What there is to know about one creature instance (the part that needs no game access).</summary>
  internal struct Facts
  {
    public bool PrefabTameable;
    public bool InstanceTameable;
    public bool Persistent;
    public bool Dead;
    public int LeashMode;
    public bool PackBeastsThing;
    public bool YourMount;
    public bool PlayerOn;
  }

  /// <summary>Whether to reload one creature the mod left untameable, the reason when not (text for the log only).</summary>
  internal static Verdict Decide(Facts f, out string why)
  {
    why = null;
    // The reasons are checked in this order and the first match wins, so a dying creature that is
    // not saved logs only "not saved with the world". Example: Persistent true, Dead false,
    // LeashMode 2 gives Skip with "tied up with PackBeasts".
    if (!f.PrefabTameable || f.InstanceTameable) return Verdict.Leave;
    if (!f.Persistent) why = "not saved with the world";
    else if (f.Dead) why = "dying";
    else if (f.YourMount) why = "your mount";
    else if (f.PlayerOn) why = "someone rides it";
    else if (f.LeashMode != 0)
      why = f.LeashMode == 1 ? "led on a PackBeasts leash" : "tied up with PackBeasts";
    else if (f.PackBeastsThing) why = "dragged or hung up with PackBeasts";
    // No reason found means the creature is reloaded.
    return why == null ? Verdict.Reload : Verdict.Skip;
  }

  /// <summary>"Wolf x2, Boar" by count and then name, for the log.</summary>
  internal static string Counts(Dictionary<string, int> counts)
  {
    // Sorted by count, highest first, with ties in ordinal key order: {Boar:1, Wolf:2, Deer:1}
    // gives "Wolf x2, Boar x1, Deer x1". An empty dictionary gives an empty string, so callers
    // pass only non-empty ones.
    return string.Join(", ", counts.OrderByDescending(kv => kv.Value)
      .ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + " x" + kv.Value).ToArray());
  }

  /// <summary>
  /// True only between a TurnOn that applied every patch and the next TurnOff.
  /// </summary>
  internal static bool Active { get; private set; }
  /// <summary>
  /// Returned by Status whenever Active is false, so it always holds the latest reason for being
  /// off.
  /// </summary>
  internal static string State = "off: not set up yet";
  internal static int Reloaded;
  internal static int Skipped;
  internal static int Joins;
  /// <summary>
  /// A value of -1 means no join has been seen, and the join summary then says the time was not
  /// seen.
  /// </summary>
  private static float s_joinedAt = -1f;
  private static bool s_stickTold;
  /// <summary>
  /// Log caps: 20 join summaries, then 5 warnings shared by all three hooks (s_errorLogs), then 5
  /// stale-creature lines.
  /// </summary>
  private static int s_joinLogs;
  private static int s_errorLogs;
  private static int s_staleLogs;
  /// <summary>
  /// Instance IDs already logged as having no taming; cleared on each join.
  /// </summary>
  private static readonly HashSet<int> s_staleSeen = new HashSet<int>();

  internal static ConfigEntry<bool> Bind(ConfigFile config)
  {
    // Defaults to on.
    return Setting = config.Bind(Section, Key, true, Description);
  }

  /// <summary>Applies the setting; on an error the patches are taken off again.</summary>
  internal static void Apply(bool on)
  {
    // On while active does nothing; off while already inactive only refreshes State.
    try
    {
      if (on && !Active) TurnOn();
      else if (!on && Active) TurnOff("turned off in the settings");
      else if (!on) State = "off: turned off in the settings";
    }
    catch (Exception e)
    {
      TuneupsPlugin.Log?.LogWarning("Reload creatures loaded before the tame list: " + e.Message +
                                    "; LetMeTameYou works as it does on its own.");
      // TurnOff runs inside its own try, so a second exception while unpatching stays inside
      // Apply.
      try { TurnOff("an error (" + e.Message + ")"); } catch { }
    }
  }

  internal static string Status()
  {
    if (!Active) return State;
    // Example: Joins 1, Reloaded 3, Skipped 1 gives "on (3 creatures reloaded, 1 left alone, in 1
    // join this session)"; with no joins it is just "on".
    return "on" + (Joins > 0 ? " (" + Reloaded + " creatures reloaded, " + Skipped + " left alone, in " + Joins + (Joins == 1 ? " join" : " joins") + " this session)" : "");
  }

  /// <summary>Finds what LetMeTameYou and the game use, by name and by signature.</summary>
  internal static bool Find(out string why)
  {
    // The required pieces are checked in order: the tame-list type, a static void parameterless
    // UpdatesFromServer, RPC_PeerInfo(ZRpc, ZPackage), and the two private fields. Any miss
    // returns false before the statics are assigned.
    why = null;
    Type tame = OtherMods.Find(Guid, "LetMeTameYou", "LetMeTameYou.TameManager");
    if (tame == null)
    {
      why = "LetMeTameYou isn't installed";
      return false;
    }
    MethodInfo updates = AccessTools.DeclaredMethod(tame, "UpdatesFromServer", Type.EmptyTypes);
    if (updates == null || !updates.IsStatic || updates.ReturnType != typeof(void))
    {
      why = "LetMeTameYou's tame list code isn't the one this fix was made for";
      return false;
    }
    MethodInfo peer = AccessTools.DeclaredMethod(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) });
    if (peer == null)
    {
      why = "the game's join code isn't what this fix was made for";
      return false;
    }
    try
    {
      // A failed lookup of either field is caught and turned into a reason.
      s_instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
      s_attachPoint = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
    }
    catch
    {
      why = "the game's list of loaded objects isn't what this fix was made for";
      return false;
    }
    s_updates = updates;
    s_peerInfo = peer;
    // The hover method and the plugin type are optional: when they are missing, only the
    // taming-stick log and the reach value in it are lost.
    Type hover = OtherMods.Find(Guid, "LetMeTameYou", "LetMeTameYou.BetterTameHover");
    MethodInfo text = hover != null
      ? AccessTools.DeclaredMethod(hover, "GetTamingText", new[] { typeof(Character), typeof(string).MakeByRefType() })
      : null;
    // A non-static match is treated as missing, which leaves the taming-stick hook unpatched.
    s_tamingText = text != null && text.IsStatic ? text : null;
    s_plugin = OtherMods.Find(Guid, "LetMeTameYou", "LetMeTameYou.LetMeTameYou");
    return true;
  }

  private static void TurnOn()
  {
    if (!Find(out string why))
    {
      State = "off: " + why;
      FileLog.Setup(TuneupsPlugin.Log, "Reload creatures loaded before the tame list not used: " + why + ".");
      return;
    }
    Harmony h = TuneupsPlugin.Harmony;
    // Priority.Last places this postfix after the other postfixes on the tame-list method.
    h.Patch(s_updates,
      postfix: new HarmonyMethod(AccessTools.Method(typeof(LmtyReload), nameof(AfterTameList))) { priority = Priority.Last });
    h.Patch(s_peerInfo, postfix: new HarmonyMethod(AccessTools.Method(typeof(LmtyReload), nameof(AfterPeerInfo))));
    if (s_tamingText != null)
      h.Patch(s_tamingText, postfix: new HarmonyMethod(AccessTools.Method(typeof(LmtyReload), nameof(AfterTamingText))));
    // Set only after every Patch call has returned; if one throws, Apply's catch calls TurnOff.
    Active = true;
    State = "on";
    FileLog.Setup(TuneupsPlugin.Log, "Reload creatures loaded before the tame list on: when you join, creatures that loaded before the host's LetMeTameYou list arrived are loaded again once it has.");
  }

  private static void TurnOff(string why)
  {
    Harmony h = TuneupsPlugin.Harmony;
    // Unpatching by method removes only these postfixes and leaves other patches on the same
    // targets in place.
    if (s_updates != null) h.Unpatch(s_updates, AccessTools.Method(typeof(LmtyReload), nameof(AfterTameList)));
    if (s_peerInfo != null) h.Unpatch(s_peerInfo, AccessTools.Method(typeof(LmtyReload), nameof(AfterPeerInfo)));
    if (s_tamingText != null) h.Unpatch(s_tamingText, AccessTools.Method(typeof(LmtyReload), nameof(AfterTamingText)));
    Active = false;
    State = "off: " + why;
  }

  /// <summary>After RPC_PeerInfo on a client: notes when the host let you in.</summary>
  private static void AfterPeerInfo(ZNet __instance)
  {
    try
    {
      // The host and single play are skipped, so only a client records the join time.
      if (__instance == null || __instance.IsServer()) return;
      s_joinedAt = Time.realtimeSinceStartup;
      // Clearing this lets a creature be logged as having no taming again after a new join, still
      // within the overall cap of five.
      s_staleSeen.Clear();
    }
    catch { }
  }

  /// <summary>After LetMeTameYou's tame-list pass on a client: reloads the loaded creatures whose prefab can tame but
  ///  that have no taming, unless Decide leaves them alone, and logs what it did.</summary>
  private static void AfterTameList()
  {
    try
    {
      // IsServer is true when hosting or playing alone, and then no sweep runs.
      if (!Active || ZNet.instance == null || ZNet.instance.IsServer()) return;
      ZNetScene scene = ZNetScene.instance;
      Dictionary<ZDO, ZNetView> loaded = scene != null ? s_instances(scene) : null;
      if (loaded == null) return;
      Joins++;
      // Seconds since AfterPeerInfo, or -1 when no join time was recorded.
      float joined = s_joinedAt >= 0f ? Time.realtimeSinceStartup - s_joinedAt : -1f;
      Player own = Player.m_localPlayer;
      // Reload targets are gathered first and removed after the loop, because changing a
      // Dictionary while enumerating it throws.
      List<KeyValuePair<ZDO, ZNetView>> reload = new List<KeyValuePair<ZDO, ZNetView>>();
      Dictionary<string, int> reloaded = new Dictionary<string, int>();
      Dictionary<string, int> left = new Dictionary<string, int>();
      int creatures = 0;
      foreach (KeyValuePair<ZDO, ZNetView> pair in loaded)
      {
        ZNetView view = pair.Value;
        ZDO zdo = pair.Key;
        Character c = view == null || zdo == null ? null : view.GetComponent<Character>();
        // Players are not counted; creatures counts every other Character, tameable or not.
        if (c == null || c is Player) continue;
        creatures++;
        GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
        // Only a prefab with Tameable paired with an instance without one goes on, which is why
        // the Facts below are fixed as PrefabTameable true and InstanceTameable false.
        if (prefab == null || prefab.GetComponent<Tameable>() == null || view.GetComponent<Tameable>() != null) continue;
        Facts f = new Facts
        {
          PrefabTameable = true,
          InstanceTameable = false,
          Persistent = zdo.Persistent,
          Dead = c.IsDead(),
          LeashMode = zdo.GetInt(KeyLeash, 0),
          PackBeastsThing = HasPackBeastsThing(view.gameObject),
          YourMount = own != null && own.GetDoodadController() is Sadle s && s.GetCharacter() == c,
          PlayerOn = SomeoneOn(c),
        };
        // Leave has no case, so it is neither reloaded nor counted as left alone.
        switch (Decide(f, out string why))
        {
          case Verdict.Reload:
            reload.Add(pair);
            Add(reloaded, prefab.name);
            break;
          case Verdict.Skip:
            Add(left, prefab.name + " (" + why + ")");
            break;
        }
      }
      int reloadedNow = 0;
      foreach (KeyValuePair<ZDO, ZNetView> pair in reload)
      {
        try
        {
          // After ResetZDO and Destroy, the entry is removed so the table no longer maps this ZDO
          // to the destroyed view. An exception here is logged, and the loop goes on with the
          // rest.
          pair.Value.ResetZDO();
          UnityEngine.Object.Destroy(pair.Value.gameObject);
          loaded.Remove(pair.Key);
          reloadedNow++;
        }
        catch (Exception e)
        {
          if (s_errorLogs++ < 5)
            TuneupsPlugin.Log?.LogWarning("Reload creatures loaded before the tame list: reloading " +
                                          pair.Value?.name + " failed: " + e.Message);
        }
      }
      Reloaded += reloadedNow;
      // Skipped comes from the left-alone counts, so a creature whose reload threw counts in
      // neither total, though reloaded still names it in the summary.
      int skippedNow = left.Values.Sum();
      Skipped += skippedNow;
      if (s_joinLogs++ < 20)
      {
        // Example: joined 4.27 gives "4.3 s after the host let you in".
        string when = joined >= 0f
          ? joined.ToString("0.0", CultureInfo.InvariantCulture) + " s after the host let you in"
          : "(join time not seen)";
        // Example: two wolves reloaded and one boar skipped gives "3 of them without taming:
        // reloaded Wolf x2; left alone Boar (tied up with PackBeasts) x1".
        string what = reloadedNow + skippedNow == 0
          ? "none of them had loaded without taming"
          : (reloadedNow + skippedNow) + " of them without taming" +
            (reloadedNow > 0 ? ": reloaded " + Counts(reloaded) : "") +
            (skippedNow > 0 ? (reloadedNow > 0 ? "; " : ": ") + "left alone " + Counts(left) : "");
        TuneupsPlugin.Log?.LogInfo("LetMeTameYou's tame list from the host arrived " + when + "; " + creatures +
                                   " creatures had loaded by then, " + what + ".");
      }
    }
    catch (Exception e)
    {
      if (s_errorLogs++ < 5)
        TuneupsPlugin.Log?.LogWarning("Reload creatures loaded before the tame list: " + e.Message +
                                      "; those creatures stay as they loaded until they unload.");
    }
  }

  /// <summary>After LetMeTameYou's taming text, with the taming stick in hand: logs once what the stick's reach is, and
  ///  logs (a few times, once per creature) a creature whose prefab can tame but that has no taming on your game.</summary>
  private static void AfterTamingText(Character __0)
  {
    // Once the first-look line and all five stale lines are written, later calls return at once.
    if (s_stickTold && s_staleLogs >= 5) return;
    try
    {
      Player own = Player.m_localPlayer;
      GameObject held = own != null ? own.GetCurrentWeapon()?.m_dropPrefab : null;
      // Runs only while the held item's drop prefab has the taming tool's name.
      if (__0 == null || held == null || held.name != TamingTool) return;
      float dist = Vector3.Distance(own.transform.position, __0.transform.position);
      bool tameable = __0.GetComponent<Tameable>() != null;
      string name = Utils.GetPrefabName(__0.gameObject);
      if (!s_stickTold)
      {
        s_stickTold = true;
        // The log's "works" or "doesn't work" rests on whether the registered prefab is the very
        // object in hand, compared by reference.
        GameObject stick = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(TamingTool) : null;
        TuneupsPlugin.Log?.LogInfo("Taming stick (LetMeTameYou), first look at a creature with it: " + TamingTool +
                                   " is " + (stick != null ? "" : "not ") + "in the game's prefab list" +
                                   (stick != null
                                     ? " (" + (stick == held ? "the same" : "not the same") + " object as the stick in your hand)"
                                     : "") +
                                   ", so its longer reach (" + LongReach() + ") " +
                                   (stick != null && stick == held ? "works" : "doesn't work") +
                                   "; your reach right now " + own.m_maxInteractDistance.ToString("0.0", CultureInfo.InvariantCulture) +
                                   " m; looking at " + name + " " + dist.ToString("0.0", CultureInfo.InvariantCulture) +
                                   " m away, which " + (tameable ? "has" : "has no") + " taming on your game.");
      }
      // The stale-creature line is only for creatures that have no Tameable on this game.
      if (tameable || s_staleLogs >= 5) return;
      ZNetView view = __0.GetComponent<ZNetView>();
      ZDO zdo = view != null ? view.GetZDO() : null;
      GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
      // HashSet.Add returns false for an ID already logged since the last join, so each creature
      // is logged once.
      if (prefab == null || prefab.GetComponent<Tameable>() == null || !s_staleSeen.Add(__0.GetInstanceID())) return;
      s_staleLogs++;
      TuneupsPlugin.Log?.LogInfo("Taming stick on " + name + " (" + dist.ToString("0.0", CultureInfo.InvariantCulture) +
                                 " m away): it loaded before LetMeTameYou's tame list and has no taming on your game (" +
                                 (Active ? "it was left alone, or loaded too early" : "the reload is off") + ").");
    }
    catch (Exception e)
    {
      // After any exception, both kinds of taming-stick log stop for the rest of the session.
      s_stickTold = true;
      s_staleLogs = 5;
      if (s_errorLogs++ < 5)
        TuneupsPlugin.Log?.LogWarning("Reload creatures loaded before the tame list: the taming stick check failed: " +
                                      e.Message);
    }
  }

  private static void Add(Dictionary<string, int> counts, string name)
  {
    // TryGetValue leaves n at 0 for a new name, so the first add stores 1.
    counts.TryGetValue(name, out int n);
    counts[name] = n + 1;
  }

  /// <summary>PackBeasts is dragging it or has it hung up.</summary>
  private static bool HasPackBeastsThing(GameObject go)
  {
    // Matches by namespace and type name, so no reference to PackBeasts is needed; null entries
    // are skipped.
    foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>())
    {
      if (m == null) continue;
      Type t = m.GetType();
      if (t.Namespace == "PackBeasts" && (t.Name == "DraggedThing" || t.Name == "TiedThing")) return true;
    }
    return false;
  }

  /// <summary>A player is attached to it or to something under it, or a saddle on it has a user.</summary>
  private static bool SomeoneOn(Character c)
  {
    Transform root = c.transform;
    // Transform.IsChildOf is also true for the creature's own transform, so an attach point on the
    // root counts too.
    foreach (Player p in Player.GetAllPlayers())
    {
      if (p == null || !p.IsAttached()) continue;
      Transform attach = s_attachPoint != null ? s_attachPoint(p) : null;
      if (attach != null && attach.IsChildOf(root)) return true;
    }
    // Passing true also searches inactive children.
    foreach (Sadle saddle in c.GetComponentsInChildren<Sadle>(true))
      if (saddle != null && saddle.HaveValidUser()) return true;
    return false;
  }

  /// <summary>LetMeTameYou's Increased Interact Distance setting's current value, for the log.</summary>
  private static string LongReach()
  {
    try
    {
      // Reads a static config field by name on the plugin type and prints its boxed value with "
      // m". A missing type or field, or any exception, falls back to the setting's name.
      ConfigEntryBase entry = s_plugin != null
        ? AccessTools.Field(s_plugin, "increasedInteractDistance")?.GetValue(null) as ConfigEntryBase
        : null;
      return entry != null ? entry.BoxedValue + " m" : "its Increased Interact Distance";
    }
    catch { return "its Increased Interact Distance"; }
  }
}
