// The example host. It does the mod loader's part, adding each plug-in to a game object as BepInEx
// does, and the game's, building a small scene on the stand-ins in stubs/ and running its frames.
//   dotnet run --project example                     starts the four plug-ins
//   dotnet run --project example -- torrizo WORD...  one frame a word: a key name, dead, alive, chat
//   dotnet run --project example -- haloscrap        registers, spawns, and a second lobby reuses
//   dotnet run --project example -- suit "NAME"      the local player puts on suit NAME
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

public static class Host
{
    public static readonly Type[] Plugins = { typeof(PinkGhoulTrooper.Plugin), typeof(ClassicTroopers.Plugin), typeof(TorriZo.Plugin), typeof(HaloScrap.Plugin) };

    public static void Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "torrizo": TorriZoScene(args.Skip(1).ToArray()); break;
            case "haloscrap": HaloScrapScene(); break;
            case "suit": SuitScene(args[1]); break;
            default:
                StartPlugins(Plugins);
                Console.WriteLine("Suits registered: " + string.Join(", ", ModelReplacementAPI.RegisteredSuits.Keys));
                Console.WriteLine("Methods patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name)));
                break;
        }
    }

    // As BepInEx does: every plug-in is a component of one manager object, so its Awake runs now.
    public static GameObject StartPlugins(params Type[] plugins)
    {
        var manager = new GameObject("BepInEx_Manager");
        foreach (var plugin in plugins) manager.AddComponent(plugin);
        return manager;
    }

    static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    // The local player: a rig whose toes stand at 0.10 and 0.14, and a gameplay camera whose volume
    // mask holds layers 3 and 5.
    public static PlayerControllerB BuildPlayer()
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        var spine = Child("spine", player.transform, new Vector3(0f, 1f, 0f)).transform;
        Child("toe.L", spine, new Vector3(-0.1f, -0.9f, 0f));
        Child("toe.R", spine, new Vector3(0.1f, -0.86f, 0f));
        var camera = Child("Player Camera", player.transform, new Vector3(0f, 1.6f, 0f));
        camera.tag = "MainCamera";
        camera.AddComponent<HDAdditionalCameraData>().volumeLayerMask = (1 << 3) | (1 << 5);
        player.gameplayCamera = camera.AddComponent<Camera>();
        player.quickMenuManager = new GameObject("QuickMenuManager").AddComponent<QuickMenuManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
        return player;
    }

    public static PlayerControllerB BuildTorriZoScene()
    {
        var player = BuildPlayer();
        new GameObject("StartOfRound").AddComponent<StartOfRound>().spectateCamera = new GameObject("Spectate Camera").AddComponent<Camera>();
        new GameObject("Local Fog").AddComponent<LocalVolumetricFog>();
        RenderSettings.fog = true;
        return player;
    }

    static void TorriZoScene(string[] words)
    {
        var player = BuildTorriZoScene();
        StartPlugins(typeof(TorriZo.Plugin));
        var controller = Resources.FindObjectsOfTypeAll<MonoBehaviour>().First(behaviour => behaviour.GetType().Name == "FullbrightController");
        var level = controller.GetType().GetField("_level", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        foreach (var word in words)
        {
            if (word == "dead" || word == "alive") player.isPlayerDead = word == "dead";
            else if (word == "chat") player.isTypingChat = !player.isTypingChat;
            else Keyboard.current.Press(Enum.Parse<Key>(word));
            Engine.RunFrame();
            var light = Resources.FindObjectsOfTypeAll<Light>().FirstOrDefault();
            var volume = Resources.FindObjectsOfTypeAll<Volume>().First();
            Console.WriteLine($"{word}: level {level.GetValue(controller)}; light " + (light && light.gameObject.activeSelf ? $"on {light.transform.parent.name}, intensity {light.intensity:F1}, range {light.range}" : "off") +
                              $"; fog {(RenderSettings.fog ? "on" : "off")}, local fog {(Object.FindObjectsOfType<LocalVolumetricFog>().Single().enabled ? "on" : "off")}" +
                              $"; fog volume layer {volume.gameObject.layer}, priority {volume.priority}; chat {(player.isTypingChat ? "open" : "closed")}" +
                              "; drawn: " + string.Join(", ", GUI.LabelsDrawn.Select(label => $"\"{label.text}\" alpha {label.color.a:F2}")));
        }
    }

    // A ship on the server: a vanilla scrap item to clone, a floor, the inner room's bounds and a
    // StartOfRound for one lobby. The network manager is left for the caller to start.
    public static StartOfRound BuildShip()
    {
        var material = new Material(Shader.Find("HDRP/Lit")) { name = "BottleGlass" };
        material.SetTexture("_MainTex", new Texture2D(1, 1));
        material.SetTexture("_NormalMap", new Texture2D(1, 1));
        var vanilla = ScriptableObject.CreateInstance<Item>();
        vanilla.name = vanilla.itemName = "Bottles";
        vanilla.isScrap = true;
        vanilla.spawnPrefab = NetworkPrefabs.CreateNetworkPrefab("Bottles");
        vanilla.spawnPrefab.AddComponent<PhysicsProp>().itemProperties = vanilla;
        vanilla.spawnPrefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };

        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>().mapPropsContainer = new GameObject("Environment");
        var elevator = new GameObject("HangarShip");
        elevator.transform.position = new Vector3(10f, 0f, -5f);
        var floor = Child("Floor", elevator.transform, new Vector3(0f, -0.1f, 0f));
        floor.layer = LayerMask.NameToLayer("Room");
        floor.AddComponent<BoxCollider>().size = new Vector3(6f, 0.2f, 8f);
        var room = Child("ShipInnerRoomBounds", elevator.transform, new Vector3(0f, 1.5f, 0f)).AddComponent<BoxCollider>();
        room.size = new Vector3(6f, 3f, 8f);
        room.isTrigger = true;
        Child("PlayerSpawn", elevator.transform, new Vector3(0f, 0.5f, 2f));
        return NewLobby(null, elevator.transform);
    }

    // A StartOfRound for a new lobby, on the ship that the earlier one (now gone) used.
    public static StartOfRound NewLobby(StartOfRound previous, Transform elevator)
    {
        if (previous) Object.Destroy(previous.gameObject);
        var roundObject = new GameObject("StartOfRound");
        roundObject.AddComponent<NetworkObject>();
        if (NetworkManager.Singleton.IsListening) roundObject.GetComponent<NetworkObject>().Spawn();
        var round = roundObject.AddComponent<StartOfRound>();
        round.elevatorTransform = elevator;
        round.shipInnerRoomBounds = elevator.Find("ShipInnerRoomBounds").GetComponent<Collider>();
        round.playerSpawnPositions = new[] { elevator.Find("PlayerSpawn") };
        round.collidersAndRoomMask = 1 << LayerMask.NameToLayer("Room");
        return round;
    }

    static void HaloScrapScene()
    {
        var round = BuildShip();
        StartPlugins(typeof(HaloScrap.Plugin));
        NetworkManager.Singleton.StartHost();
        Engine.RunFrames(10);
        foreach (var item in Items.RegisteredItems)
        {
            var collider = item.spawnPrefab.GetComponent<BoxCollider>();
            var scan = item.spawnPrefab.GetComponentsInChildren<ScanNodeProperties>(true).Single();
            var materials = item.spawnPrefab.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials);
            Console.WriteLine($"Registered {item.itemName}: value {item.minValue}-{item.maxValue}, icon {item.itemIcon.name}, collider {collider.center} size {collider.size}, " +
                              $"scan node \"{scan.headerText}\" \"{scan.subText}\" on layer {scan.gameObject.layer}, materials " +
                              string.Join(", ", materials.Select(material => material.name + " on " + material.shader.name + (material.IsKeywordEnabled("_EMISSIVE_COLOR_MAP") ? " (glows)" : ""))));
        }
        PrintAboard();
        NewLobby(round, round.elevatorTransform);
        Engine.RunFrames(10);
        PrintAboard();
    }

    static void PrintAboard()
    {
        foreach (var grab in Object.FindObjectsOfType<GrabbableObject>().Where(grab => Items.RegisteredItems.Contains(grab.itemProperties)))
            Console.WriteLine($"Aboard: {grab.itemProperties.itemName} at {grab.transform.position}, scrap value {grab.scrapValue}, in ship {grab.isInShipRoom}, spawned {grab.GetComponent<NetworkObject>().IsSpawned}");
    }

    static void SuitScene(string suitName)
    {
        StartPlugins(typeof(PinkGhoulTrooper.Plugin), typeof(ClassicTroopers.Plugin));
        var player = BuildPlayer();
        player.transform.position = new Vector3(2f, 0f, -1f);
        var replacement = ModelReplacementAPI.PutOnSuit(player, suitName);
        if (!replacement)
        {
            Console.WriteLine($"No plug-in registered the suit \"{suitName}\"; the player keeps its own body.");
            return;
        }
        Console.WriteLine($"The player wears \"{suitName}\": {replacement.GetType().Name} with model {replacement.replacementModel.name}");
        Console.WriteLine("Before the frames: " + Toes(player.gameObject, replacement.replacementModel));
        Engine.RunFrames(3);
        Console.WriteLine("After 3 frames:    " + Toes(player.gameObject, replacement.replacementModel));
    }

    static string Toes(GameObject player, GameObject model)
    {
        float Height(GameObject root, string bone) => root.GetComponentsInChildren<Transform>().First(transform => transform.name == bone).position.y;
        return $"model toes {Height(model, "toe.L"):F2} / {Height(model, "toe.R"):F2}, player toes {Height(player, "toe.L"):F2} / {Height(player, "toe.R"):F2}";
    }
}
