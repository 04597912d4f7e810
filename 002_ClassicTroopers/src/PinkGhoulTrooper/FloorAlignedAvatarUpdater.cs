/*
 * Replaces the body updater's root offset with a per-frame correction that uses the averaged toe
 * heights of the player and the avatar.
 */
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace PinkGhoulTrooper
{
    // Shifts the avatar vertically so its toes sit at the same height as the player's toes.
    public sealed class FloorAlignedAvatarUpdater : AvatarUpdater
    {
        public override void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            base.AssignModelReplacement(player, replacement);
            // Zeroes the root offset after the base assignment, so vertical placement comes only
            // from the toe correction in UpdateModel.
            rootPositionOffset = Vector3.zero;
        }

        protected override void UpdateModel()
        {
            base.UpdateModel();
            Transform avatarSpine = GetAvatarTransformFromBoneName("spine");
            Transform avatarLeftToe = GetAvatarTransformFromBoneName("toe.L");
            Transform avatarRightToe = GetAvatarTransformFromBoneName("toe.R");
            Transform playerLeftToe = GetPlayerTransformFromBoneName("toe.L");
            Transform playerRightToe = GetPlayerTransformFromBoneName("toe.R");

            // If any of the five bones is missing, this frame keeps the base pose uncorrected.
            if (!avatarSpine || !avatarLeftToe || !avatarRightToe || !playerLeftToe || !playerRightToe)
                return;

            float playerAverage = (playerLeftToe.position.y + playerRightToe.position.y) * 0.5f;
            float avatarAverage = (avatarLeftToe.position.y + avatarRightToe.position.y) * 0.5f;
            // For example, player toes at 0.10 and 0.12 average 0.11, and avatar toes at 0.05 and
            // 0.07 average 0.06, so the spine is raised 0.05.
            avatarSpine.position += Vector3.up * (playerAverage - avatarAverage);
        }
    }
}
