// Stand-in for the game's world entities: enemies and their types, grabbable items and item assets, the
// vehicle, and the ship's furniture (AutoParentToShip, PlaceableShipObject).
using GameNetcodeStuff;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;

    private void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool isScrap;
    public int creditsWorth;
    public int minValue;
    public int maxValue;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public int scrapValue;

    public void EnableItemMeshes(bool enable)
    {
        bool changed = false;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            changed |= r.enabled != enable;
            r.enabled = enable;
        }
        if (changed) GameLog.Write($"{name} {(enable ? "shown" : "hidden")}");
    }
}

public class VehicleController : MonoBehaviour
{
    public PlayerControllerB currentDriver;
    public bool ignitionStarted;
}

/// <summary>Furniture that keeps its place in the ship: its pose is held at an offset from the ship.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    private void LateUpdate()
    {
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null || transform.IsChildOf(ship)) return;
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public int unlockableID = -1;
}
