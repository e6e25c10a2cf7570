using UnityEngine;

namespace LethalReplay.Format;

/// <summary>
/// Tag byte in front of every record after the header. The recorder writes them and ReplayData
/// reads them, so a value never changes once released.
/// </summary>
internal enum Rec : byte
{
    End, Frame, Spawn, Despawn, State, PlayerMeta, PlayerCamera, Audio, Material,
    Cosmetics, World, Trigger, BigDoor, SoundSource, Sound, Power, Flicker, Marker,
}

/// <summary>What a tracked entity is; stored as a byte in its Spawn record.</summary>
internal enum EntityKind : byte
{
    Player, Enemy, Item, Ragdoll, Furniture, Vehicle, Ship, Scene,
}

/// <summary>Blocks present in a State record, in the order they are written.</summary>
[System.Flags]
internal enum StateFlags : byte
{
    None = 0,
    RootPose = 1 << 0,
    Transforms = 1 << 1,
    Active = 1 << 2,
    Renderers = 1 << 3,
    Lights = 1 << 4,
    Particles = 1 << 5,
}

internal enum SoundAction : byte
{
    Play, OneShot, Stop,
}

/// <summary>One World record: the day clock, the ship pose, its doors and its lights.</summary>
internal struct WorldKey
{
    public float GlobalTime;
    public float Normalized;
    public Vector3 ShipPos;
    public Quaternion ShipRot;
    public bool DoorsClosed;
    public bool Lights;
}

internal sealed class SoundEvent
{
    public float Time;
    public int SourceId;
    public SoundAction Action;
    public string Clip;
    public float Volume;
    public float Pitch;
    public bool Loop;
}

/// <summary>A labelled moment on the timeline (a death, for now).</summary>
internal sealed class Marker
{
    public float Time;
    public string Text;
}
