/*
 * Holds the map's connection points as transforms assigned on the prefab or through Configure: at
 * least six spawns, at least eight drink points, a lamp and IN and OUT trays. Problem reports the
 * first missing piece as text, and IsValid is true when it is empty. The position accessors index
 * the arrays directly, so they hold up only for a layout that passes the check.
 */
using UnityEngine;

namespace DrunkAtWork.Networking;

/// <summary>Prefab-local connection points. No transform IDs, names, or sibling order guess.</summary>
public sealed class MapLayout : MonoBehaviour
{
    /// <summary>
    /// Minimum counts; longer arrays are accepted.
    /// </summary>
    public const int RequiredSpawns = 6;
    public const int RequiredDrinkPoints = 8;
    [SerializeField] Transform[] spawnPoints = new Transform[0];
    [SerializeField] Transform[] drinkPoints = new Transform[0];
    [SerializeField] Transform lampPoint;
    [SerializeField] Transform inTrayPoint;
    [SerializeField] Transform outTrayPoint;
    /// <summary>
    /// An out-of-range slot or an empty transform throws here; slots 0 to 5 are certain only when
    /// IsValid holds.
    /// </summary>
    public Vector3 Spawn(int slot) => spawnPoints[slot].position;
    public Vector3 Drink(int index) => drinkPoints[index].position;
    public Vector3 Lamp => lampPoint.position;
    public Vector3 InTray => inTrayPoint.position;
    public Vector3 OutTray => outTrayPoint.position;
    public bool IsValid => string.IsNullOrEmpty(Problem);

    /// <summary>
    /// The checks run in a fixed order and return the first failure. Five spawns give "needs 6
    /// spawn points" even if the lamp is also missing.
    /// </summary>
    public string Problem
    {
        get
        {
            if (spawnPoints == null || spawnPoints.Length < RequiredSpawns)
                return "needs " + RequiredSpawns + " spawn points";
            if (drinkPoints == null || drinkPoints.Length < RequiredDrinkPoints)
                return "needs " + RequiredDrinkPoints + " drink points";
            foreach (var point in spawnPoints) if (point == null) return "has an empty spawn point";
            foreach (var point in drinkPoints) if (point == null) return "has an empty drink point";
            if (lampPoint == null) return "needs a lamp point";
            if (inTrayPoint == null) return "needs an IN tray point";
            if (outTrayPoint == null) return "needs an OUT tray point";
            return string.Empty;
        }
    }

    /// <summary>
    /// Stores the references without checking them; read Problem afterwards.
    /// </summary>
    public void Configure(Transform[] spawns, Transform[] drinks, Transform lamp, Transform inTray, Transform outTray)
    {
        spawnPoints = spawns;
        drinkPoints = drinks;
        lampPoint = lamp;
        inTrayPoint = inTray;
        outTrayPoint = outTray;
    }
}
