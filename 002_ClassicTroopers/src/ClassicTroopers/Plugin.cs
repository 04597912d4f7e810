/*
 * At startup, loads two asset bundles from the folder holding the plugin and checks that every
 * required character prefab is present. It then registers three suit names with the model
 * replacement API, each mapped to a replacement type. Those types share a base that picks a bundle
 * by key, returns the prefab and supplies a floor-aligning updater. The bundles live in static
 * fields that the replacement types read later, so loading has to succeed first. Any exception is
 * logged, and no suits after the failing step get registered.
 */
using System;
using System.IO;
using BepInEx;
using ModelReplacement;
using PinkGhoulTrooper;
using UnityEngine;

namespace ClassicTroopers
{
    [BepInPlugin("garvalio.classictroopers", "Classic Troopers Suits", "0.1.1")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Main bundle; the replacement types read it for every key except RenegadeRaider.
        /// </summary>
        internal static AssetBundle Bundle;
        /// <summary>
        /// Separate bundle that the RenegadeRaider replacement loads from instead of the main one.
        /// </summary>
        internal static AssetBundle FixedRaiderBundle;

        private void Awake()
        {
            try
            {
                // Info.Location is the plugin's DLL path, so the bundle file is expected next to
                // it.
                Bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "classictroopers"));
                if (!Bundle) throw new InvalidOperationException("Classic Troopers bundle failed to load");
                FixedRaiderBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "renegadehairfix"));
                // Rejects the fixed bundle unless it actually contains the raider prefab, not just
                // when the file failed to open.
                if (!FixedRaiderBundle || !FixedRaiderBundle.LoadAsset<GameObject>("Assets/Generated/RenegadeRaider.prefab"))
                    throw new InvalidOperationException("Missing corrected Renegade bundle");
                // Checks all three keys, RenegadeRaider included, against the main bundle, so both
                // bundles must contain a raider prefab.
                foreach (var key in new[] { "AerialAssaultTrooper", "PurpleSkullTrooper", "RenegadeRaider" })
                    if (!Bundle.LoadAsset<GameObject>("Assets/Generated/" + key + ".prefab")) throw new InvalidOperationException("Missing character: " + key);

                // Reached only if every check above passed, since any throw jumps to the catch.
                ModelReplacementAPI.RegisterSuitModelReplacement("Aerial Assault Trooper", typeof(AerialReplacement));
                ModelReplacementAPI.RegisterSuitModelReplacement("Purple Skull Trooper", typeof(SkullReplacement));
                ModelReplacementAPI.RegisterSuitModelReplacement("Renegade Raider", typeof(RaiderReplacement));
                Logger.LogInfo("Three Classic Troopers suit models registered; Pink Ghoul is supplied by its preserved 1.0.3 plugin.");
            }
            catch (Exception exception) { Logger.LogError(exception); }
        }
    }

    public abstract class TrooperReplacement : BodyReplacementBase
    {
        protected abstract string Key { get; }
        /// <summary>
        /// For example, Key "PurpleSkullTrooper" loads "Assets/Generated/PurpleSkullTrooper.prefab"
        /// from Bundle, while "RenegadeRaider" uses FixedRaiderBundle.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel() { return (Key == "RenegadeRaider" ? Plugin.FixedRaiderBundle : Plugin.Bundle).LoadAsset<GameObject>("Assets/Generated/" + Key + ".prefab"); }
        protected override ModelReplacement.AvatarBodyUpdater.AvatarUpdater GetAvatarUpdater() { return new FloorAlignedAvatarUpdater(); }
    }

    public sealed class AerialReplacement : TrooperReplacement { protected override string Key { get { return "AerialAssaultTrooper"; } } }
    public sealed class SkullReplacement : TrooperReplacement { protected override string Key { get { return "PurpleSkullTrooper"; } } }
    public sealed class RaiderReplacement : TrooperReplacement { protected override string Key { get { return "RenegadeRaider"; } } }
}
