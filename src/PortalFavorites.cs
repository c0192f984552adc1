/*
 * Adds features to TargetPortal's list of favourite portals on the large map. It hooks
 * TargetPortal's FillFavorites and the game's pin update, mouse wheel and right-click pin removal
 * through Harmony. Ready finds TargetPortal by reflection, checks its fields and method bodies
 * with Check, and then patches. After each rebuild, AfterFill gives new entries a Row, groups them
 * by biome into paged columns when that is on, repaints favourite pins and places friend markers.
 * Tick finishes stray drags, reruns the rebuild when s_fillWaiting is set and refreshes friends. A
 * drag rewrites the stored '|'-joined positions in the player's custom data through Reorder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tuneups
{
  /// <summary>
  /// Additions to TargetPortal's list of favourite portals on the large map:
  /// drag a row to reorder the stored favourites, click a name as if it were
  /// the icon, favourite pins drawn in their own colour and size, a view of
  /// the list grouped by biome that scrolls, and markers for friends next to
  /// the portal they are nearest to.
  /// </summary>
  internal static class PortalFavorites
  {
    /// <summary>
    /// Seconds between friend refreshes while the large map stays open. RefreshFriends sets
    /// s_friendsDue this far ahead, and FriendsTick waits until then.
    /// </summary>
    internal const float FriendRefresh = 1.5f;
    /// <summary>
    /// Pixels between the end of a name and its friend marker. Reserve also adds this to a marker's
    /// width when it widens the columns.
    /// </summary>
    internal const float TagGap = 6f;
    /// <summary>
    /// Space between the player pin picture and the names inside a marker. It is part of
    /// FriendTag.IconSize.
    /// </summary>
    internal const float IconGap = 3f;
    /// <summary>
    /// Factor on the marker colour's alpha when every friend in that marker is far from every
    /// portal.
    /// </summary>
    internal const float FarAlpha = 0.5f;
    /// <summary>
    /// The four values a FriendAt.Where can hold. Only OnRow puts a friend on a row; the other
    /// three send the friend to the line under the list and appear in its text.
    /// </summary>
    internal const string NotAFavorite = "not a favorite";
    internal const string ScrollUp = "scroll up";
    internal const string ScrollDown = "scroll down";
    internal const string OnRow = "row";

    /// <summary>
    /// Used to find the plugin in the chainloader, to check the BepInPlugin attribute on the type
    /// that was found, and in the right-click prefix's before list.
    /// </summary>
    internal const string Guid = "org.bepinex.plugins.targetportal";
    /// <summary>
    /// GUID of another map plugin that also handles right-clicks. When it is loaded, Ready logs a
    /// note and right-clicks near portals get an extra hint in the log.
    /// </summary>
    internal const string OneMapGuid = "drummercraig.one_map_to_rule_them_all";
    internal const string Section = "12 - TargetPortal favorites";
    /// <summary>The key in the player's custom data that TargetPortal stores the list under.</summary>
    internal const string DataKey = "TargetPortal Favorites";
    /// <summary>What TargetPortal puts between the stored positions.</summary>
    internal const char Separator = '|';
    /// <summary>The map's key hint that TargetPortal copies for each row of its list.</summary>
    private const string HintPath = "KeyHints/keyboard_hints/AddPin";

    /// <summary>
    /// Upper limit on columns, whatever the Columns setting asks for.
    /// </summary>
    internal const int MostColumns = 4;
    /// <summary>
    /// Lower limit on rows per column, even when the map is short.
    /// </summary>
    internal const int MinPerColumn = 5;
    /// <summary>
    /// Rows moved per wheel notch, up for a positive wheel value and down for a negative one.
    /// </summary>
    internal const int WheelStep = 3;
    /// <summary>
    /// Added to the measured row width for each column, and taken off each placed row's width,
    /// which leaves a gap between columns.
    /// </summary>
    internal const float ColumnGap = 12f;
    /// <summary>
    /// Margin kept between the list and map buttons or hints that KeepClear moves it away from.
    /// </summary>
    internal const float ClearGap = 6f;

    /// <summary>
    /// "off: reason" after Find or patching fails, "on" once patched. Status returns it alone while
    /// TargetPortal wasn't found.
    /// </summary>
    internal static string State;
    /// <summary>
    /// TargetPortal's version from its BepInPlugin attribute, or "?"; used only in log text.
    /// </summary>
    internal static string Version;

    /// <summary>
    /// s_looked means Find has run once, s_found is its result (cleared again if patching fails),
    /// and s_patched means the FillFavorites hooks are in place.
    /// </summary>
    private static bool s_looked, s_found, s_patched;
    private static bool s_oneMap;
    private static string s_why;
    /// <summary>
    /// Reflected TargetPortal members. Check sets them only after every check passes, so they are
    /// either all set or left as they were.
    /// </summary>
    private static FieldInfo s_list, s_pins, s_teleporting, s_clickedPin;
    private static MethodInfo s_fill;
    /// <summary>
    /// TargetPortal's nested FavoriteClicked type: AfterFill finds it on each entry's icon, and
    /// MakeRow adds it to rows it makes.
    /// </summary>
    internal static Type ClickedType;

    /// <summary>
    /// Private game members reached by reflection. They are null when the game lacks them, which
    /// GameReadyForPins reports.
    /// </summary>
    private static readonly MethodInfo DestroyMarker =
      AccessTools.Method(typeof(Minimap), "DestroyPinMarker");
    private static readonly MethodInfo ScreenToWorld =
      AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
    /// <summary>
    /// Built once through MakePinUpdate, which returns null instead of throwing when the field
    /// isn't there.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate = MakePinUpdate();

    /// <summary>
    /// The list's children from just before a rebuild, so AfterFill can tell the new entries from
    /// those being thrown away.
    /// </summary>
    private static readonly List<Transform> s_old = new List<Transform>();
    /// <summary>
    /// Set when BeforeFill skips the rebuild. Harmony still runs the postfix, so AfterFill checks
    /// this flag and returns.
    /// </summary>
    private static bool s_skipped;
    /// <summary>
    /// Asks Tick to call FillFavorites once no drag is running. Cancelled drags, view switches and
    /// returns after dying set it.
    /// </summary>
    private static bool s_fillWaiting;
    private static bool s_partsLogged;
    private static bool s_keysChecked;
    private static bool s_rebuildLogged;
    /// <summary>
    /// Whether a UIInputHandler sits above the list. s_guardOn is that object's name, and
    /// s_guardLogged limits the note to once.
    /// </summary>
    private static bool s_guard;
    private static bool s_guardLogged;
    /// <summary>
    /// Unscaled time since the mouse button was seen up during a drag, or -1 while it is held or no
    /// drag runs.
    /// </summary>
    private static float s_upSince = -1f;
    private static string s_guardOn;
    /// <summary>
    /// The stored string at the last rebuild or saved drag, used to log what changed between
    /// rebuilds.
    /// </summary>
    private static string s_lastStored;

    /// <summary>
    /// Portal pins currently drawn in the favourite look, kept in sync with the stored favourites
    /// by ApplyLook.
    /// </summary>
    private static readonly HashSet<Minimap.PinData> s_marked = new HashSet<Minimap.PinData>();
    /// <summary>
    /// Session counters that Status reports: saved moves, name clicks, pins highlighted now, and
    /// pictures swapped by AfterPinPass.
    /// </summary>
    internal static int Moved, NameClicks, Marked, Repainted;
    /// <summary>
    /// Per-topic log budgets, each passed to Note or FriendNote with its own maximum.
    /// </summary>
    private static int s_logs, s_fillLogs, s_dragLogs, s_clickLogs, s_rightLogs, s_groupLogs,
      s_scrollLogs;

    /// <summary>
    /// Places whose failure has been logged; each place warns only once, and at most 20 places are
    /// kept.
    /// </summary>
    private static readonly HashSet<string> s_errors = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Each source sprite mapped to its recoloured copy. A null value records a failed attempt, so
    /// it isn't tried again until LookChanged clears the map.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> s_painted = new Dictionary<Sprite, Sprite>();
    /// <summary>
    /// Painted sprites replaced by a new look. They wait here until the next pin-update postfix
    /// destroys them and their textures.
    /// </summary>
    private static readonly List<Sprite> s_retired = new List<Sprite>();
    private static bool s_paintFailed;
    private static bool s_pinsPatched;
    private static int s_paintLogs;

    /// <summary>
    /// The grouped list's rows in display order: biome headings, favourite entries, extra portal
    /// rows and entries without a known portal. The header, the two "more" lines and the friend
    /// line are kept apart from it.
    /// </summary>
    private static readonly List<Transform> s_rows = new List<Transform>();
    private static bool s_grouped;
    private static bool s_paged;
    private static bool s_wheelPatched;
    /// <summary>
    /// The view that was last built, compared with BiomeGroups.CurrentView to know when the list
    /// needs building again.
    /// </summary>
    private static BiomeGroups.ListView s_viewBuilt;
    private static Transform s_header;
    /// <summary>
    /// Column width, rows per column and column count that Fit computes and that Place, SlotAt,
    /// Reserve and Page read.
    /// </summary>
    private static float s_colWidth;
    private static int s_perCol;
    private static int s_cols;
    private static int s_layoutLogs;
    private static string s_lastLayout;
    /// <summary>
    /// The list's own pivot, scale, layout group, size and position, saved the first time Fit takes
    /// a list and restored by Ungroup.
    /// </summary>
    private static Vector2 s_origPivot;
    private static Vector3 s_origScale;
    private static VerticalLayoutGroup s_layout;
    private static bool s_origLayout;
    /// <summary>
    /// Index in s_rows of the first row shown in the window. Window clamps it, and it goes back to
    /// 0 when the large map closes or the list is ungrouped.
    /// </summary>
    private static int s_offset;
    /// <summary>
    /// Slots left for s_rows after the header and the friend line take theirs. The "more" lines
    /// come out of this inside Window.
    /// </summary>
    private static int s_fit;
    private static int s_others;
    private static int s_favs;
    private static int s_headings;
    /// <summary>
    /// Frame of the last wheel scroll, so that several wheel reads in one frame scroll only once.
    /// </summary>
    private static int s_wheelFrame;
    private static float s_rowHeight;
    /// <summary>
    /// Set when Fit runs while the list is inactive, so Tick measures and pages once the list is
    /// visible.
    /// </summary>
    private static bool s_needFit;
    private static string s_lastGroup;
    private static string s_lastFailure;
    /// <summary>
    /// Set when the player disappears, so that Tick rebuilds the list once a player exists again.
    /// </summary>
    private static bool s_refill;
    private static int s_refillLogs;
    private static RectTransform s_sized;
    private static Vector2 s_origSize;
    private static Vector2 s_origPos;
    private static Transform s_moreAbove;
    private static Transform s_moreBelow;
    /// <summary>
    /// Biome per exact position, so regrouping doesn't ask the world generator again. It is cleared
    /// once it holds more than 4096 entries.
    /// </summary>
    private static readonly Dictionary<Vector3, Heightmap.Biome> s_biomes =
      new Dictionary<Vector3, Heightmap.Biome>();
    /// <summary>
    /// State the right-click prefix passes to the postfix: whether to log, the stored string
    /// before, and the nearest portal pin with its distance and the reach.
    /// </summary>
    private static bool s_right;
    private static string s_rightBefore;
    private static Minimap.PinData s_rightPin;
    private static float s_rightDistance;
    private static float s_rightReach;

    /// <summary>The order the biome headings come in.</summary>
    internal static readonly Heightmap.Biome[] BiomeOrder =
    {
      Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
      Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
      Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean,
    };

    #region friends in the list

    /// <summary>
    /// Reused buffer for GetOtherPublicPlayers, cleared before and after each use.
    /// </summary>
    private static readonly List<ZNet.PlayerInfo> s_publicTmp = new List<ZNet.PlayerInfo>();
    /// <summary>
    /// The game's filter for user-made text, looked up by name. When the game lacks it, this is
    /// null and names show unfiltered.
    /// </summary>
    private static readonly MethodInfo FilterName = AccessTools.Method("CensorShittyWords:FilterUGC");
    /// <summary>
    /// Raw player name mapped to its shown form, so the filter runs once per name.
    /// </summary>
    private static readonly Dictionary<string, string> s_shownNames = new Dictionary<string, string>();
    /// <summary>
    /// One marker per row. Draw removes the markers of rows that aren't tagged in the current pass.
    /// </summary>
    private static readonly Dictionary<Row, FriendTag> s_tags = new Dictionary<Row, FriendTag>();
    /// <summary>
    /// Names of players who don't share their position, refilled by every Friends call.
    /// </summary>
    private static readonly List<string> s_hiddenNow = new List<string>();
    private static Transform s_friendLine;
    private static FriendTag s_lineTag;
    /// <summary>
    /// Unscaled time of the next friend refresh. A value of 0 makes the next FriendsTick refresh at
    /// once.
    /// </summary>
    private static float s_friendsDue;
    /// <summary>
    /// Extra column width for markers, always a multiple of 8, added to s_measuredWidth in Fit.
    /// </summary>
    private static float s_friendReserve;
    /// <summary>
    /// Column width measured from the rows, before the friend reserve is added.
    /// </summary>
    private static float s_measuredWidth;
    /// <summary>
    /// Start of the current summary window for friend logs; -1 means it hasn't started.
    /// </summary>
    private static float s_minuteFrom = -1f;
    private static bool s_mapWasOpen;
    /// <summary>
    /// Set after the first lookup of the player pin picture, so a miss is neither searched again
    /// nor warned again.
    /// </summary>
    private static bool s_spriteLooked;
    private static bool s_lookTold;
    private static bool s_tagFailed;
    private static Sprite s_playerSprite;
    /// <summary>
    /// Each friend's last logged placement as "key|where|far|inside", so a friend is logged again
    /// only when this changes.
    /// </summary>
    private static readonly Dictionary<string, string> s_lastAt = new Dictionary<string, string>();
    private static readonly HashSet<string> s_hiddenTold = new HashSet<string>();
    private static int s_placedLogs, s_minuteLogs, s_hiddenLogs, s_reserveLogs, s_hoverLogs;
    private static int s_minuteLooks, s_minuteFriends, s_minuteRows, s_minuteLine;
    internal static int FriendLooks, FriendsOnRows, FriendsOnLine, FriendsHidden;
    /// <summary>
    /// Reads ZNet's own character id; null when the field isn't there, and then OwnId falls back to
    /// the local player.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNet, ZDOID> OwnIdOf = MakeOwnId();

    internal static float DistanceXZ(Vector3 a, Vector3 b)
    {
      // Works on x and z only, ignoring height, and in double. For example, (0,50,0) to (3,0,4)
      // gives 5.
      double x = a.x - b.x;
      double z = a.z - b.z;
      return (float)Math.Sqrt(x * x + z * z);
    }

    /// <summary>The portal nearest to a spot, ties broken by key; -1 for none.</summary>
    internal static int Nearest(Vector3 at, IList<PortalSpot> portals, out float distance)
    {
      int best = -1;
      distance = float.MaxValue;
      // With no portals the result is -1, and distance stays float.MaxValue.
      if (portals == null) return best;
      for (int i = 0; i < portals.Count; i++)
      {
        float d = DistanceXZ(at, portals[i].Pos);
        // The first portal is taken, then any one strictly closer. On an exact tie the ordinally
        // smaller key wins, so the result doesn't depend on the order of TargetPortal's pin
        // dictionary.
        if (best < 0 || d < distance
          || (d == distance && string.CompareOrdinal(portals[i].Key, portals[best].Key) < 0))
        {
          best = i;
          distance = d;
        }
      }
      return best;
    }

    /// <summary>Where each friend is shown: on a row after its portal's name, or on the line under the list.</summary>
    internal static FriendPlan Plan(IList<FriendSpot> friends, IList<PortalSpot> portals,
      IDictionary<string, RowState> rows, float farFrom)
    {
      FriendPlan plan = new FriendPlan();
      // Without friends, or without any portal pin, the plan is empty: no marker and no line.
      if (friends == null || portals == null || portals.Count == 0) return plan;
      // Friends without a name are dropped. The rest are sorted ignoring case, and ordinally where
      // that ties, which fixes the order the names appear in on markers and on the line.
      List<FriendSpot> sorted = friends.Where(f => !string.IsNullOrEmpty(f.Name)).ToList();
      sorted.Sort((a, b) =>
      {
        int r = string.Compare(a.Name, b.Name, StringComparison.InvariantCultureIgnoreCase);
        return r == 0 ? string.CompareOrdinal(a.Name, b.Name) : r;
      });
      foreach (FriendSpot friend in sorted)
      {
        float distance;
        int nearest = Nearest(friend.Pos, portals, out distance);
        if (nearest < 0) continue;
        PortalSpot portal = portals[nearest];
        FriendAt at = new FriendAt
        {
          Friend = friend.Name,
          Key = portal.Key,
          Portal = portal.Name ?? "",
          Distance = distance,
          Far = farFrom > 0f && distance > farFrom,
          Inside = Character.InInterior(friend.Pos),
        };
        RowState state;
        // A portal with a visible row gives OnRow. In the grouped view, a row scrolled out of the
        // window gives ScrollUp or ScrollDown. A portal that has no row here gives NotAFavorite.
        if (rows != null && rows.TryGetValue(portal.Key, out state))
        {
          switch (state)
          {
            case RowState.Above: at.Where = ScrollUp; break;
            case RowState.Shown: at.Where = OnRow; break;
            default: at.Where = ScrollDown; break;
          }
        }
        else at.Where = NotAFavorite;
        if (at.Where == OnRow)
        {
          TagText tag;
          // Friends nearest the same portal share one TagText, so a row shows all of their names
          // in a single marker.
          if (!plan.Tags.TryGetValue(portal.Key, out tag))
            plan.Tags[portal.Key] = tag = new TagText();
          tag.Friends.Add(at);
        }
        else plan.Line.Add(at);
        plan.All.Add(at);
      }
      foreach (TagText tag in plan.Tags.Values)
      {
        tag.Short = string.Join(", ", tag.Friends.Select(a => a.Friend).ToArray());
        // Long is shown on hover. For example, "Ann 120 m; Bo 1.2 km, far", while Short is just
        // "Ann, Bo".
        tag.Long = string.Join("; ", tag.Friends.Select(a => a.Friend + " " + Detail(a)).ToArray());
        // The marker fades only when all of its friends are far; one near friend keeps it at full
        // colour.
        tag.Far = tag.Friends.All(a => a.Far);
      }
      if (plan.Line.Count > 0)
      {
        // For example, "Bo: near 'Home' (scroll down)" or "Cy: far, nearest a portal without a
        // name (not a favorite)".
        plan.LineShort = string.Join("; ", plan.Line.Select(a => a.Friend + ": "
          + (a.Far ? "far, nearest " : "near ") + Quoted(a.Portal) + " (" + a.Where + ")").ToArray());
        plan.LineLong = string.Join("; ", plan.Line.Select(a => a.Friend + ": " + Detail(a)
          + " from " + Quoted(a.Portal) + " (" + a.Where + ")").ToArray());
        plan.LineFar = plan.Line.All(a => a.Far);
      }
      return plan;
    }

    internal static string Detail(FriendAt a)
    {
      // For example, "1.5 km, in a dungeon or cave, far".
      return Dist(a.Distance) + (a.Inside ? ", in a dungeon or cave" : "") + (a.Far ? ", far" : "");
    }

    internal static string Dist(float metres)
    {
      // Anything from 999.5 up is shown in km, so no value rounds to "1000 m". For example, 999.4
      // gives "999 m" and 1234 gives "1.2 km".
      if (!(metres < 999.5f))
        return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
      return Math.Round(metres).ToString("0", CultureInfo.InvariantCulture) + " m";
    }

    internal static string Quoted(string portal)
    {
      return !string.IsNullOrEmpty(portal) ? "'" + portal + "'" : "a portal without a name";
    }

    /// <summary>The other players who share their position; those who don't go into hidden.</summary>
    internal static List<FriendSpot> Friends(ZNet net, ZDOID own, List<string> hidden)
    {
      List<FriendSpot> spots = new List<FriendSpot>();
      // hidden is cleared first, even when there is no ZNet.
      hidden?.Clear();
      if (net == null) return spots;
      s_publicTmp.Clear();
      // Only players sharing their position are returned, at the position the server reports.
      net.GetOtherPublicPlayers(s_publicTmp);
      foreach (ZNet.PlayerInfo info in s_publicTmp)
        spots.Add(new FriendSpot { Name = Shown(info), Pos = info.m_position });
      s_publicTmp.Clear();
      // Players who don't share their position, apart from oneself and entries without a character
      // id, are collected by name for the log.
      List<ZNet.PlayerInfo> all = net.GetPlayerList();
      if (hidden != null && all != null)
        foreach (ZNet.PlayerInfo info in all)
        {
          if (info.m_publicPosition) continue;
          if (!info.m_characterID.IsNone() && info.m_characterID != own) hidden.Add(Shown(info));
        }
      return spots;
    }

    /// <summary>A player's name as the game would show it, filtered when the game offers that.</summary>
    private static string Shown(ZNet.PlayerInfo p)
    {
      string name = p.m_name ?? "";
      string shown;
      // Cached names skip the filter call.
      if (s_shownNames.TryGetValue(name, out shown)) return shown;
      shown = name;
      try
      {
        if (FilterName != null)
        {
          // The call passes the name, the CharacterName type and the player's user id. A non-empty
          // string result replaces the raw name, and any exception leaves the raw name.
          string filtered = FilterName.Invoke(null,
            new object[] { name, UGCType.CharacterName, p.m_characterID.UserID }) as string;
          if (filtered != null && filtered.Length > 0) shown = filtered;
        }
      }
      catch { }
      // The cache is emptied once it holds more than 64 names, which keeps it small.
      if (s_shownNames.Count > 64) s_shownNames.Clear();
      s_shownNames[name] = shown;
      return shown;
    }

    private static void FriendNote(ref int counter, int max, string text)
    {
      // The counter grows on every call, so once it passes max nothing more is logged for that
      // topic.
      if (counter++ < max) TuneupsPlugin.Log?.LogInfo("Friends in the portal list: " + text);
    }

    private static bool FriendLineShown
    {
      get
      {
        // The line counts as shown only if it exists, is active itself and wasn't marked dead by a
        // rebuild.
        if (s_friendLine == null || !s_friendLine.gameObject.activeSelf) return false;
        Heading heading = s_friendLine.GetComponent<Heading>();
        return heading == null || !heading.Dead;
      }
    }

    private static void FriendsTick()
    {
      if (!FriendMarkers.Active) return;
      Minimap map = Minimap.instance;
      // When the large map is closed, forgetting that it was open makes the next opening refresh
      // at once instead of waiting out the interval.
      if (map == null || map.m_mode != Minimap.MapMode.Large)
      {
        s_mapWasOpen = false;
        return;
      }
      if (!s_mapWasOpen)
      {
        s_mapWasOpen = true;
        s_friendsDue = 0f;
      }
      if (Time.unscaledTime < s_friendsDue) return;
      RefreshFriends();
    }

    /// <summary>
    /// After a rebuild the markers are redrawn at once if the large map is open; otherwise the next
    /// FriendsTick does it.
    /// </summary>
    private static void FriendsAfterFill()
    {
      if (!FriendMarkers.Active) return;
      Minimap map = Minimap.instance;
      if (map != null && map.m_mode == Minimap.MapMode.Large)
      {
        RefreshFriends();
        return;
      }
      s_friendsDue = 0f;
    }

    internal static void FriendsChanged()
    {
      s_friendsDue = 0f;
    }

    internal static void RefreshFriends()
    {
      // The next due time is set first, so an early return or an exception still waits a full
      // interval.
      s_friendsDue = Time.unscaledTime + FriendRefresh;
      if (!FriendMarkers.Active || !s_patched) return;
      try
      {
        GameObject list = List;
        if (list == null || Player.m_localPlayer == null) return;
        List<PortalSpot> portals = new List<PortalSpot>();
        // Portal positions come from TargetPortal's active pins and are keyed with Key, the same
        // way rows and stored favourites are.
        Dictionary<Minimap.PinData, ZDO> pins = Pins;
        if (pins != null)
          foreach (KeyValuePair<Minimap.PinData, ZDO> pin in pins)
            if (pin.Key != null && pin.Value != null)
              portals.Add(new PortalSpot
              {
                Key = Key(pin.Value),
                Name = pin.Key.m_name ?? "",
                Pos = pin.Value.GetPosition(),
              });
        // Friends also refills s_hiddenNow, which Report reads.
        List<FriendSpot> friends = Friends(ZNet.instance, OwnId(), s_hiddenNow);
        Dictionary<Transform, int> order = new Dictionary<Transform, int>();
        // Only the grouped view scrolls. There, an index in s_rows below s_offset means a hidden
        // row lies above the window. In the ungrouped list every inactive row counts as below.
        if (s_grouped)
          for (int i = 0; i < s_rows.Count; i++)
            if (s_rows[i] != null) order[s_rows[i]] = i;
        Dictionary<string, RowState> states = new Dictionary<string, RowState>();
        Dictionary<string, List<Row>> rowsOf = new Dictionary<string, List<Row>>();
        foreach (Row row in Rows(true, true))
        {
          if (string.IsNullOrEmpty(row.Key)) continue;
          int at;
          RowState state = row.gameObject.activeSelf ? RowState.Shown
            : order.TryGetValue(row.transform, out at) && at < s_offset ? RowState.Above
            : RowState.Below;
          RowState had;
          // When several rows share a key, a shown row wins; otherwise the first state seen is
          // kept.
          if (!states.TryGetValue(row.Key, out had) || state == RowState.Shown)
            states[row.Key] = state;
          List<Row> same;
          if (!rowsOf.TryGetValue(row.Key, out same))
            rowsOf[row.Key] = same = new List<Row>();
          same.Add(row);
        }
        FriendPlan plan = Plan(friends, portals, states, FriendMarkers.FarFrom);
        Draw(plan, rowsOf, list);
        // Nothing is logged while the map has no portal pins, since Plan returns an empty plan
        // then.
        if (portals.Count > 0) Report(plan, portals.Count);
      }
      catch (Exception e) { Error("showing friends in the list", e); }
    }

    private static AccessTools.FieldRef<ZNet, ZDOID> MakeOwnId()
    {
      // Returns null instead of throwing when the field isn't there.
      try { return AccessTools.FieldRefAccess<ZNet, ZDOID>("m_characterID"); }
      catch { return null; }
    }

    private static ZDOID OwnId()
    {
      try
      {
        // Falls back to the local player's ZDOID, or ZDOID.None when there is none.
        if (ZNet.instance != null && OwnIdOf != null) return OwnIdOf(ZNet.instance);
      }
      catch { }
      return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    }

    private static void Draw(FriendPlan plan, Dictionary<string, List<Row>> rowsOf, GameObject list)
    {
      HashSet<Row> tagged = new HashSet<Row>();
      foreach (KeyValuePair<string, TagText> tag in plan.Tags)
      {
        List<Row> rows;
        if (!rowsOf.TryGetValue(tag.Key, out rows)) continue;
        foreach (Row row in rows)
        {
          // Only visible rows get a marker; friends at hidden rows are already on the line with a
          // scroll direction.
          if (!row.gameObject.activeSelf) continue;
          FriendTag marker = TagOn(row);
          if (marker == null) continue;
          marker.Set(tag.Value.Short, tag.Value.Long, tag.Value.Far);
          tagged.Add(row);
        }
      }
      // The keys are copied first because entries are removed inside the loop. A row that isn't
      // tagged this pass, or that Unity has destroyed (which compares equal to null), loses its
      // marker.
      foreach (Row row in s_tags.Keys.ToList())
      {
        if (row != null && tagged.Contains(row)) continue;
        FriendTag marker = s_tags[row];
        s_tags.Remove(row);
        if (marker != null) UnityEngine.Object.Destroy(marker.gameObject);
      }
      bool line = plan.Line.Count > 0;
      if (line)
      {
        // LineTag can return null when the key hint isn't there; the line then stays hidden.
        FriendTag marker = LineTag(list);
        if (marker != null) marker.Set(plan.LineShort, plan.LineLong, plan.LineFar);
        else line = false;
      }
      ShowLine(line);
      // Reserve runs after the markers' texts are set, because it measures their widths.
      Reserve();
    }

    private static FriendTag TagOn(Row r)
    {
      FriendTag tag;
      // A cached marker is reused unless Unity has destroyed it.
      if (s_tags.TryGetValue(r, out tag) && tag != null) return tag;
      tag = MakeTag(r.Label != null ? r.Label.rectTransform : null);
      if (tag == null) return null;
      tag.Row = r;
      s_tags[r] = tag;
      return tag;
    }

    private static FriendTag LineTag(GameObject list)
    {
      Heading heading = s_friendLine != null ? s_friendLine.GetComponent<Heading>() : null;
      // A friend line is made again when there is none, or when the last rebuild marked it dead
      // together with the other old children.
      if (s_friendLine == null || (heading != null && heading.Dead))
      {
        s_friendLine = null;
        s_lineTag = null;
        GameObject template = Template();
        if (template == null) return null;
        // A heading whose text is a non-breaking space. Its label holds the marker, and it starts
        // hidden until ShowLine turns it on.
        s_friendLine = MakeHeading(template, list, "\u00A0");
        s_friendLine.name = "Tuneups friends line";
        s_friendLine.gameObject.SetActive(false);
      }
      if (s_lineTag == null)
        s_lineTag = MakeTag(s_friendLine.Find("Label") as RectTransform);
      return s_lineTag;
    }

    private static void ShowLine(bool want)
    {
      // Visibility is compared before and after, because in the grouped view the line takes a slot
      // and the columns must be laid out again.
      bool was = FriendLineShown;
      if (s_friendLine != null)
      {
        if (s_friendLine.gameObject.activeSelf != want) s_friendLine.gameObject.SetActive(want);
        // Ungrouped, the line is kept as the list's last child so the layout group puts it under
        // the entries. Grouped, Page places it instead.
        if (want && !s_grouped && s_friendLine.GetSiblingIndex() != s_friendLine.parent.childCount - 1)
          s_friendLine.SetAsLastSibling();
      }
      if (was != FriendLineShown && s_grouped) Relayout();
    }

    /// <summary>Widens the columns for markers on rows that have another column to their right.</summary>
    private static void Reserve()
    {
      // Only the grouped view with more than one column needs room. Rows in the last column have
      // nothing to their right, so they don't count.
      float want = 0f;
      if (s_grouped && s_cols > 1)
        foreach (KeyValuePair<Row, FriendTag> tag in s_tags)
        {
          Row row = tag.Key;
          FriendTag marker = tag.Value;
          if (row == null || marker == null || !row.gameObject.activeSelf) continue;
          // Slot divided by rows per column gives the column. For example, with 20 per column,
          // slot 45 is column 2, which is the last of 3 and so adds nothing.
          if (row.Slot / Math.Max(1, s_perCol) < s_cols - 1)
            want = Math.Max(want, marker.Width() + TagGap);
        }
      // Rounded up to a multiple of 8, so small changes in a name's width don't cause a relayout.
      // For example, 37 becomes 40.
      want = Mathf.Ceil(want / 8f) * 8f;
      if (Math.Abs(want - s_friendReserve) < 0.5f) return;
      // While any marker exists the reserve only grows, so columns don't jump back and forth. It
      // returns to 0 only when no marker remains, or through ClearFriends.
      if (want < s_friendReserve && s_tags.Count > 0) return;
      float before = s_friendReserve;
      s_friendReserve = want;
      if (Want(s_reserveLogs, 10))
        FriendNote(ref s_reserveLogs, 10, want > 0f
          ? "the list's columns are " + Num(want) + " wider for the markers after the names"
            + " (a marker is on a row with another column to its right)."
          : "the list's columns are back to their own width (no marker is shown now; they were "
            + Num(before) + " wider).");
      Relayout();
    }

    internal static void ClearFriends()
    {
      // Removes every marker and the friend line, forgets the logged placements and the reserve,
      // and relays out a grouped list to its own width.
      foreach (FriendTag tag in s_tags.Values)
        if (tag != null) UnityEngine.Object.Destroy(tag.gameObject);
      s_tags.Clear();
      if (s_friendLine != null) UnityEngine.Object.Destroy(s_friendLine.gameObject);
      s_friendLine = null;
      s_lineTag = null;
      s_lastAt.Clear();
      s_mapWasOpen = false;
      bool wider = s_friendReserve > 0f;
      s_friendReserve = 0f;
      if (s_grouped) Relayout();
      if (wider && Want(s_reserveLogs, 10))
        FriendNote(ref s_reserveLogs, 10, "markers taken away; the list's columns are back to"
          + " their own width.");
    }

    private static Sprite PlayerSprite()
    {
      // Searched once. s_spriteLooked keeps a failed search from repeating and its warning from
      // being logged again.
      if (s_playerSprite != null || s_spriteLooked) return s_playerSprite;
      s_spriteLooked = true;
      Minimap map = Minimap.instance;
      if (map != null && map.m_icons != null)
        foreach (Minimap.SpriteData data in map.m_icons)
          if (data.m_name == Minimap.PinType.Player && data.m_icon != null)
          {
            s_playerSprite = data.m_icon;
            break;
          }
      if (s_playerSprite == null)
        TuneupsPlugin.Log?.LogWarning("Friends in the portal list: the game's player pin picture"
          + " wasn't found (Minimap.m_icons); markers show the names only.");
      return s_playerSprite;
    }

    /// <summary>A marker just after a name: the player pin picture and the friends' names.</summary>
    private static FriendTag MakeTag(RectTransform after)
    {
      GameObject template = Template();
      // The text style is taken from the label of the map's key hint, the same object TargetPortal
      // copies for its rows.
      Transform label = template != null ? template.transform.Find("Label") : null;
      TMP_Text source = label != null ? label.GetComponent<TMP_Text>() : null;
      if (after == null || source == null)
      {
        if (!s_tagFailed)
        {
          s_tagFailed = true;
          TuneupsPlugin.Log?.LogWarning("Friends in the portal list: can't make a marker ("
            + (after == null ? "a row without its name"
              : "the map's key hint text (" + HintPath + "/Label) isn't there") + "); no marker there.");
        }
        return null;
      }
      // The marker text is 70% of the hint's font size, at least 10, and a size of 1 or less
      // counts as 18. For example, 18 gives 12.6, and the icon is round(14.49) = 14.
      float size = Mathf.Max(10f, (source.fontSize > 1f ? source.fontSize : 18f) * 0.7f);
      float icon = Mathf.Round(size * 1.15f);
      GameObject tag = new GameObject("Tuneups friends", typeof(RectTransform));
      tag.layer = after.gameObject.layer;
      RectTransform rt = (RectTransform)tag.transform;
      rt.SetParent(after, false);
      // Anchored to the right middle of the name with a left pivot, so the marker starts TagGap
      // pixels after the name's rectangle. ignoreLayout keeps the row's layout group from moving
      // it.
      rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
      rt.pivot = new Vector2(0f, 0.5f);
      rt.anchoredPosition = new Vector2(TagGap, 0f);
      rt.sizeDelta = new Vector2(icon, icon);
      tag.AddComponent<LayoutElement>().ignoreLayout = true;

      GameObject iconObject = new GameObject("Icon", typeof(RectTransform)) { layer = tag.layer };
      iconObject.transform.SetParent(rt, false);
      Image image = iconObject.AddComponent<Image>();
      image.sprite = PlayerSprite();
      image.preserveAspect = true;
      // The icon and the text take raycasts, so hover and click reach FriendTag.
      image.raycastTarget = true;
      // Without a pin picture the icon is hidden, and the names start at the marker's left edge.
      image.enabled = image.sprite != null;
      RectTransform iconRect = image.rectTransform;
      iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
      iconRect.pivot = new Vector2(0f, 0.5f);
      iconRect.sizeDelta = new Vector2(icon, icon);
      iconRect.anchoredPosition = Vector2.zero;

      // The names are a copy of the hint label, so they keep its font and material.
      GameObject names = UnityEngine.Object.Instantiate(label.gameObject, rt, false);
      names.name = "Names";
      TMP_Text text = names.GetComponent<TMP_Text>();
      text.fontSize = size;
      text.enableAutoSizing = false;
      text.fontStyle = FontStyles.Normal;
      text.alignment = TextAlignmentOptions.MidlineLeft;
      // No wrapping, overflow allowed and no rich text, so a player's name is drawn as typed on
      // one line past the row's edge.
      text.textWrappingMode = TextWrappingModes.NoWrap;
      text.overflowMode = TextOverflowModes.Overflow;
      text.richText = false;
      text.raycastTarget = true;
      text.text = "";
      RectTransform textRect = text.rectTransform;
      textRect.anchorMin = textRect.anchorMax = new Vector2(0f, 0.5f);
      textRect.pivot = new Vector2(0f, 0.5f);
      textRect.anchoredPosition = new Vector2(image.enabled ? icon + IconGap : 0f, 0f);
      names.SetActive(true);

      FriendTag marker = tag.AddComponent<FriendTag>();
      marker.Text = text;
      marker.Icon = image;
      // Zero when there is no picture, so Width measures only the text.
      marker.IconSize = image.enabled ? icon + IconGap : 0f;
      // Describes the marker's look once per session.
      if (!s_lookTold)
      {
        s_lookTold = true;
        TuneupsPlugin.Log?.LogInfo("Friends in the portal list: markers are "
          + (image.enabled ? "the game's player pin picture '" + image.sprite.name + "' ("
            + Num(icon) + " across) and " : "")
          + "the names in a copy of the map's key hint text ("
          + (text.font != null ? text.font.name : "no font") + ", size " + Num(size) + " of its "
          + Num(source.fontSize) + ") in " + Hex(FriendMarkers.Paint)
          + ", just after a portal's name; faint (" + Num(FarAlpha * 100f)
          + "%) when far from every portal.");
      }
      return marker;
    }

    private static void Report(FriendPlan plan, int portals)
    {
      // Totals for Status. FriendsOnRows is every friend not on the line.
      FriendLooks++;
      FriendsOnRows = plan.All.Count - plan.Line.Count;
      FriendsOnLine = plan.Line.Count;
      FriendsHidden = s_hiddenNow.Count;
      string view = s_grouped ? s_viewBuilt + " view" : "TargetPortal's own list";
      foreach (FriendAt a in plan.All)
      {
        string at = a.Key + "|" + a.Where + "|" + a.Far + "|" + a.Inside;
        string last;
        // A friend is logged only when the portal, the place, far or inside has changed since last
        // time.
        if (s_lastAt.TryGetValue(a.Friend, out last) && last == at) continue;
        s_lastAt[a.Friend] = at;
        if (Want(s_placedLogs, 25))
          FriendNote(ref s_placedLogs, 25, a.Friend + " is nearest " + Quoted(a.Portal) + " ("
            + Dist(a.Distance) + " on the map" + (a.Inside ? ", in a dungeon or cave" : "")
            + (a.Far ? ", far: more than " + Num(FriendMarkers.FarFrom) + " m from every portal" : "")
            + "): " + (a.Where == OnRow ? "marker after its name"
              : "named on the line under the list (" + a.Where + ")")
            + " (" + view + ", " + portals + " portals on the map).");
      }
      // Friends no longer in the plan are forgotten and logged once as gone.
      foreach (string gone in s_lastAt.Keys.Where(k => !plan.All.Any(a => a.Friend == k)).ToList())
      {
        s_lastAt.Remove(gone);
        if (Want(s_placedLogs, 25))
          FriendNote(ref s_placedLogs, 25, gone + " isn't shown any more (left the game, or"
            + " stopped sharing their position on the map).");
      }
      foreach (string hidden in s_hiddenNow)
        if (s_hiddenTold.Count < 10 && s_hiddenTold.Add(hidden))
          FriendNote(ref s_hiddenLogs, 10, hidden + " doesn't share their position on the map"
            + " (the map's public position box), so they get no marker.");
      s_minuteLooks++;
      s_minuteFriends = Math.Max(s_minuteFriends, plan.All.Count);
      s_minuteRows += FriendsOnRows;
      s_minuteLine += FriendsOnLine;
      float now = Time.unscaledTime;
      // The first report only starts the window. A summary follows once at least 60 s have passed,
      // and then the totals start over.
      if (s_minuteFrom < 0f)
      {
        s_minuteFrom = now;
        return;
      }
      if (now - s_minuteFrom >= 60f)
      {
        if (Want(s_minuteLogs, 120))
          FriendNote(ref s_minuteLogs, 120, Many(s_minuteLooks, "look") + " in the last "
            + Num((now - s_minuteFrom) / 60f) + " min (only while the map was open): up to "
            + Many(s_minuteFriends, "friend") + " sharing their position, "
            + Many(s_minuteRows, "marker") + " on rows and " + Many(s_minuteLine, "name")
            + " on the line in all; now " + Now(plan)
            + (FriendsHidden > 0 ? "; " + FriendsHidden + " not sharing" : "")
            + (s_friendReserve > 0f ? "; columns " + Num(s_friendReserve) + " wider" : "") + ".");
        s_minuteFrom = now;
        s_minuteLooks = s_minuteFriends = s_minuteRows = s_minuteLine = 0;
      }
    }

    private static string Many(int n, string thing)
    {
      // For example, "1 look" or "3 looks".
      return n.ToString(CultureInfo.InvariantCulture) + " " + thing + (n == 1 ? "" : "s");
    }

    private static string Now(FriendPlan plan)
    {
      if (plan.All.Count == 0) return "no friend on the map";
      return string.Join(", ", plan.All.Select(a => a.Friend + " at " + Quoted(a.Portal) + " "
        + Dist(a.Distance) + (a.Where == OnRow ? "" : " (line: " + a.Where + ")")).ToArray());
    }

    internal static string FriendStatus()
    {
      // Empty until the first friend report.
      if (FriendLooks == 0) return "";
      return " (at the last look: " + FriendsOnRows + " on their portal's row, " + FriendsOnLine
        + " on the line under the list"
        + (FriendsHidden > 0 ? ", " + FriendsHidden + " not sharing their position" : "") + ")";
    }

    #endregion

    private static AccessTools.FieldRef<Minimap, bool> MakePinUpdate()
    {
      // Returns null instead of throwing when the field isn't there.
      try { return AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired"); }
      catch { return null; }
    }

    /// <summary>Whether any of the map's portal additions want the list to be open.</summary>
    internal static bool AnyOn
    {
      get
      {
        // Friend markers aren't part of this; only the four list and pin settings count.
        return FavoriteReorder.Active || FavoriteNameClick.Active || FavoritePins.Active
          || BiomeGroups.Active;
      }
    }

    private static void Note(ref int counter, int max, string text)
    {
      if (counter++ < max) TuneupsPlugin.Log?.LogInfo("Portal favorites: " + text);
    }

    /// <summary>
    /// Checks the budget without using it up, so callers build the long log text only when it will
    /// be written.
    /// </summary>
    private static bool Want(int counter, int max) { return counter < max && TuneupsPlugin.Log != null; }

    /// <summary>
    /// A part of the work failing shows once; the mod itself keeps going.
    /// </summary>
    private static void Error(string where, Exception e)
    {
      // A place is reported once. Only the first 20 different places are remembered and reported.
      if (s_errors.Count < 20 && s_errors.Add(where))
        TuneupsPlugin.Log?.LogWarning("Portal favorites, " + where + ": " + e.GetType().Name + ": "
          + e.Message + " (reported once)");
    }

    internal static string Status()
    {
      // While TargetPortal isn't found, only that reason is shown.
      if (s_looked && !s_found) return State;
      string pins = FavoritePins.Active && Marked > 0
        ? " (" + Marked + " in " + Hex(FavoritePins.Paint) + " at size " + Num(FavoritePins.Scale)
          + " now" + (Repainted > 0 ? "; " + Repainted + " markers painted this session" : "") + ")"
        : "";
      string moved = Moved > 0 ? " (moved " + Moved + " times this session)" : "";
      string clicks = NameClicks > 0 ? " (" + NameClicks + " name clicks this session)" : "";
      string grouped = BiomeGroups.Active && s_grouped
        ? " (" + (s_viewBuilt == BiomeGroups.ListView.Biomes
            ? "Biomes view: " + (s_favs + s_others) + " portals, " + s_favs + " favorites"
            : "Favorites view: " + s_favs + " favorites")
          + " under " + s_headings + " biome headings; " + s_cols
          + (s_cols == 1 ? " column" : " columns") + " of " + s_perCol
          + (s_paged ? ", scrolls" : "") + ")"
        : "";
      return "reorder " + (FavoriteReorder.Active ? "on" + moved : FavoriteReorder.State)
        + "; click the name " + (FavoriteNameClick.Active ? "on" + clicks : FavoriteNameClick.State)
        + "; highlight pins " + (FavoritePins.Active ? "on" + pins : FavoritePins.State)
        + "; group by biome " + (BiomeGroups.Active ? "on" + grouped : BiomeGroups.State)
        + "; friends " + (FriendMarkers.Active ? "on" + FriendStatus() : FriendMarkers.State);
    }

    /// <summary>Whether the map part can run now, and if not, why.</summary>
    internal static bool Ready(out string why)
    {
      why = null;
      // Find runs at most once, and its result is kept even on failure, so a missing TargetPortal
      // isn't searched for again.
      if (!s_looked)
      {
        s_looked = true;
        s_found = Find(out s_why);
        if (!s_found)
        {
          State = "off: " + s_why;
          FileLog.Setup(TuneupsPlugin.Log, "Portal favorites not used: " + s_why + ".");
        }
        else
        {
          // A failed chainloader lookup counts as not installed.
          try { s_oneMap = Chainloader.PluginInfos.ContainsKey(OneMapGuid); }
          catch { s_oneMap = false; }
          FileLog.Setup(TuneupsPlugin.Log, "Portal favorites: TargetPortal " + Version + " found: its favorites"
            + " list, the list's rebuild, the click on an entry, adding and removing, and its"
            + " portal pins are as this was made for; favorites are kept as positions like "
            + new Vector3(123.456f, 30f, -456.7f) + " joined by |."
            + (s_oneMap ? " One Map To Rule Them All is installed: it also takes right-clicks"
              + " on the map, so right-clicks near a portal are logged to show whether"
              + " TargetPortal still gets them." : ""));
        }
      }
      if (!s_found) { why = s_why; return false; }
      // Patches are applied once, on the first Ready call after Find succeeds.
      if (!s_patched)
      {
        Harmony h = TuneupsPlugin.Harmony;
        try
        {
          h.Patch(s_fill,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(PortalFavorites),
              nameof(BeforeFill))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(PortalFavorites),
              nameof(AfterFill))));
          // The right-click hook is added only if the game has the method. The prefix runs first,
          // ahead of TargetPortal's and the other map plugin's patches, so it sees the stored
          // string before either can change it. The postfix runs last, so it sees the result.
          MethodInfo rightClick = AccessTools.Method(typeof(Minimap), "RemovePinUnderPointer",
            Type.EmptyTypes);
          if (rightClick != null)
            h.Patch(rightClick,
              prefix: new HarmonyMethod(AccessTools.Method(typeof(PortalFavorites),
                nameof(BeforeRightClick))) { priority = Priority.First,
                  before = new[] { Guid, OneMapGuid } },
              postfix: new HarmonyMethod(AccessTools.Method(typeof(PortalFavorites),
                nameof(AfterRightClick))) { priority = Priority.Last });
        }
        catch (Exception e)
        {
          // Whatever was patched is undone, and the whole feature is switched off with the reason.
          Unpatch();
          s_found = false;
          s_why = "couldn't hook into TargetPortal's favorites list (" + e.Message + ")";
          State = "off: " + s_why;
          TuneupsPlugin.Log?.LogWarning("Portal favorites: " + s_why + "; the list is as TargetPortal makes it.");
          why = s_why;
          return false;
        }
        s_patched = true;
        State = "on";
      }
      return true;
    }

    private static void Unpatch()
    {
      // Each of the four patches is removed by its own method. Null targets and failures are
      // ignored, so this is harmless when only some were applied.
      foreach (KeyValuePair<MethodBase, string> p in new[] {
        new KeyValuePair<MethodBase, string>(s_fill, nameof(BeforeFill)),
        new KeyValuePair<MethodBase, string>(s_fill, nameof(AfterFill)),
        new KeyValuePair<MethodBase, string>(AccessTools.Method(typeof(Minimap),
          "RemovePinUnderPointer", Type.EmptyTypes), nameof(BeforeRightClick)),
        new KeyValuePair<MethodBase, string>(AccessTools.Method(typeof(Minimap),
          "RemovePinUnderPointer", Type.EmptyTypes), nameof(AfterRightClick)) })
        try
        {
          if (p.Key != null)
            TuneupsPlugin.Harmony.Unpatch(p.Key, AccessTools.Method(typeof(PortalFavorites), p.Value));
        }
        catch { }
    }

    internal static bool Find(out string why)
    {
      why = null;
      bool installed;
      Assembly assembly = Theirs(out installed);
      // With no assembly, the reason tells "installed but not started" apart from "not installed".
      if (assembly == null)
      {
        why = installed ? "TargetPortal is installed but didn't start"
          : "TargetPortal isn't installed";
        return false;
      }
      Type map = assembly.GetType("TargetPortal.Map", false);
      if (map == null) { why = "TargetPortal has no TargetPortal.Map"; return false; }
      Type plugin = assembly.GetType("TargetPortal.TargetPortal", false);
      BepInPlugin attr = plugin == null ? null
        : plugin.GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>()
          .FirstOrDefault();
      // The TargetPortal.TargetPortal type's BepInPlugin GUID must match, so a different assembly
      // with the same names is refused.
      if (attr == null || attr.GUID != Guid)
      {
        why = "the TargetPortal.Map there isn't TargetPortal's (" + Guid + ")";
        return false;
      }
      Version = attr.Version != null ? attr.Version.ToString() : "?";
      // Check returns the first part that differs, which goes into the reason.
      string check = Check(map);
      if (check != null)
      {
        why = "TargetPortal " + Version + "'s favorites list isn't the one this was"
          + " made for (" + check + ")";
        return false;
      }
      return true;
    }

    /// <param name="installed">Whether the plugin is loaded at all, started or not.</param>
    private static Assembly Theirs(out bool installed)
    {
      // A registered plugin gives its instance's assembly, or null when it has no instance
      // (installed but not started). Otherwise any loaded assembly named TargetPortal is used,
      // with installed left false.
      installed = false;
      try
      {
        PluginInfo info;
        if (Chainloader.PluginInfos.TryGetValue(Guid, out info) && info != null)
        {
          installed = true;
          return info.Instance != null ? info.Instance.GetType().Assembly : null;
        }
      }
      catch { }
      return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
      {
        try { return a.GetName().Name == "TargetPortal"; } catch { return false; }
      });
    }

    /// <summary>What about the favourites list has changed, or null.</summary>
    internal static string Check(Type map)
    {
      // Each test returns the name of the first mismatch. The reflected members are stored only at
      // the end, once every test has passed.
      FieldInfo list = AccessTools.DeclaredField(map, "favoriteList");
      if (list == null || !list.IsStatic || list.FieldType != typeof(GameObject))
        return "favoriteList";
      FieldInfo pins = AccessTools.DeclaredField(map, "activePins");
      if (pins == null || !pins.IsStatic
        || pins.FieldType != typeof(Dictionary<Minimap.PinData, ZDO>))
        return "activePins";
      FieldInfo teleporting = AccessTools.DeclaredField(map, "Teleporting");
      if (teleporting == null || !teleporting.IsStatic || teleporting.FieldType != typeof(bool))
        return "Teleporting";
      MethodInfo fill = AccessTools.DeclaredMethod(map, "FillFavorites", Type.EmptyTypes);
      if (fill == null || !fill.IsStatic || fill.ReturnType != typeof(void))
        return "FillFavorites";
      MethodInfo clear = AccessTools.DeclaredMethod(map, "ClearFavorites", Type.EmptyTypes);
      if (clear == null || !clear.IsStatic)
        return "ClearFavorites";
      MethodInfo toggle = AccessTools.DeclaredMethod(map, "ToggleFavoritePortal", new[] { typeof(ZDO) });
      if (toggle == null || !toggle.IsStatic || toggle.ReturnType != typeof(void))
        return "ToggleFavoritePortal";
      MethodInfo addPortalPins = AccessTools.DeclaredMethod(map, "AddPortalPins", Type.EmptyTypes);
      if (addPortalPins == null || !addPortalPins.IsStatic || addPortalPins.ReturnType != typeof(void))
        return "AddPortalPins";
      // AddPortalPins must contain a call to FillFavorites, the method that BeforeFill and
      // AfterFill wrap.
      if (!Code(addPortalPins).Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m == fill;
      }))
        return "AddPortalPins (FillFavorites)";
      // FavoriteClicked must be a MonoBehaviour click handler with an instance PinData field Pin.
      // AfterFill reads that field to learn an entry's pin, and MakeRow sets it on new icons.
      Type clicked = map.GetNestedType("FavoriteClicked",
        BindingFlags.Public | BindingFlags.NonPublic);
      if (clicked == null || !typeof(MonoBehaviour).IsAssignableFrom(clicked)
        || !typeof(IPointerClickHandler).IsAssignableFrom(clicked))
        return "FavoriteClicked";
      FieldInfo clickedPin = AccessTools.DeclaredField(clicked, "Pin");
      if (clickedPin == null || clickedPin.IsStatic || clickedPin.FieldType != typeof(Minimap.PinData))
        return "FavoriteClicked.Pin";
      MethodInfo onClick = AccessTools.DeclaredMethod(clicked, "OnPointerClick",
        new[] { typeof(PointerEventData) });
      if (onClick == null) return "FavoriteClicked.OnPointerClick";
      List<CodeInstruction> fillCode = Code(fill);
      HashSet<string> strings = Strings(fillCode);
      // FillFavorites must load the data key, the hint path and the child names "Label" and
      // "keyboard_hint", which MakeTag, MakeRow and MakeHeading look up too.
      foreach (string token in new[] { DataKey, HintPath, "Label", "keyboard_hint" })
        if (!strings.Contains(token)) return "FillFavorites (" + token + ")";
      // It must also load the separator as a constant integer, since a char constant is loaded as
      // its integer code.
      if (!fillCode.Any(ci => IsInt(ci, Separator)))
        return "FillFavorites (split at " + Separator + ")";
      if (!fillCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m == clear;
      }))
        return "FillFavorites (ClearFavorites)";
      if (!fillCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m.Name == "AddComponent" && m.IsGenericMethod
          && m.GetGenericArguments()[0] == clicked;
      }))
        return "FillFavorites (FavoriteClicked)";
      // ToggleFavoritePortal must use the data key and the separator as strings, call
      // ZDO.GetPosition and string.Join, and call FillFavorites. That is the format Key, Favorites
      // and Reorder assume.
      List<CodeInstruction> toggleCode = Code(toggle);
      HashSet<string> toggleStrings = Strings(toggleCode);
      if (!toggleStrings.Contains(DataKey)
        || !toggleStrings.Contains(Separator.ToString()))
        return "ToggleFavoritePortal (how it stores them)";
      if (!toggleCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m.DeclaringType == typeof(ZDO) && m.Name == "GetPosition";
      }))
        return "ToggleFavoritePortal (the portal's position)";
      if (!toggleCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m.DeclaringType == typeof(string) && m.Name == "Join";
      }))
        return "ToggleFavoritePortal (String.Join)";
      if (!toggleCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m == fill;
      }))
        return "ToggleFavoritePortal (FillFavorites)";
      // How an entry decides which portal it is: a method that turns a pin and
      // its portal into the stored position string.
      bool mapMethod = false;
      foreach (Type nested in map.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        foreach (MethodInfo m in nested.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
          | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
          // The method must have the shape string(KeyValuePair<PinData, ZDO>), read ZDO.m_position
          // and call a ToString, matching Key's GetPosition().ToString().
          ParameterInfo[] ps = m.GetParameters();
          if (m.ReturnType != typeof(string) || ps.Length != 1
            || ps[0].ParameterType != typeof(KeyValuePair<Minimap.PinData, ZDO>)) continue;
          List<CodeInstruction> code = Code(m);
          if (!code.Any(ci =>
          {
            FieldInfo fi = ci.operand as FieldInfo;
            return fi != null && fi.DeclaringType == typeof(ZDO) && fi.Name == "m_position";
          })) continue;
          if (!code.Any(ci =>
          {
            MethodInfo mi = ci.operand as MethodInfo;
            return mi != null && mi.Name == "ToString";
          })) continue;
          mapMethod = true;
        }
      if (!mapMethod) return "how the list matches a stored position to a portal";
      // The icon's click must reach ToggleFavoritePortal and a method named HandlePortalClick,
      // because NameClicked passes name clicks straight on to this handler.
      List<CodeInstruction> clickCode = Code(onClick);
      if (!clickCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m == toggle;
      }))
        return "FavoriteClicked.OnPointerClick (ToggleFavoritePortal)";
      if (!clickCode.Any(ci =>
      {
        MethodInfo m = ci.operand as MethodInfo;
        return m != null && m.Name == "HandlePortalClick";
      }))
        return "FavoriteClicked.OnPointerClick (HandlePortalClick)";
      s_list = list;
      s_pins = pins;
      s_teleporting = teleporting;
      s_fill = fill;
      ClickedType = clicked;
      s_clickedPin = clickedPin;
      return null;
    }

    private static List<CodeInstruction> Code(MethodBase m)
    {
      // Any failure gives an empty list, so the checks fail with a reason instead of throwing.
      try { return PatchProcessor.GetOriginalInstructions(m) ?? new List<CodeInstruction>(); }
      catch { return new List<CodeInstruction>(); }
    }

    private static HashSet<string> Strings(List<CodeInstruction> code)
    {
      // The literal strings loaded by the method body.
      return new HashSet<string>(code.Where(ci => ci.opcode == OpCodes.Ldstr
        && ci.operand is string).Select(ci => (string)ci.operand));
    }

    private static bool IsInt(CodeInstruction ci, int value)
    {
      // Only the two ldc.i4 forms that carry an operand count. Convert copes with the operand
      // being a byte-sized or an int value.
      if (ci.opcode != OpCodes.Ldc_I4_S && ci.opcode != OpCodes.Ldc_I4) return false;
      try { return Convert.ToInt32(ci.operand, CultureInfo.InvariantCulture) == value; }
      catch { return false; }
    }

    /// <param name="why">Why not, when not.</param>
    internal static bool GameReadyForPins(out string why)
    {
      why = null;
      // Without either member, favourite pins can't be redrawn.
      if (DestroyMarker == null || PinUpdate == null)
      { why = "the game's map pins aren't as this was made for"
          + " (DestroyPinMarker, m_pinUpdateRequired)"; return false; }
      return true;
    }

    /// <summary>
    /// Null until Check has stored the field, and null while TargetPortal's list doesn't exist.
    /// </summary>
    private static GameObject List { get { return s_list?.GetValue(null) as GameObject; } }
    private static Dictionary<Minimap.PinData, ZDO> Pins
    { get { return s_pins?.GetValue(null) as Dictionary<Minimap.PinData, ZDO>; } }
    private static bool Teleporting
    {
      // TargetPortal's own: true while the map is open from a portal.
      get
      {
        // Any failure to read counts as false.
        try { return s_teleporting != null && (bool)s_teleporting.GetValue(null); }
        catch { return false; }
      }
    }

    /// <summary>What TargetPortal stores for the favourites, or null.</summary>
    internal static string Stored()
    {
      Player p = Player.m_localPlayer;
      // Null without a local player or without the key; an empty stored string is returned as it
      // is.
      if (p == null || p.m_customData == null) return null;
      string stored;
      return p.m_customData.TryGetValue(DataKey, out stored) ? stored : null;
    }

    /// <summary>The stored position of a portal, how TargetPortal writes it.</summary>
    internal static string Key(ZDO zdo)
    {
      // Must give exactly the text TargetPortal stores, or no entry matches a favourite.
      return zdo.GetPosition().ToString();
    }

    /// <summary>
    /// The stored string with the positions the map's entries kept rearranged to
    /// the given order, everything else (other worlds, portals without a pin
    /// here) as it is.
    /// </summary>
    internal static string Reorder(string stored, IList<string> shown)
    {
      // No stored string gives null. With nothing shown the string comes back unchanged.
      if (stored == null) return null;
      if (shown == null || shown.Count == 0) return stored;
      // Empty segments are kept and stay in place, so joining gives the same separators back.
      string[] positions = stored.Split(Separator);
      Dictionary<string, int> count = new Dictionary<string, int>();
      // Counts each position, so a duplicated stored position can match two shown entries.
      foreach (string p in positions)
        if (p.Length > 0) { int n; count.TryGetValue(p, out n); count[p] = n + 1; }
      // What the entries say: the positions in their order, restricted to what
      // is stored.
      List<string> wanted = new List<string>();
      Dictionary<string, int> left = new Dictionary<string, int>();
      // Shown positions that aren't stored are skipped, and each stored copy is used by at most
      // one shown entry.
      foreach (string p in shown)
      {
        if (string.IsNullOrEmpty(p)) continue;
        int n;
        if (!count.TryGetValue(p, out n) || n <= 0) continue;
        count[p] = n - 1;
        wanted.Add(p);
        int l; left.TryGetValue(p, out l); left[p] = l + 1;
      }
      // The stored positions, in place, with the wanted ones in their new order.
      string[] result = (string[])positions.Clone();
      int next = 0;
      // Walks the stored positions in order. Each slot holding a shown position gets the next one
      // in the new order, and every other slot keeps its value. For example, "A|B|C|D" shown as C,
      // A gives "C|B|A|D".
      for (int i = 0; i < positions.Length && next < wanted.Count; i++)
      {
        int l;
        if (!left.TryGetValue(positions[i], out l) || l <= 0) continue;
        left[positions[i]] = l - 1;
        result[i] = wanted[next++];
      }
      return string.Join(Separator.ToString(), result);
    }

    /// <summary>The stored positions, as a set.</summary>
    internal static HashSet<string> Favorites(string stored)
    {
      // Empty segments are dropped and duplicates collapse, so the count is of distinct positions.
      return stored == null ? new HashSet<string>()
        : new HashSet<string>(stored.Split(Separator).Where(e => e.Length > 0));
    }

    internal static string Count(string stored)
    {
      int n = Favorites(stored).Count;
      // For example, "no favorites", "1 favorite" or "3 favorites".
      return (n == 0 ? "no" : n.ToString(CultureInfo.InvariantCulture))
        + (n == 1 ? " favorite" : " favorites");
    }

    private static string Name(Minimap.PinData pin, string key)
    {
      // Falls back to the position when the pin has no name.
      return pin == null || string.IsNullOrEmpty(pin.m_name) ? "the portal at " + key
        : "'" + pin.m_name + "'";
    }

    private static string NameOf(string key)
    {
      // A linear search through the active pins. Positions with no pin here are named by position.
      Dictionary<Minimap.PinData, ZDO> pins = Pins;
      if (pins != null)
        foreach (KeyValuePair<Minimap.PinData, ZDO> pin in pins)
          if (pin.Key != null && pin.Value != null && Key(pin.Value) == key)
            return Name(pin.Key, key);
      return "the portal at " + key;
    }

    /// <summary>What changed between two stored strings, as text.</summary>
    internal static string Change(string before, string now)
    {
      // Compares the two as sets. When nothing was added or removed, the text says the order
      // changed.
      HashSet<string> a = Favorites(before), b = Favorites(now);
      List<string> added = b.Where(k => !a.Contains(k)).Select(NameOf).ToList();
      List<string> removed = a.Where(k => !b.Contains(k)).Select(NameOf).ToList();
      List<string> parts = new List<string>();
      if (added.Count > 0) parts.Add("added " + string.Join(", ", added.ToArray()));
      if (removed.Count > 0) parts.Add("took off " + string.Join(", ", removed.ToArray()));
      if (parts.Count == 0) parts.Add("the order changed");
      return string.Join("; ", parts.ToArray());
    }

    #region the list's rebuilds

    /// <summary>
    /// While a drag is live, returning false skips TargetPortal's rebuild, which would otherwise
    /// replace the row under the pointer. s_fillWaiting then has Tick run it after the drag.
    /// </summary>
    private static bool BeforeFill()
    {
      s_skipped = false;
      try
      {
        Row dragged = Row.Dragging;
        // The cast to object checks the real reference, because Unity's == treats a destroyed row
        // as null. A destroyed or idle dragged row is cancelled here and the rebuild goes ahead.
        if ((object)dragged != null)
        {
          if (dragged != null && dragged.isActiveAndEnabled && dragged.InDrag)
          {
            if (!s_fillWaiting)
              Note(ref s_dragLogs, 40, "TargetPortal's list rebuild waits until the drag"
                + " ends.");
            s_fillWaiting = true;
            s_skipped = true;
            return false;
          }
          Stop(dragged, false, "its row went away");
        }
        s_fillWaiting = false;
        // Records the current children, so that AfterFill can tell which entries the rebuild
        // added.
        s_old.Clear();
        GameObject list = List;
        if (list != null) foreach (Transform child in list.transform) s_old.Add(child);
      }
      catch (Exception e) { Error("before the list rebuild", e); }
      return true;
    }

    private static void AfterFill()
    {
      // The rebuild was skipped, and there is nothing new to set up.
      if (s_skipped) { s_skipped = false; return; }
      try
      {
        GameObject list = List;
        Dictionary<Minimap.PinData, ZDO> pins = Pins;
        string stored = Stored();
        HashSet<string> favorites = Favorites(stored);
        int shown = 0, lost = 0, other = 0;
        List<Transform> fresh = new List<Transform>();
        // When a UIInputHandler sits above the list, a press on an entry could start a map pan, so
        // SetUp adds PressGuard to each entry's icon and name.
        s_guardOn = list != null ? MapHandlerAbove(list.transform) : null;
        s_guard = s_guardOn != null;
        if (s_guard && !s_guardLogged)
        {
          s_guardLogged = true;
          Note(ref s_logs, 60, "a map input handler (" + s_guardOn + ") is a parent"
            + " of TargetPortal's list: the icon and the name of each entry take a press"
            + " themselves, so dragging an entry can't pan the map.");
        }
        if (list != null)
          foreach (Transform child in list.transform)
          {
            // Only entries added by this rebuild are set up; ones that already have a Row are left
            // alone.
            if (s_old.Contains(child)) continue;
            fresh.Add(child);
            if (child.GetComponent<Row>() != null) continue;
            // The entry's pin comes from FavoriteClicked.Pin on its icon. Entries without a pin
            // that is in the active pins are counted as lost and left as TargetPortal made them.
            Component clicked = ClickedType == null ? null
              : child.GetComponentInChildren(ClickedType, true);
            Minimap.PinData pin = clicked == null ? null
              : s_clickedPin.GetValue(clicked) as Minimap.PinData;
            ZDO zdo = null;
            // No portal pin for the entry: left as TargetPortal makes it.
            if (pin == null || pins == null || !pins.TryGetValue(pin, out zdo)
              || zdo == null) { lost++; continue; }
            string key = Key(zdo);
            // Counts entries whose key isn't stored, which means keys aren't written the way they
            // are stored.
            if (!favorites.Contains(key)) other++;
            Row row = SetUp(child, clicked, pin, key, false);
            shown++;
            // Describes an entry's parts and where a press goes, once per session, to help
            // diagnose input problems.
            if (!s_partsLogged)
            {
              s_partsLogged = true;
              Transform label = child.Find("Label");
              GameObject hit = ExecuteEvents.GetEventHandler<IPointerDownHandler>(child.gameObject);
              Note(ref s_logs, 60, "an entry in TargetPortal's list is made of: entry ["
                + Parts(child) + "], icon [" + Parts(clicked.transform) + "] (clickable: "
                + Clickable(clicked.transform) + "), name ["
                + (label != null ? Parts(label) : "missing") + "] (clickable before: "
                + (row.LabelWasTarget ? "yes" : "no") + "); a press on an entry goes to: "
                + (hit != null ? hit.name : "nothing") + "; "
                + (s_guard ? "a map input handler (" + s_guardOn + ") is a parent of the"
                    + " list, so a press on an entry could start a map pan: the icon and"
                    + " the name now take the press themselves"
                  : "the map image's input handler is not a parent of the list (a press"
                    + " on an entry never reaches the map)") + ".");
            }
          }
        // Entries the game just threw away.
        foreach (Transform old in s_old)
          if (old != null)
          {
            // Children from before the rebuild are marked dead, so Rows, FriendLineShown and
            // LineTag skip them. Rows also stop taking drags and name clicks.
            Heading heading = old.GetComponent<Heading>();
            if (heading != null) heading.Dead = true;
            Row row = old.GetComponent<Row>();
            if (row != null)
            {
              row.Dead = true;
              row.enabled = false;
              if (row.NameClick != null) row.NameClick.enabled = false;
            }
          }
        // An entry whose key isn't among the stored favourites means the keys
        // aren't written the way TargetPortal stores them: the reorder stops.
        if (other > 0 && !s_keysChecked)
        {
          s_keysChecked = true;
          FavoriteReorder.Stop("the list's entries don't match how TargetPortal stores the"
            + " favorites");
        }
        else if (shown > 0) s_keysChecked = true;
        if (AnyOn && Want(s_fillLogs, 40))
        {
          string changed = s_lastStored != null && stored != s_lastStored
            ? " Favorites changed since the last rebuild: "
            + Change(s_lastStored, stored) + "." : "";
          // Stored favourites that got no entry have no portal pin in this world.
          int notShown = Math.Max(0, favorites.Count - shown);
          Note(ref s_fillLogs, 40, "TargetPortal's list rebuilt: " + shown
            + (shown == 1 ? " entry" : " entries") + " shown ("
            + Count(stored) + " stored" + (notShown > 0
              ? ", " + notShown + " not shown now: no portal pin for them here" : "") + ")"
            + (lost > 0 ? ", " + lost + " entries whose portal isn't known (left"
              + " as they are)" : "")
            + (FavoriteReorder.Active ? "; drag to reorder" : "")
            + (FavoriteNameClick.Active ? "; names clickable" : "") + "." + changed);
        }
        s_lastStored = stored;
        // Grouping runs before ApplyLook and the friend refresh, because those read the grouped
        // state, s_rows and each row's slot.
        if (BiomeGroups.Active) Group(list, pins, favorites, fresh);
        else Ungroup();
        s_old.Clear();
        ApplyLook();
        FriendsAfterFill();
      }
      catch (Exception e)
      {
        // s_old is cleared on failure too, so the next rebuild doesn't take stale children as old.
        s_old.Clear();
        Error("setting up the list", e);
      }
    }

    /// <summary>
    /// Extra rows are the ones MakeRow makes for portals that aren't favourites. They never take
    /// drags or PressGuards, but their names still pass clicks on.
    /// </summary>
    private static Row SetUp(Transform child, Component clicked, Minimap.PinData pin,
      string key, bool extra)
    {
      Row row = child.gameObject.AddComponent<Row>();
      row.Extra = extra;
      row.Key = key;
      row.Pin = pin;
      row.Clicked = clicked;
      Transform l = child.Find("Label");
      row.Label = l != null ? l.GetComponent<Graphic>() : null;
      // The label's own raycast setting is kept, so Configure can restore it when the settings are
      // off.
      row.LabelWasTarget = row.Label != null && row.Label.raycastTarget;
      if (row.Label != null)
      {
        row.NameClick = row.Label.gameObject.AddComponent<NameClick>();
        row.NameClick.Row = row;
      }
      if (s_guard && !extra)
      {
        row.Guards.Add(clicked.gameObject.AddComponent<PressGuard>());
        if (row.Label != null) row.Guards.Add(row.Label.gameObject.AddComponent<PressGuard>());
      }
      Configure(row);
      return row;
    }

    /// <summary>The name of an input handler on the list's parents, or null.</summary>
    private static string MapHandlerAbove(Transform list)
    {
      // Walks up from the list's parent; the first UIInputHandler found is reported by name.
      for (Transform p = list != null ? list.parent : null; p != null; p = p.parent)
        if (p.GetComponent<UIInputHandler>() != null) return p.name;
      return null;
    }

    private static string Parts(Transform t)
    {
      return t == null ? "?" : string.Join(", ", t.GetComponents<Component>()
        .Where(c => c != null).Select(c => c.GetType().Name).ToArray());
    }

    private static string Clickable(Transform t)
    {
      Graphic g = t == null ? null : t.GetComponent<Graphic>();
      return g == null ? "no graphic" : g.raycastTarget ? "yes" : "no";
    }

    /// <summary>
    /// Reconciles an entry to the current setting; keeps what the game put
    /// there, so switching the settings off brings it back.
    /// </summary>
    private static void Configure(Row row)
    {
      // Dead rows are left alone, since their entries are being thrown away.
      if (row == null || row.Dead) return;
      bool reorder = FavoriteReorder.Active;
      bool click = FavoriteNameClick.Active;
      // A disabled Row gets no drag events, because the event system sends them only to active and
      // enabled behaviours.
      row.enabled = reorder && !row.Extra;
      // The name takes raycasts while either feature needs it, and otherwise goes back to what
      // TargetPortal set.
      if (row.Label != null) row.Label.raycastTarget = reorder || click || row.LabelWasTarget;
      if (row.NameClick != null) row.NameClick.enabled = reorder || click;
      foreach (PressGuard g in row.Guards)
        if (g != null) g.enabled = reorder;
    }

    /// <summary>Reconciles every entry to the current setting.</summary>
    internal static void Refresh()
    {
      // Does nothing until the FillFavorites hooks are in place.
      if (!s_patched) return;
      try
      {
        if (!FavoriteReorder.Active && (object)Row.Dragging != null)
          Stop(Row.Dragging, false, "Reorder portal favorites was turned off");
        foreach (Row row in Rows(true, true)) Configure(row);
        ApplyLook();
        GameObject list = List;
        // Turning grouping on or off, or switching the view, rebuilds the list through Tick, but
        // only when the list has children or there are portal pins to build from.
        if (BiomeGroups.Active != s_grouped
          || (s_grouped && BiomeGroups.CurrentView != s_viewBuilt))
        {
          if (!BiomeGroups.Active) Ungroup();
          Dictionary<Minimap.PinData, ZDO> pins = Pins;
          if (list != null && (list.transform.childCount > 0
            || (pins != null && pins.Count > 0)))
            s_fillWaiting = true;
        }
        // Entries with neither a Row nor a Heading were made while these features were off, so the
        // list is built again to set them up.
        if (FavoriteReorder.Active || FavoriteNameClick.Active || FriendMarkers.Active)
        {
          if (list != null)
          {
            bool old = false;
            foreach (Transform child in list.transform)
              if (child.GetComponent<Row>() == null && child.GetComponent<Heading>() == null)
              { old = true; break; }
            if (old)
            {
              // Entries made before the setting was on: the list is made again.
              s_fillWaiting = true;
              if (!s_rebuildLogged)
              {
                s_rebuildLogged = true;
                Note(ref s_logs, 60, "TargetPortal's list was made before this was"
                  + " turned on: it is made again now.");
              }
            }
          }
        }
      }
      catch (Exception e) { Error("following a setting", e); }
    }

    /// <summary>
    /// Dead rows are always skipped and extra rows only included when asked. With all false, only
    /// active and enabled rows are kept, which drops hidden rows and rows with reordering off.
    /// </summary>
    private static List<Row> Rows(bool all, bool extras = false)
    {
      List<Row> rows = new List<Row>();
      GameObject list = List;
      if (list == null) return rows;
      foreach (Transform child in list.transform)
      {
        Row row = child.GetComponent<Row>();
        if (row == null || row.Dead) continue;
        if (!extras && row.Extra) continue;
        if (all || row.isActiveAndEnabled) rows.Add(row);
      }
      return rows;
    }

    /// <summary>
    /// Ends a drag whose end the game stopped listening for, once the button is
    /// really up; clears up when the player is gone and rebuilds when back.
    /// </summary>
    internal static void Tick()
    {
      // Does nothing until the FillFavorites hooks are in place.
      if (!s_patched) return;
      try
      {
        // Without a local player, markers, pin marks and grouping are cleared, and the list gets
        // its own layout back. s_refill asks for a rebuild once a player is there again, and any
        // drag is cancelled.
        if (Player.m_localPlayer == null)
        {
          if (s_tags.Count > 0 || (object)s_friendLine != null || s_friendReserve > 0f)
            ClearFriends();
          if (s_marked.Count > 0 || Marked != 0 || s_lastStored != null || s_old.Count > 0
            || s_rows.Count > 0 || s_offset != 0 || s_grouped || (object)s_sized != null)
          {
            s_marked.Clear();
            Marked = 0;
            s_lastStored = null;
            s_old.Clear();
            bool sized = s_grouped && s_sized != null;
            Ungroup();
            if (sized && Want(s_refillLogs, 10))
              Note(ref s_refillLogs, 10, "no player (dead or logging out):"
                + " TargetPortal's list got its own box and layout back until it is"
                + " grouped again.");
            s_needFit = false;
            s_refill = true;
          }
          if ((object)Row.Dragging != null)
            Stop(Row.Dragging, false, "you logged out");
          s_fillWaiting = false;
          return;
        }
        // Rebuilds once after the player returns, but only if a feature is on and the list has
        // something in it.
        if (s_refill)
        {
          s_refill = false;
          GameObject list = List;
          Dictionary<Minimap.PinData, ZDO> pins = Pins;
          if (AnyOn && list != null
            && (list.transform.childCount > 0 || (pins != null && pins.Count > 0)))
          {
            s_fillWaiting = true;
            if (Want(s_refillLogs, 10))
              Note(ref s_refillLogs, 10, "you're back (after dying): TargetPortal's list is made"
                + " again (" + list.transform.childCount + " rows there, "
                + (pins != null ? pins.Count : 0) + " portal pins), so the favorite pins' colour"
                + " and the biome list come back.");
          }
        }
        Row r = Row.Dragging;
        if ((object)r != null)
        {
          // A dragged row that is destroyed, disabled or no longer in a drag is cancelled.
          // Otherwise a held button resets the timer, and a release lasting 0.25 s saves the drag
          // as if it had ended normally.
          if (r == null || !r.isActiveAndEnabled || !r.InDrag)
            Stop(r, false, "its row went away");
          else if (ZInput.GetMouseButton(0)) s_upSince = -1f;
          else if (s_upSince < 0f) s_upSince = Time.unscaledTime;
          else if (Time.unscaledTime - s_upSince >= 0.25f)
            Stop(r, true, "button let go while the game wasn't listening");
          // A drag with no DragTo call for 30 s is also saved and ended.
          if ((object)Row.Dragging != null && Time.unscaledTime - r.LastMove > 30f)
            Stop(r, true, "no mouse movement for 30 s");
        }
        else s_upSince = -1f;
        // Layout was put off while the list was inactive; it is measured once the list is visible.
        if (s_needFit && s_grouped)
        {
          GameObject list = List;
          if (list != null && list.activeInHierarchy)
          {
            Fit(list.transform as RectTransform, true);
            Page();
          }
        }
        // Closing the large map puts the scroll back at the top.
        if (s_offset != 0)
        {
          Minimap map = Minimap.instance;
          if (map == null || map.m_mode != Minimap.MapMode.Large)
          {
            s_offset = 0;
            Page();
          }
        }
        // The flag is cleared before the call, so a FillFavorites that throws isn't run again on
        // every tick.
        if (s_fillWaiting && (object)Row.Dragging == null)
        {
          s_fillWaiting = false;
          if (Player.m_localPlayer != null && List != null)
            s_fill.Invoke(null, null);
        }
        FriendsTick();
      }
      catch (Exception e) { s_fillWaiting = false; Error("after a drag", e); }
    }

    #endregion

    #region drags

    internal static void Begin(Row row, PointerEventData e)
    {
      List<Row> mates = Mates(row);
      // The start index among the row's mates, used only in the log.
      row.From = mates.IndexOf(row);
      row.Outside = false;
      row.InDrag = true;
      row.LastMove = Time.unscaledTime;
      s_upSince = -1f;
      Row.Dragging = row;
      // Faded while it is being moved; put back by Stop.
      CanvasGroup g = row.GetComponent<CanvasGroup>();
      if (g == null) g = row.gameObject.AddComponent<CanvasGroup>();
      // The row's previous alpha, restored by Stop.
      row.Alpha = g.alpha;
      g.alpha = 0.6f;
    }

    /// <summary>
    /// The row is put where the pointer is among the rows of its own biome.
    /// </summary>
    internal static void DragTo(Row row, PointerEventData e)
    {
      row.LastMove = Time.unscaledTime;
      // Converts the pointer into the list's local space; the row keeps its place if that fails.
      RectTransform list = row.transform.parent as RectTransform;
      Vector2 local;
      if (list == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(list,
        e.position, e.pressEventCamera, out local)) return;
      List<Row> mates = Mates(row);
      int lower = 0;
      if (s_grouped)
      {
        // In the grouped view the pointer becomes a fractional slot in the grid of columns.
        float pointer = SlotAt(local, s_perCol, s_cols, s_colWidth, s_rowHeight);
        if (row.Group >= 0 && !row.Outside && mates.Count > 0)
        {
          // Outside is set once the pointer goes before the first mate's slot or more than a slot
          // past the last one. It affects only the log, since the row still moves only among its
          // mates.
          if (pointer < mates.Min(r => r.Slot) || pointer > mates.Max(r => r.Slot) + 1)
            row.Outside = true;
        }
        mates.Remove(row);
        // The insertion index is the number of other mates whose slot middle lies before the
        // pointer. For example, with mates at slots 4 and 5 and the pointer at 4.7, only slot 4
        // counts (4.5 < 4.7), so lower is 1.
        foreach (Row r in mates)
          if (r.Slot + 0.5f < pointer) lower++;
      }
      else
      {
        // Ungrouped, vertical positions are used, with a higher y coming first. Outside is set
        // when the pointer leaves the span from the lowest bottom edge to the highest top edge.
        if (row.Group >= 0 && !row.Outside)
        {
          float top = float.MinValue, bottom = float.MaxValue;
          foreach (Row r in mates)
          {
            top = Mathf.Max(top, Edge(r, 1f));
            bottom = Mathf.Min(bottom, Edge(r, 0f));
          }
          if (mates.Count > 0 && (local.y > top || local.y < bottom)) row.Outside = true;
        }
        mates.Remove(row);
        foreach (Row r in mates)
          if (Middle(r) > local.y) lower++;
      }
      int here = row.transform.GetSiblingIndex();
      // The target is the sibling index of the mate at the insertion point, or just past the last
      // mate. For example, with the row at 3, mates at 4 and 5 and lower 2, to is 6.
      int to = lower < mates.Count ? mates[lower].transform.GetSiblingIndex()
        : mates.Count > 0 ? mates[mates.Count - 1].transform.GetSiblingIndex() + 1 : here;
      // Taking the row out of its old place shifts later siblings up by one, so moving down needs
      // one less. The example above lands at 5, after both mates.
      if (to > here) to--;
      if (to == here) return;
      row.transform.SetSiblingIndex(to);
      // Page sorts s_rows by sibling index, so the new order shows at once.
      if (s_grouped) Page();
    }

    private static float Middle(Row r) { return Edge(r, 0.5f); }

    /// <summary>The height of a row at a share of it from its bottom.</summary>
    private static float Edge(Row r, float at)
    {
      RectTransform rt = r.transform as RectTransform;
      // at 0 is the bottom and 1 the top, measured from the pivot. For example, y -48, pivot 1 and
      // height 24 give Edge(r, 0) = -72.
      return rt == null ? 0f : rt.localPosition.y + (at - rt.pivot.y) * rt.rect.height;
    }

    /// <summary>The entries of the same biome, in the list itself.</summary>
    private static List<Row> Mates(Row row)
    {
      // Visible, reorderable rows with the same Group. Ungrouped, every row has -1, so all of them
      // are mates.
      List<Row> all = Rows(false);
      if (row != null) all.RemoveAll(r => r.Group != row.Group);
      return all;
    }

    /// <summary>The name of a favourite's biome, when it has one.</summary>
    private static string GroupName(Row row)
    {
      // Group -1 means "no biome".
      return row == null || row.Group < 0 ? null : BiomeName((Heightmap.Biome)row.Group);
    }

    /// <summary>
    /// Lets go of a drag: writes the list's new order when it is different,
    /// and has the list rebuilt when the drag is cancelled.
    /// </summary>
    internal static void Stop(Row row, bool save, string why)
    {
      // Cleared first, so that BeforeFill and Tick stop waiting even when this returns early.
      Row.Dragging = null;
      if ((object)row == null) return;
      row.InDrag = false;
      // A row Unity has destroyed can't be restored or saved; only the log is written.
      if (row == null)
      {
        if (Want(s_dragLogs, 40))
          Note(ref s_dragLogs, 40, "drag of " + Name(row.Pin, row.Key)
            + " stopped: " + why + "; the order is as before.");
        return;
      }
      CanvasGroup g = row.GetComponent<CanvasGroup>();
      if (g != null) g.alpha = row.Alpha;
      // A cancelled drag rebuilds the list from the stored, unchanged order.
      if (!save)
      {
        // cancelled: put the rows back as TargetPortal made them
        s_fillWaiting = true;
        if (Want(s_dragLogs, 40))
          Note(ref s_dragLogs, 40, "drag of " + Name(row.Pin, row.Key) + " stopped: " + why
            + "; the order is as before.");
        return;
      }
      // Only the mates' keys, in their new sibling order, go to Reorder. Favourites of other
      // biomes, and those without a row, keep their stored slots.
      List<Row> mates = Mates(row);
      int at = mates.IndexOf(row);
      string group = GroupName(row);
      string more = group != null ? " in " + group : "";
      string apart = group != null && row.Outside
        ? "; it was dragged past its biome's heading and stays in " + group
          + " (a favorite moves only among the favorites of its biome)"
        : "";
      string stored = Stored();
      string changed = Reorder(stored, mates.Select(r => r.Key).ToList());
      // Reorder returns null only when nothing is stored, which leaves nothing to write.
      if (stored == null || changed == null)
      {
        if (Want(s_dragLogs, 40))
          Note(ref s_dragLogs, 40, "drag of " + Name(row.Pin, row.Key) + " ended"
            + (why != null ? " (" + why + ")" : "") + ", but no favorites are stored now;"
            + " nothing written.");
        return;
      }
      if (changed == stored)
      {
        if (Want(s_dragLogs, 40))
          Note(ref s_dragLogs, 40, "drag of " + Name(row.Pin, row.Key) + " ended where it"
            + " started (place " + (row.From + 1) + more + ")"
            + (why != null ? " (" + why + ")" : "") + apart + "; nothing written.");
        return;
      }
      // Writes straight into the player's custom data under TargetPortal's key. s_lastStored keeps
      // the next rebuild's log from reporting this as a change.
      Player.m_localPlayer.m_customData[DataKey] = changed;
      s_lastStored = changed;
      Moved++;
      if (Want(s_dragLogs, 40))
      {
        // Stored favourites that weren't among the mates; these kept their places.
        int stillApart = Math.Max(0, Favorites(changed).Count - mates.Count);
        Note(ref s_dragLogs, 40, "moved " + Name(row.Pin, row.Key) + " from place "
          + (row.From + 1) + " to place " + (at + 1) + more
          + (why != null ? " (" + why + ")" : "") + apart + "; "
          + (group != null ? group : "the list") + " is now "
          + string.Join(", ", mates.Select(r => Name(r.Pin, r.Key)).ToArray())
          + (stillApart > 0 ? " (" + stillApart + (group != null
            ? " other favorites (other biomes, or not shown here) kept their places)"
            : " favorites not shown here kept their places)") : "")
          + "; written to TargetPortal's favorites.");
      }
    }

    #endregion

    #region names

    /// <summary>
    /// A click on a favourite's name on the map, passed on to TargetPortal's
    /// own click handler on the entry's icon.
    /// </summary>
    internal static void NameClicked(Row row, PointerEventData e)
    {
      try
      {
        // Rows that are dead, or have no icon handler, are ignored, as is everything while the
        // setting is off.
        if (!FavoriteNameClick.Active || row == null || row.Dead || row.Clicked == null) return;
        NameClicks++;
        if (Want(s_clickLogs, 30))
          Note(ref s_clickLogs, 30, e.button + " click on the name " + Name(row.Pin, row.Key)
            + ": passed to TargetPortal's click on its icon"
            + (e.button == PointerEventData.InputButton.Left && !Teleporting
              ? " (the map wasn't opened from a portal, so a left click does nothing, as on"
                + " the icon)" : "") + ".");
        // The same event goes to the icon, so the button (left or right) reaches TargetPortal's
        // handler unchanged.
        ExecuteEvents.Execute(row.Clicked.gameObject, e, ExecuteEvents.pointerClickHandler);
      }
      catch (Exception ex) { Error("clicking a name", ex); }
    }

    #endregion

    #region look

    /// <summary>Marks the favourites' pins for repainting, and unmarks those that aren't any more.</summary>
    internal static void ApplyLook()
    {
      try
      {
        Dictionary<Minimap.PinData, ZDO> pins = Pins;
        Minimap map = Minimap.instance;
        // Without pins or a map nothing can be marked, so the marks are dropped.
        if (pins == null || map == null) { s_marked.Clear(); Marked = 0; return; }
        bool on = FavoritePins.Active;
        // With the setting off and nothing marked, there is nothing to undo.
        if (!on && s_marked.Count == 0) { Marked = 0; return; }
        HashSet<string> favorites = on ? Favorites(Stored()) : new HashSet<string>();
        int marked = 0, unmarked = 0;
        foreach (KeyValuePair<Minimap.PinData, ZDO> entry in pins)
        {
          Minimap.PinData pin = entry.Key;
          if (pin == null || entry.Value == null) continue;
          bool wanted = on && favorites.Contains(Key(entry.Value));
          // Only pins whose state changes are redrawn, both when they start being favourites and
          // when they stop.
          if (wanted && s_marked.Add(pin)) { Redraw(map, pin); marked++; }
          else if (!wanted && s_marked.Remove(pin)) { Redraw(map, pin); unmarked++; }
        }
        // Pins that have left TargetPortal's active set are forgotten.
        s_marked.RemoveWhere(p => !pins.ContainsKey(p));
        Marked = s_marked.Count;
        if (marked + unmarked > 0 && Want(s_logs, 60))
          Note(ref s_logs, 60, "favorite portal pins: " + (marked > 0 ? marked
            + " drawn in " + Hex(FavoritePins.Paint) + " at size "
            + Num(FavoritePins.Scale) : "") + (marked > 0 && unmarked > 0 ? ", " : "")
            + (unmarked > 0 ? unmarked + " back to TargetPortal's own picture" : "")
            + " (" + Marked + " highlighted now, of " + pins.Count
            + " portal pins; names keep the game's own colour).");
      }
      catch (Exception e) { Error("marking the pins", e); }
    }

    /// <summary>Has the map rebuild a pin's marker at its next pin update.</summary>
    private static void Redraw(Minimap map, Minimap.PinData pin)
    {
      // The pin's marker is destroyed only if it has one; the flag then makes the game's next pin
      // update rebuild it.
      if (pin.m_uiElement != null && DestroyMarker != null) DestroyMarker.Invoke(map, new object[] { pin });
      if (PinUpdate != null) PinUpdate(map) = true;
    }

    /// <summary>The favourite pins' colour or size changed: the painted pictures are made again.</summary>
    internal static void LookChanged()
    {
      try
      {
        // Old pictures may still be on pin images, so they are retired instead of destroyed at
        // once.
        foreach (Sprite sprite in s_painted.Values)
          if (sprite != null) s_retired.Add(sprite);
        s_painted.Clear();
        s_paintFailed = false;
        // A pin update is requested so that AfterPinPass can put the new pictures on.
        if (Minimap.instance != null && PinUpdate != null) PinUpdate(Minimap.instance) = true;
        bool biomesView = s_grouped && s_viewBuilt == BiomeGroups.ListView.Biomes;
        // The Biomes view paints the entries' icons too, so the list is built again with the new
        // picture.
        if (biomesView) s_fillWaiting = true;
        if ((FavoritePins.Active || biomesView) && Want(s_logs, 60))
          Note(ref s_logs, 60, "favorite portal pins: now " + Hex(FavoritePins.Paint) + " at size "
            + Num(FavoritePins.Scale) + " (" + Marked + " highlighted), put on at the map's next"
            + " pin update" + (biomesView ? "; the list (Biomes view) is made again for its icons" : "")
            + ".");
      }
      catch (Exception e) { Error("changing the pins' look", e); }
    }

    #endregion

    #region the favourite pins' picture

    /// <summary>After the map's pin update: the marked pins get the painted picture and their size.</summary>
    private static void AfterPinPass(Minimap __instance)
    {
      // Runs after the game's UpdatePins, once PatchPins has hooked it.
      if (__instance == null) return;
      try
      {
        // Retired pictures go on every pass, also while no pin is painted, so they don't pile up.
        if (s_retired.Count > 0)
        {
          // Each retired sprite is destroyed together with its texture, which Painted created.
          foreach (Sprite sprite in s_retired)
          {
            if (sprite == null) continue;
            Texture2D texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (texture != null) UnityEngine.Object.Destroy(texture);
          }
          s_retired.Clear();
        }
        // Nothing to paint while the setting is off or no pin is marked.
        if (!FavoritePins.Active || s_marked.Count == 0) return;
        // The game's pin size for the current map mode, times the favourite scale. For example, a
        // size of 32 and a scale of 1.5 give 48.
        float size = (__instance.m_mode == Minimap.MapMode.Large ? __instance.m_pinSizeLarge
          : __instance.m_pinSizeSmall) * FavoritePins.Scale;
        int painted = 0, sized = 0;
        string first = null;
        foreach (Minimap.PinData pin in s_marked)
        {
          if (pin == null || pin.m_uiElement == null) continue;
          Image image = pin.m_iconElement;
          if (image != null)
          {
            Sprite sprite = Painted(pin.m_icon);
            // Comparing references avoids Unity's equality and sets the sprite only when it
            // differs.
            if (sprite != null && (object)image.sprite != sprite)
            {
              image.sprite = sprite;
              painted++;
              if (first == null) first = Name(pin, "?");
            }
          }
          Rect r = pin.m_uiElement.rect;
          // Resized only when off by more than 0.01, so an unchanged pin isn't touched every pass.
          if (Mathf.Abs(r.width - size) > 0.01f || Mathf.Abs(r.height - size) > 0.01f)
          {
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            sized++;
          }
        }
        Repainted += painted;
        if (painted + sized > 0 && Want(s_paintLogs, 12))
          Note(ref s_paintLogs, 12, "favorite portal pins on the "
            + (__instance.m_mode == Minimap.MapMode.Large ? "big map" : "small map") + ": "
            + painted + " given the " + Hex(FavoritePins.Paint) + " picture"
            + (first != null ? " (" + first + (painted > 1 ? " and others" : "") + ")" : "")
            + ", " + sized + " sized to " + Num(size) + " (the game draws portal pins in"
            + " TargetPortal's picture at " + Num(size / FavoritePins.Scale) + ").");
      }
      catch (Exception e) { Error("drawing the favorite pins", e); }
    }

    /// <summary>The picture with the paint over it, made once.</summary>
    private static Sprite Painted(Sprite source)
    {
      if (source == null) return null;
      Sprite done;
      // Cached results include null for a failure, so an unreadable picture is tried once.
      if (s_painted.TryGetValue(source, out done)) return done;
      Sprite made = null;
      try
      {
        Texture2D read = source.texture;
        // GetPixels needs a readable texture; otherwise only the size part of the feature works.
        if (read == null || !read.isReadable)
        {
          if (!s_paintFailed)
          {
            s_paintFailed = true;
            TuneupsPlugin.Log?.LogWarning("Portal favorites: TargetPortal's portal picture can't be read ("
              + (read == null ? "no texture" : "its texture isn't readable")
              + "): favorite pins keep TargetPortal's colours; Favorite pin size still works.");
          }
        }
        else
        {
          // Only the sprite's own rectangle is read, since its texture may hold other pictures
          // too. The new texture is exactly that size.
          Rect r = source.textureRect;
          int x = Mathf.RoundToInt(r.x), y = Mathf.RoundToInt(r.y);
          int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
          Color[] pixels = Recolour(read.GetPixels(x, y, w, h), FavoritePins.Paint);
          bool mips = read.mipmapCount > 1;
          Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, mips)
          {
            name = "Tuneups favorite " + source.name,
          };
          texture.filterMode = read.filterMode;
          texture.wrapMode = TextureWrapMode.Clamp;
          texture.SetPixels(pixels);
          texture.Apply(mips, true);
          // Sprite.Create wants the pivot as a fraction of the size. For example, a pivot of
          // (16,16) in a 32 by 32 sprite becomes (0.5, 0.5).
          Vector2 pivot = source.rect.width > 0f && source.rect.height > 0f
            ? new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height)
            : Vector2.zero;
          made = Sprite.Create(texture, new Rect(0f, 0f, w, h), pivot, source.pixelsPerUnit);
          made.name = texture.name;
          if (Want(s_paintLogs, 12))
            Note(ref s_paintLogs, 12, "favorite portal pins: TargetPortal's portal picture '"
              + source.name + "' (" + w + "x" + h + ") recoloured to "
              + Hex(FavoritePins.Paint) + ", light and shade kept.");
        }
      }
      catch (Exception e) { made = null; Error("recolouring the portal picture", e); }
      // The result is cached even when it is null.
      s_painted[source] = made;
      return made;
    }

    /// <summary>
    /// The picture's pixels with the colour laid over by the colour's alpha,
    /// light and shade kept relative to the picture's brightest part.
    /// Transparent texels stay as they are.
    /// </summary>
    internal static Color[] Recolour(Color[] pixels, Color colour)
    {
      if (pixels == null) return null;
      Color[] result = new Color[pixels.Length];
      // The paint's alpha says how far each texel moves toward the new colour: 0 keeps the
      // picture, and 1 replaces its colour fully.
      float share = Mathf.Clamp01(colour.a);
      float hue, saturation, value;
      // The paint's hue, saturation and value, ignoring its alpha.
      Color.RGBToHSV(new Color(colour.r, colour.g, colour.b, 1f), out hue, out saturation, out value);
      float peak = Brightest(pixels);
      for (int i = 0; i < pixels.Length; i++)
      {
        Color c = pixels[i];
        // Fully transparent texels are copied unchanged.
        if (c.a <= 0f) { result[i] = c; continue; }
        float h, s, v;
        Color.RGBToHSV(new Color(c.r, c.g, c.b, 1f), out h, out s, out v);
        // The hue comes from the paint, saturation is the two multiplied, and value is the texel's
        // brightness relative to the peak times the paint's value. For example, with pure red
        // paint and a peak of 0.8, a grey texel at 0.4 becomes grey at 0.5, and a texel at 0.8
        // becomes full red brightness.
        Color o = Color.HSVToRGB(hue, Mathf.Clamp01(s * saturation),
          Mathf.Clamp01(v / peak) * value);
        // Alpha is kept, so the outline stays the same.
        result[i] = new Color(Mathf.Lerp(c.r, o.r, share), Mathf.Lerp(c.g, o.g, share),
          Mathf.Lerp(c.b, o.b, share), c.a);
      }
      return result;
    }

    /// <summary>The brightness of the picture's opaque texels at the top tenth, or 1 for none.</summary>
    internal static float Brightest(Color[] pixels)
    {
      List<float> brightness = new List<float>();
      // Only texels with alpha above 0.15 count, and brightness is the largest channel.
      foreach (Color c in pixels)
        if (c.a > 0.15f) brightness.Add(Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
      if (brightness.Count == 0) return 1f;
      brightness.Sort();
      // The value at 90% of the sorted list. For 10 texels that is index 9, the brightest; for 100
      // it is index 90.
      float peak = brightness[Mathf.Clamp((int)(brightness.Count * 0.9f),
        0, brightness.Count - 1)];
      // A peak of 0.02 or less is treated as 1, which keeps a dark picture from being divided up
      // to full brightness.
      return peak > 0.02f ? peak : 1f;
    }

    internal static string Hex(Color c)
    {
      // RRGGBB, with AA added only when alpha isn't full. For example, opaque red gives "FF0000",
      // and half-transparent red "FF000080".
      Color32 k = c;
      string text = k.r.ToString("X2", CultureInfo.InvariantCulture)
        + k.g.ToString("X2", CultureInfo.InvariantCulture)
        + k.b.ToString("X2", CultureInfo.InvariantCulture);
      return k.a == 255 ? text : text + k.a.ToString("X2", CultureInfo.InvariantCulture);
    }

    private static string Num(float f)
    {
      // At most two decimals, with a dot in every culture. For example, 12.6 stays "12.6" and 14.0
      // becomes "14".
      return f.ToString("0.##", CultureInfo.InvariantCulture);
    }

    #endregion

    #region the game's pin update and mouse wheel

    /// <param name="why">Why not, when not.</param>
    internal static bool PatchPins(out string why)
    {
      // Hooks UpdatePins for AfterPinPass, once.
      return PatchOnce(ref s_pinsPatched, typeof(Minimap), "UpdatePins", nameof(AfterPinPass),
        "the game's pin update", out why);
    }

    /// <param name="why">Why not, when not.</param>
    internal static bool PatchWheel(out string why)
    {
      // Hooks the game's wheel read for AfterWheel, once.
      return PatchOnce(ref s_wheelPatched, typeof(ZInput), "GetMouseScrollWheel", nameof(AfterWheel),
        "the game's mouse wheel", out why);
    }

    private static bool PatchOnce(ref bool done, Type type, string method, string ours, string what,
      out string why)
    {
      why = null;
      // Already patched counts as success. A failure leaves done false, so a later call tries
      // again.
      if (done) return true;
      try
      {
        MethodInfo m = AccessTools.Method(type, method, Type.EmptyTypes);
        if (m == null)
        {
          why = what + " isn't there (" + type.Name + "." + method + ")";
          return false;
        }
        TuneupsPlugin.Harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(
          typeof(PortalFavorites), ours)) { priority = Priority.Last });
        done = true;
        return true;
      }
      catch (Exception e)
      {
        why = "couldn't hook into " + what + " (" + e.Message + ")";
        return false;
      }
    }

    #endregion

    #region group by biome

    /// <summary>The portals by biome, biomes in order and each biome's portals by name.</summary>
    internal static List<KeyValuePair<Heightmap.Biome, List<Portal>>> Sections(IEnumerable<Portal> portals)
    {
      // Groups by biome; each biome's list then goes in BiomeOrder order and is sorted by ByName.
      Dictionary<Heightmap.Biome, List<Portal>> byBiome = new Dictionary<Heightmap.Biome, List<Portal>>();
      foreach (Portal p in portals)
      {
        List<Portal> same;
        if (!byBiome.TryGetValue(p.Biome, out same))
          byBiome[p.Biome] = same = new List<Portal>();
        same.Add(p);
      }
      List<KeyValuePair<Heightmap.Biome, List<Portal>>> sections = byBiome.ToList();
      sections.Sort((a, b) =>
      {
        // Biomes missing from BiomeOrder share a rank after all listed ones and are ordered by
        // enum value.
        int k = Rank(a.Key).CompareTo(Rank(b.Key));
        return k == 0 ? ((int)a.Key).CompareTo((int)b.Key) : k;
      });
      foreach (KeyValuePair<Heightmap.Biome, List<Portal>> section in sections)
        section.Value.Sort(ByName);
      return sections;
    }

    private static int Rank(Heightmap.Biome b)
    {
      // Unlisted biomes rank at BiomeOrder.Length, after every listed one.
      int at = Array.IndexOf(BiomeOrder, b);
      return at < 0 ? BiomeOrder.Length : at;
    }

    /// <summary>Named portals first, by name, then by position.</summary>
    internal static int ByName(Portal a, Portal b)
    {
      string x = a.Name ?? "";
      string y = b.Name ?? "";
      // A portal with a name always comes before one without. Then comes case-insensitive order,
      // ordinal order, x and z, so the order is fixed even for equal names.
      if ((x.Length == 0) != (y.Length == 0)) return x.Length != 0 ? -1 : 1;
      int c = string.Compare(x, y, StringComparison.InvariantCultureIgnoreCase);
      if (c == 0) c = string.CompareOrdinal(x, y);
      if (c == 0) c = a.Pos.x.CompareTo(b.Pos.x);
      if (c == 0) c = a.Pos.z.CompareTo(b.Pos.z);
      return c;
    }

    /// <summary>
    /// Which rows show when only some fit: one slot each goes to the "more
    /// above" and "more below" lines while there are rows there.
    /// </summary>
    internal static void Window(int total, int fit, ref int offset, out int first, out int count,
      out int above, out int below)
    {
      // The window is at least 3 slots. When all rows fit, offset goes back to 0 and no "more"
      // line is needed.
      fit = Math.Max(3, fit);
      if (total <= fit)
      {
        offset = 0;
        first = 0;
        count = Math.Max(0, total);
        above = 0;
        below = 0;
        return;
      }
      // The offset is clamped so that the last page is still full. For example, 20 rows with 8
      // slots allow an offset of at most 13.
      offset = Math.Max(0, Math.Min(offset, total - (fit - 1)));
      first = offset;
      // Once scrolled, one slot goes to the "more above" line.
      int room = fit - (offset > 0 ? 1 : 0);
      if (offset + room >= total)
      {
        count = total - offset;
        below = 0;
      }
      else
      {
        // When rows remain after the window, one more slot goes to the "more below" line. For
        // example, 20 rows, 8 slots and offset 5 show 6 rows, with 5 above and 9 below; offset 0
        // shows 7 with 13 below.
        count = room - 1;
        below = total - offset - count;
      }
      above = offset;
    }

    internal static string BiomeToken(Heightmap.Biome b)
    {
      // For example, BlackForest gives "$biome_blackforest".
      return "$biome_" + b.ToString().ToLowerInvariant();
    }

    private static string BiomeName(Heightmap.Biome b)
    {
      return Localized(BiomeToken(b), b.ToString());
    }

    private static string Localized(string token, string fallback)
    {
      try
      {
        string text = Localization.instance != null ? Localization.instance.Localize(token) : null;
        // Falls back to the enum name when there is no localization, the token comes back
        // unchanged, or the text starts with "[".
        return string.IsNullOrEmpty(text) || text == token || text.StartsWith("[") ? fallback : text;
      }
      catch { return fallback; }
    }

    internal static Heightmap.Biome BiomeAt(Vector3 pos)
    {
      Heightmap.Biome biome;
      // Keyed by the exact position.
      if (s_biomes.TryGetValue(pos, out biome)) return biome;
      WorldGenerator generator = WorldGenerator.instance;
      // Without a world generator the biome is None; Group refuses to run then.
      if (generator == null) return Heightmap.Biome.None;
      biome = generator.GetBiome(pos);
      if (s_biomes.Count > 4096) s_biomes.Clear();
      s_biomes[pos] = biome;
      return biome;
    }

    /// <summary>The map's key hint that TargetPortal copies for its rows, or null.</summary>
    private static GameObject Template()
    {
      Minimap map = Minimap.instance;
      // The hint is under the large map's root at HintPath; null when either is missing.
      Transform hint = map != null && map.m_largeRoot != null
        ? map.m_largeRoot.transform.Find(HintPath) : null;
      return hint != null ? hint.gameObject : null;
    }

    private static void Group(GameObject list, Dictionary<Minimap.PinData, ZDO> pins,
      HashSet<string> favorites, List<Transform> fresh)
    {
      // Earlier grouping state is reset before building, so a failure leaves nothing half-built
      // behind.
      s_rows.Clear();
      s_header = null;
      s_moreBelow = null;
      s_moreAbove = null;
      s_grouped = false;
      s_paged = false;
      if (list == null) return;
      try
      {
        if (WorldGenerator.instance == null)
        {
          Ungroup();
          GroupFailed("the world's biomes aren't known on this game (no WorldGenerator)");
          return;
        }
        GameObject template = Template();
        if (template == null)
        {
          Ungroup();
          GroupFailed("the map's key hint that TargetPortal copies for its rows (" + HintPath
            + ") isn't there");
          return;
        }
        // The view is read once, so the text, the header and s_viewBuilt all match.
        BiomeGroups.ListView view = BiomeGroups.CurrentView;
        string text = view == BiomeGroups.ListView.Biomes
          ? GroupBiomes(template, list, pins, favorites, fresh)
          : GroupFavorites(template, list, pins, fresh);
        // Sibling order doesn't decide where these lines show. Page places the header first, then
        // "more above", the rows, "more below" and the friend line.
        s_header = MakeHeader(template, list, view);
        s_header.SetAsFirstSibling();
        s_moreAbove = MakeMore(template, list, -1);
        s_moreAbove.SetAsFirstSibling();
        s_moreBelow = MakeMore(template, list, 1);
        s_moreBelow.SetAsLastSibling();
        s_grouped = true;
        s_viewBuilt = view;
        s_lastFailure = null;
        // Measures the new rows, then shows the first window.
        Fit(list.transform as RectTransform, true);
        Page();
        // Logged only when the grouping's text differs from the last one.
        if (text != s_lastGroup && Want(s_groupLogs, 40))
          Note(ref s_groupLogs, 40, text + "; " + s_rows.Count + " rows"
            + (s_paged ? ", " + s_fit + " fit, the rest scroll with the mouse wheel over the list"
              : ", all shown") + ".");
        s_lastGroup = text;
      }
      catch (Exception e)
      {
        Error("grouping the list by biome", e);
        try { Ungroup(); } catch { }
      }
    }

    private static string GroupFavorites(GameObject template, GameObject list,
      Dictionary<Minimap.PinData, ZDO> pins, List<Transform> fresh)
    {
      // known keeps TargetPortal's order, which is the saved order, and the section lists index
      // into it. So each biome's favourites stay in saved order under their heading.
      List<Transform> known = new List<Transform>();
      List<Heightmap.Biome> biomes = new List<Heightmap.Biome>();
      List<Transform> loose = new List<Transform>();
      Sort(fresh, pins, known, biomes, loose, false);
      // The grouped rows start where the first new entry sat, so children before the rebuilt
      // entries stay ahead of them.
      int start = fresh.Count > 0 ? fresh[0].GetSiblingIndex() : list.transform.childCount;
      List<string> parts = new List<string>();
      foreach (KeyValuePair<Heightmap.Biome, List<int>> section in FavoriteSections(biomes))
      {
        string name = BiomeName(section.Key);
        s_rows.Add(MakeHeading(template, list, name));
        foreach (int i in section.Value) s_rows.Add(known[i]);
        parts.Add(name + " " + section.Value.Count);
      }
      // Entries without a known portal come last, without a heading.
      s_rows.AddRange(loose);
      for (int i = 0; i < s_rows.Count; i++) s_rows[i].SetSiblingIndex(start + i);
      s_favs = known.Count;
      s_others = 0;
      s_headings = parts.Count;
      if (known.Count == 0) return "Favorites view: no favorites shown";
      return "Favorites view: " + string.Join(", ", parts.ToArray()) + " (" + known.Count
        + " favorites under " + parts.Count + " biome headings, each biome in your saved order"
        + (loose.Count > 0 ? ", " + loose.Count + " whose portal isn't known last" : "") + ")";
    }

    private static string GroupBiomes(GameObject template, GameObject list,
      Dictionary<Minimap.PinData, ZDO> pins, HashSet<string> favorites, List<Transform> fresh)
    {
      List<Transform> known = new List<Transform>();
      List<Heightmap.Biome> biomes = new List<Heightmap.Biome>();
      List<Transform> loose = new List<Transform>();
      // The Biomes view paints the favourites' icons, so they stand out among the other portals.
      int painted = Sort(fresh, pins, known, biomes, loose, true);
      List<Portal> others = new List<Portal>();
      if (pins != null)
        foreach (KeyValuePair<Minimap.PinData, ZDO> pin in pins)
        {
          if (pin.Key == null || pin.Value == null) continue;
          string key = Key(pin.Value);
          // Favourites are already among the entries; only the other portals get extra rows.
          if (favorites.Contains(key)) continue;
          Vector3 pos = pin.Value.GetPosition();
          others.Add(new Portal
          {
            Name = pin.Key.m_name ?? "",
            Key = key,
            Pos = pos,
            Biome = BiomeAt(pos),
            Pin = pin.Key,
          });
        }
      Dictionary<Heightmap.Biome, List<int>> favoriteSections =
        FavoriteSections(biomes).ToDictionary(kv => kv.Key, kv => kv.Value);
      Dictionary<Heightmap.Biome, List<Portal>> otherSections =
        Sections(others).ToDictionary(kv => kv.Key, kv => kv.Value);
      int start = fresh.Count > 0 ? fresh[0].GetSiblingIndex() : list.transform.childCount;
      List<string> parts = new List<string>();
      // The union of biomes with favourites or other portals, each biome once, in heading order.
      foreach (Heightmap.Biome biome in InOrder(favoriteSections.Keys.Concat(otherSections.Keys)))
      {
        string name = BiomeName(biome);
        s_rows.Add(MakeHeading(template, list, name));
        int favs = 0, rest = 0;
        List<int> rows;
        if (favoriteSections.TryGetValue(biome, out rows))
          foreach (int i in rows) { s_rows.Add(known[i]); favs++; }
        List<Portal> portals;
        if (otherSections.TryGetValue(biome, out portals))
          foreach (Portal p in portals) { s_rows.Add(MakeRow(template, list, p)); rest++; }
        parts.Add(name + " " + (favs + rest) + (favs > 0
          ? " (" + favs + (favs == 1 ? " favorite" : " favorites") + ")" : ""));
      }
      s_rows.AddRange(loose);
      for (int i = 0; i < s_rows.Count; i++) s_rows[i].SetSiblingIndex(start + i);
      s_favs = known.Count;
      s_others = others.Count;
      s_headings = parts.Count;
      return "Biomes view: " + (parts.Count == 0 ? "no portals" : string.Join(", ", parts.ToArray()))
        + " (" + (known.Count + others.Count) + " portals, " + known.Count + " of them favorites,"
        + " under " + parts.Count + " biome headings; each biome's favorites first in your saved"
        + " order" + (painted > 0 ? ", their icons in " + Hex(FavoritePins.Paint) : "")
        + ", then the others by name)";
    }

    /// <summary>
    /// Splits the new rows into those with a known portal (with their biome) and
    /// the rest; when asked, the known ones' icons get the painted picture.
    /// Returns how many icons were painted.
    /// </summary>
    private static int Sort(List<Transform> fresh, Dictionary<Minimap.PinData, ZDO> pins,
      List<Transform> known, List<Heightmap.Biome> biomes, List<Transform> loose, bool mark)
    {
      int painted = 0;
      foreach (Transform child in fresh)
      {
        Row row = child.GetComponent<Row>();
        ZDO zdo = null;
        // Entries without a Row, a pin or a portal in the active pins go to loose.
        if (row == null || row.Pin == null || pins == null || !pins.TryGetValue(row.Pin, out zdo)
          || zdo == null)
        {
          loose.Add(child);
          continue;
        }
        Heightmap.Biome biome = BiomeAt(zdo.GetPosition());
        // Row.Group holds the biome, so Mates keeps drags within one biome.
        row.Group = (int)biome;
        known.Add(child);
        biomes.Add(biome);
        if (mark && row.Clicked != null)
        {
          Image image = row.Clicked.GetComponent<Image>();
          Sprite sprite = Painted(row.Pin.m_icon);
          if (image != null && sprite != null)
          {
            image.sprite = sprite;
            painted++;
          }
        }
      }
      return painted;
    }

    private static List<Heightmap.Biome> InOrder(IEnumerable<Heightmap.Biome> biomes)
    {
      // Duplicates are removed, then the same rank order as Sections is used.
      List<Heightmap.Biome> list = biomes.Distinct().ToList();
      list.Sort((a, b) =>
      {
        int k = Rank(a).CompareTo(Rank(b));
        return k == 0 ? ((int)a).CompareTo((int)b) : k;
      });
      return list;
    }

    /// <summary>The indices of the favourites by biome, biomes in order, each in the saved order.</summary>
    internal static List<KeyValuePair<Heightmap.Biome, List<int>>> FavoriteSections(IList<Heightmap.Biome> biomes)
    {
      // Indices are added in input order, so each biome keeps the saved order of its favourites.
      Dictionary<Heightmap.Biome, List<int>> byBiome = new Dictionary<Heightmap.Biome, List<int>>();
      for (int i = 0; i < biomes.Count; i++)
      {
        List<int> same;
        if (!byBiome.TryGetValue(biomes[i], out same))
          byBiome[biomes[i]] = same = new List<int>();
        same.Add(i);
      }
      List<KeyValuePair<Heightmap.Biome, List<int>>> sections = byBiome.ToList();
      sections.Sort((a, b) =>
      {
        int k = Rank(a.Key).CompareTo(Rank(b.Key));
        return k == 0 ? ((int)a.Key).CompareTo((int)b.Key) : k;
      });
      return sections;
    }

    private static void GroupFailed(string why)
    {
      // Each new reason is logged, up to the same 40-entry budget as grouping notes; repeats of
      // the last reason are quiet.
      if (why != s_lastFailure && s_groupLogs++ < 40)
        TuneupsPlugin.Log?.LogWarning("Portal favorites: can't group the list by biome: " + why
          + "; the list is as TargetPortal makes it.");
      s_lastFailure = why;
    }

    /// <summary>
    /// Clears all grouped state, and restores the list's rectangle and its vertical layout group as
    /// Fit first found them.
    /// </summary>
    private static void Ungroup()
    {
      s_rows.Clear();
      s_header = null;
      s_moreBelow = null;
      s_moreAbove = null;
      s_grouped = s_paged = false;
      s_offset = 0;
      s_fit = 0;
      s_lastGroup = null;
      if (s_sized != null)
      {
        s_sized.pivot = s_origPivot;
        s_sized.localScale = s_origScale;
        s_sized.sizeDelta = s_origSize;
        s_sized.anchoredPosition = s_origPos;
        if (s_layout != null) s_layout.enabled = s_origLayout;
      }
      s_sized = null;
      s_layout = null;
    }

    internal static void Grid(float height, float rowHeight, int columns, int rows,
      out int perColumn, out int cols)
    {
      // Rows per column is the height divided by the row height, with MinPerColumn as the floor.
      // For example, 600 and 24 give 25.
      perColumn = Math.Max(MinPerColumn, (int)Math.Floor(height / Math.Max(1f, rowHeight)));
      int most = Math.Max(1, Math.Min(MostColumns, columns));
      // Just enough columns for all rows, capped by the setting and MostColumns. For example, 60
      // rows at 25 per column need 3.
      cols = Math.Max(1, Math.Min(most, (Math.Max(1, rows) + perColumn - 1) / perColumn));
    }

    internal static Vector2 SlotPosition(int slot, int perColumn, float columnWidth, float rowHeight)
    {
      // Columns run left to right, and rows go down from the top. For example, slot 27 with 25 per
      // column, width 200 and height 24 is at (200, -48).
      return new Vector2(slot / Math.Max(1, perColumn) * columnWidth,
        -(slot % Math.Max(1, perColumn)) * rowHeight);
    }

    internal static float SlotAt(Vector2 at, int perColumn, int cols, float columnWidth, float rowHeight)
    {
      // The inverse of SlotPosition, clamped to the grid. For example, (250, -50) gives column 1
      // and row 2.08, so slot 27.08.
      int column = Math.Max(0, Math.Min(Math.Max(1, cols) - 1,
        (int)Math.Floor(at.x / Math.Max(1f, columnWidth))));
      float row = Math.Max(0f, Math.Min(perColumn, -at.y / Math.Max(1f, rowHeight)));
      return column * perColumn + row;
    }

    /// <summary>Sizes and places the grouped list in columns around the middle of the map.</summary>
    private static void Fit(RectTransform list, bool measure)
    {
      if (list == null) return;
      // The original layout is saved once per list object, so a later Fit doesn't save the already
      // changed one.
      if (s_sized != list)
      {
        s_sized = list;
        s_origSize = list.sizeDelta;
        s_origPos = list.anchoredPosition;
        s_origPivot = list.pivot;
        s_origScale = list.localScale;
        s_layout = list.GetComponent<VerticalLayoutGroup>();
        s_origLayout = s_layout != null && s_layout.enabled;
      }
      // An inactive list can't be measured; the last measurements are kept and Tick measures again
      // later.
      if (!list.gameObject.activeInHierarchy)
      {
        s_needFit = true;
        measure = false;
      }
      if (measure)
      {
        s_needFit = false;
        // A real entry is the sample for row height; a heading is used only when there is no
        // entry.
        Transform sample = s_rows.FirstOrDefault(t => t != null && t.GetComponent<Row>() != null);
        if ((object)sample == null) sample = s_rows.FirstOrDefault(t => t != null);
        s_rowHeight = RowHeight(sample);
        float widest = Width(s_header);
        foreach (Transform row in s_rows) widest = Math.Max(widest, Width(row));
        // The widest row plus the gap, kept between 120 and 320.
        s_measuredWidth = Mathf.Clamp(widest + ColumnGap, 120f, 320f);
      }
      // The friend reserve is added here, so Reserve can widen columns without measuring again.
      s_colWidth = s_measuredWidth + s_friendReserve;
      RectTransform parent = list.parent as RectTransform;
      float scale = BiomeGroups.TextScale;
      // If the parent's height can't be read, 880 is used.
      float height = parent != null && parent.rect.height > 1f ? parent.rect.height : 880f;
      // top and bottom are distances from the parent's middle. For example, a height of 1000 with
      // a share of 0.8 gives 400 up and 400 down.
      float top = height * BiomeGroups.HeightShare / 2f;
      float bottom = -top;
      // The header and the friend line take slots too.
      int rows = s_rows.Count + 1 + (FriendLineShown ? 1 : 0);
      // The grid is worked out once to know the list's width, the span is cleared of map parts for
      // that width, and then the grid is worked out again for the smaller span. Heights are
      // divided by scale because the list itself is scaled.
      Grid((top - bottom) / scale, s_rowHeight, BiomeGroups.Columns, rows, out s_perCol, out s_cols);
      string clear = KeepClear(parent, list, s_cols * s_colWidth * scale, ref top, ref bottom);
      Grid((top - bottom) / scale, s_rowHeight, BiomeGroups.Columns, rows, out s_perCol, out s_cols);
      // Positions are set by Page, so the vertical layout group would fight them and is turned
      // off.
      if (s_layout != null) s_layout.enabled = false;
      list.pivot = new Vector2(0f, 1f);
      list.localScale = new Vector3(scale, scale, 1f);
      list.sizeDelta = new Vector2(s_cols * s_colWidth, (top - bottom) / scale);
      // Turns "top above the middle" into a position from the list's own anchor. For example, with
      // the anchor at the top (1), top 400 and height 1000 give -100.
      list.anchoredPosition = new Vector2(s_origPos.x, top - (list.anchorMin.y - 0.5f) * height);
      string layout = rows + " rows: " + s_cols + (s_cols == 1 ? " column" : " columns") + " of "
        + s_perCol + " (at most " + BiomeGroups.Columns + "), row " + Num(s_rowHeight)
        + " high, columns " + Num(s_colWidth) + " wide"
        + (s_friendReserve > 0f ? " (" + Num(s_friendReserve) + " of it for friend markers)" : "")
        + (FriendLineShown ? ", a line for friends under the list" : "")
        + ", text " + Num(scale * 100f) + "%; from " + Num(top) + " above to " + Num(-bottom)
        + " below the middle of the map (" + Num(BiomeGroups.HeightShare * 100f) + "% of its "
        + Num(height) + " height); " + clear;
      if (!s_needFit && layout != s_lastLayout && Want(s_layoutLogs, 40))
        Note(ref s_layoutLogs, 40, "list layout: " + layout + ".");
      s_lastLayout = layout;
    }

    internal static void Relayout()
    {
      if (!s_grouped) return;
      try
      {
        // Uses the last measurements; only the columns and the window change.
        Fit(List != null ? List.transform as RectTransform : null, false);
        Page();
      }
      catch (Exception e) { Error("placing the list again", e); }
    }

    /// <summary>
    /// Moves the list's top or bottom off the map's own buttons and hints
    /// beside it, unless that would halve it.
    /// </summary>
    private static string KeepClear(RectTransform parent, RectTransform list, float width,
      ref float top, ref float bottom)
    {
      Minimap map = Minimap.instance;
      // Without the map or the parent, nothing is cleared.
      if (map == null || parent == null) return "the map's own parts not looked at";
      List<Graphic> graphics = new List<Graphic>();
      foreach (string name in new[] { "m_selectedIcon0", "m_selectedIcon1", "m_selectedIcon2",
        "m_selectedIcon3", "m_selectedIcon4", "m_selectedIconDeath", "m_selectedIconBoss",
        "m_selectedIconPing", "m_publicPosition", "m_sharedMapHint", "m_biomeNameLarge" })
      {
        object value = null;
        try { value = AccessTools.Field(typeof(Minimap), name)?.GetValue(map); }
        catch { }
        Component component = value as Component;
        GameObject go = (object)component != null ? component.gameObject : value as GameObject;
        if (go != null) graphics.AddRange(go.GetComponentsInChildren<Graphic>(false));
      }
      Transform hints = map.m_largeRoot != null ? map.m_largeRoot.transform.Find("KeyHints") : null;
      if (hints != null) graphics.AddRange(hints.GetComponentsInChildren<Graphic>(false));
      Rect area = parent.rect;
      // top and bottom are measured from the middle of the parent, as Fit places the list.
      float middleY = area.center.y;
      // The list's horizontal span inside the parent; map parts outside it are ignored.
      float left = area.xMin + list.anchorMin.x * area.width + s_origPos.x;
      float right = left + width;
      float newTop = top, newBottom = bottom;
      List<string> found = new List<string>();
      foreach (Graphic g in graphics)
      {
        if (g == null || !g.isActiveAndEnabled || g.transform.IsChildOf(list)) continue;
        Rect r = RectIn(parent, g.rectTransform);
        // Parts with no size, parts taller than half the area, and parts beside the list are
        // skipped.
        if (r.width <= 0f || r.height <= 0f || r.height > area.height * 0.5f
          || r.xMax < left || r.xMin > right) continue;
        float low = r.yMin - middleY;
        float high = r.yMax - middleY;
        // Parts already outside the list's vertical span are ignored.
        if (high <= bottom || low >= top) continue;
        // A part centred below the middle raises the bottom; any other part lowers the top. Both
        // keep ClearGap away.
        if (low + high < 0f) newBottom = Math.Max(newBottom, high + ClearGap);
        else newTop = Math.Min(newTop, low - ClearGap);
        found.Add(g.name + " (" + Num(low) + " to " + Num(high) + ")");
      }
      if (found.Count == 0) return "none of the map's own buttons or hints on that side";
      // If less than half of the height would be left, nothing moves and the list overlaps those
      // parts instead.
      if (newTop - newBottom < (top - bottom) * 0.5f)
        return "the map's own " + string.Join(", ", found.ToArray())
          + " left as they are (keeping clear of them would halve the list)";
      top = newTop;
      bottom = newBottom;
      return "kept clear of the map's own " + string.Join(", ", found.ToArray());
    }

    private static Rect RectIn(RectTransform parent, RectTransform rt)
    {
      Vector3[] corners = new Vector3[4];
      rt.GetWorldCorners(corners);
      // Corners 0 and 2 are the bottom left and the top right, turned into the parent's space.
      Vector3 a = parent.InverseTransformPoint(corners[0]);
      Vector3 b = parent.InverseTransformPoint(corners[2]);
      return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x),
        Math.Max(a.y, b.y));
    }

    private static float RowHeight(Transform row)
    {
      float height = 0f;
      RectTransform rt = row as RectTransform;
      if (rt != null)
      {
        // The layout is rebuilt first, so the preferred height is current.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        height = LayoutUtility.GetPreferredHeight(rt);
        if (height <= 1f) height = rt.rect.height;
      }
      // Heights of 1 or less, or 200 and more, give 24.
      return height > 1f && height < 200f ? height : 24f;
    }

    private static float Width(Transform row)
    {
      RectTransform rt = row as RectTransform;
      // Inactive rows count as zero width.
      if (rt == null || !rt.gameObject.activeInHierarchy) return 0f;
      LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
      return LayoutUtility.GetPreferredWidth(rt);
    }

    /// <summary>Shows the rows that fit at the current scroll position, in their slots.</summary>
    internal static void Page()
    {
      s_paged = false;
      // Nothing to page while ungrouped or when the list is gone; s_paged is false then, so the
      // wheel zooms the map again.
      if ((List != null ? List.transform as RectTransform : null) == null || !s_grouped) return;
      s_rows.RemoveAll(t => t == null);
      // Sorted by sibling index, which is the order a drag changes.
      s_rows.Sort((a, b) => a.GetSiblingIndex().CompareTo(b.GetSiblingIndex()));
      s_fit = s_perCol * s_cols - (s_header != null ? 1 : 0) - (FriendLineShown ? 1 : 0);
      int first, count, above, below;
      Window(s_rows.Count, s_fit, ref s_offset, out first, out count, out above, out below);
      int slot = 0;
      if (s_header != null) Place(s_header, slot++);
      if (ShowMore(s_moreAbove, above, "above")) Place(s_moreAbove, slot++);
      for (int i = 0; i < s_rows.Count; i++)
      {
        // Rows outside the window are set inactive, which also takes away their markers at the
        // next friend refresh.
        bool show = i >= first && i < first + count;
        if (s_rows[i].gameObject.activeSelf != show) s_rows[i].gameObject.SetActive(show);
        if (!show) continue;
        Place(s_rows[i], slot);
        Row row = s_rows[i].GetComponent<Row>();
        // The slot is stored on the row, where DragTo and Reserve read it.
        if (row != null) row.Slot = slot;
        slot++;
      }
      if (ShowMore(s_moreBelow, below, "below")) Place(s_moreBelow, slot++);
      if (FriendLineShown) Place(s_friendLine, slot++);
      // The wheel is taken over only while something is hidden above or below.
      s_paged = above > 0 || below > 0;
    }

    private static void Place(Transform t, int slot)
    {
      RectTransform rt = t as RectTransform;
      if (rt == null) return;
      // Top-left anchor and pivot, so SlotPosition's offsets are taken from the list's top left.
      rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
      rt.pivot = new Vector2(0f, 1f);
      rt.anchoredPosition = SlotPosition(slot, s_perCol, s_colWidth, s_rowHeight);
      rt.sizeDelta = new Vector2(s_colWidth - ColumnGap, s_rowHeight);
    }

    private static bool ShowMore(Transform line, int count, string where)
    {
      if (line == null) return false;
      bool show = count > 0;
      if (line.gameObject.activeSelf != show) line.gameObject.SetActive(show);
      // For example, "7 more below (scroll)".
      TMP_Text text = show ? line.Find("Label")?.GetComponent<TMP_Text>() : null;
      if (text != null) text.text = count + " more " + where + " (scroll)";
      return show;
    }

    internal static void Scroll(int rows, string how)
    {
      // No scrolling during a drag, since that would move rows under the pointer. Window clamps
      // the upper end.
      if (!s_grouped || (object)Row.Dragging != null) return;
      int before = s_offset;
      s_offset = Math.Max(0, s_offset + rows);
      Page();
      // Markers move with the rows, so friends are refreshed at once.
      if (s_offset != before) s_friendsDue = 0f;
      if (s_offset != before && Want(s_scrollLogs, 10))
        Note(ref s_scrollLogs, 10, "the list moved " + (s_offset > before ? "down" : "up")
          + " to row " + (s_offset + 1) + " of " + s_rows.Count + " (" + how + ").");
    }

    /// <summary>The wheel over a list that scrolls moves the list instead of zooming the map.</summary>
    private static void AfterWheel(ref float __result)
    {
      // A zero wheel value, or a list that doesn't page, is left to the map.
      if (__result == 0f || !s_paged) return;
      try
      {
        if (!OverList()) return;
        // Scrolls only once per frame, however often the wheel is read.
        if (Time.frameCount != s_wheelFrame)
        {
          s_wheelFrame = Time.frameCount;
          Scroll(__result > 0f ? -WheelStep : WheelStep,
            "mouse wheel over the list; the map didn't zoom");
        }
        // The map's own read sees 0, so it doesn't zoom while the pointer is over the list.
        __result = 0f;
      }
      catch (Exception e)
      {
        // After an error the list stops taking the wheel, and the map zooms again.
        s_paged = false;
        Error("scrolling the list", e);
      }
    }

    private static bool OverList()
    {
      Minimap map = Minimap.instance;
      // Only the large map, and only once the "more" lines exist, which is after grouping.
      if (map == null || map.m_mode != Minimap.MapMode.Large
        || (s_moreAbove == null && s_moreBelow == null)) return false;
      RectTransform list = List != null ? List.transform as RectTransform : null;
      if (list == null || !list.gameObject.activeInHierarchy) return false;
      Canvas canvas = list.GetComponentInParent<Canvas>();
      // Screen-space overlay canvases need no camera; other render modes use the root canvas's
      // camera.
      Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
        ? canvas.rootCanvas.worldCamera : null;
      return RectTransformUtility.RectangleContainsScreenPoint(list, ZInput.pointerPosition, camera);
    }

    /// <summary>A row for a portal that isn't a favourite, with TargetPortal's click on its icon.</summary>
    private static Transform MakeRow(GameObject template, GameObject list, Portal p)
    {
      // A copy of the key hint, as TargetPortal does. The label goes last, so the name follows the
      // icon.
      GameObject row = UnityEngine.Object.Instantiate(template, list.transform);
      row.name = "Tuneups portal";
      HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
      if (layout != null) layout.childAlignment = TextAnchor.MiddleLeft;
      Transform label = row.transform.Find("Label");
      label.SetAsLastSibling();
      label.GetComponent<TMP_Text>().text = p.Name;
      label.GetComponent<RectTransform>().pivot = new Vector2(0f, 0.5f);
      Image icon = row.transform.Find("keyboard_hint").GetComponent<Image>();
      icon.sprite = p.Pin.m_icon;
      // The icon gets TargetPortal's own click handler with this pin, so clicks on it act as on a
      // favourite's icon.
      Component clicked = icon.gameObject.AddComponent(ClickedType);
      s_clickedPin.SetValue(clicked, p.Pin);
      SetUp(row.transform, clicked, p.Pin, p.Key, true);
      return row.transform;
    }

    private static Transform MakeHeading(GameObject template, GameObject list, string text)
    {
      GameObject heading = UnityEngine.Object.Instantiate(template, list.transform);
      heading.name = "Tuneups heading";
      heading.AddComponent<Heading>();
      HorizontalLayoutGroup layout = heading.GetComponent<HorizontalLayoutGroup>();
      if (layout != null) layout.childAlignment = TextAnchor.MiddleLeft;
      Transform label = heading.transform.Find("Label");
      // Only the label is left visible.
      foreach (Transform child in heading.transform)
        if (child != label) child.gameObject.SetActive(false);
      label.SetAsLastSibling();
      TMP_Text tmp = label.GetComponent<TMP_Text>();
      tmp.text = text;
      tmp.fontStyle = tmp.fontStyle | FontStyles.Bold;
      // The heading text takes raycasts, so a press there doesn't reach what is behind the list.
      tmp.raycastTarget = true;
      label.GetComponent<RectTransform>().pivot = new Vector2(0f, 0.5f);
      return heading.transform;
    }

    private static Transform MakeMore(GameObject template, GameObject list, int direction)
    {
      Transform line = MakeHeading(template, list, "");
      line.name = "Tuneups more";
      TMP_Text text = line.Find("Label").GetComponent<TMP_Text>();
      // Italic instead of bold, so it doesn't look like a biome heading.
      text.fontStyle = (text.fontStyle & ~FontStyles.Bold) | FontStyles.Italic;
      line.gameObject.AddComponent<More>().Direction = direction;
      line.gameObject.SetActive(false);
      return line;
    }

    private static Transform MakeHeader(GameObject template, GameObject list, BiomeGroups.ListView view)
    {
      Transform header = MakeHeading(template, list, HeaderText(view));
      header.name = "Tuneups view";
      TMP_Text text = header.Find("Label").GetComponent<TMP_Text>();
      // Rich text is needed for HeaderText's tags.
      text.richText = true;
      text.fontStyle = text.fontStyle & ~FontStyles.Bold;
      header.gameObject.AddComponent<ViewSwitch>();
      return header;
    }

    internal static string HeaderText(BiomeGroups.ListView view)
    {
      // The current view is bold, and the other is at half alpha (hex 80).
      return view != BiomeGroups.ListView.Biomes
        ? "<b>Favorites</b>  |  <alpha=#80>Biomes</alpha>"
        : "<alpha=#80>Favorites</alpha>  |  <b>Biomes</b>";
    }

    #endregion

    #region right clicks on the map

    private static void BeforeRightClick(Minimap __instance)
    {
      s_right = false;
      // Works only while logging is wanted, on the large map, and with a feature on; s_right tells
      // the postfix whether this ran.
      if (!AnyOn || !s_found || !Want(s_rightLogs, 40) || __instance == null
        || __instance.m_mode != Minimap.MapMode.Large) return;
      try
      {
        Dictionary<Minimap.PinData, ZDO> pins = Pins;
        if (pins == null || pins.Count == 0 || Player.m_localPlayer == null) return;
        s_rightBefore = Stored();
        s_rightPin = null;
        s_rightDistance = float.MaxValue;
        if (ScreenToWorld != null)
        {
          Vector3 at = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
          // Finds the pin nearest the click within the game's remove radius, scaled by zoom and
          // doubled.
          s_rightReach = __instance.m_removeRadius * __instance.LargeZoom * 2f;
          foreach (Minimap.PinData pin in pins.Keys)
          {
            if (pin == null) continue;
            float d = Utils.DistanceXZ(at, pin.m_pos);
            if (d < s_rightReach && d < s_rightDistance)
            {
              s_rightDistance = d;
              s_rightPin = pin;
            }
          }
        }
        s_right = true;
      }
      catch (Exception e) { Error("before a right-click", e); }
    }

    private static void AfterRightClick()
    {
      // Runs only when the prefix prepared a comparison.
      if (!s_right) return;
      s_right = false;
      try
      {
        string now = Stored();
        string near = s_rightPin != null
          ? "near " + Name(s_rightPin, "?") + " (" + s_rightDistance.ToString("0", CultureInfo.InvariantCulture)
            + " m from the click, TargetPortal reaches "
            + s_rightReach.ToString("0", CultureInfo.InvariantCulture) + " m)"
          : "with no portal pin within TargetPortal's reach";
        // A change is logged with what was added or removed. An unchanged click near a portal is
        // logged as well, to show the click didn't reach TargetPortal.
        if (now != s_rightBefore)
          Note(ref s_rightLogs, 40, "right-click on the map " + near
            + ": TargetPortal's favorites changed (" + Change(s_rightBefore, now) + "; "
            + Count(now) + " stored now).");
        else if (s_rightPin != null)
          Note(ref s_rightLogs, 40, "right-click on the map " + near
            + ", but TargetPortal's favorites didn't change"
            + (s_oneMap ? "; One Map To Rule Them All also takes right-clicks on the map and may"
              + " have had this one" : "") + ".");
      }
      catch (Exception e) { Error("after a right-click", e); }
    }

    #endregion

    #region types

    internal sealed class FriendAt
    {
      public string Friend;
      public string Key;
      public string Portal;
      /// <summary>
      /// One of OnRow, ScrollUp, ScrollDown or NotAFavorite.
      /// </summary>
      public string Where;
      public float Distance;
      public bool Far;
      public bool Inside;
    }

    /// <summary>
    /// The text of a row's marker: Short always, Long on hover. Far is true when every friend in it
    /// is far.
    /// </summary>
    internal sealed class TagText
    {
      public bool Far;
      public string Short = "";
      public string Long = "";
      public readonly List<FriendAt> Friends = new List<FriendAt>();
    }

    /// <summary>
    /// All holds every placed friend. Each friend is also either in one of the Tags (keyed by
    /// portal) or on the Line.
    /// </summary>
    internal sealed class FriendPlan
    {
      public bool LineFar;
      public readonly List<FriendAt> All = new List<FriendAt>();
      public readonly Dictionary<string, TagText> Tags = new Dictionary<string, TagText>();
      public readonly List<FriendAt> Line = new List<FriendAt>();
      public string LineShort = "";
      public string LineLong = "";
    }

    internal sealed class FriendTag : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
      IPointerClickHandler
    {
      /// <summary>
      /// The row whose name this marker follows; null for the friend line's marker.
      /// </summary>
      internal Row Row;
      internal TMP_Text Text;
      internal Image Icon;
      internal float IconSize;
      internal bool Hover;
      internal bool Far;
      /// <summary>What always shows: the friends' names.</summary>
      internal string Short = "";
      /// <summary>What shows under the mouse: the names, and where each is.</summary>
      internal string Long = "";

      internal void Set(string shortText, string longText, bool far)
      {
        Short = shortText ?? "";
        // Without a long text, hover shows the short one.
        Long = string.IsNullOrEmpty(longText) ? Short : longText;
        Far = far;
        Color colour = FriendMarkers.Paint;
        // Far markers fade both the icon and the names.
        if (far) colour.a *= FarAlpha;
        if (Text != null)
        {
          string shown = Hover ? Long : Short;
          if (Text.text != shown) Text.text = shown;
          if (Text.color != colour) Text.color = colour;
        }
        if (Icon != null && Icon.color != colour) Icon.color = colour;
      }

      /// <summary>How wide the marker is: the icon, the space after it, and the text.</summary>
      internal float Width()
      {
        // Measures Short, which is what sits in the column when the pointer isn't over it.
        return IconSize + (Text != null ? Text.GetPreferredValues(Short).x : 0f);
      }

      public void OnPointerEnter(PointerEventData e)
      {
        Hover = true;
        Show();
        if (Want(s_hoverLogs, 5))
          FriendNote(ref s_hoverLogs, 5, "hover on a marker: '" + Long + "'.");
      }

      public void OnPointerExit(PointerEventData e)
      {
        Hover = false;
        Show();
      }

      /// <summary>
      /// A marker hidden while hovered would otherwise keep its long text when shown again.
      /// </summary>
      private void OnDisable()
      {
        if (!Hover) return;
        Hover = false;
        Show();
      }

      private void Show()
      {
        if (Text != null) Text.text = Hover ? Long : Short;
      }

      public void OnPointerClick(PointerEventData e)
      {
        // A left click on a row's marker acts as a click on that portal's name. The line's marker
        // has no row and ignores clicks.
        if (e.button == PointerEventData.InputButton.Left && Row != null)
          NameClicked(Row, e);
      }
    }

    /// <summary>The list's top line: a left click switches the view.</summary>
    internal sealed class ViewSwitch : MonoBehaviour, IPointerClickHandler
    {
      public void OnPointerClick(PointerEventData e)
      {
        // Only left clicks switch the view.
        if (e.button != PointerEventData.InputButton.Left) return;
        try { BiomeGroups.Switch("a click on the list's top line"); }
        catch (Exception ex) { Error("switching the view", ex); }
      }
    }

    internal sealed class Heading : MonoBehaviour
    {
      /// <summary>
      /// Set by AfterFill on headings from before a rebuild, so they aren't used again.
      /// </summary>
      internal bool Dead;
    }

    /// <summary>A "more above" or "more below" line: a left click scrolls by almost a page.</summary>
    internal sealed class More : MonoBehaviour, IPointerClickHandler
    {
      internal int Direction;

      public void OnPointerClick(PointerEventData e)
      {
        if (e.button != PointerEventData.InputButton.Left) return;
        // Scrolls by a page less two rows, at least one. For example, with 10 slots, 8 rows.
        try { Scroll(Direction * Math.Max(1, s_fit - 2), "a click on the line"); }
        catch (Exception ex) { Error("clicking a more line", ex); }
      }
    }

    internal sealed class Row : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler,
      IDragHandler, IEndDragHandler
    {
      /// <summary>One drag at a time, shared by all lists.</summary>
      internal static Row Dragging;
      internal string Key;
      internal Minimap.PinData Pin;
      internal Component Clicked;
      internal Graphic Label;
      internal bool LabelWasTarget;
      internal bool Dead;
      internal bool InDrag;
      internal bool Extra;
      internal bool Outside;
      internal int Slot;
      internal NameClick NameClick;
      internal int From;
      internal float LastMove;
      /// <summary>
      /// The biome as an int, set by Sort in the grouped views; -1 otherwise.
      /// </summary>
      internal int Group = -1;
      internal readonly List<PressGuard> Guards = new List<PressGuard>();
      internal float Alpha = 1f;

      public void OnInitializePotentialDrag(PointerEventData e)
      {
        // Clearing pointerDrag refuses the drag, so right drags and extra rows never start one.
        if (!FavoriteReorder.Active || Dead || Extra || e.button != PointerEventData.InputButton.Left)
          e.pointerDrag = null;
      }

      public void OnBeginDrag(PointerEventData e)
      {
        if (!FavoriteReorder.Active || Dead || Extra || e.button != PointerEventData.InputButton.Left)
          return;
        // A drag still running on another row is ended first: saved if it is still live, cancelled
        // if not.
        if ((object)Dragging != null && Dragging != this)
        {
          Row other = Dragging;
          Stop(other, other != null && other.isActiveAndEnabled && other.InDrag,
            "a new drag started before it ended");
        }
        // Stop clears Dragging; if something set it again meanwhile, this drag doesn't start.
        if ((object)Dragging != null) return;
        try { Begin(this, e); }
        catch (Exception ex)
        {
          InDrag = false;
          Dragging = null;
          Error("starting a drag", ex);
        }
      }

      public void OnDrag(PointerEventData e)
      {
        if (!InDrag) return;
        try { DragTo(this, e); }
        catch (Exception ex) { Error("dragging", ex); }
      }

      public void OnEndDrag(PointerEventData e)
      {
        if (!InDrag) return;
        try { Stop(this, true, null); }
        catch (Exception ex)
        {
          InDrag = false;
          Dragging = null;
          Error("ending a drag", ex);
        }
      }

      private void OnDisable()
      {
        // A row disabled mid-drag cancels the drag. Dead tells whether a rebuild caused it.
        if (InDrag)
          Stop(this, false, Dead ? "TargetPortal rebuilt its list"
            : "the list was hidden or the setting turned off");
      }

      private void OnDestroy()
      {
        // A row destroyed mid-drag cancels it, which rebuilds the list.
        if (InDrag) Stop(this, false, "the list was cleared");
      }
    }

    /// <summary>Takes a press, so it doesn't reach the map behind the list.</summary>
    internal sealed class PressGuard : MonoBehaviour, IPointerDownHandler
    {
      /// <summary>
      /// The empty handler takes the press. The event system sends it to the closest handler up the
      /// hierarchy, so a map input handler above the list never gets it.
      /// </summary>
      public void OnPointerDown(PointerEventData e) { }
    }

    /// <summary>
    /// On the entry's name. It passes any click to NameClicked, which checks the setting and the
    /// row.
    /// </summary>
    internal sealed class NameClick : MonoBehaviour, IPointerClickHandler
    {
      internal Row Row;

      public void OnPointerClick(PointerEventData e)
      {
        NameClicked(Row, e);
      }
    }

    internal struct FriendSpot
    {
      public string Name;
      public Vector3 Pos;
    }

    internal struct Portal
    {
      public string Name;
      public string Key;
      public Vector3 Pos;
      public Heightmap.Biome Biome;
      public Minimap.PinData Pin;
    }

    internal struct PortalSpot
    {
      public string Key;
      public string Name;
      public Vector3 Pos;
    }

    /// <summary>
    /// Shown takes priority when several rows share a key; Above and Below pick the scroll
    /// direction named on the line.
    /// </summary>
    internal enum RowState
    {
      Shown = 0,
      Above = 1,
      Below = 2,
    }

    #endregion
  }
}
