/*
 * Jobs 6 to 11: buddies, the evil Mario, coins, bringing and healing, skins, camera and size.
 */
using System.IO;
using System.Linq;
using BoneLib;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

public class MenuTests : ModTest
{
    [Fact]
    public void BuddiesCyclePalettesFollowAndStopAtEight()
    {
        var me = SpawnMario();
        // Nine presses leave 8 Marios, his own and seven buddies; the ninth logs the limit
        // message.
        for (int i = 0; i < 9; i++) Game.Press("J");
        Assert.Equal(8, MarioMod.Marios.Count);
        Assert.Contains("That's a lot of Marios already!", Log.ToString());
        // Buddies 1 to 4 take Luigi, Wario, Waluigi, then Mario; ModTest resets buddyCount to 0
        // before each test.
        var palettes = MarioMod.Marios.Skip(1).Take(4).Select(m => m.palette);
        Assert.Equal(new[] { MarioColor.Luigi, MarioColor.Wario, MarioColor.Waluigi, MarioColor.Mario }, palettes);

        var buddy = MarioMod.Marios[7];
        // The last buddy must be closer to him after 120 frames than before.
        float before = (buddy.Pos - me.Pos).magnitude;
        Game.Frames(120);
        Assert.True((buddy.Pos - me.Pos).magnitude < before, "the buddy follows the player's Mario");
    }

    [Fact]
    public void BuddiesJumpUpToATargetAbove()
    {
        // With the rig 1 up and no Mario of his own, the lone buddy must be airborne within 4
        // frames.
        Player.RigManager.transform.position = new Vector3(0f, 1f, 0f);
        Game.Press("J");
        var buddy = MarioMod.Marios.Single();
        Game.Frames(4);
        Assert.NotEqual(0u, buddy.State.action & SM64.ACT_FLAG_AIR);
    }

    [Fact]
    public void EvilMarioPunchesThePlayer()
    {
        var rig = Player.RigManager;
        // The first Rigidbody under the rig, read to see the punch's shove.
        var body = rig.GetComponentInChildren<Rigidbody>();
        Game.Menu("Mario 64/Spawn Evil Mario");
        Assert.True(MarioMod.Marios.Single().evil);
        // After 240 frames the rig's health must be below 100 and that body moving.
        Game.Frames(240);
        Assert.True(rig.health.curr_Health < 100f);
        Assert.True(body.velocity.magnitude > 0f, "the punch shoves the rig");
    }

    [Fact]
    public void CoinsRingTheSpotAndHealTheMarioThatTakesOne()
    {
        var m = SpawnMario();
        // m.Hurt lowers his health first; hurt holds his wedge count after 60 frames so the coin's
        // gain can be measured.
        m.Hurt(3, m.Pos + Vector3.forward, false);
        Game.Frames(60);
        int hurt = Wedges(m);
        Game.Press("L");
        // Eight coins, each 0.6 from his center to within 0.01, so they ring him.
        Assert.Equal(8, Effects.Coins.Count);
        foreach (var c in Effects.Coins)
            Assert.True(Mathf.Abs((c.go.transform.position - m.Center).magnitude - 0.6f) < 0.01f);
        // Walking W for 40 frames takes one coin, 8 to 7, and two frames later he has one more
        // wedge.
        Game.Hold("W");
        Game.Frames(40);
        Game.Release();
        Assert.Equal(7, Effects.Coins.Count);
        Game.Frames(2);
        Assert.Equal(hurt + 1, Wedges(m));
    }

    [Fact]
    public void BringMarioToMeAndHealMario()
    {
        var m = SpawnMario();
        // Walking S and hurting him give both menu items something to undo.
        Game.Hold("S");
        Game.Frames(30);
        Game.Release();
        m.Hurt(2, m.Pos + Vector3.forward, false);
        Game.Frames(20);
        Game.Menu("Mario 64/Bring Mario to me");
        // Bring Mario to me must place him within 0.02 of Mario.PickSpawnPoint(), and Heal Mario
        // must restore all 8 wedges.
        Assert.True((m.Pos - Mario.PickSpawnPoint()).magnitude < 0.02f);
        Game.Menu("Mario 64/Heal Mario");
        Game.Frames(2);
        Assert.Equal(8, Wedges(m));
    }

    [Fact]
    public void SkinIsSavedAndRespawnsInPlaceWithItsAtlas()
    {
        var m = SpawnMario();
        // Moved 20 frames to the right so the respawn is checked at a place other than the spawn
        // point.
        Game.Hold("D");
        Game.Frames(20);
        Game.Release();
        var at = m.Pos;
        Game.Menu("Mario 64/Skins/Wario");
        // Choosing Wario makes a new PlayerMario at once, within 0.02 of where he stood.
        Assert.NotSame(m, Me);
        Assert.Equal(MarioColor.Wario, Me.palette);
        Assert.True((Me.Pos - at).magnitude < 0.02f);
        Game.Frames(2);
        var mat = Named("SM64 Mario").GetComponent<MeshRenderer>().sharedMaterials[0];
        // Two frames later his first material's texture is the Wario atlas, and the saved file
        // holds the color.
        Assert.Equal("MarioAtlas_Wario", mat.mainTexture.name);
        Assert.Contains("Color = 2", File.ReadAllText("UserData/MelonPreferences.cfg"));
    }

    [Fact]
    public void CameraAndSizeAreSavedAndRespawnAtTheirScale()
    {
        SpawnMario();
        // Big sets Space.S to 65; two K presses reach FirstPerson, which must set it to 120 / 1.6
        // = 75.
        Game.Menu("Mario 64/Config/Size", "Big");
        Assert.Equal(65f, Space.S);
        Game.Press("K");
        Game.Press("K");
        Assert.Equal(CamMode.FirstPerson, MarioMod.Cam);
        Assert.Equal(120f / 1.6f, Space.S, 3);
        // A Mario must still exist after the camera change, and both choices must be written to
        // the saved file.
        Assert.NotNull(Me);
        var cfg = File.ReadAllText("UserData/MelonPreferences.cfg");
        Assert.Contains("Size = 3", cfg);
        Assert.Contains("CameraMode = 2", cfg);
    }
}
