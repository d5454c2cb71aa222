/*
 * Holds the layer names, a null test that treats destroyed Unity objects as null, and a helper
 * that parents a child and zeroes its local position and rotation.
 */
using UnityEngine;

public static class LayerKeys {
    public const string GROUND = "Ground";
    public const string SAND_TERRAIN = "SandTerrain";
    public const string TERRAIN = "Terrain";
}

public static class ObjectUtil {
    // A destroyed UnityEngine.Object counts as null.
    public static bool IsNull(object obj) => obj is Object unityObject ? !unityObject : obj == null;
    public static bool IsNotNull(object obj) => !IsNull(obj);
}

public static class TransformExtensions {
    public static void AddChildAndResetItsLocalPositionAndRotation(this Transform parent, Transform child) {
        // With worldPositionStays false the local values are kept, and they are then reset anyway.
        child.SetParent(parent, false);
        child.localPosition = Vector3.zero;
        child.localRotation = Quaternion.identity;
    }
}
