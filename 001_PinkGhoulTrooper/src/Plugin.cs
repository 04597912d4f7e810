using System;
using System.IO;
using BepInEx;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace PinkGhoulTrooper
{
    [BepInPlugin("author.pinkghoultrooper", "Pink Ghoul Trooper", "1.0.2")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake and returned by GhoulReplacement on each load; it stays null if the
        /// bundle or prefab fails to load.
        /// </summary>
        internal static GameObject Prefab;

        void Awake()
        {
            try
            {
                // The bundle file is looked up in the same directory as the plugin's own assembly.
                var bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "pinkghoultrooper");
                var bundle = AssetBundle.LoadFromFile(bundlePath);
                // Errors thrown here are caught below and logged, so a failed load skips suit
                // registration instead of stopping plugin startup.
                if (bundle == null) { throw new InvalidOperationException("Unable to load character asset bundle: " + bundlePath); }
                Prefab = bundle.LoadAsset<GameObject>("Assets/Generated/PinkGhoulTrooper.prefab");
                if (Prefab == null) { throw new InvalidOperationException("PinkGhoulTrooper prefab is missing"); }
                // Registration comes only after Prefab is confirmed non-null.
                ModelReplacementAPI.RegisterSuitModelReplacement("Pink Ghoul Trooper", typeof(GhoulReplacement));
                Logger.LogInfo("Pink Ghoul Trooper ready. Select its suit on the ship's rack.");
            }
            catch (Exception error) { Logger.LogError(error); }
        }
    }

    public sealed class GhoulReplacement : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() { return Plugin.Prefab; }
        protected override AvatarUpdater GetAvatarUpdater() { return new FloorAlignedAvatarUpdater(); }
    }

    public sealed class FloorAlignedAvatarUpdater : AvatarUpdater
    {
        public override void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            base.AssignModelReplacement(player, replacement);
            // Clears the root offset left by the base assignment; vertical fitting is instead done
            // each frame in UpdateModel.
            rootPositionOffset = Vector3.zero;
        }

        protected override void UpdateModel()
        {
            base.UpdateModel();
            var spine = GetAvatarTransformFromBoneName("spine");
            var avatarLeftToe = GetAvatarTransformFromBoneName("toe.L");
            var avatarRightToe = GetAvatarTransformFromBoneName("toe.R");
            var playerLeftToe = GetPlayerTransformFromBoneName("toe.L");
            var playerRightToe = GetPlayerTransformFromBoneName("toe.R");
            // If any of the five bones is missing, the frame keeps the base pose unadjusted.
            if (spine == null || avatarLeftToe == null || avatarRightToe == null || playerLeftToe == null || playerRightToe == null) { return; }
            float groundedHeight = (playerLeftToe.position.y + playerRightToe.position.y) * 0.5f;
            float avatarHeight = (avatarLeftToe.position.y + avatarRightToe.position.y) * 0.5f;
            // For example, player toes at y 0.10 and 0.14 give 0.12, avatar toes at 0.20 and 0.24
            // give 0.22, so the spine moves down 0.10.
            spine.position += Vector3.up * (groundedHeight - avatarHeight);
        }
    }
}
