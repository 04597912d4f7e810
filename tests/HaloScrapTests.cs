/*
 * Checks the HaloScrap plug-in end to end on a built ship. Start puts the plug-in's statics back
 * to a first run by reflection, builds the ship, starts the plug-ins and, unless told otherwise,
 * starts a network host. Each test then runs frames and reads LethalLib's item registry and the
 * scene: what is registered, how the prefab and its materials are built, where items are spawned
 * aboard, and how scrap values behave.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class HaloScrapTests : World
{
    /// <summary>
    /// Bundle entry names in registry order, as the value lists below show: index 0 is FusionCoil,
    /// index 4 the 300-dollar EnergySword.
    /// </summary>
    static readonly string[] Keys = { "FusionCoil", "MA5C", "Warthog", "Claws", "EnergySword", "SMG", "ReconHelmet" };
    StartOfRound round;

    // The example's ship, with HaloScrap started as in a new game process.
    void Start(bool host = true)
    {
        var plugin = typeof(HaloScrap.Plugin);
        // These statics outlive World's Reset, which clears only the engine, registries, patches
        // and config folder, so they are set back here before each start.
        plugin.GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        foreach (var definition in (IEnumerable)plugin.GetField("Definitions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            definition.GetType().GetField("Item").SetValue(definition, null);
        round = Host.BuildShip();
        Host.StartPlugins(plugin);
        // With host false the network manager is never started, so IsServer stays false for the
        // client test.
        if (host) NetworkManager.Singleton.StartHost();
    }

    /// <summary>
    /// Matching on registered items leaves any other scrap in the scene out of the count.
    /// </summary>
    static GrabbableObject[] Aboard() => Object.FindObjectsOfType<GrabbableObject>().Where(grab => Items.RegisteredItems.Contains(grab.itemProperties)).ToArray();

    [Fact]
    public void Seven_items_are_registered_once_on_a_game_material()
    {
        Start();
        Engine.RunFrame();
        // A second, manual GameNetworkManager.Start adds nothing: the assertion below still sees
        // exactly seven items.
        GameNetworkManager.Instance.Start();
        Assert.Equal(new[] { 170, 65, 120, 120, 300, 45, 70 }, Items.RegisteredItems.Select(item => item.minValue));
        var sword = Items.RegisteredItems[4];
        // The top value and shop price equal the minimum, so the sword's value is fixed at 300.
        Assert.Equal(("Halo 3 Energy Sword", 300, 300, "EnergySwordIcon"), (sword.itemName, sword.maxValue, sword.creditsWorth, sword.itemIcon.name));
        var prefab = sword.spawnPrefab;
        Assert.Same(sword, prefab.GetComponent<PhysicsProp>().itemProperties);
        Assert.True(prefab.GetComponent<NetworkObject>() && !prefab.activeInHierarchy);
        Assert.Equal(Vector3.one, prefab.GetComponent<BoxCollider>().size);
        var scan = prefab.GetComponentsInChildren<ScanNodeProperties>(true).Single();
        Assert.Equal((22, "Value: $300", 300), (scan.gameObject.layer, scan.subText, scan.scrapValue));
        var material = prefab.GetComponentsInChildren<Renderer>(true).Single().sharedMaterials.Single();
        Assert.Equal(("HaloScrap_EnergySword", "HDRP/Lit"), (material.name, material.shader.name));
        Assert.True(material.GetTexture("_BaseColorMap") && material.HasProperty("_NormalMap") && !material.GetTexture("_NormalMap"));
    }

    [Fact]
    public void Only_HALO_EMISSIVE_materials_glow()
    {
        // Each key gives a prefab line and an icon line; the Replace matches only FusionCoil's
        // prefab line and inserts " HALO_EMISSIVE_Core 0 0.2 0" after it, which gives the coil a
        // second renderer of that name.
        var bundle = string.Join("\n", Keys.Select(key => $"Assets/Generated/{key}.prefab\nAssets/Generated/{key}Icon.png")).Replace("Coil.prefab", "Coil.prefab\n HALO_EMISSIVE_Core 0 0.2 0");
        WithFile("haloscrap", bundle, () => Start());
        Engine.RunFrame();
        var materials = Items.RegisteredItems[0].spawnPrefab.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.sharedMaterials.Single()).ToArray();
        Assert.Equal(new[] { "HaloScrap_FusionCoil", "HaloScrap_HALO_EMISSIVE_Core" }, materials.Select(material => material.name));
        Assert.Equal((Color.black, false), (materials[0].GetColor("_EmissiveColor"), materials[0].IsKeywordEnabled("_EMISSIVE_COLOR_MAP")));
        Assert.False(materials[0].GetTexture("_EmissiveColorMap"));
        // The emissive material glows with colour (0.1, 0.8, 2, 2), keyword on, and reuses its own
        // base colour texture as the emissive map.
        Assert.Equal((new Color(0.1f, 0.8f, 2f, 2f), true), (materials[1].GetColor("_EmissiveColor"), materials[1].IsKeywordEnabled("_EMISSIVE_COLOR_MAP")));
        Assert.Same(materials[1].GetTexture("_BaseColorMap"), materials[1].GetTexture("_EmissiveColorMap"));
    }

    [Fact]
    public void Without_a_scrap_template_nothing_is_registered()
    {
        Start();
        // Destroying every Item asset removes the vanilla PhysicsProp scrap template, so
        // registration fails with the logged exception and nothing is registered or spawned.
        foreach (var item in Resources.FindObjectsOfTypeAll<Item>()) Object.Destroy(item);
        Engine.RunFrames(10);
        Assert.Contains("[Error  :Unity Log] InvalidOperationException: No vanilla PhysicsProp scrap template is loaded.", Log);
        Assert.Empty(Items.RegisteredItems);
        Assert.Empty(Aboard());
    }

    [Fact]
    public void Each_item_is_spawned_once_on_the_ship_floor_in_two_columns()
    {
        Start();
        Engine.RunFrames(10);
        var aboard = Aboard();
        Assert.Equal(Items.RegisteredItems, aboard.Select(grab => grab.itemProperties));
        // The room's centre is at (10, -5); the floor's top is at 0.
        Assert.Equal(new Vector3(9.25f, 0.06f, -6.875f), aboard[0].transform.position);
        // Items 0 and 6 share the column at x 9.25, 0.75 short of the centre, and lie 1.875 on
        // either side of z -5.
        Assert.Equal(new Vector3(9.25f, 0.06f, -3.125f), aboard[6].transform.position);
        Assert.All(aboard, grab => Assert.True(grab.isInShipRoom && grab.isInElevator && grab.GetComponent<NetworkObject>().IsSpawned));
        Assert.Equal(new[] { 170, 65, 120, 120, 300, 45, 70 }, aboard.Select(grab => grab.scrapValue));

        // A new lobby on the same round keeps the same seven objects aboard and reports reusing
        // them instead of spawning.
        Host.NewLobby(round, round.elevatorTransform);
        Engine.RunFrames(10);
        Assert.Equal(aboard, Aboard());
        Assert.Contains("spawned 0 items on the host; reused 7", Log);
    }

    [Fact]
    public void With_no_floor_hit_items_rest_above_the_centre()
    {
        Start();
        Object.Destroy(round.elevatorTransform.Find("Floor").gameObject);
        Engine.RunFrames(10);
        // With the Floor gone, each item rests at y 0.56, which is 0.5 above the 0.06 a floor
        // gives.
        Assert.All(Aboard(), grab => Assert.Equal(0.56f, grab.transform.position.y, 4));
    }

    [Fact]
    public void A_client_that_is_not_the_server_spawns_nothing()
    {
        Start(host: false);
        Engine.RunFrames(10);
        Assert.Equal(7, Items.RegisteredItems.Count);
        Assert.Empty(Aboard());
    }

    [Fact]
    public void Scrap_values_of_Halo_items_are_fixed()
    {
        Start();
        Engine.RunFrame();
        var sword = Object.Instantiate(Items.RegisteredItems[4].spawnPrefab).GetComponent<GrabbableObject>();
        var bottles = Object.Instantiate(Resources.FindObjectsOfTypeAll<Item>().First(item => item.name == "Bottles").spawnPrefab).GetComponent<GrabbableObject>();
        Engine.RunFrame();
        Assert.Equal(300, sword.scrapValue);
        // SetScrapValue is ignored for the Halo item but applies to vanilla scrap, so only the
        // bottles end at 5.
        sword.SetScrapValue(5);
        bottles.SetScrapValue(5);
        Assert.Equal((300, 5), (sword.scrapValue, bottles.scrapValue));
    }
}
