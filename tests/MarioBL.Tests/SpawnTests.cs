/*
 * Jobs 3 to 5: spawning Mario on the level's collision, driving him, and removing him.
 */
using Il2CppSLZ.Marrow;
using BoneLib;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

/// <summary>
/// Tests spawning, driving and removing the player's Mario. The first test checks what a spawn sets
/// up: static triangles near him, his start point, the hidden body, a rig that cannot move or jump,
/// his shadow and a log line. The second checks that a spawn with no floor keeps no Mario. The
/// third walks him with W, checks that the camera and rig follow, and jumps him on two frame
/// offsets. The fourth removes him by key, by level load and by disabling the mod.
/// </summary>
public class SpawnTests : ModTest
{
    [Fact]
    public void SpawnLoadsTheLevelAndLocksTheRig()
    {
        var m = SpawnMario();
        Assert.Equal(4, World.I.StaticCount);   // the floor's top and bottom; its sides lie beyond the load radius
        Assert.True((new Vector3(0f, 0f, 1.2f) - m.Pos).magnitude < 0.05f);
        Assert.False(Player.RigManager.GetComponentInChildren<MeshRenderer>().enabled);
        var rig = Player.RigManager.remapHeptaRig;
        Assert.True(rig.maxVelocity <= 0.01f);
        Assert.False(rig.jumpEnabled);
        Assert.True(Named("Mario Shadow").activeSelf);
        Assert.Contains("Mario spawned: ActionFigure, 0.50 m tall, 4 collision triangles nearby", Log.ToString());
    }

    [Fact]
    public void SpawnWithNoFloorLogsAnError()
    {
        // Far from the floor libsm64 has nothing to stand him on, so creation fails and
        // PlayerMario stays null.
        Player.RigManager.transform.position = new Vector3(50f, 0f, 0f);
        Game.Menu("Mario 64/Spawn / Respawn Mario");
        Assert.Null(MarioMod.PlayerMario);
        Assert.Contains("libsm64 could not create Mario here", Log.ToString());
    }

    [Fact]
    public void KeysWalkAndJumpHimAndTheCameraFollows()
    {
        var m = SpawnMario();
        // Space.O is recorded before the walk because the walk must change it.
        var origin = Space.O;
        Game.Hold("W");
        Game.Frames(90);
        Game.Release();
        Assert.True(m.Pos.z > 4f, "walked to " + m.Pos);
        Assert.True(Mathf.Abs(m.Pos.x) < 0.05f);
        Assert.NotEqual(origin, Space.O);
        Assert.True(Player.PhysicsRig.feet.transform.position.z > 2f, "the chase camera moves the rig");

        for (int i = 0; i < 2; i++)   // a key press jumps him on either frame of his 30 Hz ticks
        {
            // The second pass waits one frame longer, so the two presses fall on different frames
            // of his tick.
            Game.Frames(60 + i);
            Game.Press("Space");
            Assert.NotEqual(0u, m.State.action & SM64.ACT_FLAG_AIR);
        }
        // After sixty more frames he must be back at floor height and out of any air action.
        Game.Frames(60);
        Assert.True(Mathf.Abs(m.Pos.y) < 0.01f);
        Assert.Equal(0u, m.State.action & SM64.ACT_FLAG_AIR);
    }

    [Fact]
    public void RemovedByKeyMenuSwitchAndLevelHooks()
    {
        SpawnMario();
        // M toggles him: the first press removes him and shows the body again, and the second
        // spawns a new one.
        Game.Press("M");
        Assert.Empty(MarioMod.Marios);
        Assert.True(Player.RigManager.GetComponentInChildren<MeshRenderer>().enabled);
        Game.Press("M");
        Assert.NotNull(Me);

        Game.Menu("Mario 64/Spawn Coins");
        Game.Level();
        Assert.Empty(MarioMod.Marios);
        Assert.Empty(Effects.Coins);

        // With the mod disabled, neither menu spawn entry may create a Mario.
        Game.Menu("Mario 64/Mod Enabled", "false");
        Game.Menu("Mario 64/Spawn / Respawn Mario");
        Game.Menu("Mario 64/Spawn Buddy Mario");
        Assert.Empty(MarioMod.Marios);
    }
}
