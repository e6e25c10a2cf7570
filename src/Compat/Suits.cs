using System.Collections.Generic;
using UnityEngine;

namespace LethalReplay.Compat;

/// <summary>
/// The game's suits: the unlockables that carry a suit material. A suit id is its index in the
/// unlockables list; recordings store suits by name so they survive other suit mods.
/// </summary>
internal static class Suits
{
    static List<UnlockableItem> Unlockables
    {
        get
        {
            var round = StartOfRound.Instance;
            return round != null && round.unlockablesList != null ? round.unlockablesList.unlockables : null;
        }
    }

    static bool IsSuit(UnlockableItem u) => u != null && u.suitMaterial != null;

    public static string NameForSuitId(int id)
    {
        var all = Unlockables;
        return all != null && id >= 0 && id < all.Count && IsSuit(all[id]) ? all[id].unlockableName : null;
    }

    public static string NameForMaterial(Material material)
    {
        if (material == null || Unlockables == null) return null;
        foreach (var u in Unlockables)
            if (IsSuit(u) && u.suitMaterial == material) return u.unlockableName;
        return null;
    }

    public static Material MaterialForName(string name) => ForName(name)?.suitMaterial;

    public static UnlockableItem ForName(string name)
    {
        if (string.IsNullOrEmpty(name) || Unlockables == null) return null;
        foreach (var u in Unlockables)
            if (IsSuit(u) && u.unlockableName == name) return u;
        return null;
    }
}
