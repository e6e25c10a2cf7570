using System.Collections.Generic;
using UnityEngine;

namespace LethalReplay.Util;

/// <summary>
/// The parts of the maps that move on their own - lift doors, turret barrels, dropship hulls, spike
/// traps - found by component (<c>Object.FindObjectsOfType&lt;MineshaftElevatorController&gt;()</c>
/// and so on) rather than by a prefab name.
/// </summary>
internal static class SceneProps
{
    /// <summary>A found prop: the component and the transform subtree that carries all of it.</summary>
    public struct Prop
    {
        /// <summary>The component that drives the prop.</summary>
        public Component Source;

        /// <summary>The transform subtree the prop's parts live under.</summary>
        public Transform Root;
    }

    public static List<Prop> FindAll()
    {
        var list = new List<Prop>();

        // FindObjectsOfType returns active objects only, so a prop under an inactive parent is not
        // found.
        foreach (var e in Object.FindObjectsOfType<MineshaftElevatorController>())
            Add(list, e, e.transform, e.elevatorAnimator != null ? e.elevatorAnimator.transform : null);

        foreach (var t in Object.FindObjectsOfType<Turret>())
            Add(list, t, t.transform, t.turretAnimator != null ? t.turretAnimator.transform : null, t.turretRod);

        foreach (var s in Object.FindObjectsOfType<ItemDropship>())
            Add(list, s, s.transform, s.shipAnimator != null ? s.shipAnimator.transform : null);

        foreach (var s in Object.FindObjectsOfType<SpikeRoofTrap>())
            Add(list, s, s.transform, s.spikeTrapAnimator != null ? s.spikeTrapAnimator.transform : null);

        return list;
    }

    /// <summary>The behaviours that drive a prop: the component itself when it is a Behaviour, then the
    /// animator it moves.</summary>
    public static IEnumerable<Behaviour> DrivenBehaviours(Component source)
    {
        // The component itself comes first, then the animator it moves.
        if (source is Behaviour own) yield return own;

        switch (source)
        {
            case MineshaftElevatorController e:
                if (e.elevatorAnimator != null) yield return e.elevatorAnimator;
                break;
            case Turret t:
                if (t.turretAnimator != null) yield return t.turretAnimator;
                break;
            case SpikeRoofTrap s:
                if (s.spikeTrapAnimator != null) yield return s.spikeTrapAnimator;
                break;
            case ItemDropship d:
                if (d.shipAnimator != null) yield return d.shipAnimator;
                break;
        }
    }

    static void Add(List<Prop> list, Component source, params Transform[] parts)
    {
        Transform root = null;
        foreach (Transform p in parts)
        {
            if (p == null) continue;
            // The root ends up the deepest transform that holds every non-null part; for a turret,
            // the turret, its animator and its rod.
            root = root == null ? p : CommonAncestor(root, p);
        }

        // A prop is listed only if at least one part was given.
        if (root != null) list.Add(new Prop { Source = source, Root = root });
    }

    static Transform CommonAncestor(Transform a, Transform b)
    {
        var ancestors = new HashSet<Transform>();
        for (Transform t = a; t != null; t = t.parent) ancestors.Add(t);
        for (Transform t = b; t != null; t = t.parent)
            if (ancestors.Contains(t)) return t;

        // Transforms under different scene roots share no ancestor; the first one is kept then.
        return a;
    }
}
