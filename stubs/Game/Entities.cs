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

/// <summary>An enemy: it wanders around where it came in (not while something else moves it).</summary>
public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public bool inSpecialAnimation;
    public float wanderSpeed = 1.5f;

    private System.Random _random;
    private Vector3 _home, _target;

    private void Awake()
    {
        // Mirage, when loaded, gives every enemy a stream it can mimic voices through.
        var stream = GameMods.MirageStream;
        if (stream != null && GetComponent(stream) == null) gameObject.AddComponent(stream);
    }

    private void Start()
    {
        _random = new System.Random(GetInstanceID());
        _home = _target = transform.position;
    }

    private void Update()
    {
        if (inSpecialAnimation || isEnemyDead) return;
        if ((transform.position - _target).sqrMagnitude < 0.01f)
            _target = _home + new Vector3((float)_random.NextDouble() * 8f - 4f, 0f, (float)_random.NextDouble() * 8f - 4f);
        var next = Vector3.MoveTowards(transform.position, _target, wanderSpeed * Time.deltaTime);
        if (next != transform.position) transform.rotation = Quaternion.LookRotation(next - transform.position);
        transform.position = next;
    }

    /// <summary>Something else moved it: it wanders around its new place from now on.</summary>
    public void SetHome(Vector3 position)
    {
        _home = _target = position;
    }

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

    public string ItemName => itemProperties != null ? itemProperties.itemName : name;

    private void Update()
    {
        var som = StartOfRound.Instance;
        if (som == null || som.elevatorTransform == null) return;
        isInShipRoom = som.IsInShip(transform.position);
        isInFactory = transform.position.y < -80f;
    }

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

public class VehicleController : MonoBehaviour { }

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
