// Stands in for the game's class Utils: small helpers (a prefab's name, the main camera, flat distance, screen points).
using UnityEngine;

public static class Utils
{
    // A copy's name without the " (1)" or "(Clone)" the engine adds.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    // The first live camera.
    public static Camera GetMainCamera()
    {
        Camera[] cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
        return cameras.Length > 0 ? cameras[0] : null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return (float)System.Math.Sqrt(x * x + z * z);
    }

    // Where a point shows on a 1920 x 1080 screen through the camera (60 degrees high); z is its depth, at most 0
    // behind the camera.
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p)
    {
        Vector3 local = Quaternion.Inverse(camera.transform.rotation) * (p - camera.transform.position);
        const float focal = 540f / 0.57735f;
        if (local.z <= 0f) return new Vector3(960f, 540f, local.z);
        return new Vector3(960f + local.x * focal / local.z, 540f + local.y * focal / local.z, local.z);
    }
}
