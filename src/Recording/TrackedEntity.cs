/*
 * Tracks one game object for a replay recorder. The Create factories choose a kind, key and
 * display name from the component type, then walk the hierarchy once into index-addressed arrays
 * of transforms, renderers, lights and particle systems, each with a path relative to the root.
 * WriteSpawn emits those paths and resets the delta baseline, so the next CaptureState writes
 * everything; later calls write only what changed. CapturePlayer and CaptureSlow add player
 * metadata, camera pose, suit materials, cosmetics and a one-time Mirage subscription, which
 * Dispose undoes. AudioClock is a separate stopwatch clock counting seconds since its last reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalReplay.Format;
using LethalReplay.Util;
using UnityEngine;

namespace LethalReplay.Recording
{
    // binds a game object to the list of transforms, renderers, lights and particles the recorder collects once at spawn. per frame they are addressed by index, so the client rebuilds the hierarchy from the paths without string lookups per frame. the entity root is index 0.
    internal sealed class TrackedEntity
    {
        /// <summary>
        /// compared against squared distance, so a move counts only above 0.001 units (sqrt of
        /// 1e-06).
        /// </summary>
        private const float PosEpsilonSqr = 1e-06f;
        /// <summary>
        /// |dot| of two unit quaternions is cos(half the angle between them), so values under
        /// 0.999995 mean a turn of roughly 0.36 degrees or more. The absolute value makes q and -q,
        /// which are the same rotation, compare as equal.
        /// </summary>
        private const float RotDotThreshold = 0.999995f;
        private const float ScaleEpsilonSqr = 1e-06f;

        public int Id;
        public EntityKind Kind;
        public Component Source;
        public Transform Root;
        public string PrefabKey = "";
        public string DisplayName = "";
        /// <summary>
        /// stays -1 for every kind except players, and also for a player not found in
        /// allPlayerScripts.
        /// </summary>
        public int PlayerIndex = -1;
        public long SceneKey;    // which scene piece this entity stands for
        private Transform[] _transforms;     // index 0 is Root, everything else is a descendant
        /// <summary>
        /// parallel to _transforms: _paths[i] is the root-relative path of _transforms[i], and ""
        /// if no path could be built.
        /// </summary>
        private string[] _paths;
        private Renderer[] _renderers;       // enabled state is not captured for the player
        private string[] _rendererPaths;
        private Light[] _lights;
        private string[] _lightPaths;
        private ParticleSystem[] _particles;
        private string[] _particlePaths;
        /// <summary>
        /// isPlaying of each particle system as last written, by particle index.
        /// </summary>
        private bool[] _lastParticleBits;
        /// <summary>
        /// both flags are false for players and true for every kind built through BuildGeneric.
        /// </summary>
        private bool _captureRenderers;
        private bool _captureActive;

        /// <summary>
        /// per-transform baselines, indexed like _transforms. Slot 0 of the pose arrays is never
        /// read, because the root is compared in world space through _lastRootPos and _lastRootRot.
        /// </summary>
        private Vector3[] _lastPos;
        private Quaternion[] _lastRot;
        private Vector3[] _lastScale;
        private bool[] _lastActive;
        private bool[] _lastRendererBits;
        private bool[] _lastLightBits;
        private Vector3 _lastRootPos;
        private Quaternion _lastRootRot;
        /// <summary>
        /// cleared by WriteSpawn and set at the end of a CaptureState that wrote something; while
        /// false, every section is flagged as changed.
        /// </summary>
        private bool _wroteOnce;
        /// <summary>
        /// last suit name written for each renderer index, so CaptureSlow emits a Material record
        /// only when the name differs.
        /// </summary>
        private string[] _lastSuits;
        private string _lastCosmetics;
        private Action _unsubscribeMirage;
        private bool _mirageChecked;
        /// <summary>
        /// 0 means no Mirage lookup has run yet; the first lookup sets it to five seconds later.
        /// </summary>
        private float _mirageCheckUntil;
        private string _lastMeta;
        private Vector3 _lastCamPos;
        private Quaternion _lastCamRot;

        /// <summary>
        /// cleared and refilled on each CaptureState: _changed holds transform indices and
        /// _changedFlags the matching pos/rot/scale bits at the same position.
        /// </summary>
        private readonly List<int> _changed = new List<int>(128);
        private readonly List<byte> _changedFlags = new List<byte>(128);

        public bool WasDead;

        /// <summary>
        /// uses Unity's overloaded null check, so a destroyed Source or Root also makes this false.
        /// </summary>
        public bool IsAlive => Source != null && Root != null;

        /// <summary>
        /// returns null for any component that matches none of the handled types, so callers must
        /// check the result. Case order matters if an object could match more than one type.
        /// </summary>
        public static TrackedEntity Create(int id, Component source)
        {
            var e = new TrackedEntity { Id = id, Source = source };
            switch (source)
            {
                case PlayerControllerB p:
                    e.Kind = EntityKind.Player;
                    e.PrefabKey = "player";
                    e.DisplayName = p.playerUsername;
                    e.Root = p.transform;
                    // index in the player list, so the client can match the right player
                    e.PlayerIndex = StartOfRound.Instance != null ? Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p) : -1;
                    e.BuildPlayer(p);
                    break;
                case EnemyAI ai:
                    e.Kind = EntityKind.Enemy;
                    // without an enemyType, both key and name fall back to the cleaned object
                    // name.
                    e.PrefabKey = ai.enemyType != null ? ai.enemyType.name : Hierarchy.CleanName(ai.name);
                    e.DisplayName = ai.enemyType != null ? ai.enemyType.enemyName : Hierarchy.CleanName(ai.name);
                    e.Root = ai.transform;
                    e.BuildGeneric();
                    break;
                case GrabbableObject g:
                    e.Kind = EntityKind.Item;
                    e.PrefabKey = g.itemProperties != null ? g.itemProperties.name : Hierarchy.CleanName(g.name);
                    e.DisplayName = g.itemProperties != null ? g.itemProperties.itemName : Hierarchy.CleanName(g.name);
                    e.Root = g.transform;
                    e.BuildGeneric();
                    break;
                case DeadBodyInfo d:
                    e.Kind = EntityKind.Ragdoll;
                    e.PrefabKey = Hierarchy.CleanName(d.gameObject.name);
                    e.DisplayName = d.playerScript != null ? "Body of " + d.playerScript.playerUsername : "Body";
                    e.Root = d.transform;
                    e.BuildGeneric();
                    break;
                case AutoParentToShip f:
                    e.Kind = EntityKind.Furniture;
                    e.PrefabKey = FurnitureKey(f);
                    e.DisplayName = Hierarchy.CleanName(f.gameObject.name);
                    e.Root = f.transform;
                    e.BuildGeneric();
                    break;
                case VehicleController v:
                    e.Kind = EntityKind.Vehicle;
                    e.PrefabKey = Hierarchy.CleanName(v.gameObject.name);
                    e.DisplayName = "Cruiser";
                    e.Root = v.transform;
                    e.BuildGeneric();
                    break;
                default:
                    return null;
            }
            return e;
        }

        /// <summary>
        /// the ship hierarchy is large, so its transform cap is raised from the default 768 to
        /// 4096.
        /// </summary>
        public static TrackedEntity CreateShip(int id, Transform shipRoot)
        {
            var e = new TrackedEntity
            {
                Id = id, Source = shipRoot, Root = shipRoot,
                Kind = EntityKind.Ship, PrefabKey = "ship", DisplayName = "Ship",
                _maxTransforms = 4096,
            };
            e.BuildGeneric();
            return e;
        }

        /// <summary>
        /// key and display name are both the component's type name, so source must not be null.
        /// </summary>
        public static TrackedEntity CreateScene(int id, Component source, Transform root, long key)
        {
            var e = new TrackedEntity
            {
                Id = id, Source = source, Root = root,
                Kind = EntityKind.Scene, SceneKey = key,
                PrefabKey = source.GetType().Name, DisplayName = source.GetType().Name,
            };
            e.BuildGeneric();
            return e;
        }

        // suits and unlockables get their own keys, everything else goes by its object name.
        public static string FurnitureKey(AutoParentToShip a)
        {
            // a suit is checked first and gets the key "suit" even if it also has a placeable
            // object.
            if (a.GetComponent<UnlockableSuit>() != null) return "suit";
            var po = a.GetComponentInChildren<PlaceableShipObject>(true);
            var list = StartOfRound.Instance != null ? StartOfRound.Instance.unlockablesList : null;
            // unlockableID is bounds-checked against the list; an id of -1 or one past the end
            // falls through to the object name.
            if (po != null && list != null && po.unlockableID >= 0 && po.unlockableID < list.unlockables.Count)
                return "unlockable:" + list.unlockables[po.unlockableID].unlockableName;
            return Hierarchy.CleanName(a.gameObject.name);
        }

        /// <summary>
        /// Collect stops adding once the list holds this many transforms, root included. Deeper or
        /// later parts of a large tree are therefore dropped in depth-first order.
        /// </summary>
        private int _maxTransforms = 768;

        /// <summary>
        /// a cosmetic object detected on any component of the transform also counts as foreign.
        /// </summary>
        private static bool IsForeignEntity(Transform t)
        {
            // roots of other tracked objects are tracked on their own, never as children of this tree.
            if (t.GetComponent<AutoParentToShip>() != null || t.GetComponent<GrabbableObject>() != null ||
                t.GetComponent<EnemyAI>() != null || t.GetComponent<PlayerControllerB>() != null ||
                t.GetComponent<DeadBodyInfo>() != null) return true;
            foreach (var c in t.GetComponents<Component>())
                if (Compat.MoreCompanyCompat.IsCosmeticObject(c)) return true;
            return false;
        }

        /// <summary>
        /// depth-first preorder, which fixes the index of each transform. For example, Root(0) with
        /// children A and B, and A with child A1, gives A=1, A1=2, B=3. A foreign child is skipped
        /// together with its whole subtree because the loop continues before recursing.
        /// </summary>
        private void Collect(Transform t, List<Transform> into)
        {
            for (int i = 0; i < t.childCount && into.Count < _maxTransforms; i++)
            {
                var c = t.GetChild(i);
                if (IsForeignEntity(c)) continue;
                into.Add(c);
                Collect(c, into);
            }
        }

        /// <summary>
        /// false before Finish has run; otherwise true only for transforms collected into this
        /// entity, including the root.
        /// </summary>
        public bool OwnsTransform(Transform t) => _transformSet != null && _transformSet.Contains(t);

        private HashSet<Transform> _transformSet;

        /// <summary>
        /// if thisPlayerModel is null or is not under the player, the walk ends at null and the
        /// child named "ScavengerModel" is used instead; that can also be null.
        /// </summary>
        public static Transform PlayerModelRoot(PlayerControllerB p)
        {
            var mr = p.thisPlayerModel != null ? p.thisPlayerModel.transform : null;
            // thisPlayerModel sits deeper in the hierarchy, walk up to the direct child of the player
            while (mr != null && mr.parent != p.transform) mr = mr.parent;
            return mr ?? p.transform.Find("ScavengerModel");
        }

        // player
        private void BuildPlayer(PlayerControllerB p)
        {
            // the night vision lights are left out of the light list.
            var list = new List<Transform> { Root };
            Collect(Root, list);
            _captureRenderers = false;
            _captureActive = false;
            // renderer enabled and active flags are not recorded for players; only transforms,
            // lights and particles are.
            Finish(list, Root, l => l != p.nightVision && l != p.nightVisionRadar);
        }

        // generic
        private void BuildGeneric()
        {
            var list = new List<Transform> { Root };
            Collect(Root, list);
            _captureRenderers = true;
            _captureActive = true;
            Finish(list, Root, null);
        }

        /// <summary>
        /// a renderer, light or particle system is kept only if its transform is in _transformSet.
        /// Components under foreign entities or beyond the transform cap are therefore left out
        /// even though GetComponentsInChildren finds them.
        /// </summary>
        private void Finish(List<Transform> list, Transform componentRoot, Func<Light, bool> lightFilter)
        {
            _transforms = list.ToArray();
            _transformSet = new HashSet<Transform>(_transforms);
            _paths = new string[_transforms.Length];
            for (int i = 0; i < _transforms.Length; i++)
                _paths[i] = Hierarchy.PathOf(Root, _transforms[i]) ?? "";

            var rendererList = new List<Renderer>();
            foreach (var r in componentRoot.GetComponentsInChildren<Renderer>(true))
                if (_transformSet.Contains(r.transform)) rendererList.Add(r);
            _renderers = rendererList.ToArray();
            _rendererPaths = Array.ConvertAll(_renderers,
                r => Hierarchy.PathOf(Root, r.transform) ?? "");

            var lightList = new List<Light>();
            foreach (var l in componentRoot.GetComponentsInChildren<Light>(true))
                if (_transformSet.Contains(l.transform) && (lightFilter == null || lightFilter(l))) lightList.Add(l);
            _lights = lightList.ToArray();
            _lightPaths = Array.ConvertAll(_lights,
                l => Hierarchy.PathOf(Root, l.transform) ?? "");

            var particleList = new List<ParticleSystem>();
            foreach (var ps in componentRoot.GetComponentsInChildren<ParticleSystem>(true))
                if (_transformSet.Contains(ps.transform)) particleList.Add(ps);
            _particles = particleList.ToArray();
            _particlePaths = Array.ConvertAll(_particles,
                ps => Hierarchy.PathOf(Root, ps.transform) ?? "");
            // all baseline arrays start false or zero and are sized to their component lists; the
            // first write is forced through _wroteOnce, not through these values.
            _lastParticleBits = new bool[_particles.Length];

            int n = _transforms.Length;
            _lastPos = new Vector3[n];
            _lastRot = new Quaternion[n];
            _lastScale = new Vector3[n];
            _lastActive = new bool[n];
            _lastRendererBits = new bool[_renderers.Length];
            _lastLightBits = new bool[_lights.Length];
            // indexed by renderer, not by transform.
            _lastSuits = new string[_renderers.Length];
        }

        // recording
        public void WriteSpawn(BinaryWriter w)
        {
            w.Write((byte)Rec.Spawn);
            w.Write(Id);
            w.Write((byte)Kind);
            w.Write(PrefabKey ?? "");
            w.Write(DisplayName ?? "");
            w.Write(PlayerIndex);
            w.Write(SceneKey);
            IO.WriteStrings(w, _paths);
            IO.WriteStrings(w, _rendererPaths);
            IO.WriteStrings(w, _lightPaths);
            IO.WriteStrings(w, _particlePaths);
            _wroteOnce = false;
        }

        // an item held by the local player takes its pose from the server item holder.
        private void RootPose(out Vector3 pos, out Quaternion rot)
        {
            pos = Root.position;
            rot = Root.rotation;
            if (Kind != EntityKind.Item) return;
            if (!(Source is GrabbableObject g) || !g.isHeld || g.isPocketed) return;
            if (g.playerHeldBy == null || g.itemProperties == null) return;
            if (GameNetworkManager.Instance == null || g.playerHeldBy != GameNetworkManager.Instance.localPlayerController) return;
            if (g.playerHeldBy.serverItemHolder == null) return;
            var h = g.playerHeldBy.serverItemHolder;
            rot = h.rotation * Quaternion.Euler(g.itemProperties.rotationOffset);
            pos = h.position + h.rotation * g.itemProperties.positionOffset;
        }

        public void CaptureState(BinaryWriter w)
        {
            // on the first capture every section is flagged, so the client gets a full baseline.
            bool first = !_wroteOnce;
            StateFlags flags = StateFlags.None;

            RootPose(out var rootPos, out var rootRot);
            // the root pose is compared in world space; other transforms below are compared in
            // local space relative to their parents.
            if (first || (rootPos - _lastRootPos).sqrMagnitude > PosEpsilonSqr || Mathf.Abs(Quaternion.Dot(rootRot, _lastRootRot)) < RotDotThreshold)
                flags |= StateFlags.RootPose;

            // only transforms that changed are written.
            _changed.Clear(); _changedFlags.Clear();
            // starts at 1 because the root is handled by RootPose.
            for (int i = 1; i < _transforms.Length; i++)
            {
                var t = _transforms[i];
                // a destroyed child is skipped and never written, and its baseline stays as it
                // was.
                if (t == null) continue;
                byte tf = 0;
                var p = t.localPosition; var r = t.localRotation; var s = t.localScale;
                // tf bits: 1 = local position, 2 = local rotation, 4 = local scale; only the set
                // parts are written later.
                if (first || (p - _lastPos[i]).sqrMagnitude > PosEpsilonSqr) tf |= 1;
                if (first || Mathf.Abs(Quaternion.Dot(r, _lastRot[i])) < RotDotThreshold) tf |= 2;
                if (first || (s - _lastScale[i]).sqrMagnitude > ScaleEpsilonSqr) tf |= 4;
                if (tf == 0) continue;
                _changed.Add(i); _changedFlags.Add(tf);
            }
            if (_changed.Count > 0)
                flags |= StateFlags.Transforms;

            bool[] activeBits = null;
            if (_captureActive)
            {
                // unlike the pose loop, this covers index 0 too, and it uses activeSelf, not
                // activeInHierarchy. A destroyed transform reads as false.
                activeBits = new bool[_transforms.Length];
                bool ac = first;
                for (int i = 0; i < activeBits.Length; i++)
                {
                    activeBits[i] = _transforms[i] != null && _transforms[i].gameObject.activeSelf;
                    if (activeBits[i] != _lastActive[i]) ac = true;
                }
                if (ac) flags |= StateFlags.Active;
            }

            bool[] rendBits = null;
            if (_captureRenderers && _renderers.Length > 0)
            {
                rendBits = new bool[_renderers.Length];
                bool rc = first;
                for (int i = 0; i < rendBits.Length; i++)
                {
                    rendBits[i] = _renderers[i] != null && _renderers[i].enabled;
                    if (rendBits[i] != _lastRendererBits[i]) rc = true;
                }
                if (rc) flags |= StateFlags.Renderers;
            }

            bool[] lightBits = null;
            if (_lights.Length > 0)
            {
                lightBits = new bool[_lights.Length];
                bool lc = first;
                for (int i = 0; i < lightBits.Length; i++)
                {
                    lightBits[i] = _lights[i] != null && _lights[i].enabled;
                    if (lightBits[i] != _lastLightBits[i]) lc = true;
                }
                if (lc) flags |= StateFlags.Lights;
            }
            bool[] partBits = null;
            if (_particles.Length > 0)
            {
                partBits = new bool[_particles.Length];
                bool pc = first;
                for (int i = 0; i < partBits.Length; i++)
                {
                    partBits[i] = _particles[i] != null && _particles[i].isPlaying;
                    if (partBits[i] != _lastParticleBits[i]) pc = true;
                }
                if (pc) flags |= StateFlags.Particles;
            }

            // nothing is written and _wroteOnce is left unchanged, so a first capture with nothing
            // flagged is retried as first next time.
            if (flags == StateFlags.None) return;

            w.Write((byte)Rec.State);
            w.Write(Id);
            w.Write((byte)flags);

            if ((flags & StateFlags.RootPose) != 0)
            {
                IO.Write(w, rootPos);
                IO.Write(w, rootRot);
                _lastRootPos = rootPos; _lastRootRot = rootRot;
            }

            if ((flags & StateFlags.Transforms) != 0)
            {
                // the count and each index are written as ushort, which holds the 4096 ship cap.
                w.Write((ushort)_changed.Count);
                for (int k = 0; k < _changed.Count; k++)
                {
                    int i = _changed[k]; byte tf = _changedFlags[k]; var t = _transforms[i];
                    w.Write((ushort)i);
                    w.Write(tf);
                    // rotation uses the packed format while positions and scales are written in
                    // full. Each baseline is updated only for the parts that were written.
                    if ((tf & 1) != 0) { Vector3 p = t.localPosition; IO.Write(w, p); _lastPos[i] = p; }
                    if ((tf & 2) != 0) { Quaternion r = t.localRotation; IO.WritePacked(w, r); _lastRot[i] = r; }
                    if ((tf & 4) != 0) { Vector3 s = t.localScale; IO.Write(w, s); _lastScale[i] = s; }
                }
            }

            if ((flags & StateFlags.Active) != 0)
            {
                IO.WriteBits(w, activeBits);
                // a new array is allocated each call, so storing the reference as the baseline is
                // enough.
                _lastActive = activeBits;
            }
            if ((flags & StateFlags.Renderers) != 0)
            {
                IO.WriteBits(w, rendBits);
                _lastRendererBits = rendBits;
            }
            if ((flags & StateFlags.Lights) != 0)
            {
                IO.WriteBits(w, lightBits);
                _lastLightBits = lightBits;
            }
            if ((flags & StateFlags.Particles) != 0)
            {
                IO.WriteBits(w, partBits);
                _lastParticleBits = partBits;
            }
            _wroteOnce = true;
        }

        public void CapturePlayer(BinaryWriter w)
        {
            // does nothing for non-player entities.
            if (!(Source is PlayerControllerB p)) return;
            string suit = Compat.Suits.NameForSuitId(p.currentSuitID) ?? "";
            // set while the player talks into a held walkie-talkie.
            bool onWalkie = p.holdingWalkieTalkie && p.speakingToWalkieTalkie;

            byte flags = 0;
            if (p.isPlayerControlled) flags |= 1;
            if (p.isPlayerDead) flags |= 2;
            if (p.isInsideFactory) flags |= 4;
            if (onWalkie) flags |= 8;
            if (p.isInHangarShipRoom) flags |= 16;
            // health is clamped to one byte: 300 is written as 255 and -5 as 0.
            int health = Mathf.Clamp(p.health, 0, 255);

            // the joined string acts as a change key. Any change in name, Steam id, flag bits,
            // health or suit re-sends the whole PlayerMeta record, and _lastMeta starts null, so
            // the first call always writes.
            string meta = p.playerUsername + "|" + p.playerSteamId + "|" + flags + "|" + health + "|" + suit;
            if (meta != _lastMeta)
            {
                _lastMeta = meta;
                DisplayName = p.playerUsername; // nametag must follow the live name, not the one captured at spawn
                w.Write((byte)Rec.PlayerMeta);
                w.Write(Id);
                w.Write(p.playerUsername ?? "");
                w.Write(p.playerSteamId);
                w.Write(flags);
                w.Write((byte)health);
                w.Write(suit);
            }

            // camera pose only while the player is alive and controlled.
            if (p.gameplayCamera != null && p.isPlayerControlled && !p.isPlayerDead)
            {
                var cam = p.gameplayCamera.transform;
                Vector3 cp = cam.position;
                Quaternion cr = cam.rotation;

                // _lastCamRot starts as the all-zero struct, whose dot with any rotation is 0, so
                // the first eligible call always writes a camera record.
                if ((cp - _lastCamPos).sqrMagnitude > PosEpsilonSqr || Mathf.Abs(Quaternion.Dot(cr, _lastCamRot)) < RotDotThreshold)
                {
                    _lastCamPos = cp; _lastCamRot = cr;
                    w.Write((byte)Rec.PlayerCamera);
                    w.Write(Id);
                    IO.Write(w, cp);
                    IO.Write(w, cr);
                }
            }
        }

        /// <summary>
        /// emits only what changed since the last call. time must increase across calls for the
        /// Mirage timeout to end.
        /// </summary>
        public void CaptureSlow(BinaryWriter w, float time)
        {
            // the suit is one renderer with skinned variants, only the material says which one is on
            for (int i = 0; i < _renderers.Length; i++)
            {
                // particle renderers are skipped. A null material name is ignored without clearing
                // _lastSuits, so unknown materials never produce records.
                if (_renderers[i] == null || _renderers[i] is ParticleSystemRenderer) continue;
                string n = Compat.Suits.NameForMaterial(_renderers[i].sharedMaterial);
                if (n == null || n == _lastSuits[i]) continue;
                _lastSuits[i] = n;
                w.Write((byte)Rec.Material);
                w.Write(Id);
                w.Write((ushort)i);
                w.Write(n);
            }

            if (Kind == EntityKind.Player || Kind == EntityKind.Enemy || Kind == EntityKind.Ragdoll)
            {
                string[] cos = Compat.MoreCompanyCompat.ReadCosmetics(Root);
                // a null cosmetics list and an empty one both give the key "". With _lastCosmetics
                // starting null, neither produces a record on the first call.
                string key = cos == null ? "" : string.Join("|", cos);
                if (key != (_lastCosmetics ?? ""))
                {
                    _lastCosmetics = key;
                    w.Write((byte)Rec.Cosmetics);
                    w.Write(Id);
                    IO.WriteStrings(w, cos ?? new string[0]);
                }
            }

            // runs on each call until a stream is found or, failing that, until more than five
            // seconds pass after the first attempt. After either outcome _mirageChecked stops
            // further lookups. Example: first call at time 10 sets the deadline to 15.
            if (!_mirageChecked && Kind != EntityKind.Item && Plugin.RecordMirage.Value && Compat.MirageCompat.Present)
            {
                if (_mirageCheckUntil == 0f) _mirageCheckUntil = time + 5f;
                var stream = Compat.MirageCompat.FindStream(Source.gameObject);
                if (stream != null)
                {
                    _unsubscribeMirage = Compat.MirageCompat.Subscribe(stream, Id);
                    _mirageChecked = true;
                }
                else if (time > _mirageCheckUntil)
                {
                    _mirageChecked = true;
                }
            }
        }

        /// <summary>
        /// can be called more than once; the unsubscribe action runs only once because it is
        /// cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            _unsubscribeMirage?.Invoke();
            _unsubscribeMirage = null;
        }
    }

    internal static class AudioClock
    {
        /// <summary>
        /// set when the class is initialised and again by Reset.
        /// </summary>
        private static long _origin = System.Diagnostics.Stopwatch.GetTimestamp();
        public static void Reset() { _origin = System.Diagnostics.Stopwatch.GetTimestamp(); }
        /// <summary>
        /// elapsed ticks divided by ticks per second give seconds as a double.
        /// </summary>
        public static double Now => (System.Diagnostics.Stopwatch.GetTimestamp() - _origin) / (double)System.Diagnostics.Stopwatch.Frequency;
    }
}
