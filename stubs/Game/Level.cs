// Stand-in for the game's level classes: moons (SelectableLevel, weather), door triggers, terminal-controlled
// big doors, and the moving props of an interior (mine elevator, turret, dropship, spike trap).
using System.Collections.Generic;
using UnityEngine;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<EnemyType> OutsideEnemies = new List<EnemyType>();
}

/// <summary>A door or switch that one interaction flips; the animator follows its value.</summary>
public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;
    public Animator triggerAnimator;
    public string animationBoolName = "open";

    public void TriggerAnimation() => SetBoolOnClientOnly(!boolValue);

    public void SetBoolOnClientOnly(bool setTo)
    {
        if (boolValue == setTo) return;
        boolValue = setTo;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationBoolName, setTo);
        GameLog.Write($"{name} {(setTo ? "opened" : "closed")}");
    }
}

/// <summary>A big door the terminal controls; it only moves while powered.</summary>
public class TerminalAccessibleObject : MonoBehaviour
{
    public bool isBigDoor;
    public string objectCode = "";
    public bool isDoorOpen;
    public bool isPoweredOn = true;

    public void SetDoorOpen(bool open)
    {
        if (!isPoweredOn || isDoorOpen == open) return;
        isDoorOpen = open;
        GameLog.Write($"big door {(string.IsNullOrEmpty(objectCode) ? name : objectCode)} {(open ? "opened" : "closed")}");
    }
}

public class MineshaftElevatorController : MonoBehaviour
{
    public Animator elevatorAnimator;
    public bool elevatorMovingDown;
}

public class Turret : MonoBehaviour
{
    public Animator turretAnimator;
    public Transform turretRod;
    public bool turretActive = true;
}

public class ItemDropship : MonoBehaviour
{
    public Animator shipAnimator;
    public bool shipLanded;
}

public class SpikeRoofTrap : MonoBehaviour
{
    public Animator spikeTrapAnimator;
    public bool trapActive = true;
}
