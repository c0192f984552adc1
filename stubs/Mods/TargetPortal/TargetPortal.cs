// Stands in for the mod TargetPortal (GUID org.bepinex.plugins.targetportal): while the big map is open it shows every
// portal as a pin in its own picture and, on the map's left, the player's favourite portals (kept in the player's
// custom data "TargetPortal Favorites" as the portals' positions joined by |), each row a copy of the map's AddPin key
// hint. A right click on a portal pin or on a row's icon adds or takes off that favourite; a left click on a row's
// icon travels there when the map was opened from a portal.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TargetPortal
{
    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.2.7")]
    public class TargetPortal : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new Harmony("org.bepinex.plugins.targetportal");
            harmony.Patch(AccessTools.Method(typeof(Minimap), "SetMapMode"), postfix: new HarmonyMethod(typeof(Map), nameof(Map.MapModeSet)));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "RemovePinUnderPointer"), prefix: new HarmonyMethod(typeof(Map), nameof(Map.RightClick)));
        }
    }

    public static class Map
    {
        public static GameObject favoriteList;
        public static Dictionary<Minimap.PinData, ZDO> activePins = new Dictionary<Minimap.PinData, ZDO>();
        // True while the map is open because the player walked into a portal.
        public static bool Teleporting;
        private static Sprite s_icon;

        internal static void MapModeSet(Minimap __instance)
        {
            if (__instance.m_mode == Minimap.MapMode.Large)
            {
                if (favoriteList == null) favoriteList = MakeList(__instance.m_largeRoot.transform);
                AddPortalPins();
                return;
            }
            foreach (Minimap.PinData pin in activePins.Keys) __instance.RemovePin(pin);
            activePins.Clear();
            ClearFavorites();
            Teleporting = false;
        }

        // A right click near a portal pin toggles it as a favourite instead of removing the pin.
        internal static bool RightClick(Minimap __instance)
        {
            Vector3 at = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
            float reach = __instance.m_removeRadius * __instance.LargeZoom * 2f;
            KeyValuePair<Minimap.PinData, ZDO> near = activePins.Where(p => Utils.DistanceXZ(at, p.Key.m_pos) < reach)
                .OrderBy(p => Utils.DistanceXZ(at, p.Key.m_pos)).FirstOrDefault();
            if (near.Value == null) return true;
            ToggleFavoritePortal(near.Value);
            return false;
        }

        private static GameObject MakeList(Transform root)
        {
            GameObject list = new GameObject("TargetPortal favorites", typeof(RectTransform));
            RectTransform rt = (RectTransform)list.transform;
            rt.SetParent(root, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(20f, 0f);
            rt.sizeDelta = new Vector2(250f, 400f);
            list.AddComponent<VerticalLayoutGroup>();
            return list;
        }

        // Every portal in the world gets a pin; then the list is made again.
        public static void AddPortalPins()
        {
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in activePins.Keys) map.RemovePin(pin);
            activePins.Clear();
            List<ZDO> portals = new List<ZDO>();
            int index = 0;
            while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("portal_wood", portals, ref index)) { }
            foreach (ZDO zdo in portals)
            {
                Minimap.PinData pin = map.AddPin(zdo.GetPosition(), Minimap.PinType.Icon4, zdo.GetString("tag"));
                pin.m_icon = Icon();
                activePins[pin] = zdo;
            }
            FillFavorites();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FillFavorites()
        {
            ClearFavorites();
            Player player = Player.m_localPlayer;
            if (favoriteList == null || Minimap.instance == null || player == null
                || !player.m_customData.TryGetValue("TargetPortal Favorites", out string stored)) return;
            Transform template = Minimap.instance.m_largeRoot.transform.Find("KeyHints/keyboard_hints/AddPin");
            ILookup<string, Minimap.PinData> byKey = activePins.ToLookup(kv => kv.Value.m_position.ToString(), kv => kv.Key);
            foreach (string key in stored.Split('|'))
                foreach (Minimap.PinData pin in byKey[key].Take(1))
                {
                    GameObject row = Object.Instantiate(template.gameObject, favoriteList.transform);
                    row.transform.Find("Label").GetComponent<TMP_Text>().text = pin.m_name;
                    GameObject icon = row.transform.Find("keyboard_hint").gameObject;
                    icon.GetComponent<Image>().sprite = pin.m_icon;
                    icon.AddComponent<FavoriteClicked>().Pin = pin;
                }
        }

        public static void ClearFavorites()
        {
            if (favoriteList == null) return;
            foreach (Transform child in favoriteList.transform) Object.Destroy(child.gameObject);
        }

        public static void ToggleFavoritePortal(ZDO zdo)
        {
            Dictionary<string, string> data = Player.m_localPlayer.m_customData;
            List<string> keys = data.TryGetValue("TargetPortal Favorites", out string stored) && stored.Length > 0
                ? stored.Split('|').ToList() : new List<string>();
            string key = zdo.GetPosition().ToString();
            if (!keys.Remove(key)) keys.Add(key);
            data["TargetPortal Favorites"] = string.Join("|", keys);
            FillFavorites();
        }

        // Travels to the portal and closes the map.
        private static void HandlePortalClick(ZDO zdo)
        {
            Player.m_localPlayer.transform.position = zdo.GetPosition() + Vector3.forward;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        // The portal picture the mod brings: a blue disc.
        private static Sprite Icon()
        {
            if (s_icon != null) return s_icon;
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "TargetPortal portal" };
            Color[] pixels = new Color[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
                if (new Vector2(i % 16 - 7.5f, i / 16 - 7.5f).magnitude < 8f) pixels[i] = new Color(0.3f, 0.5f, 1f, 1f);
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            s_icon = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
            s_icon.name = texture.name;
            return s_icon;
        }

        public class FavoriteClicked : MonoBehaviour, IPointerClickHandler
        {
            public Minimap.PinData Pin;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (Pin == null || !activePins.TryGetValue(Pin, out ZDO zdo)) return;
                if (eventData.button == PointerEventData.InputButton.Right) ToggleFavoritePortal(zdo);
                else if (Teleporting) HandlePortalClick(zdo);
            }
        }
    }
}
