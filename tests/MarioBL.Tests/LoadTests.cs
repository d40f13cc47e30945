/*
 * Jobs 1 and 2: the mod loading in its host, and the ROM check that keeps the library from loading.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using MarioBL.Host;
using Xunit;

namespace MarioBL.Tests;

public class LoadTests : ModTest
{
    /// <summary>
    /// Passing false skips LibBehindRomCheck, so these tests start with LibReady false and no
    /// library set up.
    /// </summary>
    public LoadTests() : base(false) { }

    [Fact]
    public void LoadsPreferencesMenuLibraryAndSync()
    {
        Game.Menu("Mario 64/Config/Size", "Big");
        Game.Menu("Mario 64/Skins/Wario");
        // Zeroing the in-memory values means Big and Wario can only come back through LoadMod.
        MarioMod.prefSize.Value = 0;
        MarioMod.prefColor.Value = 0;
        Game.LoadMod();
        Assert.Equal(MarioSize.Big, MarioMod.Size);
        Assert.Equal(MarioColor.Wario, MarioMod.Color64);
        foreach (var item in new[] { "Spawn / Respawn Mario", "Skins/Waluigi", "Config/Volume", "Config/Cap" })
            Assert.NotNull(Page.Find("Mario 64/" + item));
        Assert.True(File.Exists(Path.Combine(MarioMod.DataDir, "sm64.dll")));
        Assert.True(FusionHook.Ready);
    }

    [Fact]
    public void RomCheckSkipsEveryFileThatIsNotTheUsDump()
    {
        // 8 × 1024 × 1024 = 8,388,608 bytes with a few set; the one image is written in three byte
        // orders below.
        var image = new byte[8 * 1024 * 1024];
        image[0] = 0x80; image[1] = 0x37; image[2] = 0x12; image[3] = 0x40; image[100] = 7;
        // A four-byte file must be passed over without any log line naming it.
        File.WriteAllBytes(Path.Combine(MarioMod.DataDir, "small.z64"), new byte[] { 0x80, 0x37, 0x12, 0x40 });
        // A full-size file of all 1s must be logged as not an N64 ROM.
        File.WriteAllBytes(Path.Combine(MarioMod.DataDir, "noise.z64"), Enumerable.Repeat((byte)1, image.Length).ToArray());
        File.WriteAllBytes(Path.Combine(MarioMod.DataDir, "a.z64"), image);
        File.WriteAllBytes(Path.Combine(MarioMod.DataDir, "b.v64"), Swap(image, 2));
        File.WriteAllBytes(Path.Combine(MarioMod.DataDir, "c.n64"), Swap(image, 4));

        Game.Menu("Mario 64/Spawn / Respawn Mario");

        string log = Log.ToString();
        Assert.DoesNotContain("small.z64", log);
        Assert.Contains("noise.z64 is not an N64 ROM, skipping", log);
        // The last rejection line for each of the three files is cut from sha1 on; one distinct
        // result means all three byte orders give the same hash.
        var hashes = new[] { "a.z64", "b.v64", "c.n64" }
            .Select(f => log.Split('\n').Last(l => l.Contains(f + " is not the US Super Mario 64 ROM (sha1 ")))
            .Select(l => l.Substring(l.IndexOf("sha1 ")))
            .Distinct();
        Assert.Single(hashes);
        Assert.Contains("No Super Mario 64 (USA) ROM found. Put your own legally dumped ROM (.z64/.n64/.v64) in " + MarioMod.DataDir, log);
        Assert.False(MarioMod.LibReady);
        Assert.Null(MarioMod.PlayerMario);
        // The *64 pattern removes the ROM files for later tests but leaves sm64.dll.
        foreach (var f in Directory.GetFiles(MarioMod.DataDir, "*64")) File.Delete(f);
    }

    static byte[] Swap(byte[] b, int width)
    {
        var r = (byte[])b.Clone();
        // Reverses each group of width bytes, so a b c d becomes b a d c for width 2 and d c b a
        // for width 4; the length must be a multiple of width, as 8 MiB is of 2 and 4.
        for (int i = 0; i < r.Length; i += width) System.Array.Reverse(r, i, width);
        return r;
    }
}
