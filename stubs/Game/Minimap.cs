// Stands in for the game's class Minimap: the map, its mode and its pins. A pin gets its marker (an image under the
// map) at the next pin pass after a change; a right-click removes the pin under the pointer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon4,
        Player,
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public MapMode m_mode;
    public GameObject m_largeRoot;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_pinSizeLarge = 32f;
    public float m_pinSizeSmall = 20f;
    public float m_removeRadius = 128f;
    public float m_largeZoom = 0.1f;
    public bool m_inTextInput;

    // The large map shows m_mapCenter at the screen point m_screenCenter, m_largeZoom metres to a pixel.
    public Vector3 m_mapCenter;
    public Vector2 m_screenCenter;

    public List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    public float LargeZoom => m_largeZoom;

    private void Awake() => instance = this;

    // The game's pin pass, every frame.
    private void Update() => UpdatePins();

    // Opening or closing the big map (its root shows only while it is open); the pins are drawn again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_inTextInput;

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        PinData pin = new PinData { m_name = name, m_pos = pos, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    private Sprite GetSprite(PinType type) => m_icons.Find(s => s.m_name == type)?.m_icon;

    public Vector3 ScreenToWorldPoint(Vector2 mousePos) =>
        new Vector3(m_mapCenter.x + (mousePos.x - m_screenCenter.x) * m_largeZoom, m_mapCenter.y,
            m_mapCenter.z + (mousePos.y - m_screenCenter.y) * m_largeZoom);

    // Every pin without a marker gets one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            GameObject marker = new GameObject("pin", typeof(RectTransform));
            pin.m_uiElement = (RectTransform)marker.transform;
            float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
            pin.m_uiElement.sizeDelta = new Vector2(size, size);
            pin.m_iconElement = marker.AddComponent<Image>();
            pin.m_iconElement.sprite = pin.m_icon;
        }
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    // The pin nearest the pointer, within the remove radius, is taken off the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
        Vector3 at = ScreenToWorldPoint(ZInput.pointerPosition);
        float reach = m_removeRadius * m_largeZoom * 2f;
        PinData nearest = null;
        foreach (PinData pin in m_pins)
        {
            float d = Utils.DistanceXZ(at, pin.m_pos);
            if (d < reach)
            {
                reach = d;
                nearest = pin;
            }
        }
        if (nearest == null) return;
        DestroyPinMarker(nearest);
        m_pins.Remove(nearest);
    }
}
