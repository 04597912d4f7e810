// Stand-in for the game itself (the host program, not rebuilt): its classes with the fields that the
// plug-ins read and write. Each Instance is set in Awake; the Start methods and SetScrapValue are real
// methods that the frame loop or a caller runs, so that Harmony patches on them fire.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public QuickMenuManager quickMenuManager;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public Camera spectateCamera;
    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Transform[] playerSpawnPositions;
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMask;

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject mapPropsContainer;

    void Awake() { Instance = this; }
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue, maxValue, creditsWorth;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public float weight = 1f;
    public bool twoHanded, twoHandedAnimation, requiresBattery, isDefensiveWeapon, itemSpawnsOnGround, canBeInspected, saveItemVariable;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public Vector3 rotationOffset, positionOffset, restingRotation;
    public float verticalOffset;
    public int floorYOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies;
    public MeshRenderer mainObjectRenderer;
    public bool isInElevator, isInShipRoom, isInFactory, scrapPersistedThroughRounds;
    public float fallTime;
    public int scrapValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo) { scrapValue = setValueTo; }
}

public class PhysicsProp : GrabbableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}
