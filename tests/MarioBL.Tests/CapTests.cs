/*
 * Job 12: cap pickups and the Cap settings.
 */
using System.Linq;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

public class CapTests : ModTest
{
    [Fact]
    public void WingCapPickupGivesTheCapWithWingsThatNeverRunOut()
    {
        var m = SpawnMario();
        Game.Menu("Mario 64/Config/Spawn Wing Cap");
        // Single() fails unless the menu item spawned exactly one cap.
        var cap = Effects.Caps.Single().go;
        // Its height now and ten frames later must differ, so the spawned cap does not stay still.
        float y = cap.transform.position.y;
        Game.Frames(10);
        Assert.NotEqual(y, cap.transform.position.y);
        Game.Hold("S");   // he faces the player, the cap lies in front of him
        Game.Frames(30);
        Game.Release();
        // An empty Effects.Caps after the 30 frames of walking shows the cap was taken, and the
        // flag check shows it gave the wing cap.
        Assert.Empty(Effects.Caps);
        Assert.NotEqual(0u, m.State.flags & SM64.MARIO_WING_CAP);
        // The background music must be nonzero after the pickup; the Cap Music check below expects
        // it back at 0.
        Assert.NotEqual(0, SM64.sm64_get_current_background_music());
        // Each of the five embedded textures must load as an object other than Effects.White(),
        // and the log must hold no missing resource line.
        foreach (var art in new[] { "power.rgba", "coin.rgba", "cap_metal.rgba", "cap_wing.rgba", "cap_vanish.rgba" })
            Assert.NotSame(Effects.White(), Effects.LoadEmbedded(art, FilterMode.Point));
        Assert.DoesNotContain("missing resource", Log.ToString());
        // GetTriangles returns indices, three per triangle, so 12 means submesh 1 of his mesh
        // holds 4 triangles.
        Assert.Equal(12, Named("SM64 Mario").GetComponent<MeshFilter>().sharedMesh.GetTriangles(1).Length);

        // Switching Cap Music off must silence the music at once, with no frames run in between.
        Game.Menu("Mario 64/Config/Cap Music", "false");
        Assert.Equal(0, SM64.sm64_get_current_background_music());
        // With the Cap setting on Wing, the wing flag must still be set after 1400 frames.
        Game.Menu("Mario 64/Config/Cap", "Wing");
        Game.Frames(1400);
        Assert.NotEqual(0u, m.State.flags & SM64.MARIO_WING_CAP);
    }

    [Fact]
    public void CapSettingCapsEveryMarioAndNoneRespawnsInPlace()
    {
        var m = SpawnMario();
        // J adds a buddy, so the cap check below covers a second Mario too.
        Game.Press("J");
        var mesh = Named("SM64 Mario").GetComponent<MeshFilter>().sharedMesh;
        // Copied before the metal cap so the UVs after it can be compared.
        var plainUvs = mesh.uv.ToArray();
        Game.Menu("Mario 64/Config/Cap", "Metal");
        Game.Frames(2);
        // Every Mario, the buddy included, must carry the metal cap flag.
        Assert.All(MarioMod.Marios, x => Assert.NotEqual(0u, x.State.flags & SM64.MARIO_METAL_CAP));
        Assert.NotEmpty(mesh.uv.ToArray().Except(plainUvs));   // his body shaded from its normals

        Game.Menu("Mario 64/Config/Cap", "Vanish");
        Game.Frames(2);
        var mats = Named("SM64 Mario").GetComponent<MeshRenderer>().sharedMaterials;
        // The first material's _Color alpha must be 0.55 to three decimal places under the vanish
        // cap.
        Assert.Equal(0.55f, mats[0].GetColor("_Color").a, 3);

        // Walking right for 20 frames moves him off the spawn point, so the respawn below is
        // checked at a place of his own.
        Game.Hold("D");
        Game.Frames(20);
        Game.Release();
        var at = m.Pos;
        Game.Menu("Mario 64/Config/Cap", "None");
        // Choosing None must replace PlayerMario with a new object at once, within 0.02 of where
        // he stood, with no bit of the mask 0xE left set.
        Assert.NotSame(m, Me);
        Assert.True((Me.Pos - at).magnitude < 0.02f);
        Assert.Equal(0u, Me.State.flags & 0xE);
    }
}
