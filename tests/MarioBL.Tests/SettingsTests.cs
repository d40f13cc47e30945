/*
 * Jobs 13 and 19: the Health Meter, Hide My Body, Multiplayer Sync and Volume settings, and his
 * sound streamed into the audio clip.
 */
using LabFusion.Network;
using MarioBL.Host;
using BoneLib;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

/// <summary>
/// Checks config options set through the mod menu, then checks that his jump sound is written into
/// the audio clip. The first test runs its steps in order on one spawned Mario: the Hide My Body
/// option, then the health meter after damage, then packet sending with a server flagged, then
/// volume. The volume must reach both the AudioSource and the saved preferences file. Most steps
/// wait a couple of frames before reading the result, though the body renderer is checked straight
/// after the menu call.
/// </summary>
public class SettingsTests : ModTest
{
    [Fact]
    public void SettingsAreSavedAndInForce()
    {
        var m = SpawnMario();
        var body = Player.RigManager.GetComponentInChildren<MeshRenderer>();
        Game.Menu("Mario 64/Config/Hide My Body", "false");
        Assert.True(body.enabled);
        Game.Menu("Mario 64/Config/Hide My Body", "true");
        Assert.False(body.enabled);

        var meter = Named("Mario Health");
        Assert.False(meter.activeSelf, "no flash after a spawn at full health");
        // Hurting him gives the meter a reason to show, so its disappearance after the option is
        // switched off can only come from the option.
        m.Hurt(2, m.Pos + Vector3.forward, false);
        Game.Frames(2);
        Assert.True(meter.activeSelf);
        Game.Menu("Mario 64/Config/Health Meter", "false");
        Game.Frames(2);
        Assert.False(meter.activeSelf);

        NetworkInfo.HasServer = true;
        // The test relies on TakeSent returning only packets sent since its previous call, so the
        // second ten frame wait must yield none once sync is off.
        Game.Frames(10);
        Assert.NotEmpty(StandInServer.TakeSent());
        Game.Menu("Mario 64/Config/Multiplayer Sync", "false");
        Game.Frames(10);
        Assert.Empty(StandInServer.TakeSent());

        Game.Menu("Mario 64/Config/Volume", "0.3");
        Game.Frames(2);
        Assert.Equal(0.3f, Named("SM64 Mario Audio").GetComponent<AudioSource>().volume, 3);
        Assert.Contains("Volume = 0.3", System.IO.File.ReadAllText("UserData/MelonPreferences.cfg"));
    }

    [Fact]
    public void HisJumpSoundStreamsIntoTheClip()
    {
        SpawnMario();
        var clip = Named("SM64 Mario Audio").GetComponent<AudioSource>().clip;
        var samples = new float[clip.samples * clip.channels];
        // Thirty idle frames must leave every sample at zero, so any non-zero sample found after
        // the jump comes from his sound.
        Game.Frames(30);
        clip.GetData(samples, 0);
        Assert.DoesNotContain(samples, s => s != 0f);
        Game.Hold("Space");
        Game.Frames(30);
        Game.Release();
        clip.GetData(samples, 0);
        Assert.Contains(samples, s => s != 0f);
    }
}
