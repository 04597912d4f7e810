/*
 * Tests the TorriZo plug-in in a scene Host builds. Start writes a current config file with the
 * given lines, starts the plug-in and runs one frame; Press queues a key, runs its frame and reads
 * the one light. The tests cover brightness steps and the toggle, keys ignored while the player is
 * busy, how saved levels are clamped and saved, the camera the light follows, fog held off, and
 * the on-screen message.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class TorriZoTests : World
{
    const string ConfigPath = "BepInEx/config/zendato.torrizo.cfg";
    PlayerControllerB player;

    // The scene of the example, with TorriZo started on a current config file holding these lines.
    void Start(string config = "")
    {
        Directory.CreateDirectory("BepInEx/config");
        // ConfigVersion 3 marks the file as current, so unlike the version 1 file in StartTests it
        // is not upgraded.
        File.WriteAllText(ConfigPath, "[Internal]\nConfigVersion = 3\n" + config);
        player = Host.BuildTorriZoScene();
        Host.StartPlugins(typeof(TorriZo.Plugin));
        Engine.RunFrame();
    }

    /// <summary>
    /// FindObjectsOfTypeAll also finds inactive objects, and Single throws unless exactly one light
    /// exists.
    /// </summary>
    static Light Fullbright => Resources.FindObjectsOfTypeAll<Light>().Single();

    // The light's intensity after the key's frame, or 0 while it is off.
    static float Press(Key key)
    {
        Keyboard.current.Press(key);
        Engine.RunFrame();
        var light = Resources.FindObjectsOfTypeAll<Light>().SingleOrDefault();
        return light && light.gameObject.activeInHierarchy ? light.intensity : 0f;
    }

    [Fact]
    public void Hotkeys_ramp_the_light_toggle_it_and_stop_at_zero()
    {
        Start();
        // Level 1 gives 133 and each step up multiplies by about 1.417 (133, 188.5, 267.1); N
        // turns the light off and back on at its last level, and stepping down from level 1 turns
        // it off, where Minus stays at 0 and Equals restores level 1.
        Assert.Equal(133f, Press(Key.N));
        Assert.Equal(188.5, Press(Key.Equals), 1);
        Assert.Equal(267.1, Press(Key.NumpadPlus), 1);
        Assert.Equal(0f, Press(Key.N));
        Assert.Equal(267.1, Press(Key.N), 1);
        Assert.Equal(188.5, Press(Key.Minus), 1);
        Assert.Equal(133f, Press(Key.NumpadMinus));
        Assert.Equal(0f, Press(Key.Minus));
        Assert.Equal(0f, Press(Key.Minus));
        Assert.Equal(133f, Press(Key.Equals));
        Assert.Equal(1000f, Fullbright.range);
    }

    [Fact]
    public void Keys_are_ignored_while_typing_in_chat_in_a_terminal_or_a_menu()
    {
        Start();
        player.isTypingChat = true;
        Assert.Equal(0f, Press(Key.N));
        player.isTypingChat = false;
        player.inTerminalMenu = true;
        Assert.Equal(0f, Press(Key.N));
        player.inTerminalMenu = false;
        player.quickMenuManager.isMenuOpen = true;
        Assert.Equal(0f, Press(Key.N));
        player.quickMenuManager.isMenuOpen = false;
        Assert.Equal(133f, Press(Key.N));
    }

    [Fact]
    public void Saved_levels_are_clamped_at_start_and_saved_only_when_remembered()
    {
        Start("[State]\nRememberChanges = true\nLevel = 9\nLastLevel = 9\n[Brightness]\nLevels = 5\nMaxIntensity = 5000\n");
        // Level 9 is clamped to the top of 5 levels, giving MaxIntensity 5000; with
        // RememberChanges, turning it off writes Level = 0.
        Assert.Equal(5000f, Fullbright.intensity);
        Assert.Equal(0f, Press(Key.N));
        Assert.Contains("Level = 0", File.ReadAllLines(ConfigPath));
        Assert.Equal(5000f, Press(Key.N));

        Reset();
        Start("[State]\nLevel = 4\n[Brightness]\nLevels = 1\n");
        // Without RememberChanges the saved Level 4 is not applied at start; with one level and no
        // MaxIntensity line, Equals gives 100000, and the file keeps Level = 4.
        Assert.Empty(Resources.FindObjectsOfTypeAll<Light>());
        Assert.Equal(100000f, Press(Key.Equals));
        Assert.Contains("Level = 4", File.ReadAllLines(ConfigPath));
    }

    [Fact]
    public void The_light_hangs_on_the_camera_the_player_looks_through()
    {
        Start();
        Press(Key.N);
        Assert.Equal("Player Camera", Fullbright.transform.parent.name);
        Assert.Equal(1.6f, Fullbright.transform.position.y);
        player.isPlayerDead = true;
        Engine.RunFrame();
        // Within a frame of death the light moves to the spectate camera, and it moves back once
        // the player is alive.
        Assert.Equal("Spectate Camera", Fullbright.transform.parent.name);
        player.isPlayerDead = false;
        Engine.RunFrame();
        Assert.Equal("Player Camera", Fullbright.transform.parent.name);
    }

    [Fact]
    public void Fog_stays_off()
    {
        Start();
        var localFog = Object.FindObjectsOfType<LocalVolumetricFog>().Single();
        Assert.False(RenderSettings.fog);
        Assert.False(localFog.enabled);
        RenderSettings.fog = true;
        localFog.enabled = true;
        Engine.RunFrame();
        Assert.False(RenderSettings.fog);
        Assert.False(localFog.enabled);

        var volume = Resources.FindObjectsOfTypeAll<Volume>().Single();
        // The plug-in adds a volume on layer 3 at priority 100000, whose one Fog component
        // overrides both switches to false.
        Assert.Equal(3, volume.gameObject.layer);
        Assert.Equal(100000f, volume.priority);
        var fog = (Fog)volume.sharedProfile.components.Single();
        Assert.True(fog.enabled.overrideState && fog.enableVolumetricFog.overrideState);
        Assert.False(fog.enabled.value || fog.enableVolumetricFog.value);
    }

    [Fact]
    public void The_message_has_a_shadow_and_fades_after_a_second_and_a_half()
    {
        Start();
        Press(Key.N);
        Assert.Equal(new[] { "Fullbright ON — level 1/20", "Fullbright ON — level 1/20" }, GUI.LabelsDrawn.Select(label => label.text));
        var (shadow, text) = (GUI.LabelsDrawn[0], GUI.LabelsDrawn[1]);
        // The shadow is drawn first with the same text, 2 to the right, with red 0 and alpha 0.8,
        // while the text is opaque.
        Assert.Equal((2f, 0f, 0.8f, 1f), (shadow.position.x - text.position.x, shadow.color.r, shadow.color.a, text.color.a));
        Engine.RunFrames(18);
        // After 18 more frames the text is at alpha 0.4, and 3 frames after that no label is
        // drawn.
        Assert.Equal(0.4, GUI.LabelsDrawn[1].color.a, 2);
        Engine.RunFrames(3);
        Assert.Empty(GUI.LabelsDrawn);
    }
}
