/*
 * Job 20: each Mario sent to the other players, and another player's Mario shown as a puppet.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using MarioBL.Host;
using UnityEngine;
using Xunit;

namespace MarioBL.Tests;

/// <summary>
/// Checks the round trip of a Mario packet inside one game. A remote player 7 is registered with
/// its own body renderer, and a spawned Mario's jump is sent through StandInServer. The same packet
/// is then delivered back as if it came from player 7. Before delivery the test edits the colour
/// byte and removes the local Mario. It then checks the puppet's position, texture and mesh, the
/// hidden sender body and the replayed sounds, and finally that the puppet goes away once packets
/// stop.
/// </summary>
public class SyncTests : ModTest
{
    [Fact]
    public void PacketsMakeAPuppetThatHidesTheSenderUntilSilent()
    {
        var other = new GameObject("Other Rig");
        var otherBody = new GameObject("Other Body");
        otherBody.transform.SetParent(other.transform);
        var renderer = otherBody.AddComponent<MeshRenderer>();
        NetworkPlayerManager.Add(7, other.AddComponent<RigManager>());
        NetworkInfo.HasServer = true;

        var m = SpawnMario();
        Game.Hold("Space");
        Game.Frames(8);
        Game.Release();
        var sent = StandInServer.TakeSent();
        var packet = sent.FindLast(p => p[2 + 34] > 0);   // with the controlled Mario's sounds
        Assert.Equal(2 + 51, packet.Length);
        // Byte 3 is set to Luigi so the puppet's texture can show the colour was taken from the
        // packet.
        packet[3] = (byte)MarioColor.Luigi;
        // Three floats at offsets 5, 9 and 13 form the sent position, which must lie within half a
        // metre of him.
        var sentPos = new Vector3(System.BitConverter.ToSingle(packet, 5), System.BitConverter.ToSingle(packet, 9), System.BitConverter.ToSingle(packet, 13));
        Assert.True((sentPos - m.Pos).magnitude < 0.5f);
        Game.Menu("Mario 64/Remove All Marios");   // the receiver needs no Mario of his own

        // It is delivered as player 7, whose rig was registered above with its own renderer.
        Assert.True(StandInServer.Deliver(7, packet));
        Game.Frames(4);
        var puppet = Named("SM64 Mario Puppet");
        Assert.Equal(sentPos, puppet.transform.position);
        Assert.Equal("MarioAtlas_Luigi", puppet.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
        Assert.NotEqual(0, puppet.GetComponent<MeshFilter>().sharedMesh.vertices[0].sqrMagnitude);
        // The sender's body stays hidden while his puppet is shown.
        Assert.False(renderer.enabled);
        var clip = Named("SM64 Mario Audio").GetComponent<AudioSource>().clip;
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        Assert.Contains(samples, s => s != 0f);   // the sounds replayed

        // With no packets for 160 frames, the puppet must be destroyed and the sender's body shown
        // again.
        Game.Frames(160);
        Assert.True(puppet == null);
        Assert.True(renderer.enabled);
    }
}
