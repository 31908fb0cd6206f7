// Stand-in for the game's map classes: the map, its floors, the map player and what is drawn on them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Map : MonoBehaviour
{
    public static Map Instance;

    public bool Active;
    public List<MapLayer> Layers = new List<MapLayer>();
    public float Scale = 0.1f;
    public Transform OverLayerParent;
    public GameObject CustomObject;
    public GameObject ActiveParent;

    /// <summary>The map graphics of the modules that are still hidden.</summary>
    public List<MapModule> MapModules = new List<MapModule>();

    public Transform playerTransformSource;
    public Transform PlayerGraphicTransform;
    public GameObject FloorObject1x1;
    public GameObject FloorUsed;
    public GameObject WallUsed;
    public GameObject FloorInactive;
    public GameObject WallInactive;
    public GameObject FloorTruck;

    /// <summary>World height of one floor: floor i holds heights from i * FloorHeight up.</summary>
    public float FloorHeight = 5f;

    /// <summary>How far apart the floors' offsets are on the map.</summary>
    public float LayerSpacing = 10f;

    public int PlayerLayer => playerTransformSource != null ? GetLayerParent(playerTransformSource.position.y).layer : 0;

    private void Awake() => Instance = this;

    public void ActiveSet(bool active) => Active = active;

    /// <summary>The highest floor whose band holds the world height (the lowest floor below them all).</summary>
    public MapLayer GetLayerParent(float height)
    {
        MapLayer found = null;
        foreach (var layer in Layers.OrderBy(l => l.layer))
        {
            if (found == null || layer.layer * FloorHeight <= height)
            {
                found = layer;
            }
        }

        return found;
    }

    public Vector3 GetLayerPosition(int layerIndex) => new Vector3(0f, -layerIndex * LayerSpacing, 0f);

    /// <summary>Puts the marker over the target's map position, on the overlay's plane.</summary>
    public void CustomPositionSet(Transform transform, Transform target)
    {
        transform.position = target.position * Scale + OverLayerParent.position;
        transform.localPosition = new Vector3(transform.localPosition.x, 0f, transform.localPosition.z);
    }
}

public class MapLayer : MonoBehaviour
{
    public int layer;
}

public class MapModule : MonoBehaviour
{
    public Transform graphic;
    public Module module;
}

public class MapObject : MonoBehaviour
{
}

public class MapCustomEntity : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}

public class DirtFinderMapFloor : MonoBehaviour
{
    public enum FloorType { Floor1x1, Extraction }

    public FloorType Type;
    private MapObject MapObject;
}

public class DirtFinderMapWall : MonoBehaviour
{
    public enum WallType { Wall, Window, WindowSmall, WindowBroken, DoorwayWood, DoorwayMetal, DoorwayStone, Countryside, MineShaftEntrance }

    public WallType Type;
}

/// <summary>The local player's arrow on the map, with the map camera and the backdrop under it.</summary>
public class DirtFinderMapPlayer : MonoBehaviour
{
    public static DirtFinderMapPlayer Instance;

    private void Awake() => Instance = this;

    private void Update()
    {
        var map = Map.Instance;
        if (map == null || map.playerTransformSource == null || map.OverLayerParent == null)
        {
            return;
        }

        var source = map.playerTransformSource;
        transform.position = source.position * map.Scale + map.OverLayerParent.position;
        transform.rotation = Quaternion.Euler(0f, source.eulerAngles.y, 0f);
    }
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;

    public Transform VisualTransform;
    private bool Active;

    private void Awake() => instance = this;
}
