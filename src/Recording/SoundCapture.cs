using System;
using HarmonyLib;
using LethalReplay.Format;
using UnityEngine;

namespace LethalReplay.Recording;

/// <summary>Which voice a block of recorded audio belongs to.</summary>
internal enum AudioChannel : byte
{
    Voice, Mirage,
}

/// <summary>A block of captured samples, queued from the audio thread to the recorder.</summary>
internal sealed class RawAudio
{
    public int EntityId;
    public int PlayerIndex;
    public AudioChannel Channel;
    public double Time;
    public int Rate;
    public float[] Samples;
}

/// <summary>
/// Hands every AudioSource Play, PlayOneShot and Stop to the recorder while a recording with
/// sounds is running.
/// </summary>
internal static class SoundCapture
{
    public static bool Active;

    static void Hand(AudioSource source, AudioClip clip, SoundAction action, float volumeScale)
    {
        var recorder = ReplayRecorder.Instance;
        if (Active && recorder != null) recorder.OnSound(source, clip, action, volumeScale);
    }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new Type[0])]
    static class PlayPatch
    {
        static void Prefix(AudioSource __instance) => Hand(__instance, __instance.clip, SoundAction.Play, 1f);
    }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) })]
    static class OneShotPatch
    {
        static void Prefix(AudioSource __instance, AudioClip clip, float volumeScale) =>
            Hand(__instance, clip, SoundAction.OneShot, volumeScale);
    }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Stop))]
    static class StopPatch
    {
        static void Prefix(AudioSource __instance) => Hand(__instance, __instance.clip, SoundAction.Stop, 1f);
    }
}
