using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LethalReplay.Util;
using UnityEngine;

namespace LethalReplay.Compat;

/// <summary>
/// Records what cosmetics a player has, and shows them on replay puppets, through
/// MoreCompany's own classes. Everything is reflected: without MoreCompany every
/// method here is a no-op.
/// </summary>
internal static class MoreCompanyCompat
{
    private static bool _init;
    private static Type _appType;
    private static FieldInfo _idsField, _spawnedField;
    private static MethodInfo _apply, _refresh, _clear;

    public static bool Present { get { Init(); return _appType != null; } }

    private static void Init()
    {
        // Detection runs once. Without the type, Present is false and every method returns early.
        if (_init) return;
        _init = true;
        try
        {
            _appType = AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticApplication");
            if (_appType == null) return;
            _idsField = AccessTools.Field(_appType, "spawnedCosmeticsIds");
            _spawnedField = AccessTools.Field(_appType, "spawnedCosmetics");
            // Each member may be missing on its own; every use checks its own member first.
            _apply = AccessTools.Method(_appType, "ApplyCosmetic",
                new[] { typeof(string), typeof(bool) });
            _refresh = AccessTools.Method(_appType, "RefreshAllCosmeticPositions");
            _clear = AccessTools.Method(_appType, "ClearCosmetics");
            Plugin.Log.LogInfo("MoreCompany detected: cosmetics will be recorded and shown in replays.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"MoreCompany cosmetics support disabled: {e.Message}");
            _appType = null;
        }
    }

    /// <summary>The cosmetic ids worn by the player under this root, or null.</summary>
    public static string[] ReadCosmetics(Transform root)
    {
        if (!Present || root == null || _idsField == null) return null;
        try
        {
            var comp = root.GetComponentInChildren(_appType, true);
            if (comp == null) return null;
            var list = _idsField.GetValue(comp) as List<string>;
            // Returns a copy, not the component's own list.
            return list == null ? null : list.ToArray();
        }
        catch { return null; }
    }

    /// <summary>Whether the component is one of MoreCompany's cosmetic instances.</summary>
    public static bool IsCosmeticObject(Component c)
        => c != null && c.GetType().Name == "CosmeticInstance";

    /// <summary>Put the recorded cosmetics on a replay puppet under its rig, the way
    /// MoreCompany does on the real player.</summary>
    public static void ApplyCosmetics(Transform puppetRoot, string[] ids)
    {
        if (!Present || puppetRoot == null || _apply == null) return;
        try
        {
            var mesh = Hierarchy.FindDeep(puppetRoot, "metarig");
            if (mesh == null || mesh.Find("spine") == null) return;   // the body bones must be there
            var holder = mesh.GetComponent(_appType);
            // A component is added only when there is something to show. An existing one is
            // cleared first so reapplying does not stack cosmetics.
            if (holder == null)
            {
                if (ids == null || ids.Length == 0) return;
                holder = mesh.gameObject.AddComponent(_appType);
            }
            else _clear?.Invoke(holder, null);
            if (ids != null)
                foreach (var id in ids) _apply.Invoke(holder, new object[] { id, true });
            _refresh?.Invoke(holder, null);
            // Scale the spawned cosmetics down and make sure they are shown.
            var spawned = _spawnedField?.GetValue(holder) as IList;
            if (spawned != null)
                foreach (var obj in spawned)
                    if (obj is Component c && c != null)
                    {
                        // Multiplies the current scale, so a scale of 1 becomes 0.38.
                        c.transform.localScale *= 0.38f;
                        c.gameObject.SetActive(true);
                    }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not apply MoreCompany cosmetics to replay puppet: {e.Message}");
        }
    }
}
