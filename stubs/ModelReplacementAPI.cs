// Stand-in for ModelReplacementAPI (an outside mod, replaced here): it remembers which body
// replacement belongs to which suit, puts that replacement on a player who wears the suit, and each
// frame has its avatar updater move the model along with the player.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        public static readonly Dictionary<string, Type> RegisteredSuits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType) => RegisteredSuits[suitNameToReplace] = bodyReplacementType;

        // Host-facing: the player put on the suit of this name. Gives the replacement that the player
        // now wears, or null, with the player left as it was, for a suit that nothing registered.
        public static BodyReplacementBase PutOnSuit(PlayerControllerB player, string suitName)
        {
            if (!RegisteredSuits.TryGetValue(suitName, out var bodyReplacementType)) return null;
            UnityEngine.Object.Destroy(player.GetComponent<BodyReplacementBase>());
            return (BodyReplacementBase)player.gameObject.AddComponent(bodyReplacementType);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        AvatarUpdater avatar;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual AvatarUpdater GetAvatarUpdater() { return new AvatarUpdater(); }

        void Awake()
        {
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            avatar = GetAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
        }

        void Update() { avatar?.Update(); }

        void OnDestroy() { Destroy(replacementModel); }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        protected GameObject player, replacement;
        protected Vector3 rootPositionOffset;

        public virtual void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            this.player = player;
            this.replacement = replacement;
        }

        public void Update() { UpdateModel(); }

        protected virtual void UpdateModel() { replacement.transform.position = player.transform.position + rootPositionOffset; }

        public Transform GetAvatarTransformFromBoneName(string boneName) => FindBone(replacement, boneName);
        public Transform GetPlayerTransformFromBoneName(string boneName) => FindBone(player, boneName);

        static Transform FindBone(GameObject root, string boneName) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == boneName);
    }
}
