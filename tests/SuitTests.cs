/*
 * Puts suits on a player built by Host and measures bones of the replacement model: Bone finds the
 * one transform with a name, and ToeHeight averages the two toes. The tests check that the model
 * is shifted so its toes meet the player's, follows the player, and keeps its base pose when a
 * player bone is missing.
 */
using System.Linq;
using ModelReplacement;
using UnityEngine;
using Xunit;

public class SuitTests : World
{
    /// <summary>
    /// Single throws when the name is absent or repeated, so each lookup must match exactly one
    /// bone.
    /// </summary>
    static Transform Bone(GameObject root, string name) => root.GetComponentsInChildren<Transform>().Single(bone => bone.name == name);

    static float ToeHeight(GameObject root) => (Bone(root, "toe.L").position.y + Bone(root, "toe.R").position.y) / 2f;

    [Fact]
    public void The_Pink_Ghoul_model_stands_on_the_players_toes()
    {
        Host.StartPlugins(typeof(PinkGhoulTrooper.Plugin));
        var player = Host.BuildPlayer();
        var model = ModelReplacementAPI.PutOnSuit(player, "Pink Ghoul Trooper").replacementModel;
        // The model's toes stand at 0.30 and 0.34, the player's at 0.10 and 0.14.
        Engine.RunFrame();
        // The model's toes sit 0.2 above the player's, so the model drops 0.2 and the spine goes
        // from its base 1.0 to 0.8.
        Assert.Equal(0.8f, Bone(model, "spine").position.y, 4);
        Assert.Equal(0.10f, Bone(model, "toe.L").position.y, 4);
        Assert.Equal(0.14f, Bone(model, "toe.R").position.y, 4);
        player.transform.position = new Vector3(2f, 0.5f, 1f);
        Engine.RunFrames(2);
        Assert.Equal(new Vector3(2f, 0.5f, 1f), model.transform.position);
        // The player moves up 0.5, so the toes' average of 0.12 becomes 0.62.
        Assert.Equal(0.62f, ToeHeight(model), 4);
    }

    [Fact]
    public void Classic_trooper_models_come_from_their_bundles_and_stand_on_the_players_toes()
    {
        Host.StartPlugins(typeof(ClassicTroopers.Plugin));
        var player = Host.BuildPlayer();
        foreach (var (suit, toeHeightInBundle) in new[] { ("Renegade Raider", -0.75f), ("Aerial Assault Trooper", -0.85f), ("Purple Skull Trooper", -0.7f) })
        {
            var model = ModelReplacementAPI.PutOnSuit(player, suit).replacementModel;
            Engine.RunFrame();
            // The fix bundle's Renegade Raider has its toes lower under the spine than the main bundle's.
            Assert.Equal(toeHeightInBundle, Bone(model, "toe.L").localPosition.y);
            Assert.Equal(ToeHeight(player.gameObject), ToeHeight(model), 4);
        }
        // Each new suit replaces the previous one, so after three only one body replacement
        // remains.
        Assert.Single(Object.FindObjectsOfType<BodyReplacementBase>());
    }

    [Fact]
    public void A_bone_missing_from_the_player_leaves_the_base_pose()
    {
        Host.StartPlugins(typeof(PinkGhoulTrooper.Plugin));
        var player = Host.BuildPlayer();
        Object.Destroy(Bone(player.gameObject, "toe.R").gameObject);
        var model = ModelReplacementAPI.PutOnSuit(player, "Pink Ghoul Trooper").replacementModel;
        Engine.RunFrames(2);
        // With toe.R gone the toes cannot be matched, and the spine stays at its base height of 1.
        Assert.Equal(1f, Bone(model, "spine").position.y);
    }
}
