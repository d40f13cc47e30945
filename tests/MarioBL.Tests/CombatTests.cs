/*
 * Job 14: what his attacks do to the level and to other Marios, and what hurts him.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

public class CombatTests : ModTest
{
    // He spawns at (0, 0, 1.2) facing the player, so what he punches stands just toward -z.
    static GameObject Enemy(Vector3 at)
    {
        // Mass 40 is above zero, so Box also gives it a Rigidbody, whose velocity the tests read.
        var go = Box("Enemy", at, new Vector3(0.3f, 0.6f, 0.3f), 40f);
        go.AddComponent<AIBrain>();
        go.AddComponent<ImpactProperties>();
        go.AddComponent<ObjectDestructible>();
        return go;
    }

    /// <summary>
    /// Each punch holds F for 4 frames and then waits 16, so one punch takes 20 frames and Punch(3)
    /// takes 60.
    /// </summary>
    static void Punch(int times)
    {
        for (int i = 0; i < times; i++)
        {
            Game.Hold("F");
            Game.Frames(4);
            Game.Release();
            Game.Frames(16);
        }
    }

    [Fact]
    public void PunchesHurtBrainsImpactPropertiesAndBreakDestructibles()
    {
        SpawnMario();
        // Centered at z 0.9, 0.3 in front of his spawn, and at y 0.3, so its 0.6-high box spans y
        // 0 to 0.6.
        var enemy = Enemy(new Vector3(0f, 0.3f, 0.9f));
        var brain = enemy.GetComponent<AIBrain>();
        var impact = enemy.GetComponent<ImpactProperties>();
        var body = enemy.GetComponent<Rigidbody>();
        Punch(1);
        // One punch must lower cur_hp below 100, record one attack on ImpactProperties and push
        // the body toward -z.
        Assert.True(brain.behaviour.health.cur_hp < 100f);
        Assert.Single(impact.attacks);
        Assert.True(body.velocity.z < 0f, "shoved away from him");
        // Two more punches, three in all, must destroy it, so the GameObject then compares equal
        // to null.
        Punch(2);
        Assert.True(enemy == null, "the destructible broke");
    }

    [Fact]
    public void PunchesHurtOtherMariosAndRunningBumpsProps()
    {
        var me = SpawnMario();
        Game.Menu("Mario 64/Spawn Buddy Mario");
        var buddy = MarioMod.Marios[1];
        // The buddy stands 0.15 toward -z, inside his punch.
        buddy.TeleportTo(me.Pos + new Vector3(0f, 0f, -0.15f));
        Game.Frames(2);
        Punch(1);
        // Six wedges means health >> 8 is 6, two below the 8 that Heal Mario restores.
        Assert.Equal(6, Wedges(buddy));

        // A crate of mass 2 stands 1.5 toward -z; 60 frames of S run him into it and must leave it
        // moving toward -z.
        var prop = Box("Crate", me.Pos + new Vector3(0f, 0.1f, -1.5f), new Vector3(0.2f, 0.2f, 0.2f), 2f);
        Game.Hold("S");
        Game.Frames(60);
        Game.Release();
        Assert.True(prop.GetComponent<Rigidbody>().velocity.z < 0f);
    }

    [Fact]
    public void StompsHurtEnemiesAndBounceHim()
    {
        var m = SpawnMario();
        // The enemy sits 0.1 above his feet and he is lifted 0.5, so he falls onto it within the
        // 20 frames.
        var brain = Enemy(m.Pos + new Vector3(0f, 0.1f, 0f)).GetComponent<AIBrain>();
        m.TeleportTo(m.Pos + Vector3.up * 0.5f);
        Game.Frames(20);
        Assert.True(brain.behaviour.health.cur_hp < 100f);
        // This passes if he is rising or still above 0.25 after landing on it.
        Assert.True(m.State.vy > 0f || m.Pos.y > 0.25f, "he bounced off");
    }

    [Fact]
    public void FastBodiesAndGunfireHurtHimAndHeRespawnsAtZero()
    {
        var m = SpawnMario();
        // A 0.1 rock at his center moving 7 along +z must leave him at 6 wedges within 4 frames.
        var rock = Box("Rock", m.Center, new Vector3(0.1f, 0.1f, 0.1f), 1f);
        rock.GetComponent<Rigidbody>().velocity = new Vector3(0f, 0f, 7f);
        Game.Frames(4);
        Assert.Equal(6, Wedges(m));
        UnityEngine.Object.Destroy(rock);
        Game.Frames(80);   // past his invincibility

        // The muzzle stands 3 along +x from his center, aimed along -x at him; one shot must leave
        // 4 wedges.
        var gun = new GameObject("Gun").AddComponent<Gun>();
        gun.firePointTransform = new GameObject("Muzzle").transform;
        gun.firePointTransform.position = m.Center + new Vector3(3f, 0f, 0f);
        gun.firePointTransform.rotation = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f));
        Hooking.RaisePostFireGun(gun);
        Game.Frames(2);
        Assert.Equal(4, Wedges(m));

        // Zero health and then 240 frames must bring m back with all 8 wedges.
        SM64.sm64_set_mario_health(m.id, 0);
        Game.Frames(240);
        Assert.Equal(8, Wedges(m));
    }
}
