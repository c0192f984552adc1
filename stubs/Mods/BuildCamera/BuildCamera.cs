// Stands in for the mod Build Camera (assembly "Build Camera"): with a building tool in hand, its key takes the camera
// off the player, up over the building (BuildCameraActive); the key again, or putting the tool away, brings it back.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Valheim_Build_Camera
{
    [BepInPlugin("Modder.BuildCameraCHE", "Build Camera", "1.0.0")]
    public class Valheim_Build_CameraPlugin : BaseUnityPlugin
    {
        public static bool BuildCameraActive;

        private ConfigEntry<KeyboardShortcut> m_key;
        private Vector3 m_back;

        private void Awake() => m_key = Config.Bind("General", "Build camera key", new KeyboardShortcut(KeyCode.B), "");

        private void Update()
        {
            Player player = Player.m_localPlayer;
            bool tool = player != null && player.InPlaceMode();
            if (BuildCameraActive ? !tool || m_key.Value.IsDown() : tool && m_key.Value.IsDown()) Toggle();
        }

        private void Toggle()
        {
            BuildCameraActive = !BuildCameraActive;
            Camera camera = Utils.GetMainCamera();
            if (camera == null) return;
            if (BuildCameraActive) m_back = camera.transform.position;
            camera.transform.position = BuildCameraActive ? m_back + new Vector3(0f, 10f, 0f) : m_back;
        }
    }
}
