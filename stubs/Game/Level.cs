// Stand-in for the game's level classes: players, rooms, extraction points, the level generator and the HUD.
using System.Collections.Generic;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>Set by the host while a level is being played.</summary>
    public static bool LevelRunning;

    /// <summary>Set by the host while a text input (such as the chat) has focus.</summary>
    public static bool TextInputActive;

    public static bool RunIsLevel() => LevelRunning;

    public static bool NoTextInputsActive() => !TextInputActive;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;

    private void Awake() => Instance = this;
}

public class Module : MonoBehaviour
{
}

public class RoomVolume : MonoBehaviour
{
    public Module Module;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Complete }

    public DirtFinderMapFloor[] mapInactive;
    public DirtFinderMapFloor[] mapActive;
    public DirtFinderMapFloor[] mapUsed;
    public bool isLocked;
    private State currentState;
}

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player: the first avatar of the level.</summary>
    public static PlayerAvatar instance;

    public PlayerCosmetics playerCosmetics;
    public RoomVolumeCheck RoomVolumeCheck;
    private bool isDisabled;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }
}

public class PlayerCosmetics : MonoBehaviour
{
    private int[] colorsEquipped;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class PlayerColor
{
    public Color color;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;

    public List<PlayerColor> colors = new List<PlayerColor>();

    private void Awake() => instance = this;
}

public class SemiUI : MonoBehaviour
{
    public Vector2 showPosition;
    public Transform textRectTransform;
}

public class HaulUI : SemiUI
{
    public static HaulUI instance;

    private void Awake() => instance = this;
}

public class GoalUI : SemiUI
{
    public static GoalUI instance;

    private void Awake() => instance = this;
}

public class HealthUI : SemiUI
{
    public static HealthUI instance;

    private void Awake() => instance = this;
}

public class EnergyUI : SemiUI
{
    public static EnergyUI instance;

    private void Awake() => instance = this;
}
