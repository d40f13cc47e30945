/*
 * The level around him: static and probe collision, platforms (job 17), water (job 18) and the
 * first person camera (job 4).
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using FluidLab;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

/// <summary>
/// Tests how the level around Mario reaches libsm64. Two tests build a World directly near x 100
/// with Space.S at 320. They check static triangle loading and the probe that adds floors where
/// static loading gives none, using SM64.sm64_mario_create succeeding or failing as the test of
/// whether a floor is there. The other tests use a spawned Mario: he must ride a kinematic
/// platform, swim in a LiquidVolume and in a trigger box, and in first person put the head at his
/// eyes and hide nearby triangles.
/// </summary>
public class WorldTests : ModTest
{
    [Fact]
    public void TurnedBoxesLoadAsTrianglesAndFreeBodiesAsProbeFloors()
    {
        // Turning the block 30 degrees about y makes it not axis-aligned, yet it must still load
        // as triangles.
        var box = Box("Block", new Vector3(100f, 0.5f, 0f), Vector3.one);
        box.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        // With Space.S at 320, the block's top at 1 m lies at 320, the height expected of both
        // floor triangles below.
        Space.S = 320f;
        var world = World.I = new World();
        world.ReloadStatic(new Vector3(100f, 0f, 0f), true);
        // Twelve is two triangles for each of the box's six faces.
        Assert.Equal(12, world.StaticCount);
        // The statics list is private, so it is read by reflection.
        var statics = (List<SM64.Surface>)typeof(World).GetField("statics", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
        Assert.Equal(new[] { 320, 320 }, statics.Where(t => t.type != 123).Select(t => t.v0y));   // only the top is floor

        var crate = Box("Crate", new Vector3(104f, 0.5f, 0f), Vector3.one, 50f);
        // uint.MaxValue means no probe yet, and BuildProbe must replace it through the ref.
        uint probe = uint.MaxValue;
        var top = Space.ToSm(new Vector3(104f, 1f, 0f));
        // Creating him 2 units above the crate top must fail while nothing lies under that point.
        Assert.True(SM64.sm64_mario_create(top.x, top.y + 2f, top.z) < 0, "no floor before the probe");
        world.BuildProbe(new Vector3(104f, 1f, 0f), Vector3.zero, ref probe);
        Assert.NotEqual(uint.MaxValue, probe);
        // The created Mario is deleted at once, because only the create result matters here.
        int id = SM64.sm64_mario_create(top.x, top.y + 2f, top.z);
        Assert.True(id >= 0, "the probe's floor quads lie over the crate");
        SM64.sm64_mario_delete(id);
        World.DeleteProbe(ref probe);
        MarioMod.Despawn();
    }

    [Fact]
    public void CollidersPastTheTriangleCapAreLeftToTheProbe()
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        for (int x = 0; x < 100; x++)   // 14000 triangles below him fill the cap
            for (int z = 0; z < 140; z++)
            {
                int i = verts.Count;
                // Each cell adds three new vertices forming a 5 cm triangle at y -4, so 100 by 140
                // cells give 14000 triangles over x 96 to 101 and z 0 to 7.
                verts.Add(new Vector3(96f + x * 0.05f, -4f, z * 0.05f));
                verts.Add(new Vector3(96f + x * 0.05f, -4f, z * 0.05f + 0.05f));
                verts.Add(new Vector3(96.05f + x * 0.05f, -4f, z * 0.05f));
                tris.AddRange(new[] { i, i + 1, i + 2 });
            }
        var mesh = new Mesh { vertices = verts.ToArray() };
        mesh.triangles = tris.ToArray();
        new GameObject("Dense").AddComponent<MeshCollider>().sharedMesh = mesh;
        Box("Ledge", new Vector3(104f, 0.5f, 0f), Vector3.one);
        Space.S = 320f;
        var world = World.I = new World();
        world.ReloadStatic(new Vector3(100f, 0f, 0f), true);
        // StaticCount stays at exactly 14000, so the ledge's triangles did not fit, and its floor
        // can only come from the probe.
        Assert.Equal(14000, world.StaticCount);

        uint probe = uint.MaxValue;
        world.BuildProbe(new Vector3(104f, 1f, 0f), Vector3.zero, ref probe);
        var top = Space.ToSm(new Vector3(104f, 1f, 0f));
        int id = SM64.sm64_mario_create(top.x, top.y + 2f, top.z);
        Assert.True(id >= 0, "the probe's floor quads lie over the ledge");
        SM64.sm64_mario_delete(id);
        World.DeleteProbe(ref probe);
        MarioMod.Despawn();
    }

    [Fact]
    public void HeRidesMovingAndTurningPlatforms()
    {
        // The platform is 0.2 m thick and sits at the spawn point at z 1.2, so he spawns on top of
        // it rather than on the floor.
        var platform = Box("Platform", new Vector3(0f, 0.1f, 1.2f), new Vector3(1f, 0.2f, 1f), 100f);
        platform.GetComponent<Rigidbody>().isKinematic = true;
        var m = SpawnMario();
        Assert.True(m.Pos.y > 0.15f, "spawned on the platform");
        float yaw = m.State.faceAngle;
        // Each frame moves the platform 1 cm along x and sets its yaw to i degrees, 60 cm and 59
        // degrees in all, and he must be carried more than 40 cm and turned with it.
        for (int i = 0; i < 60; i++)
        {
            platform.transform.position += new Vector3(0.01f, 0f, 0f);
            platform.transform.rotation = Quaternion.Euler(0f, i, 0f);
            Game.Frames(1);
        }
        Assert.True(m.Pos.x > 0.4f, "carried to " + m.Pos);
        Assert.NotEqual(yaw, m.State.faceAngle);
    }

    [Fact]
    public void HeSwimsInLiquidVolumesAndWaterTriggers()
    {
        var m = SpawnMario();
        var lake = new GameObject("Lake");
        lake.transform.position = m.Pos;
        // The volume is centred on him, 4 by 2 by 4 m, and 220 frames give him time to start
        // swimming.
        lake.AddComponent<LiquidVolume>().size.Value = new Vector3(4f, 2f, 4f);
        Game.Frames(220);
        Assert.NotEqual(0u, m.State.action & SM64.ACT_FLAG_SWIMMING);

        UnityEngine.Object.Destroy(lake);
        // After the volume is destroyed he must leave swimming within 520 frames, then a trigger
        // box over him must start it again within 20.
        Game.Frames(520);
        Assert.Equal(0u, m.State.action & SM64.ACT_FLAG_SWIMMING);
        var pool = Box("Pool Water", m.Pos, new Vector3(4f, 2f, 4f));
        pool.GetComponent<Collider>().isTrigger = true;
        Game.Frames(20);
        Assert.NotEqual(0u, m.State.action & SM64.ACT_FLAG_SWIMMING);
    }

    [Fact]
    public void FirstPersonPutsTheHeadAtHisEyesAndHidesNearTriangles()
    {
        Game.Menu("Mario 64/Config/Camera", "FirstPerson");
        var m = SpawnMario();
        Game.Frames(60);
        // His eye height is 120 libsm64 units, turned into metres by dividing by Space.S.
        Assert.True(Mathf.Abs(Player.Head.position.y - (m.Pos.y + 120f / Space.S)) < 0.05f);
        var mesh = Named("SM64 Mario").GetComponent<MeshFilter>().sharedMesh;
        var v = mesh.vertices;
        var tris = mesh.GetTriangles(0);
        int collapsed = 0;
        // Among the first 90 triangles, any whose three vertices coincide has been collapsed, and
        // at least one must be.
        for (int t = 0; t < 90; t++)
            if (v[tris[t * 3]] == v[tris[t * 3 + 1]] && v[tris[t * 3]] == v[tris[t * 3 + 2]]) collapsed++;
        Assert.True(collapsed > 0);

        Game.Menu("Mario 64/Config/Camera", "ThirdPerson");
        // Back in third person, holding W for 30 frames must leave the rig's feet where they were.
        var feet = Player.PhysicsRig.feet.transform.position;
        Game.Hold("W");
        Game.Frames(30);
        Game.Release();
        Assert.Equal(feet, Player.PhysicsRig.feet.transform.position);
    }
}
