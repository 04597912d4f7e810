/*
 * Loads as a BepInEx plugin into the game process, binds every setting, upgrades older config
 * files, then creates a persistent hidden GameObject carrying FullbrightController. The static
 * ConfigEntry fields and Log are the state the controller reads at start and every frame, so all
 * of them must be bound before it runs. MigrateConfig runs after binding and can overwrite saved
 * values before the controller's Start reads them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorriZo
{
    /// <summary>
    /// BepInProcess limits loading to the game's executable; the GUID identifies this plugin to
    /// BepInEx.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("Lethal Company.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zendato.torrizo";
        public const string PluginName = "TorriZo";
        public const string PluginVersion = "1.2.0";

        internal static ManualLogSource Log;

        // Config schema version — see MigrateConfig.
        private const int CurrentConfigVersion = 3;

        // Saved brightness. Level 0 = vanilla (game default); levels 1..Levels
        // are progressively brighter. Both are only RESTORED on launch when
        // RememberChanges is on.
        internal static ConfigEntry<int> Level;
        internal static ConfigEntry<int> LastLevel;
        internal static ConfigEntry<bool> RememberChanges;

        // Brightness tuning.
        internal static ConfigEntry<int> Levels;
        internal static ConfigEntry<float> Level1Intensity;
        internal static ConfigEntry<float> MaxIntensity;
        internal static ConfigEntry<float> Range;

        // Keybinds.
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<Key> BrighterKey;
        internal static ConfigEntry<Key> DimmerKey;

        internal static ConfigEntry<bool> ShowFeedback;

        // Internal: remembers which config-schema version we last migrated to.
        private ConfigEntry<int> _configVersion;

        private void Awake()
        {
            // Assigned first because MigrateConfig and the controller both log through this static
            // field.
            Log = Logger;

            RememberChanges = Config.Bind("State", "RememberChanges", false,
                "false (default): every launch starts at level 0 = the normal game look. " +
                "true: the level you pick with the hotkeys is saved and used next launch.");
            // The 0..50 range comes from the config itself; the value can still exceed Levels, so
            // FullbrightController clamps it again at Start.
            Level = Config.Bind("State", "Level", 0,
                new ConfigDescription("Starting level, ONLY used when RememberChanges = true (then it's updated automatically). 0 = normal game look, 1..Levels = brighter.",
                    new AcceptableValueRange<int>(0, 50)));
            LastLevel = Config.Bind("State", "LastLevel", 0,
                new ConfigDescription("Last non-zero level, used by the toggle key (only saved when RememberChanges = true). 0 = none yet (toggle goes to level 1).",
                    new AcceptableValueRange<int>(0, 50)));

            Levels = Config.Bind("Brightness", "Levels", 20,
                new ConfigDescription("Number of brightness levels above 0 (level 0 is always the normal game look).",
                    new AcceptableValueRange<int>(1, 50)));
            // With the defaults, 20 levels span 133 to 100000, a ratio of about 752, so each level
            // multiplies intensity by roughly 1.42 and level 2 gives about 188.
            Level1Intensity = Config.Bind("Brightness", "Level1Intensity", 133f,
                new ConfigDescription("Light intensity at level 1 (a subtle boost; the game's own helmet night-vision light is ~367). " +
                                      "Levels scale geometrically from this up to MaxIntensity.",
                    new AcceptableValueRange<float>(1f, 10000000f)));
            MaxIntensity = Config.Bind("Brightness", "MaxIntensity", 100000f,
                new ConfigDescription("Light intensity at the top level.",
                    new AcceptableValueRange<float>(1f, 10000000f)));
            Range = Config.Bind("Brightness", "Range", 1000f,
                new ConfigDescription("How far (in meters) the fullbright light reaches from your camera.",
                    new AcceptableValueRange<float>(10f, 100000f)));

            // Pressed treats Key.None as never pressed, so binding None turns that hotkey off.
            ToggleKey = Config.Bind("Keybinds", "ToggleKey", Key.N,
                "Switch between level 0 (normal game look) and your last level. Uses Unity Input System key names (e.g. N, F6, Backquote).");
            BrighterKey = Config.Bind("Keybinds", "BrighterKey", Key.Equals,
                "Go up one level (the =/+ key). Numpad + also works.");
            DimmerKey = Config.Bind("Keybinds", "DimmerKey", Key.Minus,
                "Go down one level, down to 0 = normal game look (the -/_ key). Numpad - also works.");

            ShowFeedback = Config.Bind("UI", "ShowFeedback", true,
                "Show a short on-screen message when you change fullbright settings.");

            // A new or unversioned file binds this at 0, so it is migrated as the oldest schema.
            _configVersion = Config.Bind("Internal", "ConfigVersion", 0,
                "Used by the mod to upgrade old config files. Don't edit.");

            // Must follow every Bind above, since migration writes to those entries.
            MigrateConfig();

            var go = new GameObject(PluginName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // DontDestroyOnLoad plus hidden flags keep the controller alive across scene loads and
            // out of the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FullbrightController>();

            Log.LogInfo(PluginName + " " + PluginVersion +
                        " loaded. RememberChanges=" + RememberChanges.Value +
                        ". Toggle=" + ToggleKey.Value +
                        ", Brighter=" + BrighterKey.Value +
                        ", Dimmer=" + DimmerKey.Value + ". Fog is always off. Client-side only.");
        }

        /// <summary>
        /// Upgrades config files written by older versions: version &lt; 2 resets
        /// the saved state to the normal look, version &lt; 3 resets the
        /// brightness tuning to its defaults, and orphaned entries of settings
        /// that no longer exist are dropped. The file is saved once at the end.
        /// </summary>
        private void MigrateConfig()
        {
            // An up-to-date file returns here without saving; a fresh install at version 0 takes
            // both reset branches, which leave defaults unchanged.
            if (_configVersion.Value >= CurrentConfigVersion) return;

            // Turning off save-on-set stops each Value assignment below from rewriting the file.
            var wasSaveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                if (_configVersion.Value < 2)
                {
                    // Start at normal look, forget old state.
                    Level.Value = 0;
                    LastLevel.Value = 0;
                    RememberChanges.Value = false;
                }
                // Independent of the block above, so a version 0 or 1 file gets both resets in
                // order.
                if (_configVersion.Value < 3)
                {
                    // Reset the brightness scale to the defaults.
                    Levels.Value = (int)Levels.DefaultValue;
                    // DefaultValue is typed object, hence the casts back to each entry's type.
                    Level1Intensity.Value = (float)Level1Intensity.DefaultValue;
                    MaxIntensity.Value = (float)MaxIntensity.DefaultValue;
                }

                // Drop orphaned bindings of settings that no longer exist.
                try
                {
                    // Found by name through reflection; if the property is absent, orphansProp is
                    // null, the pattern match fails and nothing is pruned.
                    var orphansProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                    if (orphansProp?.GetValue(Config) is System.Collections.Generic.Dictionary<ConfigDefinition, string> orphans)
                    {
                        // Removing a key from this dictionary keeps it out of the file written by
                        // the Save below.
                        orphans.Remove(new ConfigDefinition("State", "Enabled"));
                        orphans.Remove(new ConfigDefinition("Brightness", "MinIntensity"));
                        orphans.Remove(new ConfigDefinition("Fog", "DisableFog"));
                        orphans.Remove(new ConfigDefinition("Keybinds", "FogToggleKey"));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogDebug("Couldn't prune old config keys: " + ex.Message);
                }

                // Captured before the overwrite so the log shows the real upgrade path, for
                // example 0 -> 3.
                int oldVersion = _configVersion.Value;
                _configVersion.Value = CurrentConfigVersion;
                Log.LogInfo($"Config upgraded (version {oldVersion} -> {CurrentConfigVersion}). Fog is now always off.");
            }
            finally
            {
                // Restore save-on-set and write the file once.
                Config.SaveOnConfigSet = wasSaveOnConfigSet;
                // Runs in finally, so the file is written once even if a step above throws, with
                // the caller's save-on-set setting already restored.
                Config.Save();
            }
        }
    }

    /// <summary>
    /// Repeats Plugin's three identifier constants; keep both sets in step when changing either.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "zendato.torrizo";
        public const string PLUGIN_NAME = "TorriZo";
        public const string PLUGIN_VERSION = "1.2.0";
    }
}
