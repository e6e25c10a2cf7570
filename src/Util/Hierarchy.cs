using System.Collections.Generic;
using UnityEngine;

namespace LethalReplay.Util;

/// <summary>
/// Object identity inside a level.
///
/// The game regenerates the dungeon on every run with a new seed, so nothing that answers
/// "which vent, which door, which locker" can be an instance ID. This assigns every object a
/// path made of names, with a sibling index for repeated names, and pairs the recording with a
/// reference computed the same way at watch time.
///
/// Given the same game version and the same mod set the path is stable. If the host has different mods the
/// trees diverge and objects simply will not all resolve.
/// </summary>
internal static class Hierarchy
{
    /// <summary>
    /// The name of <paramref name="t"/>, followed by "#n" when n earlier siblings share that name.
    /// </summary>
    public static string Segment(Transform t)
    {
        Transform parent = t.parent;
        string name = t.name;
        // A scene root gets its bare name, with no sibling index.
        if (parent == null) return name;

        int index = 0;
        // Only earlier siblings count: for children A, B, A, A the last one is "A#2".
        for (int i = 0, n = t.GetSiblingIndex(); i < n; i++)
            if (parent.GetChild(i).name == name) index++;

        if (index > 0) return name + "#" + index;

        return name;
    }

    /// <summary>Path of <paramref name="t"/> relative to <paramref name="root"/>, or null if it is not under it.</summary>
    public static string PathOf(Transform root, Transform t)
    {
        // The root itself is the empty path, matching the key BuildMap gives it.
        if (t == root) return "";

        var parts = new List<string>();
        Transform cur = t;
        while (cur != null && cur != root)
        {
            parts.Add(Segment(cur));
            cur = cur.parent;
        }

        // The walk reached the top of the scene without meeting root.
        if (cur == null) return null;

        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>Build path -> transform for the whole subtree under <paramref name="root"/> (root is the empty path).</summary>
    public static Dictionary<string, Transform> BuildMap(Transform root)
    {
        var map = new Dictionary<string, Transform> { [""] = root };
        Walk(root, "", map);
        return map;
    }

    static void Walk(Transform t, string prefix, Dictionary<string, Transform> map)
    {
        // Count every name among this parent's children, so each child gets the same segment
        // that Segment() gives it.
        var seen = new Dictionary<string, int>();
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            seen.TryGetValue(child.name, out int index);
            seen[child.name] = index + 1;

            string seg = index == 0 ? child.name : child.name + "#" + index;
            string path = prefix.Length == 0 ? seg : prefix + "/" + seg;
            // A child literally named "A#1" can collide with a generated "A#1"; the first one
            // reached keeps the path.
            if (!map.ContainsKey(path)) map[path] = child;

            Walk(child, path, map);
        }
    }

    /// <summary>Depth-first search by exact name (the fallback when path resolution fails).</summary>
    public static Transform FindDeep(Transform root, string name)
    {
        // Preorder, so the shallowest match in the first matching branch wins, and root itself can
        // match.
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform hit = FindDeep(root.GetChild(i), name);
            if (hit != null) return hit;
        }

        return null;
    }

    /// <summary>Strip Unity's "(Clone)" suffix so recordings made and watched in different runs still match.</summary>
    public static string CleanName(string name)
    {
        // Null gives an empty string rather than throwing.
        return name == null ? "" : name.Replace("(Clone)", "").Trim();
    }

    public static void SetLayerRecursive(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform)
            SetLayerRecursive(child.gameObject, layer);
    }
}
