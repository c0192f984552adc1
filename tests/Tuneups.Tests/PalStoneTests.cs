/*
 * Tests two pal stone tweaks: empty stones get a dulled icon instead of the glowing one, and full
 * stones show the caught creature's name and stars on their inventory and hotbar slots. The icon
 * test builds a sprite in code and reads its pixels back through a render texture to compare them
 * with PalStoneIconFix.Dull. The name test builds a small world, saves creatures into stones with
 * CatchPal.SaveCreatureToItem and reads the label the fix adds to each slot. The last test calls
 * the pure helpers directly with worked values.
 */
using System.Collections.Generic;
using System.Linq;
using PortablePals;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tuneups.Tests
{
    public class PalStoneTests
    {
        /// <summary>
        /// Name of the child object the fix adds to a slot for the creature's name.
        /// </summary>
        private const string LabelName = "sylero_tuneups_palstone_name";

        // A 32 x 32 stone: dark opaque, a bright orb in the middle.
        private static Sprite Icon()
        {
            var px = new Color32[32 * 32];
            for (int i = 0; i < px.Length; i++)
            {
                // Column and row come from i % 32 and i / 32, shifted so the centre is (0, 0); a
                // squared distance under 30 (radius about 5.5 px) is bright, the rest dark, all
                // fully opaque. The centre pixel is bright, with red 250.
                float dx = i % 32 - 16, dy = i / 32 - 16;
                px[i] = dx * dx + dy * dy < 30 ? new Color32(250, 240, 200, 255) : new Color32(40, 40, 80, 255);
            }
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            // Centre pivot at 100 pixels per unit; the name is the base the dulled sprite's name
            // builds on.
            Sprite icon = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            icon.name = "palstone_icon";
            return icon;
        }

        // A texture's pixels read back through a render texture, as the engine allows for an unreadable one.
        private static Color32[] Pixels(Texture2D tex)
        {
            // Blits into a temporary ARGB32 sRGB render texture and reads it back with ReadPixels
            // from the active target; the active target is reset and the temporary released so
            // neither stays bound or leaks.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0, false);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            return copy.GetPixels32();
        }

        private static string Label(Transform slot)
        {
            Transform t = slot.Find(LabelName);
            // Returns null both when the label is missing and when it is hidden, so tests treat
            // the two alike.
            return t != null && t.gameObject.activeSelf ? t.GetComponent<TMP_Text>().text : null;
        }

        [Fact]
        public void EmptyStonesGetADulledIcon()
        {
            Started.Plugin();
            Sprite icon = Icon();
            // Both stones share one SharedData; only the PP_Prefab entry, set on the full one,
            // tells them apart.
            var shared = new ItemDrop.ItemData.SharedData { m_name = "$palstone_item", m_icons = new[] { icon } };
            var empty = new ItemDrop.ItemData { m_shared = shared };
            var full = new ItemDrop.ItemData { m_shared = shared };
            full.m_customData["PP_Prefab"] = "Boar";
            try
            {
                Sprite dulled = empty.GetIcon();
                Assert.Equal("palstone_icon_empty", dulled.name);
                Color32[] seen = Pixels(dulled.texture);
                // The dulled texture holds exactly what Dull makes of the original pixels, and the
                // centre's red falls from 250 to below 200.
                Assert.Equal(PalStoneIconFix.Dull(icon.texture.GetPixels32(), 32, 32), seen);
                Assert.True(seen[16 * 32 + 16].r < 200);
                Assert.Same(icon, full.GetIcon());
                Assert.Contains("No glow on empty pal stones (PortablePals): on", Started.Run("tuneups"));

                TuneupsPlugin.PalStoneGlow.Value = false;
                // With the setting off the original comes back; switched on again, the same dulled
                // sprite instance returns, so it is made once and reused.
                Assert.Same(icon, empty.GetIcon());
                TuneupsPlugin.PalStoneGlow.Value = true;
                Assert.Same(dulled, empty.GetIcon());

                // A stone PortablePals' check throws on (no item data): the third error turns the fix off.
                var broken = new ItemDrop.ItemData { m_shared = shared, m_customData = null };
                for (int i = 0; i < 3; i++) Assert.Same(icon, broken.GetIcon());
                Assert.False(PalStoneIconFix.Active);
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("No glow on empty pal stones (PortablePals): off: it stopped itself after errors ("));
                Assert.Same(icon, empty.GetIcon());
            }
            finally
            {
                // The setting is switched off and then on again.
                TuneupsPlugin.PalStoneGlow.Value = false;
                TuneupsPlugin.PalStoneGlow.Value = true;
            }
        }

        [Fact]
        public void FullStonesShowTheirCreaturesName()
        {
            // The world is disposed by using at the end of the test.
            using var world = new TroughTests.World();
            GameObject lox = world.Creature("Lox", false), boar = world.Creature("Boar", false);
            boar.GetComponent<Character>().m_name = "$enemy_boar";
            Localization.instance.m_translations["enemy_boar"] = "Boar";
            world.Load();
            var shared = new ItemDrop.ItemData.SharedData { m_name = "$palstone_item" };
            var stones = new[] { new ItemDrop.ItemData { m_shared = shared }, new ItemDrop.ItemData { m_shared = shared }, new ItemDrop.ItemData { m_shared = shared } };
            Character bertha = Object.Instantiate(lox, Vector3.zero, Quaternion.identity).GetComponent<Character>();
            // Level 3 becomes two stars; the tamed name is stored on the ZDO under "TamedName".
            bertha.m_level = 3;
            bertha.GetComponent<ZNetView>().GetZDO().Set("TamedName", "Bertha");
            CatchPal.SaveCreatureToItem(bertha, stones[1]);
            CatchPal.SaveCreatureToItem(Object.Instantiate(boar, Vector3.zero, Quaternion.identity).GetComponent<Character>(), stones[2]);

            // The slot the grid and the hotbar copy: its stack-count text in a font with the star glyph.
            GameObject slot = world.Make("slot");
            // The slot's stack-count text, whose font gets the star glyph added to its characters.
            var amount = new GameObject("amount", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            amount.transform.SetParent(slot.transform, false);
            amount.font = new TMP_FontAsset();
            amount.font.characters += "★";
            slot.AddComponent<InventoryElement>().m_amount = amount;
            InventoryGrid grid = world.Make("grid").AddComponent<InventoryGrid>();
            // The grid and the hotbar copy the same slot prefab, so both receive the label.
            grid.m_elementPrefab = slot;
            grid.m_inventory = Player.m_localPlayer.GetInventory();
            HotkeyBar bar = world.Make("hotbar").AddComponent<HotkeyBar>();
            bar.m_elementPrefab = slot;
            foreach (ItemDrop.ItemData stone in stones) Assert.True(grid.m_inventory.AddItem(stone));
            // Grid children are row-major with 8 per row, index y·8 + x; the hotbar has a single
            // row, index x.
            Transform GridSlot(ItemDrop.ItemData s) => grid.transform.Cast<Transform>().ElementAt(s.m_gridPos.y * 8 + s.m_gridPos.x);
            Transform BarSlot(ItemDrop.ItemData s) => bar.transform.Cast<Transform>().ElementAt(s.m_gridPos.x);
            try
            {
                // The game redraws the grid every frame; the first label made learns that the font has the star.
                grid.UpdateGui(Player.m_localPlayer, null);
                EngineLoop.Frame();
                grid.UpdateGui(Player.m_localPlayer, null);
                // The empty stone has no label, Bertha at level 3 reads "Bertha 2★", and the
                // unnamed boar shows its translated name.
                Assert.Equal(new[] { null, "Bertha 2★", "Boar" }, stones.Select(s => Label(GridSlot(s))));
                Assert.Equal(new[] { null, "Bertha 2★", "Boar" }, stones.Select(s => Label(BarSlot(s))));
                Assert.Contains(Started.Run("tuneups"), l => l.StartsWith("Creature name on full pal stones (PortablePals): on (") && l.EndsWith(" stones read this session)"));

                // With the setting off, the next redraw hides every label in both the grid and the
                // hotbar.
                PalStoneNames.Setting.Value = false;
                grid.UpdateGui(Player.m_localPlayer, null);
                EngineLoop.Frame();
                Assert.All(stones, s => Assert.Null(Label(GridSlot(s)) ?? Label(BarSlot(s))));
                Assert.Contains("Creature name on full pal stones (PortablePals): off: turned off in the settings", Started.Run("tuneups"));
            }
            finally
            {
                PalStoneNames.Setting.Value = true;
                foreach (ItemDrop.ItemData stone in stones) grid.m_inventory.RemoveItem(stone);
                // Removes the translation this test added to the shared localization.
                Localization.instance.m_translations.Remove("enemy_boar");
            }
        }

        [Fact]
        public void DullComposeAndSlots()
        {
            // No glow (fewer than 8 bright pixels): colours stay, alpha 0.45..0.95 is stretched to 0..1.
            var px = new[] { new Color32(10, 10, 10, 255), new Color32(200, 250, 255, 255), new Color32(10, 10, 10, 178), new Color32(10, 10, 10, 100) };
            // Alpha 178 is 0.698, giving (0.698 − 0.45) / 0.5 ≈ 0.496, which is 127; 100 is 0.39,
            // below 0.45, so it becomes 0; 255 stays 255.
            Assert.Equal(new[] { px[0], px[1], new Color32(10, 10, 10, 127), new Color32(10, 10, 10, 0) }, PalStoneIconFix.Dull(px, 2, 2));

            // Tags and the trailing space are stripped from the name, and stars are level minus
            // one: 3 gives "2★". An empty name falls back, level 1 gives no stars, an empty fourth
            // argument shows the first, and "two" adds nothing.
            Assert.Equal("Bertha 2★", PalStoneNames.Compose("Lox", "<b>Bertha</b> ", "3", "Lox", "★"));
            Assert.Equal("Boar", PalStoneNames.Compose("Boar", "<i></i> ", "1", "Boar", "*"));
            Assert.Equal("Boar_x 4*", PalStoneNames.Compose("Boar_x", null, "5", "", "*"));
            Assert.Equal("Wolf", PalStoneNames.Compose("Wolf", null, "two", "Wolf", "*"));

            // "$PalStone_lox" matches despite its capitals; "$stone" and null do not.
            Assert.True(PalStoneNames.IsStoneName("$PalStone_lox"));
            Assert.False(PalStoneNames.IsStoneName("$stone") || PalStoneNames.IsStoneName(null));
            // (3, 1) in an 8-wide, 32-slot grid is 1·8 + 3 = 11; x = 8 is past the row, y = 4
            // gives 32, which is past the end, and a negative x is rejected.
            Assert.Equal(new[] { 11, -1, -1, -1 }, new[] { PalStoneNames.GridSlot(3, 1, 8, 32), PalStoneNames.GridSlot(8, 0, 8, 32),
                PalStoneNames.GridSlot(0, 4, 8, 32), PalStoneNames.GridSlot(-1, 0, 8, 32) });
            // The hotbar takes only row 0 and x below 8.
            Assert.Equal(new[] { -1, -1 }, new[] { PalStoneNames.HotbarSlot(2, 1, 8), PalStoneNames.HotbarSlot(8, 0, 8) });
        }
    }
}
