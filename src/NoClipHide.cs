/*
 * Hides the player from the game's own detection while noclip is on, using Harmony patches that
 * are installed the first time hiding begins. Apply turns the feature on or off from the settings.
 * Begin and End bracket one noclip session, and Forget drops the state when the character itself
 * is gone. Begin turns on ghost mode, makes creatures drop the player as a target and sets Hiding,
 * which every patch method reads. The patches flip IsEnemy results and filter friend lists. Around
 * spawner, egg, sleep, bird and fish checks, they swap the game's static player list for a copy
 * without the player and put it back afterward. Turning the feature off removes each recorded
 * patch, so the next session patches again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
	// While noclip is on, the game's own checks for nearby players, enemies and friends leave you out.
	internal static class NoClipHide
	{
		/// <summary>
		/// Set while the setting is on; Begin refuses to hide without it.
		/// </summary>
		private static bool s_allowed;
		/// <summary>
		/// Becomes true on the first Apply call, so an initial "off" is still logged once.
		/// </summary>
		private static bool s_applied;
		/// <summary>
		/// Stops EnsurePatched from patching twice; Unpatch clears it so a later session patches
		/// again.
		/// </summary>
		private static bool s_triedPatch;
		/// <summary>
		/// True only when GhostOn itself turned ghost mode on, so GhostOff never turns off ghost
		/// mode that was set by anything else.
		/// </summary>
		private static bool s_ghostByUs;
		/// <summary>
		/// The player being hidden; the patches compare against it by reference.
		/// </summary>
		private static Player s_hidden;
		private static Harmony s_harmony;
		/// <summary>
		/// A ref to the game's static player list, so Swap and Restore can replace the list object
		/// itself.
		/// </summary>
		private static AccessTools.FieldRef<List<Player>> s_players;
		/// <summary>
		/// The game's real list, held while the static field points at s_without.
		/// </summary>
		private static List<Player> s_gameList;
		/// <summary>
		/// Nesting count of swaps: a check that runs inside another check only raises it, and only
		/// the outermost Restore puts the list back.
		/// </summary>
		private static int s_depth;
		private static FieldInfo s_ghostField;
		private static FieldInfo s_targetField;
		private static FieldInfo s_eventDataField;
		/// <summary>
		/// Delegate to the instance method IsInsideRandomEventArea; the RandEventSystem is passed
		/// as the first argument.
		/// </summary>
		private static Func<RandEventSystem, RandomEvent, Vector3, bool> s_inside;
		/// <summary>
		/// Caps for log lines; the count keeps rising but nothing more is written past the cap.
		/// </summary>
		private static int s_logs;
		private static int s_errors;
		private static int s_eventLogs;

		internal static bool Hiding { get; private set; }
		internal static string Status()
		{
			if (!s_allowed) return State;
			if (Hiding) return "on, you are undetectable now (" + Swaps + " checks for a player nearby left you out, creatures didn't count you as an enemy " + Dropped + " times)";
			return State + (s_patched.Count > 0 ? " (the game's checks are set up: " + string.Join(", ", s_covered.ToArray()) + ")" : "");
		}
		internal static void Apply(bool on)
		{
			try
			{
				// Read before s_applied is set, so it is true only on the very first call.
				bool first = !s_applied;
				s_applied = true;
				if (on)
				{
					// Turning the feature on twice does nothing.
					if (s_allowed) return;
					s_allowed = true;
					State = "on: works while noclip is on";
					FileLog.Setup(TuneupsPlugin.Log, "noclip makes you undetectable on: while noclip is on, creatures, spawners, eggs and raids don't notice you (the game's checks are changed the first time noclip turns on).");
					// If noclip is already active, hiding starts at once rather than at the next
					// noclip toggle.
					Player now = NoClip.Who;
					if (now != null)
					{
						// Log lines are capped so that toggling often doesn't flood the log; the hiding
						// begins whatever the cap.
						string begun = Begin(now);
						if (s_logs++ < 60) FileLog.Setup(TuneupsPlugin.Log, "noclip makes you undetectable turned on while noclip is on: " + begun + ".");
					}
				}
				else
				{
					bool wasOn = s_allowed;
					s_allowed = false;
					// End runs before Unpatch so ghost mode is restored and this session's counts
					// are reported; the empty string lets the log skip the ": " part.
					string before = Hiding ? End("noclip makes you undetectable was turned off in the settings") : "";
					Unpatch();
					State = "off: turned off in the settings";
					// Logs only on a real change from on to off, or on the first call.
					if (wasOn || first)
					{
						FileLog.Setup(TuneupsPlugin.Log, "noclip makes you undetectable off (turned off in the settings)" + (before.Length > 0 ? ": " + before : "") + "; noclip is as before: creatures your game runs ignore you as with fly, spawners, eggs and raids notice you.");
					}
				}
			}
			catch (Exception e)
			{
				TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable: " + e.Message + "; noclip is as before.");
				// Each cleanup step has its own try, so a failing End doesn't stop the patches
				// being removed.
				try { if (Hiding) End("an error"); } catch { }
				try { Unpatch(); } catch { }
				s_allowed = false;
				State = "off: an error (" + e.Message + ")";
			}
		}
		internal static string Begin(Player p)
		{
			// With the setting off, it only returns a description and changes nothing.
			if (!s_allowed) return "noclip makes you undetectable is off: creatures your game runs ignore you as with fly; spawners, eggs and raids notice you";
			if (Hiding) return "already undetectable";
			try
			{
				// Patches are installed lazily, the first time hiding begins.
				EnsurePatched();
				s_hidden = p;
				Hiding = true;
				// Counters are reset so End reports this session only.
				Swaps = Dropped = Unfriended = Merged = 0;
				List<string> parts = new List<string> { GhostOn(p) };
				int decoys = ForgetMe(p);
				if (decoys > 0) parts.Add(decoys + " creatures that were after you forgot you");
				if (s_covered.Count > 0) parts.Add("left out of: " + string.Join(", ", s_covered.ToArray()));
				if (s_missing.Count > 0) parts.Add("not in this game, so not covered: " + string.Join(", ", s_missing.ToArray()));
				// Asks the game to rebuild its random event data; with Hiding now true,
				// AfterRefreshEvents leaves the player out.
				RefreshEvents();
				return "undetectable: " + string.Join("; ", parts.ToArray());
			}
			catch (Exception e)
			{
				if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable: " + e.Message + "; this time noclip is as before.");
				// Undoes ghost mode and clears Hiding if Begin got partway.
				try { End("an error"); } catch { }
				return "not undetectable (an error: " + e.Message + ")";
			}
		}
		internal static string End(string why)
		{
			// Returns an empty string when not hiding, which callers test with Length.
			if (!Hiding) return "";
			Player was = s_hidden;
			// Hiding is cleared before RefreshEvents, so the rebuild counts the player again.
			Hiding = false;
			s_hidden = null;
			List<string> parts = new List<string> { GhostOff(was) };
			RefreshEvents();
			parts.Add(Swaps + " checks for a player nearby left you out, creatures didn't count you as an enemy " + Dropped + " times"
				+ (Unfriended > 0 ? " or as a friend " + Unfriended + " times" : "")
				+ (Merged > 0 ? ", players that came or went during a check: " + Merged : ""));
			return "noticed again (" + why + "): " + string.Join("; ", parts.ToArray());
		}
		internal static string Forget(string why)
		{
			// Unlike End, it leaves the Player object alone and only clears the flags.
			if (!Hiding) return "";
			Hiding = false;
			s_hidden = null;
			bool was = s_ghostByUs;
			s_ghostByUs = false;
			RefreshEvents();
			return "undetectable ended with it" + (was ? " (ghost mode went with your character)" : "");
		}
		private static bool GhostFlag(Player p)
		{
			// Any failure of the reflected read counts as ghost mode off.
			try { return p != null && s_ghostField != null && (bool)s_ghostField.GetValue(p); }
			catch { return false; }
		}
		private static string GhostOn(Player p)
		{
			s_ghostByUs = false;
			// s_ghostField is null when the field is missing, static or not a bool (see TryPatch).
			if (s_ghostField == null) return "ghost mode not used (the game's ghost mode isn't the one this was made for)";
			// Ghost mode set by something else: s_ghostByUs stays false, so GhostOff leaves it on.
			if (GhostFlag(p)) return "ghost mode was already on (left on)";
			p.SetGhostMode(true);
			s_ghostByUs = true;
			bool zen = false, devcommands = false;
			try
			{
				// These plugin lookups only change the returned text.
				zen = Chainloader.PluginInfos.ContainsKey("ZenDragon.Zen.ModLib");
				devcommands = Chainloader.PluginInfos.ContainsKey("server_devcommands");
			}
			catch { }
			return "ghost mode on (the game's own, as the ghost command does"
				+ (zen ? "; Zen.ModLib tells other players' games that have it, so their creatures don't see or hear you either" : "; other players' creatures don't know it")
				+ (devcommands ? "; Server Devcommands' own ghost options count it" : "") + ")";
		}
		private static string GhostOff(Player p)
		{
			if (!s_ghostByUs) return "ghost mode left as it was";
			s_ghostByUs = false;
			if (p == null) return "ghost mode went with your character";
			// If ghost mode was turned off meanwhile, it is left off and not toggled.
			if (!GhostFlag(p)) return "ghost mode was turned off meanwhile (left off)";
			p.SetGhostMode(false);
			return "ghost mode off again (noclip had turned it on)";
		}
		// Creatures already after you drop you as their target.
		private static int ForgetMe(Player p)
		{
			// Writes null straight into the monster's target field; only MonsterAI targeting
			// exactly this player is counted, and other players are skipped.
			if (s_targetField == null) return 0;
			int n = 0;
			foreach (Character c in Character.GetAllCharacters())
			{
				if (c == null || c is Player) continue;
				if (c.GetBaseAI() is MonsterAI m && m.GetTargetCreature() == p) { s_targetField.SetValue(m, null); n++; }
			}
			return n;
		}
		private static void RefreshEvents()
		{
			// Failures are ignored; the refresh is only a hint to the game.
			try { RandEventSystem.SetRandomEventsNeedsRefresh(); } catch { }
		}
		private static void EnsurePatched()
		{
			// Patching is tried once per session, even if it covered nothing.
			if (s_triedPatch) return;
			s_triedPatch = true;
			TryPatch(TuneupsPlugin.Harmony);
			TuneupsPlugin.Log?.LogInfo("noclip makes you undetectable: the game's checks are set up (" + s_patched.Count + " patches): " + string.Join(", ", s_covered.ToArray()) + (s_missing.Count > 0 ? "; not in this game, so not covered: " + string.Join(", ", s_missing.ToArray()) : "") + ".");
		}
		internal static void TryPatch(Harmony h)
		{
			// A non-empty s_patched means the patches are already in place; nothing is resolved
			// again.
			if (s_patched.Count > 0) return;
			s_harmony = h;
			s_covered.Clear();
			s_missing.Clear();
			s_ghostField = AccessTools.Field(typeof(Player), "m_ghostMode");
			// Each reflected member is dropped unless its shape matches, so code that uses it is
			// skipped instead of failing on a wrong type.
			if (s_ghostField != null && (s_ghostField.IsStatic || s_ghostField.FieldType != typeof(bool))) s_ghostField = null;
			s_targetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
			if (s_targetField != null && (s_targetField.IsStatic || s_targetField.FieldType != typeof(Character))) s_targetField = null;
			FieldInfo fPlayers = AccessTools.Field(typeof(Player), "s_players");
			// StaticFieldRefAccess yields a ref that Swap and Restore can assign to.
			try { s_players = fPlayers != null && fPlayers.IsStatic && fPlayers.FieldType == typeof(List<Player>) ? AccessTools.StaticFieldRefAccess<List<Player>>(fPlayers) : null; }
			catch { s_players = null; }
			s_eventDataField = AccessTools.Field(typeof(RandEventSystem), "s_playerEventDatas");
			if (s_eventDataField != null && (!s_eventDataField.IsStatic || s_eventDataField.FieldType != typeof(List<RandEventSystem.PlayerEventData>))) s_eventDataField = null;
			MethodInfo mInside = AccessTools.Method(typeof(RandEventSystem), "IsInsideRandomEventArea", new[] { typeof(RandomEvent), typeof(Vector3) });
			try { s_inside = mInside != null && !mInside.IsStatic && mInside.ReturnType == typeof(bool) ? AccessTools.MethodDelegate<Func<RandEventSystem, RandomEvent, Vector3, bool>>(mInside) : null; }
			catch { s_inside = null; }
			// The IsEnemy postfix runs last so it sees other mods' results; the friend prefixes
			// run first so others see the filtered list.
			Patch(h, AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }), "AfterIsEnemy", false, "creatures taking you as an enemy");
			Patch(h, AccessTools.DeclaredMethod(typeof(BaseAI), "HaveFriendInRange", new[] { typeof(List<Character>), typeof(float) }), "BeforeFriends", true, "creatures taking you for a friend to heal or shield");
			// A null label keeps the shared "friend" entry from being listed twice.
			Patch(h, AccessTools.DeclaredMethod(typeof(BaseAI), "HaveHurtFriendInRange", new[] { typeof(List<Character>), typeof(float) }), "BeforeFriends", true, null);
			// Every list-swapping check needs the ref to the player list.
			if (s_players != null)
			{
				Check(h, typeof(CreatureSpawner), "UpdateSpawner", Type.EmptyTypes, "creature spawners");
				Check(h, typeof(SpawnArea), "UpdateSpawn", Type.EmptyTypes, "spawn areas");
				Check(h, typeof(SpawnSystem), "UpdateSpawning", Type.EmptyTypes, "the world's spawns round players");
				Check(h, typeof(EggHatch), "CheckSpawn", Type.EmptyTypes, "eggs hatching");
				Check(h, typeof(MonsterAI), "UpdateSleep", new[] { typeof(float) }, "sleeping creatures waking");
				Check(h, typeof(BaseAI), "FindEnemy", Type.EmptyTypes, "creatures hunting the nearest player");
				Check(h, typeof(RandomFlyingBird), "DangerNearby", new[] { typeof(Vector3) }, "birds");
				Check(h, typeof(Fish), "CustomFixedUpdate", new[] { typeof(float) }, "fish");
			}
			else s_missing.Add("the game's list of players (spawners, eggs, sleeping creatures, birds, fish)");
			if (s_eventDataField != null) Patch(h, AccessTools.Method(typeof(RandEventSystem), "RefreshPlayerEventData", Type.EmptyTypes), "AfterRefreshEvents", false, "where random events start (when you host)");
			else s_missing.Add("where random events start");
			if (s_inside != null) Patch(h, AccessTools.Method(typeof(RandEventSystem), "IsAnyPlayerInEventArea", new[] { typeof(RandomEvent) }), "BeforeAnyPlayerInEventArea", true, "who is in a random event (when you host)");
			else s_missing.Add("who is in a random event");
		}
		private static void Patch(Harmony h, MethodBase original, string ours, bool prefix, string what)
		{
			// Each failed patch is recorded under its label, or under our method's name when there
			// is no label.
			if (original == null) { s_missing.Add(what ?? ours); return; }
			try
			{
				MethodInfo m = AccessTools.Method(typeof(NoClipHide), ours);
				HarmonyMethod hm = new HarmonyMethod(m) { priority = prefix ? Priority.First : Priority.Last };
				h.Patch(original, prefix ? hm : null, prefix ? null : hm);
				// Stored with our own method, so Unpatch removes only our patch and leaves other
				// mods' patches alone.
				s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(original, m));
				if (what != null) s_covered.Add(what);
			}
			catch (Exception e) { s_missing.Add((what ?? original.Name) + " (" + e.Message + ")"); }
		}
		private static void Check(Harmony h, Type type, string name, Type[] args, string what)
		{
			MethodInfo m = AccessTools.DeclaredMethod(type, name, args);
			if (m == null) { s_missing.Add(what); return; }
			try
			{
				MethodInfo pre = AccessTools.Method(typeof(NoClipHide), "BeforeCheck");
				MethodInfo post = AccessTools.Method(typeof(NoClipHide), "AfterCheck");
				// The fifth argument makes AfterCheck a finalizer, so the list is restored even
				// when the check throws.
				h.Patch(m, new HarmonyMethod(pre) { priority = Priority.First }, null, null,
					new HarmonyMethod(post) { priority = Priority.Last });
				s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(m, pre));
				s_patched.Add(new KeyValuePair<MethodBase, MethodInfo>(m, post));
				s_covered.Add(what);
			}
			catch (Exception e) { s_missing.Add(what + " (" + e.Message + ")"); }
		}
		private static void Unpatch()
		{
			// Patches are removed in reverse order of adding; one failure doesn't stop the rest.
			for (int i = s_patched.Count - 1; i >= 0; i--)
			{
				try { s_harmony?.Unpatch(s_patched[i].Key, s_patched[i].Value); }
				catch (Exception e) { TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable: removing a patch failed: " + e.Message); }
			}
			s_patched.Clear();
			s_triedPatch = false;
		}
		// A creature deciding who its enemies are: you're not one while you're undetectable.
		internal static void AfterIsEnemy(Character a, Character b, ref bool __result)
		{
			// Only a true result about the hidden player is flipped; a character asked about
			// itself is left alone.
			if (!__result || !Hiding || b != s_hidden || a == b) return;
			__result = false;
			Dropped++;
		}
		// No friends either: creatures look at the list of friends as if you weren't on it.
		internal static void BeforeFriends(ref List<Character> characters)
		{
			if (!Hiding || characters == null || s_hidden == null) return;
			bool hasHidden = false;
			foreach (Character c in characters) if (c == s_hidden) { hasHidden = true; break; }
			if (!hasHidden) return;
			// The shared buffer is reused unless the given list is that same buffer (a nested
			// call), in which case a fresh list is used so the list being read isn't cleared.
			List<Character> without = characters == s_charactersWithout ? new List<Character>(characters.Count) : s_charactersWithout;
			List<Character> asGiven = characters;
			without.Clear();
			foreach (Character c in asGiven) if (c != s_hidden) without.Add(c);
			// The ref parameter is replaced, so the caller's own list is never changed.
			characters = without;
			Unfriended++;
		}
		// Left out of the game's list of players for the length of the check.
		internal static void BeforeCheck(out bool __state) { __state = Hiding && Swap(); }
		internal static Exception AfterCheck(bool __state, Exception __exception)
		{
			if (__state) Restore();
			// Returning the exception unchanged lets the game see it as thrown; null means there
			// was none.
			return __exception;
		}
		internal static bool Swap()
		{
			if (s_depth > 0)
			{
				s_depth++;
				return true;
			}
			// The casts to object make the comparison a pure reference test, bypassing Unity's
			// overloaded ==.
			if (s_players == null || (object)s_hidden == null) return false;
			try
			{
				List<Player> game = s_players();
				if (game == null) return false;
				s_without.Clear();
				bool found = false;
				foreach (Player p in game)
				{
					if ((object)p == (object)s_hidden) found = true;
					else s_without.Add(p);
				}
				// If the player isn't in the list, nothing is swapped and false keeps AfterCheck
				// from restoring.
				if (!found) return false;
				s_gameList = game;
				s_players() = s_without;
				s_depth = 1;
				Swaps++;
				return true;
			}
			catch (Exception e)
			{
				if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable: " + e.Message);
				return false;
			}
		}
		// The game's own list goes back; players that came or went during the check are carried over.
		internal static void Restore()
		{
			if (s_depth <= 0) return;
			// Inner calls only decrement; the outermost call restores.
			if (--s_depth > 0) return;
			List<Player> game = s_gameList;
			s_gameList = null;
			if (game == null) return;
			try
			{
				// Game code may have changed s_without, the list it saw. For example, the game
				// list is [A, me, B] and s_without is [A, B]; if C joined, s_without becomes [A,
				// B, C], and 3 ≠ 2 adds C to the game list. Players removed from s_without are
				// taken out, and the hidden player is always kept.
				if (s_without.Count != game.Count - 1 || !SameExceptHidden(game))
				{
					foreach (Player p in s_without) if (!game.Contains(p)) game.Add(p);
					for (int i = game.Count - 1; i >= 0; i--)
					{
						if ((object)game[i] != (object)s_hidden && !s_without.Contains(game[i])) game.RemoveAt(i);
					}
					if (Merged++ < 5) TuneupsPlugin.Log?.LogInfo("noclip makes you undetectable: a player came or went during a check; the game's list of players is kept up to date.");
				}
			}
			finally
			{
				// The finally block puts the real list back even if merging throws.
				s_players() = game;
			}
		}
		private static bool SameExceptHidden(List<Player> game)
		{
			// Also checks order: the two lists must match element by element once the hidden
			// player is skipped.
			int n = 0;
			foreach (Player p in game)
			{
				if ((object)p == (object)s_hidden) continue;
				if (n >= s_without.Count || (object)s_without[n] != (object)p) return false;
				n++;
			}
			return n == s_without.Count;
		}
		// Hosting: your own spot (first in the game's list) is left out of where random events can start.
		internal static void AfterRefreshEvents()
		{
			if (!Hiding || s_eventDataField == null) return;
			try
			{
				ZNet net = ZNet.instance;
				// Acts only on a non-dedicated server, where the host's own player is the first
				// entry.
				if (net == null || !net.IsServer() || net.IsDedicated()) return;
				List<RandEventSystem.PlayerEventData> datas = s_eventDataField.GetValue(null) as List<RandEventSystem.PlayerEventData>;
				if (datas == null || datas.Count == 0) return;
				Vector3 here = net.GetReferencePosition();
				// The first entry is treated as the host's when it lies within 0.01 units of the
				// reference position (squared distance under 0.0001).
				if ((datas[0].position - here).sqrMagnitude < 0.0001f)
				{
					datas.RemoveAt(0);
					if (s_eventLogs++ < 10) TuneupsPlugin.Log?.LogInfo("noclip: random events: your spot left out of where they can start (" + datas.Count + " other players' spots kept).");
				}
				else if (s_eventLogs++ < 10)
				{
					TuneupsPlugin.Log?.LogInfo("noclip: random events: your own spot wasn't first in the game's list (" + datas.Count + " spots); nothing left out.");
				}
			}
			catch (Exception e)
			{
				if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable (random events): " + e.Message);
			}
		}
		// Hosting: whether anyone is in a random event's area, asked of every player but you.
		internal static bool BeforeAnyPlayerInEventArea(RandEventSystem __instance, RandomEvent re, ref bool __result)
		{
			// Returning true lets the game's method run; returning false skips it and uses
			// __result.
			if (!Hiding || s_inside == null || ZNet.instance == null) return true;
			try
			{
				// With no hidden player this is ZDOID.None, and no character is skipped.
				ZDOID mine = s_hidden != null ? s_hidden.GetZDOID() : ZDOID.None;
				foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
				{
					if (zdo == null) continue;
					if (!mine.IsNone() && zdo.m_uid == mine) continue;
					if (s_inside(__instance, re, zdo.GetPosition()))
					{
						__result = true;
						return false;
					}
				}
				__result = false;
				return false;
			}
			catch (Exception e)
			{
				if (s_errors++ < 5) TuneupsPlugin.Log?.LogWarning("noclip makes you undetectable (random events): " + e.Message);
				return true;
			}
		}
		/// <summary>
		/// Short status text shown by Status.
		/// </summary>
		internal static string State = "not set up yet";
		/// <summary>
		/// Per-session counters, reset in Begin and reported by End and Status.
		/// </summary>
		internal static int Swaps, Dropped, Merged, Unfriended;
		/// <summary>
		/// Pairs of a patched game method and our method, as Unpatch needs them.
		/// </summary>
		private static readonly List<KeyValuePair<MethodBase, MethodInfo>> s_patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
		private static readonly List<string> s_covered = new List<string>();
		private static readonly List<string> s_missing = new List<string>();
		/// <summary>
		/// Reused buffers, so a check doesn't allocate a new list each time.
		/// </summary>
		private static readonly List<Player> s_without = new List<Player>();
		private static readonly List<Character> s_charactersWithout = new List<Character>();
	}
}
