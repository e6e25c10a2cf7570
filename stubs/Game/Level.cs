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
    public List<EnemyType> Enemies = new List<EnemyType>();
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
        GameLog.Write($"big door {Code} {(open ? "opened" : "closed")}");
    }

    public string Code => string.IsNullOrEmpty(objectCode) ? name : objectCode;

    /// <summary>The breaker: without power the door keeps its place.</summary>
    public void SetPowered(bool on)
    {
        if (isPoweredOn == on) return;
        isPoweredOn = on;
        GameLog.Write($"big door {Code} {(on ? "powered" : "lost power")}");
    }
}

/// <summary>The mine's lift: its car runs up and down the shaft, 20 m each way.</summary>
public class MineshaftElevatorController : MonoBehaviour
{
    public Animator elevatorAnimator;
    public bool elevatorMovingDown;

    private void Update()
    {
        var car = elevatorAnimator.transform;
        float y = Mathf.MoveTowards(car.localPosition.y, elevatorMovingDown ? 0f : 20f, 2f * Time.deltaTime);
        car.localPosition = new Vector3(0f, y, 0f);
        if (Mathf.Approximately(y, elevatorMovingDown ? 0f : 20f)) elevatorMovingDown = !elevatorMovingDown;
        elevatorAnimator.SetBool("ElevatorGoingUp", !elevatorMovingDown);
    }
}

/// <summary>A turret: while active its rod sweeps from side to side.</summary>
public class Turret : MonoBehaviour
{
    public Animator turretAnimator;
    public Transform turretRod;
    public bool turretActive = true;

    private void Update()
    {
        if (turretActive) turretRod.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time) * 60f, 0f);
    }
}

public class ItemDropship : MonoBehaviour
{
    public Animator shipAnimator;
}

/// <summary>A spike trap: every few seconds the spikes slam down and go back up.</summary>
public class SpikeRoofTrap : MonoBehaviour
{
    public Animator spikeTrapAnimator;
    public bool trapActive = true;

    private void Update()
    {
        bool down = trapActive && Time.time % 5f < 0.5f;
        spikeTrapAnimator.SetBool("Slam", down);
        spikeTrapAnimator.transform.localPosition = new Vector3(0f, down ? -3.5f : 0f, 0f);
    }
}
