using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tuneups
{
    // Empty pal stones from PortablePals get a dulled icon. After the game's GetIcon has answered,
    // a stone that PortablePals' own check calls empty gets a copy of its picture with the glow
    // round the orb taken out. A stone with a creature in it keeps its icon.
    //
    // Settings, per player. On by default; works with PortablePals 0.3.2 or one exactly like it
    // (see Find for what is checked).
    internal static class PalStoneIconFix
    {
        internal const string Guid = "meldurson.valheim.PortablePals";
        internal const string Section = "6 - PortablePals";
        internal const string Key = "No glow on empty stones";
        internal const string Description =
            "An empty pal stone's icon shows its orb unlit, without the glow round it; a stone with a creature in it " +
            "keeps its glowing icon, so you see at a glance which stones are full. Everywhere the game shows the " +
            "stone's icon (inventory, hotbar, crafting). Only switches on with PortablePals 0.3.2's check for empty " +
            "stones (or one exactly like it). Off: every stone glows, as PortablePals draws them. Can be turned on " +
            "and off while you play. Each player's own setting.";

        internal static bool Active { get; private set; }
        internal static string State = "off: not set up yet";

        /// <summary>
        /// A delegate is built once so each icon call avoids a reflection Invoke; it is only set
        /// when Find succeeds.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> s_isEmpty;   // PortablePals' check, called directly
        private static MethodInfo s_getIcon;
        private static int s_errors;
        /// <summary>
        /// Keyed by the item type's shared data, so the name test runs once per item type rather
        /// than once per icon call.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> s_isStone =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        /// <summary>
        /// Maps each original picture to its dulled copy. A null value marks a picture that
        /// couldn't be read, so it is never tried again.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> s_dull = new Dictionary<Sprite, Sprite>();

        internal static ConfigEntry<bool> Bind(ConfigFile config)
        {
            return config.Bind(Section, Key, true, Description);
        }

        internal static void Apply(bool on)
        {
            try
            {
                // Apply can run again with the same value; only a real change patches or unpatches
                // GetIcon.
                if (on && !Active) TurnOn();
                else if (!on && Active) TurnOff("turned off in the settings");
                else if (!on) State = "off: turned off in the settings";
            }
            catch (Exception e)
            {
                TuneupsPlugin.Log?.LogWarning("No glow on empty pal stones: " + e.Message +
                    "; stones keep PortablePals' icons.");
                // The fix turns itself off after an error, so no half-set state stays active. A
                // failure during that cleanup is swallowed.
                try { TurnOff("an error (" + e.Message + ")"); } catch { }
            }
        }

        // Looks for everything this fix uses, including the exact check it calls directly.
        internal static bool Find(out string why)
        {
            why = null;
            Type pp = OtherMods.Find(Guid, "PortablePals", "PortablePals.SharedContent");
            if (pp == null) { why = "PortablePals isn't installed"; return false; }
            MethodInfo isEmpty = AccessTools.DeclaredMethod(pp, "IsEmptyPalStone", new[] { typeof(ItemDrop.ItemData) });
            if (isEmpty == null || !isEmpty.IsStatic || isEmpty.ReturnType != typeof(bool))
            { why = "PortablePals' check for empty stones isn't the one this fix was made for"; return false; }
            s_getIcon = AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), "GetIcon", Type.EmptyTypes);
            if (s_getIcon == null || s_getIcon.ReturnType != typeof(Sprite))
            { why = "the game's item icons aren't what this fix was made for"; return false; }
            s_isEmpty = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), isEmpty);
            return true;
        }

        private static void TurnOn()
        {
            if (!Find(out string why))
            {
                State = "off: " + why;
                FileLog.Setup(TuneupsPlugin.Log, "No glow on empty pal stones not used: " + why + ".");
                return;
            }
            TuneupsPlugin.Harmony.Patch(s_getIcon,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PalStoneIconFix), nameof(AfterGetIcon))));
            // A fresh start gets its full three errors back; nothing else sets the count to zero.
            s_errors = 0;
            Active = true;
            State = "on";
            FileLog.Setup(TuneupsPlugin.Log, "No glow on empty pal stones on.");
        }

        private static void TurnOff(string why)
        {
            // s_getIcon is still null if Find never got that far, so there is nothing to unpatch.
            if (s_getIcon != null)
                TuneupsPlugin.Harmony.Unpatch(s_getIcon, AccessTools.Method(typeof(PalStoneIconFix), nameof(AfterGetIcon)));
            Active = false;
            State = "off: " + why;
        }

        // ItemDrop.ItemData.GetIcon: gives an item the picture for its UI. An empty stone's picture
        // is swapped for its dulled copy. Whether an item is a pal stone is remembered per item type.
        private static void AfterGetIcon(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            if (__result == null || __instance == null || s_errors >= 3) return;
            try
            {
                ItemDrop.ItemData.SharedData shared = __instance.m_shared;
                if (shared == null) return;
                if (!s_isStone.TryGetValue(shared, out bool stone))
                {
                    stone = shared.m_name != null &&
                            shared.m_name.StartsWith("$palstone", StringComparison.OrdinalIgnoreCase);
                    // Caps the cache. Past 513 entries it is emptied all at once and filled again
                    // as icons are asked for.
                    if (s_isStone.Count > 512) s_isStone.Clear();
                    s_isStone[shared] = stone;
                }
                // The empty check runs only for items named like pal stones, so no other item
                // reaches PortablePals' code.
                if (!stone || !s_isEmpty(__instance)) return;   // full stone: PortablePals' icon, unchanged
                __result = DullOf(__result);
            }
            catch (Exception e)
            {
                // The third error turns the fix off, so the status line tells why.
                if (++s_errors >= 3)
                {
                    TurnOff("it stopped itself after errors (" + e.Message + ")");
                    TuneupsPlugin.Log?.LogWarning("No glow on empty pal stones stopped after errors: " + e.Message +
                        ". Stones keep PortablePals' icons until you restart.");
                }
            }
        }

        // The dulled copy of an icon, made once per picture: same picture size, orb without the glow.
        private static Sprite DullOf(Sprite icon)
        {
            if (s_dull.TryGetValue(icon, out Sprite made))
                return made != null ? made : icon;
            // Null is stored before the work, so a read that fails, or throws here, leaves the
            // original icon on every later call.
            s_dull[icon] = null;                                   // a picture that can't be read stays as it is
            Rect r = icon.textureRect;
            int w = Mathf.RoundToInt(r.width);
            int h = Mathf.RoundToInt(r.height);
            Color32[] px = Read(icon.texture, r, w, h);
            if (px == null) return icon;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = icon.name + "_empty" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = icon.texture.filterMode;
            tex.SetPixels32(Dull(px, w, h));
            tex.Apply(false, true);
            // Sprite.Create takes the pivot as a fraction of the size. For example, a pivot of 32
            // on a 64-wide icon gives 0.5. Math.Max(1) keeps a zero-sized rect from dividing by
            // zero.
            Vector2 pivot = new Vector2(icon.pivot.x / Math.Max(1f, icon.rect.width),
                                        icon.pivot.y / Math.Max(1f, icon.rect.height));
            made = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, icon.pixelsPerUnit);
            made.name = icon.name + "_empty";
            s_dull[icon] = made;
            return made;
        }

        // The picture's pixels; a texture that can't be read is copied through a render texture first.
        private static Color32[] Read(Texture2D src, Rect r, int w, int h)
        {
            if (src == null || w <= 0 || h <= 0) return null;
            if (src.isReadable)
            {
                // Only a readable texture allows GetPixels, and only the icon's own rect is read,
                // since it may sit in a shared atlas.
                Color[] cs = src.GetPixels((int)r.x, (int)r.y, w, h);
                var c32 = new Color32[cs.Length];
                for (int i = 0; i < cs.Length; i++) c32[i] = cs[i];
                return c32;
            }
            // The whole texture is drawn into a temporary target, and only the icon's rect is read
            // back from it.
            RenderTexture target = RenderTexture.GetTemporary(src.width, src.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, target);
                RenderTexture.active = target;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0, false);
                copy.Apply(false);
                Color32[] c32 = copy.GetPixels32();
                // The readback texture is only needed for its pixels and is destroyed at once.
                UnityEngine.Object.Destroy(copy);
                return c32;
            }
            finally
            {
                // The previous render target is put back, and the temporary is released even if
                // reading throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        // An empty stone's icon: the same picture with the glow round the orb taken out. The glow's
        // middle is the weighted middle of the bright pixels, its size comes from how many there are.
        // Within a soft circle round it the colour fades towards the tint of the opaque pixels outside
        // the glow, and the soft-edged pixels there lose most of their alpha.
        internal static Color32[] Dull(Color32[] px, int w, int h)
        {
            int n = w * h;
            var outp = new Color32[n];

            // The bright circle: its middle and its size.
            float gx = 0f, gy = 0f, gw = 0f;
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                Color32 c = px[i];
                float v = Math.Max(c.r, Math.Max(c.g, c.b)) / 255f;
                // A bright pixel has its strongest channel above 0.7 and alpha above 153 (60%).
                // Brighter pixels pull the middle harder.
                if (v > 0.7f && c.a > 153) { gx += (i % w) * v; gy += (i / w) * v; gw += v; cnt++; }
            }
            // With fewer than 8 bright pixels there is no glow to remove. Every glow weight stays
            // 0, and only the alpha change below applies.
            bool found = cnt >= 8 && gw > 0f;
            if (found) { gx /= gw; gy /= gw; }
            // The radius of a disc with cnt pixels, widened and padded. For example, 100 bright
            // pixels give sqrt(31.8) ≈ 5.6, then ×1.5 + 3 ≈ 11.5.
            float r = found ? (float)Math.Sqrt(cnt / Math.PI) * 1.5f + 3f : 0f;

            // How much of the glow each pixel is in: full up to a circle round its middle, fading out
            // by about twice its size.
            var glow = new float[n];
            // And the opaque pixels' average shade, and their tint outside the glow.
            float tintR = 0f, tintG = 0f, tintB = 0f, shadeSum = 0f;
            int opaqueCount = 0, tintCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (found)
                {
                    float dx = i % w - gx, dy = i / w - gy;
                    // The weight is 1 out to 1.3·r and falls to 0 at 1.9·r. For example, with r =
                    // 10 it is full up to 13 pixels away and gone at 19.
                    glow[i] = Mathf.Clamp01((r * 1.9f - (float)Math.Sqrt(dx * dx + dy * dy)) / (r * 0.6f));
                }
                Color32 c = px[i];
                // Only nearly opaque pixels (alpha above 242) count. Their brightness uses the
                // usual 0.3/0.59/0.11 weights.
                if (c.a > 242) { opaqueCount++; shadeSum += (0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;
                    // Only opaque pixels wholly outside the glow set the tint, so the glow's own
                    // colour doesn't feed back into it.
                    if (glow[i] <= 0f) { tintR += c.r; tintG += c.g; tintB += c.b; tintCount++; } }
            }
            // The tint just outside the glow: the colour the cleared glow fades towards.
            float avgShade = opaqueCount > 0 ? shadeSum / opaqueCount : 0.3f;
            Color bgTint = tintCount > 0
                ? new Color(tintR / tintCount / 255f, tintG / tintCount / 255f, tintB / tintCount / 255f)
                : new Color(0.3f, 0.3f, 0.3f);
            for (int i = 0; i < n; i++)
            {
                Color32 c = px[i];
                float rb = c.r / 255f, gb = c.g / 255f, bb = c.b / 255f, ab = c.a / 255f;
                float max = Math.Max(rb, Math.Max(gb, bb)), min = Math.Min(rb, Math.Min(gb, bb));
                float satur = max > 0.001f ? (max - min) / max : 0f;
                // Dark, grey pixels (brightest channel at most 0.2 and saturation at most 0.35)
                // keep their colour even inside the glow. They are outlines, not glow.
                float keep = Mathf.Clamp01(Math.Max((max - 0.2f) / 0.45f, (satur - 0.35f) / 0.4f));
                // Bright or coloured pixels within the glow fade to the darkened tint, lifted or
                // lowered by how far their own shade is from the average.
                float k = glow[i] * keep;
                // A quarter of the pixel's brightness difference from the average is kept, so some
                // shading survives the fade.
                float lift = (0.3f * rb + 0.59f * gb + 0.11f * bb - avgShade) * 0.25f;
                float r_ = rb * (1f - k) + (bgTint.r * 0.75f + lift) * k;
                float g_ = gb * (1f - k) + (bgTint.g * 0.75f + lift) * k;
                float b_ = bb * (1f - k) + (bgTint.b * 0.75f + lift) * k;
                // This applies to every pixel, inside the glow or not. Alpha 0.45 and below
                // becomes 0, and 0.95 and above becomes 1. For example, 0.7 becomes 0.5.
                float a_ = Mathf.Clamp01((ab - 0.45f) / 0.5f);
                // Soft-edged pixels within the glow fade out.
                if (glow[i] > 0f && ab < 0.97f) a_ *= 1f - glow[i] * 0.9f;
                outp[i] = new Color32(To(r_), To(g_), To(b_), To(a_));
            }
            return outp;
        }

        /// <summary>
        /// Clamped before the cast, so values outside 0–1 saturate instead of wrapping round.
        /// </summary>
        private static byte To(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }
    }
}
