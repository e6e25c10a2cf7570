/*
 * Plays back a recording by pairing its entity timelines with puppets and with matching live scene
 * objects, then driving them every frame from one shared clock. Begin saves the camera, player and
 * ship state it is about to change, indexes scene props, door triggers and big doors by position
 * key, hides the live ship and seeks to zero. End undoes each of those changes. Each Update reads
 * hotkeys, advances the clock, spawns puppets lazily near their lifetimes, applies power,
 * flickers, time of day and doors, updates sound and then places the camera. LateUpdate keeps ship
 * lights off and carries unrecorded furniture along with the ship puppet.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalReplay.Format;
using LethalReplay.Util;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalReplay.Playback;

/// <summary>Builds puppets for one replay and drives them from the clock.</summary>
internal sealed class ReplaySession
{
    /// <summary>
    /// The recording being played; its Duration bounds every seek and every clock advance.
    /// </summary>
    public readonly ReplayData Data;
    /// <summary>
    /// Playback time, speed and play state; Update advances it, and the puppets, sound player and
    /// world state all read from it.
    /// </summary>
    public readonly ReplayClock Clock = new();

    /// <summary>
    /// UpdateCamera switches on this every frame; hotkeys, FollowPlayer and FreeCam set it.
    /// </summary>
    public CamMode Mode;
    /// <summary>
    /// Index into Data.Players of the followed player, or -1 when none has been chosen;
    /// UpdateCamera range-checks it before use.
    /// </summary>
    public int Target = -1;
    /// <summary>
    /// Begin overwrites Fov with the live camera's field of view. OrbitDistance is the third-person
    /// radius, and the scroll wheel keeps it within 1 to 20.
    /// </summary>
    public float Fov = 66f, OrbitDistance = 4f;
    /// <summary>
    /// Scales the configured free-camera speed; shift plus scroll multiplies it by 1.25 or 0.8,
    /// clamped to 0.05..20.
    /// </summary>
    public float CamSpeedMultiplier = 1f;
    /// <summary>
    /// AddKeyframe keeps these sorted by time, because SamplePath walks them in order.
    /// </summary>
    public readonly List<CamKey> PathKeys = new();

    /// <summary>
    /// CursorFree stops mouse look; when UiCapturesMouse is also set, scrolling is ignored as well.
    /// </summary>
    public bool CursorFree, UiCapturesMouse;

    /// <summary>
    /// Puppets by entity id, including the ship puppet made in Begin; Update fills it lazily and
    /// End destroys them all.
    /// </summary>
    private readonly Dictionary<int, Puppet> _puppets = new();
    /// <summary>
    /// Ids of entities whose puppet could not be made, so Update does not retry them every frame.
    /// </summary>
    private readonly HashSet<int> _unmatched = new();
    /// <summary>
    /// Live scene props by position key; when two share a key, only the first one found is kept.
    /// CreatePuppet looks them up by an entity's SceneKey.
    /// </summary>
    private readonly Dictionary<long, SceneProps.Prop> _sceneProps = new();
    private readonly Dictionary<long, AnimatedObjectTrigger> _triggers = new();
    /// <summary>
    /// Last open state written to each trigger, so a door is written only when its recorded state
    /// changes.
    /// </summary>
    private readonly Dictionary<long, bool> _appliedTriggers = new();
    private readonly Dictionary<long, TerminalAccessibleObject> _bigDoors = new();
    /// <summary>
    /// Same as _appliedTriggers, for big doors and keyed as in _bigDoors.
    /// </summary>
    private readonly Dictionary<long, bool> _appliedBigDoors = new();
    /// <summary>isPoweredOn before we forced it on, so End restores it.</summary>
    private readonly Dictionary<TerminalAccessibleObject, bool> _poweredBefore = new();
    /// <summary>
    /// Created in Begin with a lookup into _puppets and disposed in End.
    /// </summary>
    private SoundPlayer _sounds;

    /// <summary>
    /// Direct access to the door's non-public isPoweredOn field. It is read to save the door's
    /// power state, then written to force it on and later to restore it.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> PoweredOn =
        AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isPoweredOn");

    // ---- Ship ---------------------------------------------------------

    private Transform _realShip;
    private Puppet _shipPuppet;
    /// <summary>
    /// Renderers, lights and decorative behaviours that HideTree changed, with the prior enabled
    /// state of the lights and behaviours, so RestoreRealShip undoes exactly what was changed.
    /// </summary>
    private readonly List<Renderer> _hiddenShipRenderers = new();
    private readonly List<(Light, bool)> _hiddenShipLights = new();
    private readonly List<(Behaviour, bool)> _hiddenShipBehaviours = new();
    /// <summary>
    /// Unrecorded furniture with its pose relative to the real ship; LateUpdate replays that pose
    /// against the ship puppet.
    /// </summary>
    private readonly List<(Transform, Vector3 localPos, Quaternion localRot)> _furniture = new();

    // ---- Camera -------------------------------------------------------

    private Camera _cam;
    /// <summary>
    /// Replay camera pose. The modes change these fields rather than the transform, and ApplyCamera
    /// copies them onto the camera.
    /// </summary>
    private Vector3 _camPos;
    private Quaternion _camRot = Quaternion.identity;
    /// <summary>
    /// Free-look angles in degrees. Mouse input keeps pitch within ±89, and _camRot is rebuilt from
    /// them.
    /// </summary>
    private float _yaw, _pitch;
    /// <summary>
    /// Live camera and player state saved in Begin and written back in End.
    /// </summary>
    private Vector3 _camLocalPosBefore;
    private Quaternion _camLocalRotBefore;
    private float _fovBefore;
    private bool _insideBefore;
    private bool _nightVisionBefore;
    /// <summary>
    /// Copy of the night-vision light attached to the camera. _nvIntensity and _nvRange hold its
    /// base values for scaling, and _nvLastOn is the level a toggle restores.
    /// </summary>
    private Light _nightVision;
    private float _nvIntensity, _nvRange, _nvLastOn = 1f;
    /// <summary>
    /// The puppet currently drawn in first-person form; there is at most one at a time.
    /// </summary>
    private Puppet _firstPersonPuppet;

    // ---- World state --------------------------------------------------

    private bool? _appliedPower;   // null = never applied
    /// <summary>
    /// Clock time seen by the last ApplyWorld, or -1 before the first call; used to find flickers
    /// crossed since then.
    /// </summary>
    private float _lastWorldTime = -1f;

    public ReplaySession(ReplayData data) { Data = data; }

    // =================================================================
    // Lifecycle
    // =================================================================

    public void Begin()
    {
        var start = StartOfRound.Instance;
        var local = GameNetworkManager.Instance.localPlayerController;
        // The local player's gameplay camera becomes the replay camera. Its local pose, field of
        // view, inside flag and night-vision state are saved first so End can restore them.
        _cam = local.gameplayCamera;
        _camLocalPosBefore = _cam.transform.localPosition;
        _camLocalRotBefore = _cam.transform.localRotation;
        _fovBefore = _cam.fieldOfView;
        _insideBefore = local.isInsideFactory;
        _nightVisionBefore = local.nightVision != null && local.nightVision.enabled;
        Fov = _fovBefore;
        // Must follow the assignment of _cam, since the light is parented to the camera.
        CreateNightVision(local);

        // The ship root is the ship animator's transform when there is one, otherwise the elevator
        // transform.
        _realShip = start.shipAnimator != null ? start.shipAnimator.transform : start.elevatorTransform;

        foreach (var p in SceneProps.FindAll())
        {
            // Position keys are what tie recorded objects to live ones; on a key collision the
            // first object found wins.
            long k = IO.PositionKey(p.Source.transform.position);
            if (!_sceneProps.ContainsKey(k)) _sceneProps[k] = p;
        }
        foreach (var t in Object.FindObjectsOfType<AnimatedObjectTrigger>())
        {
            // Big doors are driven separately (below), and triggers inside the
            // ship are skipped.
            if (t.TryGetComponent(out TerminalAccessibleObject bigDoor) && bigDoor.isBigDoor) continue;
            if (_realShip != null && t.transform.IsChildOf(_realShip)) continue;
            long k = IO.PositionKey(t.transform.position);
            if (!_triggers.ContainsKey(k)) _triggers[k] = t;
        }
        foreach (var d in Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            // Only big doors are kept here; other terminal objects are ignored.
            if (!d.isBigDoor) continue;
            long k = IO.PositionKey(d.transform.position);
            if (!_bigDoors.ContainsKey(k)) _bigDoors[k] = d;
        }

        // The ship puppet is made up front and registered under the ship's id, so a Ship entity
        // with that id is found already spawned in Update.
        if (Data.Ship != null && _realShip != null)
        {
            _shipPuppet = new Puppet(Data.Ship);
            _puppets[Data.Ship.Id] = _shipPuppet;
            HideRealShip();
        }

        // The lookup reads _puppets at each call, so it sees puppets spawned after this point and
        // returns null for ids with no puppet.
        _sounds = new SoundPlayer(Data, id => _puppets.TryGetValue(id, out var p) ? p : null);

        var first = Data.Players.FirstOrDefault();
        // Starts from the first player's recorded view at time 0 when both position and rotation
        // sample. Otherwise the camera is placed 8 up and 12 back from the ship, or from the
        // origin, pitched down 20 degrees.
        if (first != null && first.CamPos.Sample(0, out var pos) && first.CamRot.Sample(0, out var rot))
        {
            _camPos = pos;
            SetRotation(rot);
        }
        else
        {
            _camPos = (_realShip != null ? _realShip.position : Vector3.zero) + new Vector3(0, 8, -12);
            SetRotation(Quaternion.Euler(20, 0, 0));
        }

        // Sets the clock to 0; puppets are placed by the next Update.
        Seek(0);
    }

    /// <summary>
    /// Hide the ship the game has loaded for the live round so it does not show
    /// through the replay ship. Renderers are turned off rather than deactivating
    /// objects. Anything a player is holding is left alone.
    /// </summary>
    private void HideRealShip()
    {
        HideTree(_realShip);

        // Furniture parented to the ship is recorded too and drawn from the
        // puppet. Hidden, since otherwise it is drawn twice.
        bool recorded = Data.Entities.Values.Any(e => e.Kind == EntityKind.Furniture);
        foreach (var fp in Object.FindObjectsOfType<AutoParentToShip>())
        {
            if (recorded) { HideTree(fp.transform); continue; }

            // Not recorded: the puppet has nothing to draw, so the real piece is
            // left visible and repositioned with the ship (LateUpdate).
            var tr = fp.transform;
            // Stored relative to the real ship; LateUpdate rebuilds the pose against the puppet so
            // the piece follows the replayed ship.
            _furniture.Add((tr, _realShip.InverseTransformPoint(tr.position),
                Quaternion.Inverse(_realShip.rotation) * tr.rotation));
        }

        // Switches off the lights HideTree collected; LateUpdate repeats this every frame.
        HideShipLights();
    }

    private void HideTree(Transform root)
    {
        // Inactive children are included, so objects that activate later stay hidden too.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers already forced off are skipped, so RestoreRealShip does not turn on
            // something that was hidden before the session.
            if (r == null || r.forceRenderingOff) continue;
            if (r.GetComponentInParent<PlayerControllerB>() != null) continue;
            if (r.GetComponentInParent<GrabbableObject>() != null) continue;
            _hiddenShipRenderers.Add(r);
            r.forceRenderingOff = true;
        }
        foreach (var l in root.GetComponentsInChildren<Light>(true))
        {
            if (l == null || l.GetComponentInParent<PlayerControllerB>() != null) continue;
            // Lights are only recorded here, with their current enabled state; HideShipLights
            // switches them off.
            _hiddenShipLights.Add((l, l.enabled));
        }
        foreach (var b in root.GetComponentsInChildren<Behaviour>(true))
        {
            if (b == null) continue;
            // Only canvases and components whose type is named DecalProjector are disabled,
            // matched by type name.
            bool deco = b is Canvas || b.GetType().Name == "DecalProjector";
            if (!deco) continue;
            if (b.GetComponentInParent<PlayerControllerB>() != null) continue;
            _hiddenShipBehaviours.Add((b, b.enabled));
            b.enabled = false;
        }
    }

    private void RestoreRealShip()
    {
        foreach (var r in _hiddenShipRenderers)
            if (r != null) r.forceRenderingOff = false;   // we only ever set it true
        foreach (var (l, was) in _hiddenShipLights)
            if (l != null) l.enabled = was;
        foreach (var (b, was) in _hiddenShipBehaviours)
            if (b != null) b.enabled = was;
        _hiddenShipRenderers.Clear();
        _hiddenShipLights.Clear();
        _hiddenShipBehaviours.Clear();
        // Clearing the furniture list stops LateUpdate from moving those pieces.
        _furniture.Clear();
    }

    public void End()
    {
        // Sound stops first. The first-person puppet is reverted while it still exists, before all
        // puppets are destroyed.
        _sounds?.Dispose();
        _sounds = null;
        SetFirstPersonPuppet(null);
        foreach (var p in _puppets.Values) p.Destroy();
        _puppets.Clear();

        RestoreRealShip();
        // Each big door that was forced on goes back to the power state saved when it was first
        // driven.
        foreach (var (g, was) in _poweredBefore)
            if (g != null) PoweredOn(g) = was;
        _poweredBefore.Clear();

        if (_cam != null)
        {
            _cam.transform.localPosition = _camLocalPosBefore;
            _cam.transform.localRotation = _camLocalRotBefore;
            _cam.fieldOfView = _fovBefore;
        }
        // Guarded because the network manager or the local player may no longer exist when End
        // runs.
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null)
        {
            local.isInsideFactory = _insideBefore;
            if (local.nightVision != null) local.nightVision.enabled = _nightVisionBefore;
        }
        if (_nightVision != null) Object.Destroy(_nightVision.gameObject);
        _nightVision = null;
        PuppetFactory.Reset();
    }

    public IEnumerable<Puppet> Puppets => _puppets.Values;
    /// <summary>
    /// Counts scene doors that also have a recorded track.
    /// </summary>
    public int MatchedDoors => _triggers.Count(kv => Data.Triggers.ContainsKey(kv.Key));
    /// <summary>
    /// Counts every entity whose puppet could not be made, whatever its kind.
    /// </summary>
    public int UnmatchedSceneProps => _unmatched.Count;
    public Camera Camera => _cam;
    public Vector3 CameraPosition => _camPos;

    /// <summary>Puppet for an entity, if it has been spawned. Null otherwise.</summary>
    public Puppet PuppetFor(EntityTimeline e)
        => e != null && _puppets.TryGetValue(e.Id, out var p) ? p : null;

    /// <summary>
    /// Only moves the clock; puppets, world state and camera follow on the next Update. Example:
    /// Seek(-5) gives 0, and Seek(Duration + 10) gives Duration.
    /// </summary>
    public void Seek(float t)
    {
        Clock.Time = Mathf.Clamp(t, 0, Data.Duration);
    }

    public void StepSpeed(int dir)
    {
        // A speed missing from Speeds is treated as 1x (index 3). Example: at 1x, +1 gives 2x; at
        // 8x, further steps up stay at 8x.
        int i = System.Array.FindIndex(Speeds, s => Mathf.Approximately(s, Clock.Speed));
        if (i < 0) i = 3;
        Clock.Speed = Speeds[Mathf.Clamp(i + dir, 0, Speeds.Length - 1)];
    }

    // =================================================================
    // Per-frame
    // =================================================================

    public void Update()
    {
        // Hotkeys run first, so a seek or pause takes effect this frame.
        HandleKeys();

        if (Clock.Playing)
        {
            // Unscaled time, so the game's time scale does not affect playback. Example: at 2x a
            // 16 ms frame advances 32 ms. Reaching the end clamps the time there and pauses.
            Clock.Time += Time.unscaledDeltaTime * Clock.Speed;
            if (Clock.Time >= Data.Duration)
            {
                Clock.Time = Data.Duration;
                Clock.Playing = false;
            }
        }

        float t = Clock.Time;

        foreach (var e in Data.Entities.Values)
        {
            if (!_puppets.TryGetValue(e.Id, out var p))
            {
                if (_unmatched.Contains(e.Id)) continue;
                // Puppets spawn from 0.5 s before spawn time until 0.5 s after despawn. Once
                // created, they are kept and Apply is called every frame, even outside that
                // window.
                if (t < e.SpawnTime - 0.5f || t >= e.DespawnTime + 0.5f) continue;
                p = CreatePuppet(e);
                // A failed creation is final for the rest of the session.
                if (p == null) { _unmatched.Add(e.Id); continue; }
                _puppets[e.Id] = p;
            }
            p.Apply(t, Clock);
        }

        // World, sound and camera run after the puppets, so the camera follows puppets already
        // placed this frame.
        ApplyWorld(t);
        _sounds?.Update(Clock);
        UpdateCamera();
    }

    private Puppet CreatePuppet(EntityTimeline e)
    {
        switch (e.Kind)
        {
            case EntityKind.Scene:
            {
                // Scene entities reuse a live object found by position key; returning null marks
                // them unmatched when no object was found or its source was destroyed.
                if (!_sceneProps.TryGetValue(e.SceneKey, out var prop) || prop.Source == null)
                    return null;
                return new Puppet(e, prop.Root.gameObject, prop.Source);
            }
            case EntityKind.Ship:
                // The ship's puppet is created in Begin (see _shipPuppet).
                return null;
            default:
                return new Puppet(e);
        }
    }

    private void ApplyWorld(float t)
    {
        var rm = RoundManager.Instance;
        if (rm != null)
        {
            // Only call TurnOnAllLights when the power state actually changed.
            bool on = !Data.Power.Sample(t, out bool p) || p;
            if (_appliedPower != on)
            {
                _appliedPower = on;
                // Exceptions from the game call are swallowed so the rest of the frame still runs.
                try { rm.TurnOnAllLights(on); } catch { }
            }

            float dt = t - _lastWorldTime;
            // Flickers fire only during steady playback: a seek, a pause, the first frame or a
            // step of 0.75 s or more skips them. Example: last 10.00, now 10.02, flicker at 10.01
            // fires. At most one fires per frame.
            if (Clock.Playing && _lastWorldTime >= 0 && dt > 0 && dt < 0.75f)
                foreach (float f in Data.Flickers)
                    if (f > _lastWorldTime && f <= t)
                    {
                        try { rm.FlickerLights(false, false); } catch { }
                        break;
                    }
        }
        _lastWorldTime = t;

        // Set the recorded time of day, which drives the exterior light and fog.
        if (Data.World.Sample(t, out var w))
        {
            var tod = TimeOfDay.Instance;
            if (tod != null) tod.globalTime = w.GlobalTime;
        }

        foreach (var (key, track) in Data.Triggers)
        {
            if (!_triggers.TryGetValue(key, out var trig) || trig == null) continue;
            // No sample at this time means closed.
            if (!track.Sample(t, out bool on)) on = false;
            // Read the applied state rather than the door, and only write the
            // door when its state differs.
            if (_appliedTriggers.TryGetValue(key, out var was) && was == on) continue;
            // The first time a door is seen, a matching door only has its state recorded, so
            // nothing is written needlessly at start.
            if (!_appliedTriggers.TryGetValue(key, out was) && trig.boolValue == on)
            {
                _appliedTriggers[key] = on;
                continue;
            }
            _appliedTriggers[key] = on;
            try { trig.SetBoolOnClientOnly(on); } catch { }
        }

        foreach (var (key, track) in Data.BigDoors)
        {
            if (!_bigDoors.TryGetValue(key, out var door) || door == null) continue;
            // A missing sample closes the door.
            if (!track.Sample(t, out bool open)) open = false;

            if (_appliedBigDoors.TryGetValue(key, out var was) && was == open) continue;
            _appliedBigDoors[key] = open;

            try
            {
                // The door is forced powered so it follows the recording
                // whether or not this moon's power is on.
                if (!_poweredBefore.ContainsKey(door))
                    _poweredBefore[door] = PoweredOn(door);
                PoweredOn(door) = true;
                door.SetDoorOpen(open);
            }
            catch { }
        }
    }

    /// <summary>
    /// Keep the real ship's lights off for as long as the session runs. The mesh
    /// is hidden in Begin(), but a lit light still shines onto any replay
    /// geometry passing through the ship's space.
    /// </summary>
    private void HideShipLights()
    {
        foreach (var (l, _) in _hiddenShipLights)
            if (l != null && l.enabled) l.enabled = false;
    }

    public void LateUpdate()
    {
        // Runs every frame, so any ship light turned back on since is switched off again.
        HideShipLights();
        if (_shipPuppet == null || _shipPuppet.Go == null) return;
        var ship = _shipPuppet.Go.transform;
        foreach (var (tr, lp, lr) in _furniture)
            if (tr != null) tr.SetPositionAndRotation(ship.TransformPoint(lp), ship.rotation * lr);
    }

    private void SetRotation(Quaternion q)
    {
        var e = q.eulerAngles;
        // Euler x comes back in 0..360; values above 180 are folded so pitch is signed. Example:
        // 350 becomes -10. Roll is dropped.
        _pitch = e.x > 180 ? e.x - 360 : e.x;
        _yaw = e.y;
        _camRot = Quaternion.Euler(_pitch, _yaw, 0);
    }

    private void SetFirstPersonPuppet(Puppet p)
    {
        // Returns early when unchanged, so the per-frame call does not toggle the puppet again.
        if (_firstPersonPuppet == p) return;
        _firstPersonPuppet?.SetFirstPerson(false);
        _firstPersonPuppet = p;
        _firstPersonPuppet?.SetFirstPerson(true);
    }

    public void FollowPlayer(int index, bool firstPerson)
    {
        // Out-of-range indexes are ignored, leaving mode and target unchanged.
        if (index < 0 || index >= Data.Players.Count) return;
        Target = index;
        Mode = firstPerson ? CamMode.FirstPerson : CamMode.ThirdPerson;
        if (!firstPerson) SetRotation(_camRot); // orbit around current view direction
    }

    public void FreeCam()
    {
        Mode = CamMode.Free;
        SetRotation(_camRot);    // keep the view direction, it's what the user sees
    }

    public void AddKeyframe()
    {
        // A key within 0.05 s of the current time is replaced rather than duplicated; the sort
        // keeps SamplePath's segment search valid.
        PathKeys.RemoveAll(k => Mathf.Abs(k.Time - Clock.Time) < 0.05f);
        PathKeys.Add(new CamKey { Time = Clock.Time, Pos = _camPos, Rot = _camRot, Fov = Fov });
        PathKeys.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    /// <summary>Playback, camera and night-vision hotkeys.</summary>
    private void HandleKeys()
    {
        var k = Keyboard.current;
        if (k == null) return;

        // Escape always frees the cursor; the configured key toggles it.
        if (k.escapeKey.wasPressedThisFrame) CursorFree = true;
        else if (k[Plugin.CursorKey.Value].wasPressedThisFrame) CursorFree = !CursorFree;

        if (k.spaceKey.wasPressedThisFrame)
        {
            // Pressing play at the end (within 0.01 s) rewinds to the start first.
            if (!Clock.Playing && Clock.Time >= Data.Duration - 0.01f) Seek(0);
            Clock.Playing = !Clock.Playing;
        }
        // Steps of 5 s, or 30 s with shift; Seek clamps the result.
        if (k.leftArrowKey.wasPressedThisFrame) Seek(Clock.Time - (k.shiftKey.isPressed ? 30 : 5));
        if (k.rightArrowKey.wasPressedThisFrame) Seek(Clock.Time + (k.shiftKey.isPressed ? 30 : 5));
        if (k.upArrowKey.wasPressedThisFrame) StepSpeed(1);
        if (k.downArrowKey.wasPressedThisFrame) StepSpeed(-1);
        if (k.homeKey.wasPressedThisFrame) Seek(0);

        if (k.fKey.wasPressedThisFrame) FreeCam();
        if (k.tabKey.wasPressedThisFrame && Data.Players.Count > 0)
        {
            // Tab cycles through players while one is followed and starts at player 0 from free or
            // path mode. It stays in third person if already there, otherwise it goes to first
            // person.
            int next = Mode is CamMode.FirstPerson or CamMode.ThirdPerson
                ? (Target + 1) % Data.Players.Count : 0;
            FollowPlayer(next, Mode != CamMode.ThirdPerson);
        }
        // V swaps between first and third person for the current target; from free or path mode it
        // goes to first person.
        if (k.vKey.wasPressedThisFrame && Target >= 0)
            FollowPlayer(Target, Mode != CamMode.FirstPerson);

        if (k.kKey.wasPressedThisFrame) AddKeyframe();
        if (k.nKey.wasPressedThisFrame) ToggleNightVision();
        if (k.leftBracketKey.wasPressedThisFrame) StepNightVision(-0.25f);
        if (k.rightBracketKey.wasPressedThisFrame) StepNightVision(+0.25f);

        // Path mode needs at least two keys; pressing again returns to free mode.
        if (k.pKey.wasPressedThisFrame && PathKeys.Count >= 2)
            Mode = Mode == CamMode.Path ? CamMode.Free : CamMode.Path;
    }

    private void UpdateCamera()
    {
        var kb = Keyboard.current;
        var mouse = Mouse.current;
        float dt = Time.unscaledDeltaTime;

        // Pitch/yaw tracking is needed for orbiting.
        if (mouse != null && !CursorFree)
        {
            // Sensitivity scales the delta. Yaw is unbounded, and pitch is clamped to ±89 so the
            // view cannot pass straight up or down.
            Vector2 d = mouse.delta.ReadValue() * Plugin.MouseSensitivity.Value;
            _yaw += d.x;
            _pitch = Mathf.Clamp(_pitch - d.y, -89f, 89f);
        }

        // Scroll wheel: orbit distance in third-person, camera speed with shift,
        // fov otherwise. Ignored while the cursor is free over a panel that
        // takes the mouse.
        if (mouse != null && !(CursorFree && UiCapturesMouse))
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Only the sign counts, so each notch is one step: 0.5 units of orbit, ×1.25 or
                // ×0.8 speed, or 3 degrees of field of view.
                float s = Mathf.Sign(scroll);
                if (Mode == CamMode.ThirdPerson)
                    OrbitDistance = Mathf.Clamp(OrbitDistance - s * 0.5f, 1f, 20f);
                else if (kb != null && kb.shiftKey.isPressed)
                    CamSpeedMultiplier = Mathf.Clamp(CamSpeedMultiplier * (s > 0 ? 1.25f : 0.8f), 0.05f, 20f);
                else
                    Fov = Mathf.Clamp(Fov - s * 3f, 15f, 110f);
            }
        }

        float t = Clock.Time;
        // Null when Target is unset or out of range.
        var followed = Target >= 0 && Target < Data.Players.Count ? Data.Players[Target] : null;
        Puppet firstPerson = null;

        switch (Mode)
        {
            case CamMode.Free:
            {
                // WASD moves in view space and Q/E in world space. Shift ×4 and ctrl ×0.25 combine
                // to ×1. Example: base speed 5 with shift gives 20 units per second.
                _camRot = Quaternion.Euler(_pitch, _yaw, 0);
                if (kb != null)
                {
                    Vector3 move = Vector3.zero;
                    if (kb.wKey.isPressed) move += Vector3.forward;
                    if (kb.sKey.isPressed) move += Vector3.back;
                    if (kb.aKey.isPressed) move += Vector3.left;
                    if (kb.dKey.isPressed) move += Vector3.right;
                    Vector3 fly = Vector3.zero;
                    if (kb.eKey.isPressed) fly += Vector3.up;
                    if (kb.qKey.isPressed) fly += Vector3.down;

                    float speed = Plugin.CameraSpeed.Value * CamSpeedMultiplier;
                    if (kb.shiftKey.isPressed) speed *= 4f;
                    if (kb.ctrlKey.isPressed) speed *= 0.25f;

                    _camPos += (_camRot * move + fly) * speed * dt;
                }
                break;
            }
            case CamMode.FirstPerson:
            {
                // When the player is absent or cannot be sampled, the camera keeps its last pose
                // and no puppet switches to first person.
                if (followed != null && followed.PresentAt(t) &&
                    followed.CamPos.Sample(t, out var pos) && followed.CamRot.Sample(t, out var rot))
                {
                    _camPos = pos;
                    _camRot = rot;
                    firstPerson = PuppetFor(followed);
                }
                break;
            }
            case CamMode.ThirdPerson:
            {
                // Orbit the player: built from the user's pitch/yaw rather than the
                // recorded rotation, so the camera stays where the user wants it.
                var puppet = PuppetFor(followed);
                // The orbit centre is 1.4 units above the puppet; without one it stays the
                // point the camera orbits now.
                Vector3 target = puppet != null && puppet.Go.activeInHierarchy
                    ? puppet.Position + Vector3.up * 1.4f : _camPos + _camRot * Vector3.forward * OrbitDistance;
                _camRot = Quaternion.Euler(_pitch, _yaw, 0);
                // The camera sits OrbitDistance back along the view direction from the centre, so
                // mouse look swings it around the target.
                _camPos = target - _camRot * Vector3.forward * OrbitDistance;
                break;
            }
            case CamMode.Path:
                SamplePath(t);
                break;
        }

        // Called every frame; in any mode but first person it passes null, which reverts the
        // previous puppet.
        SetFirstPersonPuppet(firstPerson);
        ApplyCamera();
    }

    private void SamplePath(float t)
    {
        if (PathKeys.Count < 2)
        {
            Mode = CamMode.Free;
            return;
        }

        // Before the first key or after the last one, the camera holds that key.
        if (t <= PathKeys[0].Time) { Set(PathKeys[0]); return; }
        if (t >= PathKeys[PathKeys.Count - 1].Time) { Set(PathKeys[PathKeys.Count - 1]); return; }

        // Finds the segment b..c that contains t; i stops at Count-2 so c always exists. Example:
        // keys at 0, 2 and 5 s with t=3 give i=1, so b=2 s, c=5 s, a=0 s, and d repeats the 5 s
        // key.
        int i = 0;
        while (i < PathKeys.Count - 2 && PathKeys[i + 1].Time <= t) i++;

        var a = PathKeys[Mathf.Max(0, i - 1)];
        var b = PathKeys[i];
        var c = PathKeys[i + 1];
        var d = PathKeys[Mathf.Min(PathKeys.Count - 1, i + 2)];

        // u runs 0..1 across the segment. In the example u=(3-2)/3≈0.33, and the eased e≈0.26.
        float u = Mathf.InverseLerp(b.Time, c.Time, t);

        // Ease in/out between keys, but let the spline position remain linear in
        // time so the camera does not stall at every keyframe.
        float e = u * u * (3f - 2f * u);
        _camPos = CatmullRom(a.Pos, b.Pos, c.Pos, d.Pos, u);
        _camRot = Quaternion.Slerp(b.Rot, c.Rot, e);
        // Field of view is interpolated linearly in u, like position.
        Fov = Mathf.Lerp(b.Fov, c.Fov, u);

        void Set(CamKey k) { _camPos = k.Pos; _camRot = k.Rot; Fov = k.Fov; }
    }

    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        // Uniform Catmull-Rom: u=0 gives p1 and u=1 gives p2, and p0 and p3 only shape the
        // tangents, so the path passes through every key.
        return 0.5f * (2 * p1 + (-p0 + p2) * t +
                       (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 +
                       (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }

    public void ApplyCamera()
    {
        if (_cam == null) return;
        _cam.transform.SetPositionAndRotation(_camPos, _camRot);
        _cam.fieldOfView = Fov;

        // Move the audio listener with the camera so sounds are heard from the
        // replay view.
        var start = StartOfRound.Instance;
        // Skipped when the listener sits on the camera itself, since it already moves with it.
        if (start != null && start.audioListener != null && start.audioListener.transform != _cam.transform)
            start.audioListener.transform.SetPositionAndRotation(_camPos, _camRot);

        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        // The game drives visibility from isInsideFactory, not position.
        bool inside = _camPos.y < -80f;
        if (local != null)
        {
            local.isInsideFactory = inside;
            // The player's own night vision is kept off; the replay light replaces it.
            if (local.nightVision != null) local.nightVision.enabled = false;
        }
        ApplyNightVision(inside);

        // The occlusion culler is only moved while the camera is inside.
        if (start != null && inside)
            start.SetOcclusionCullerToPosition(_camPos);
    }

    /// <summary>
    /// Clone the local player's night-vision light onto the camera, or build a
    /// plain point light if there is none. Built once and reused.
    /// </summary>
    private void CreateNightVision(PlayerControllerB local)
    {
        try
        {
            GameObject go;
            if (local.nightVision != null)
            {
                // Parented to the camera; its local pose is reset to zero below.
                go = Object.Instantiate(local.nightVision.gameObject, _cam.transform, false);
                // Strip the copy's children and scripts; only the light and its
                // HD light data are kept.
                foreach (Transform c in go.transform) Object.Destroy(c.gameObject);
                foreach (var c in go.GetComponents<MonoBehaviour>())
                    if (c != null && c.GetType().Name != "HDAdditionalLightData")
                        Object.Destroy(c);
                _nightVision = go.GetComponent<Light>();
            }
            else
            {
                // No light to copy: use a fixed point light.
                go = new GameObject("Replay Night Vision");
                go.transform.SetParent(_cam.transform, false);
                _nightVision = go.AddComponent<Light>();
                _nightVision.type = LightType.Point;
                _nightVision.intensity = 300f;
                _nightVision.range = 60f;
                _nightVision.shadows = LightShadows.None;
            }

            go.name = "Replay Night Vision";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Base values are saved before any scaling, so ApplyNightVision always multiplies from
            // them and repeated calls do not compound.
            _nvIntensity = _nightVision.intensity;
            _nvRange = _nightVision.range;
            // Starts off; ApplyNightVision switches it on.
            _nightVision.enabled = false;
        }
        catch (System.Exception ex)
        {
            // On failure the light stays null and ApplyNightVision does nothing.
            Plugin.Log.LogWarning("Night vision unavailable: " + ex.Message);
            _nightVision = null;
        }
    }

    private void ApplyNightVision(bool inside)
    {
        if (_nightVision == null) return;
        float amount = Plugin.NightVision.Value;
        // Amounts at or below 0.001 count as off; outside the facility the light also needs the
        // outside setting.
        bool on = amount > 0.001f && (inside || Plugin.NightVisionOutside.Value);
        if (_nightVision.enabled != on) _nightVision.enabled = on;
        if (!on) return;
        // Intensity scales directly, range only with the square root and never
        // below the original.
        _nightVision.intensity = _nvIntensity * amount;
        // Example: an amount of 4 gives 4x intensity and 2x range; 0.25 gives a quarter of the
        // intensity at the base range.
        _nightVision.range = _nvRange * Mathf.Max(1f, Mathf.Sqrt(amount));
    }

    public void ToggleNightVision()
    {
        float now = Plugin.NightVision.Value;
        // Switching off remembers the current level; switching on restores it, or uses 1 if none
        // is remembered.
        if (now > 0.001f) { _nvLastOn = now; Plugin.NightVision.Value = 0; }
        else Plugin.NightVision.Value = _nvLastOn > 0.001f ? _nvLastOn : 1f;
    }

    public void StepNightVision(float delta)
    {
        // Rounds to the nearest quarter and clamps to 0..10. Example: 0.6 + 0.25 = 0.85 rounds to
        // 0.75.
        Plugin.NightVision.Value = Mathf.Clamp(Mathf.Round((Plugin.NightVision.Value + delta) * 4f) / 4f, 0f, 10f);
    }

    /// <summary>Seek target two seconds before a marker, or t (forward) / 0 (back) if there is none.</summary>
    public float NextMarker(float t, int dir)
    {
        if (dir > 0)
        {
            // The first marker in list order whose seek target lies more than 0.5 s after t wins.
            // That margin lets repeated presses move past the marker just landed on.
            foreach (var m in Data.Markers)
                if (m.Time - 2f > t + 0.5f) return m.Time - 2f;
            return t;
        }
        for (int i = Data.Markers.Count - 1; i >= 0; i--)
            if (Data.Markers[i].Time - 2f < t - 0.5f) return Data.Markers[i].Time - 2f;
        return 0;
    }

    /// <summary>
    /// Speed steps for StepSpeed; index 3 (1x) is the fallback.
    /// </summary>
    public static readonly float[] Speeds = { 0.1f, 0.25f, 0.5f, 1f, 2f, 4f, 8f };
}
