/*
 * Jobs 4, 15 and 16 through the controllers: driving him, grabbing and throwing him with a hand,
 * and his carrying and throwing props.
 */
using BoneLib;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

public class HandTests : ModTest
{
    [Fact]
    public void ControllersDriveHimAndTriggersActOnlyWithEmptyHands()
    {
        var m = SpawnMario();
        // Full forward on the left stick for 40 frames must carry him past z 1.6.
        Player.LeftController.thumbstick = new Vector2(0f, 1f);
        Game.Frames(40);
        Player.LeftController.thumbstick = Vector2.zero;
        Assert.True(m.Pos.z > 1.6f);
        Game.Frames(30);

        // With an object in the right hand the primary button must not start an attack; once the
        // hand is empty the same held button must, within 4 frames.
        Player.RightHand.m_CurrentAttachedGO = new GameObject("Held Item");
        Player.RightController.primaryButton = true;
        Game.Frames(4);
        Assert.Equal(0u, m.State.action & SM64.ACT_FLAG_ATTACKING);
        Player.RightHand.m_CurrentAttachedGO = null;
        Game.Frames(4);
        Assert.NotEqual(0u, m.State.action & SM64.ACT_FLAG_ATTACKING);
        Player.RightController.primaryButton = false;

        Game.Frames(30);
        // The A button must put him in the air within 6 frames.
        Player.RightController.aButton = true;
        Game.Frames(6);
        Assert.NotEqual(0u, m.State.action & SM64.ACT_FLAG_AIR);
    }

    [Fact]
    public void AHandGrabsHimAndThrowsHimWhenLetGo()
    {
        var m = SpawnMario();
        var feet = Player.PhysicsRig.feet.transform;
        var hand = Player.RightHand.transform;
        // Full grip with the hand at his center grabs him; the hand then rises 0.5.
        hand.position = m.Center;
        Player.RightController._solvedGrip = 1f;
        Game.Frames(4);
        hand.position += Vector3.up * 0.5f;
        Game.Frames(4);
        // Over the next 120 frames the rig's feet must not move and he must stay within 0.01 of
        // where he hung, above y 0.4.
        var rigAt = feet.position;
        var heldAt = m.Pos;
        Game.Frames(120);   // a still hand, in the default camera
        Assert.Equal(rigAt, feet.position);
        Assert.True((m.Pos - heldAt).magnitude < 0.01f, "held steady under the hand at " + m.Pos);
        Assert.True(m.Pos.y > 0.4f, "he hangs from the hand");
        // Six 0.1 steps along +x, two frames apart, swing the hand 0.6 before the grip opens.
        for (int i = 0; i < 6; i++) { hand.position += new Vector3(0.1f, 0f, 0f); Game.Frames(2); }
        Player.RightController._solvedGrip = 0f;
        Game.Frames(2);
        // vx is negated, so the check asks for State.vx below -10 with little speed along z or y.
        var v = new Vector3(-m.State.vx, m.State.vy, m.State.vz);
        Assert.True(v.x > 10f && Mathf.Abs(v.z) < 1f && Mathf.Abs(v.y) < 10f, "thrown with the hand's swing: " + v);
        Game.Frames(20);
        Assert.NotEqual(rigAt, feet.position);   // the camera follows him again
    }

    [Fact]
    public void BPicksUpALightPropAndThrowsIt()
    {
        var m = SpawnMario();
        var crate = Box("Crate", m.Pos + new Vector3(0f, 0.1f, -0.3f), new Vector3(0.15f, 0.15f, 0.15f), 2f);
        // The crate is registered as a Marrow entity owned by id 9 while a server runs and the
        // local id is 3.
        var entity = new NetworkEntity { OwnerId = 9 };
        IMarrowEntityExtender.Cache.Add(crate.AddComponent<MarrowEntity>(), entity);
        NetworkInfo.HasServer = true;
        NetworkInfo.LocalId = 3;
        var body = crate.GetComponent<Rigidbody>();
        Game.Hold("F");
        Game.Frames(4);
        Game.Release();
        Game.Frames(30);
        // Carried, the crate must be kinematic, owned by the local id 3 and above y 0.2.
        Assert.True(body.isKinematic);
        Assert.Equal(3, entity.OwnerId);
        Assert.True(crate.transform.position.y > 0.2f, "held up in front of him");
        Game.Hold("F");
        Game.Frames(4);
        Game.Release();
        // The second F press must free the body and throw it faster than 1 toward -z.
        Assert.False(body.isKinematic);
        Assert.True(body.velocity.z < -1f);
    }
}
