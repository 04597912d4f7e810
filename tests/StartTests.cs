/*
 * Starts each plug-in through Host and checks what its start leaves behind: registered suits,
 * Harmony patches, an upgraded config file, or the error logged when WithFile removes or rewrites
 * a file the plug-in loads. Reset clears the registries and patches between runs within one test.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ModelReplacement;
using Xunit;

public class StartTests : World
{
    [Fact]
    public void PinkGhoulTrooper_registers_its_suit_and_logs_a_missing_bundle()
    {
        Host.StartPlugins(typeof(PinkGhoulTrooper.Plugin));
        Assert.Equal(new[] { "Pink Ghoul Trooper" }, ModelReplacementAPI.RegisteredSuits.Keys);

        // Without this Reset the first run's suit would still be registered and the empty check
        // below could not pass.
        Reset();
        WithFile("pinkghoultrooper", null, () => Host.StartPlugins(typeof(PinkGhoulTrooper.Plugin)));
        Assert.Contains("[Error  :Pink Ghoul Trooper] InvalidOperationException: Unable to load character asset bundle", Log);
        Assert.Empty(ModelReplacementAPI.RegisteredSuits);
    }

    [Fact]
    public void ClassicTroopers_registers_three_suits_or_none_when_a_check_fails()
    {
        Host.StartPlugins(typeof(ClassicTroopers.Plugin));
        Assert.Equal(new[] { "Aerial Assault Trooper", "Purple Skull Trooper", "Renegade Raider" }, ModelReplacementAPI.RegisteredSuits.Keys);

        Reset();
        // With the fix bundle gone, none of the three suits is registered, not only Renegade
        // Raider.
        WithFile("renegadehairfix", null, () => Host.StartPlugins(typeof(ClassicTroopers.Plugin)));
        Assert.Contains("Missing corrected Renegade bundle", Log);
        Assert.Empty(ModelReplacementAPI.RegisteredSuits);

        // A main bundle listing two of the three characters also leaves the registry empty; the
        // previous run registered nothing, so no Reset is needed.
        WithFile("classictroopers", "Assets/Generated/AerialAssaultTrooper.prefab\nAssets/Generated/RenegadeRaider.prefab\n", () => Host.StartPlugins(typeof(ClassicTroopers.Plugin)));
        Assert.Contains("Missing character: PurpleSkullTrooper", Log);
        Assert.Empty(ModelReplacementAPI.RegisteredSuits);
    }

    [Fact]
    public void HaloScrap_applies_its_patches_and_throws_without_its_bundle()
    {
        WithFile("haloscrap", null, () => Host.StartPlugins(typeof(HaloScrap.Plugin)));
        Assert.Contains("[Error  :Unity Log] FileNotFoundException: Halo Scrap visual bundle missing or incompatible", Log);
        // A start that throws on the missing bundle leaves no patch under the plug-in's id.
        Assert.False(Harmony.HasAnyPatches("Garvalio.HaloScrap"));

        Host.StartPlugins(typeof(HaloScrap.Plugin));
        Assert.Equal(new[] { "GameNetworkManager.Start", "GrabbableObject.SetScrapValue", "GrabbableObject.Start", "StartOfRound.Start" },
            Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("Garvalio.HaloScrap")).Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name, System.StringComparer.Ordinal));
    }

    [Fact]
    public void TorriZo_upgrades_an_old_config_file()
    {
        Directory.CreateDirectory("BepInEx/config");
        // A version 1 file: the upgrade sets Level to 0, drops the [Fog] section and writes
        // version 3.
        File.WriteAllText("BepInEx/config/zendato.torrizo.cfg", "[State]\nLevel = 7\n\n[Fog]\nDisableFog = true\n\n[Internal]\nConfigVersion = 1\n");
        Host.StartPlugins(typeof(TorriZo.Plugin));

        var file = File.ReadAllLines("BepInEx/config/zendato.torrizo.cfg");
        Assert.Contains("Level = 0", file);
        Assert.Contains("ConfigVersion = 3", file);
        Assert.DoesNotContain(file, line => line.Contains("Fog]") || line.Contains("DisableFog"));
        Assert.Contains("Config upgraded (version 1 -> 3)", Log);
    }
}
