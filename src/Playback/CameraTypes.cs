using UnityEngine;

namespace LethalReplay.Playback;

/// <summary>How the replay camera moves; Free is where every session starts.</summary>
internal enum CamMode
{
    Free, FirstPerson, ThirdPerson, Path,
}

/// <summary>A camera path keyframe.</summary>
internal struct CamKey
{
    public float Time;
    public Vector3 Pos;
    public Quaternion Rot;
    public float Fov;
}

/// <summary>The steps of a viewing session, from the menu to playing and back.</summary>
internal enum TheaterState
{
    Idle, Loading, Booting, Traveling, Landing, Playing, Leaving,
}
