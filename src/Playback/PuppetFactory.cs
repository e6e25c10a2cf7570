using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalReplay.Compat;
using LethalReplay.Format;
using LethalReplay.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalReplay.Playback
{
    /// <summary>
    /// Turns a recorded entity (recognised by its prefab name) into a dormant copy of that prefab,
    /// and removes everything that makes the copy behave like a prefab.
    ///
    /// We keep the meshes and the structure and delete the logic.
    /// </summary>
    internal static class PuppetFactory
    {
        /// <summary>
        /// Clones are parented here while inactive, so behaviours on them never get Awake or
        /// OnEnable before Strip removes them.
        /// </summary>
        private static GameObject _holder;
        private static Dictionary<string, GameObject> _enemyPrefabs;
        private static Dictionary<string, GameObject> _itemPrefabs;
        private static GameObject _playerTemplate;

        // Where the player model's optional pieces live, relative to its root. Taken from the
        // player the template is cloned from.
        internal static string ArmsPath, Lod0Path, Lod1Path, Lod2Path, HeadCostumePath, LowerTorsoCostumePath;

        /// <summary>Inactive parking spot for clones.</summary>
        private static Transform Holder
        {
            get
            {
                // Unity's null check also catches a holder destroyed by a scene change, and a new
                // one is built.
                if (_holder == null)
                {
                    _holder = new GameObject("LethalReplay_PrefabHolder");
                    _holder.SetActive(false);
                    _holder.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        /// <summary>
        /// The prefab indexes are rebuilt on next lookup, and the template is rebuilt from
        /// whichever players are present at the next replay.
        /// </summary>
        public static void Reset()
        {
            _enemyPrefabs = null;
            _itemPrefabs = null;
            if (_playerTemplate != null) Object.Destroy(_playerTemplate);
            _playerTemplate = null;
        }

        // ---- stripping ----------------------------------------------------

        /// <summary>MonoBehaviours we keep anyway because they belong to rendering.</summary>
        private static readonly HashSet<string> KeepByName = new HashSet<string>
        {
            "HDAdditionalLightData", "DecalProjector", "LocalVolumetricFog", "VisualEffect",
        };

        /// <summary>
        /// Transform can never be removed. Audio components stay so recorded sound can still be
        /// played through the puppet.
        /// </summary>
        private static bool Keep(Component c)
        {
            if (c is Transform) return true;
            if (c is Renderer || c is MeshFilter || c is LODGroup) return true;
            if (c is Light || c is ParticleSystem) return true;
            if (c is AudioSource || c is AudioLowPassFilter || c is AudioHighPassFilter) return true;
            // HDRP and VFX types are matched by type name, so this file needs no reference to
            // their assemblies.
            return KeepByName.Contains(c.GetType().Name);
        }

        /// <summary>Another recorded entity that's attached to this one (equipment on a player's hand).</summary>
        private static bool IsForeign(Component c)
        {
            // These get their own puppet from their own timeline, so leaving them in a clone would
            // draw them twice.
            return c is PlayerControllerB || c is GrabbableObject || c is EnemyAI
                || c is DeadBodyInfo || c is AutoParentToShip
                || MoreCompanyCompat.IsCosmeticObject(c); // a cosmetic is its own entity too
        }

        /// <summary>
        /// Removes every component from the clone that isn't needed for rendering or sound.
        ///
        /// Some of them can't be removed while another one still depends on them, so the removal
        /// runs in up to four passes: behaviours first, then joints, then everything else, until
        /// a pass removes nothing.
        /// </summary>
        public static void Strip(GameObject root)
        {
            // Each pass takes a fresh component list. Missing-script entries come back as null and
            // are skipped. Passes 2 and 3 take everything not kept, and they stop early once a
            // pass removes nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                bool progress = false;
                foreach (var c in root.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || Keep(c)) continue;
                    bool isBehaviour = c is MonoBehaviour;
                    bool isJoint = c is Joint;
                    if (pass == 0 && !isBehaviour) continue; // behaviours first
                    if (pass == 1 && !isBehaviour && !isJoint) continue; // then the joints
                    try
                    {
                        // DestroyImmediate is needed so the next pass sees the removal. A deferred
                        // Destroy would leave every component in place until the frame ends.
                        Object.DestroyImmediate(c);
                        progress = true;
                    }
                    catch { /* still required by another component; retried next pass */ }
                }
                if (!progress && pass > 1) break;
            }

            // Audio sources: silence everything, loops would otherwise play on load.
            foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            {
                // Clearing playOnAwake stops the puppet from starting sounds when it is activated
                // later.
                a.playOnAwake = false;
                a.Stop();
            }
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // main is a struct handle that writes through to the system, so setting it through
                // a local copy takes effect.
                var m = ps.main; m.playOnAwake = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>Clones the prefab hierarchy, removes the foreign children and all logic.</summary>
        public static GameObject CloneStripped(GameObject source)
        {
            // Instantiating under the inactive holder keeps the whole clone dormant until
            // stripped.
            var clone = Object.Instantiate(source, Holder, false);
            clone.name = Hierarchy.CleanName(source.name);

            // The clone's root is skipped because it carries the very type being cloned, such as
            // PlayerControllerB on a player. Objects under a removed child come back null later in
            // the array.
            foreach (var c in clone.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.transform != clone.transform && IsForeign(c))
                    Object.DestroyImmediate(c.gameObject);
            }

            // Strip must run after the foreign removal. Otherwise it would delete their marker
            // components first and leave their meshes in the clone.
            Strip(clone);

            // Clear any forced-off rendering inherited from the source.
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = false;
            return clone;
        }

        // ---- lookup -------------------------------------------------------

        private static void BuildPrefabIndex()
        {
            // Built once per Reset. For duplicate names the first source wins. Display names sit
            // under a "name:" prefix so they cannot collide with asset names.
            if (_enemyPrefabs != null) return;
            _enemyPrefabs = new Dictionary<string, GameObject>();
            _itemPrefabs = new Dictionary<string, GameObject>();

            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
            foreach (var et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (et == null || et.enemyPrefab == null) continue;
                if (!_enemyPrefabs.ContainsKey(et.name)) _enemyPrefabs[et.name] = et.enemyPrefab;
                if (!string.IsNullOrEmpty(et.enemyName) && !_enemyPrefabs.ContainsKey("name:" + et.enemyName))
                    _enemyPrefabs["name:" + et.enemyName] = et.enemyPrefab;
            }
            var items = new List<Item>(Resources.FindObjectsOfTypeAll<Item>());
            if (StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null)
                items.AddRange(StartOfRound.Instance.allItemsList.itemsList);
            foreach (var it in items)
            {
                if (it == null || it.spawnPrefab == null) continue;
                if (!_itemPrefabs.ContainsKey(it.name)) _itemPrefabs[it.name] = it.spawnPrefab;
                if (!string.IsNullOrEmpty(it.itemName) && !_itemPrefabs.ContainsKey("name:" + it.itemName))
                    _itemPrefabs["name:" + it.itemName] = it.spawnPrefab;
            }
        }

        /// <summary>
        /// Lookup is by PrefabKey first, then by display name. Players are built elsewhere, and
        /// unmatched kinds return null so Create falls back.
        /// </summary>
        private static GameObject FindSource(EntityTimeline e)
        {
            BuildPrefabIndex();
            switch (e.Kind)
            {
                case EntityKind.Enemy:
                    if (_enemyPrefabs.TryGetValue(e.PrefabKey, out var ep)
                        || _enemyPrefabs.TryGetValue("name:" + e.DisplayName, out ep))
                        return ep;
                    break;
                case EntityKind.Item:
                    if (_itemPrefabs.TryGetValue(e.PrefabKey, out var ip)
                        || _itemPrefabs.TryGetValue("name:" + e.DisplayName, out ip))
                        return ip;
                    break;
                case EntityKind.Ragdoll:
                    if (StartOfRound.Instance != null)
                        foreach (var r in StartOfRound.Instance.playerRagdolls)
                            if (r != null && Hierarchy.CleanName(r.name) == e.PrefabKey) return r;
                    break;
                case EntityKind.Vehicle:
                    var terminal = Object.FindObjectOfType<Terminal>();
                    if (terminal != null && terminal.buyableVehicles != null)
                        foreach (var v in terminal.buyableVehicles)
                            if (v != null && v.vehiclePrefab != null && Hierarchy.CleanName(v.vehiclePrefab.name) == e.PrefabKey) return v.vehiclePrefab;
                    break;
                case EntityKind.Ship:
                    var round = StartOfRound.Instance;
                    // This is the live ship in the scene, not a prefab.
                    if (round != null && round.shipAnimator != null) return round.shipAnimator.gameObject;
                    break;
                case EntityKind.Furniture:
                    return FindFurniture(e.PrefabKey);
            }
            return null;
        }

        /// <summary>
        /// Furniture that exists on the ship.
        /// <list type="bullet">
        /// <item><c>"suit"</c> is the suit prefab;</item>
        /// <item><c>"unlockable:&lt;name&gt;"</c> uses the unlockable's own prefab, or the placed copy
        ///       on the ship;</item>
        /// <item>anything else is found as a live <c>AutoParentToShip</c> with a matching name.</item>
        /// </list>
        /// </summary>
        private static GameObject FindFurniture(string key)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;

            if (key == "suit") return round.suitPrefab;

            // Only the first unlockable with this name is considered, and its list index is what
            // PlaceableShipObject.unlockableID is compared against.
            if (key.StartsWith("unlockable:"))
            {
                string name = key.Substring("unlockable:".Length);
                var all = round.unlockablesList.unlockables;
                for (int i = 0; i < all.Count; i++)
                {
                    var u = all[i];
                    if (u == null || u.unlockableName != name) continue;
                    if (u.prefabObject != null && u.spawnPrefab) return u.prefabObject;
                    // Otherwise use the copy placed on the ship, if there is one.
                    foreach (var placed in Object.FindObjectsOfType<PlaceableShipObject>())
                        if (placed.unlockableID == i && placed.parentObject != null)
                            return placed.parentObject.gameObject;
                    // This may still be null, and Create then builds a placeholder.
                    return u.prefabObject;
                }
                return null;
            }

            // FindObjectsOfType sees only active objects, so furniture that is currently hidden is
            // not found.
            foreach (var auto in Object.FindObjectsOfType<AutoParentToShip>())
                if (Hierarchy.CleanName(auto.gameObject.name) == key) return auto.gameObject;
            return null;
        }

        // ---- the player ---------------------------------------------------

        /// <summary>
        /// Builds a stripped template player once per replay.
        /// Also records where the model's optional pieces live.
        /// </summary>
        private static bool EnsurePlayerTemplate()
        {
            if (_playerTemplate != null) return true;
            var round = StartOfRound.Instance;
            if (round == null) return false;

            PlayerControllerB template = null;
            // P reads template at call time, so it is only used after template is assigned. Paths
            // are relative to the root, so they also resolve inside the clone.
            string P(Component c) => c == null ? null : Hierarchy.PathOf(template.transform, c.transform);

            // Prefer another player over the local one.
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            foreach (var p in round.allPlayerScripts)
                if (p != null && p != local && p.thisPlayerModel != null) { template = p; break; }
            if (template == null) template = local;
            if (template == null) return false;

            // A piece missing on the template gives a null path, and Disable ignores null paths.
            ArmsPath = P(template.thisPlayerModelArms);
            Lod0Path = P(template.thisPlayerModel);
            Lod1Path = P(template.thisPlayerModelLOD1);
            Lod2Path = P(template.thisPlayerModelLOD2);
            HeadCostumePath = P(template.headCostumeContainer);
            LowerTorsoCostumePath = P(template.lowerTorsoCostumeContainer);

            _playerTemplate = CloneStripped(template.gameObject);
            return true;
        }

        private static GameObject CreatePlayer(EntityTimeline e)
        {
            if (!EnsurePlayerTemplate()) return null;

            // The copy comes from the already stripped template, under the inactive holder.
            var p = Object.Instantiate(_playerTemplate, Holder, false);
            p.name = "Replay Player " + e.DisplayName;
            var map = Hierarchy.BuildMap(p.transform);

            void Disable(string path)
            {
                if (path != null && map.TryGetValue(path, out var t) && t.TryGetComponent(out Renderer r)) r.enabled = false;
            }

            bool hasLodGroup = p.GetComponentInChildren<LODGroup>(true) != null;

            // Every skinned piece of the player model, switched on.
            var smrs = p.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Everything is enabled first and the arms are disabled after. In the other order this
            // loop would switch the arms back on.
            foreach (var smr in smrs)
            {
                smr.enabled = true;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Bounds follow the bones driven by the replay, so the mesh isn't culled once it
                // moves away from its bind-pose bounds.
                smr.updateWhenOffscreen = true;
            }

            foreach (var l in p.GetComponentsInChildren<Light>(true)) l.enabled = false;

            // The first-person arms never show; without a LOD group the lower LODs are hidden too.
            Disable(ArmsPath);
            // Without an LOD group nothing chooses between LODs, so all three would draw over each
            // other. Only LOD0 is left.
            if (!hasLodGroup) { Disable(Lod1Path); Disable(Lod2Path); }

            // Detach from the holder.
            p.transform.SetParent(null, false);

            return p;
        }

        /// <summary>
        /// Builds a replay puppet, or a placeholder shape if the prefab can't be found or cloned.
        /// The returned object starts inactive.
        /// </summary>
        public static GameObject Create(EntityTimeline e, out bool fallback)
        {
            fallback = false;
            GameObject puppet = null;
            try
            {
                if (e.Kind == EntityKind.Player)
                    puppet = CreatePlayer(e);
                else
                {
                    var src = FindSource(e);
                    if (src != null)
                    {
                        puppet = CloneStripped(src);
                        puppet.name = "Replay " + e.Kind + " " + e.DisplayName;
                        // DontDestroyOnLoad in Create only accepts root objects, which is another
                        // reason to detach.
                        puppet.transform.SetParent(null, false); // world-space path, parent is just a holder
                        foreach (var smr in puppet.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                            smr.updateWhenOffscreen = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not build replay puppet for {e.Kind} '{e.PrefabKey}': {ex.Message}");
                // Discards a half-built clone so it doesn't linger as a root object.
                if (puppet != null) Object.Destroy(puppet);
                puppet = null;
            }

            if (puppet == null)
            {
                fallback = true;
                puppet = Fallback(e);
            }

            // Detaching can make the clone active if its own flag is set, and a fallback root
            // starts active, so both are turned off here.
            puppet.SetActive(false);
            Object.DontDestroyOnLoad(puppet);
            return puppet;
        }

        private static GameObject Fallback(EntityTimeline e)
        {
            // The collider is removed immediately so the placeholder never takes part in physics.
            var go = GameObject.CreatePrimitive(e.Kind == EntityKind.Item ? PrimitiveType.Cube : PrimitiveType.Capsule);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            float r = e.Kind == EntityKind.Item ? 0.3f : 1f;
            go.transform.localScale = new Vector3(r, r, r);

            var root = new GameObject("Replay (missing) " + e.DisplayName);
            go.transform.SetParent(root.transform, false);
            // The mesh is lifted by half its height so its base sits at the root: 0.3 cube → 0.15,
            // capsule of height 2 → 1.
            go.transform.localPosition = new Vector3(0, e.Kind == EntityKind.Item ? 0.15f : 1f, 0);
            var m = Suits.MaterialForName("Orange suit");
            // If the material isn't found, the primitive keeps its default material.
            if (m != null) go.GetComponent<Renderer>().sharedMaterial = m;
            return root;
        }
    }
}
