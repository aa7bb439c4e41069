/*
 * Checks the star rating: each power use earns stars that fade over time, repeats of the same mode
 * earn less, and the stars multiply power effects. It also checks the meter's display, the cheer
 * and groan sounds, and WAV files written into the mod's UserData folder that replace the
 * generated sounds.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class RatingTests : HostTest
{
    private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.006f, expected + 0.006f);

    [Fact]
    public void J27_PowersEarnStarsThatFadeAndMultiplyPowers()
    {
        Crate();
        Do("menu Player > Show Ratings Meter", "tap R primary");
        Near(0.35f, Stars());
        Do("wait 2");
        // One tap earns 0.35 stars, and two seconds of fading take 0.1 of that away.
        Near(0.25f, Stars());
        Assert.Contains("5 STARS!", Do("menu Remote > Max Out Ratings"));
        Mode(RemoteMode.Launch);
        Do("tap R primary");
        // At five stars the 25 m/s launch is multiplied by 3.5, giving up to 87.5.
        Assert.InRange(Body("Crate").velocity.z, 87f, 87.5f);
        // Four steps down on Rating Power bring the launch back to a plain 25 m/s, even with full
        // stars.
        Do("menu Remote > Rating Power - 4", "push Crate 0 0 0", "tap R primary");
        Assert.Equal(25f, Body("Crate").velocity.z, 3);
    }

    [Fact]
    public void RepeatsEarnLessAndTheFifthInARowCostsAndGroans()
    {
        Crate();
        Do("menu Player > Show Ratings Meter", "menu Player > Applause Sound Effect");
        // Repeats of one mode add less each time (+0.066, +0.039, +0.027); the fifth in a row
        // costs about 0.081, with a groan, and the sixth costs about 0.079 more.
        float[] expected = { 0.35f, 0.416f, 0.455f, 0.482f, 0.401f, 0.322f };
        string log = "";
        for (int i = 0; i < expected.Length; i++)
        {
            log += Do("tap R primary");
            Near(expected[i], Stars());
        }
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "Sound: groan"));
        Mode(RemoteMode.Shrink);
        // A different mode earns the full 0.35 again: 0.322 + 0.35 = 0.672.
        Do("tap R primary");
        Near(0.672f, Stars());
    }

    [Fact]
    public void J28_MeterFloatsBeforeTheCameraGoldByRating()
    {
        Crate();
        Do("menu Player > Show Ratings Meter", "tap R primary");
        Assert.Equal(new Vector3(-0.22f, 1.88f, 0.9f), Obj("Star0").transform.position);
        Assert.Equal(0.675f, Colour("Star0").r, 2);
        Assert.Equal(Color.gray, Colour("Star1"));
        Do("menu Player > Show Ratings Meter");
        Assert.False(Obj("PuzzlevisionRatings").activeSelf);
    }

    [Fact]
    public void J29_AutoRatingsClimb()
    {
        Do("menu Player > Show Ratings Meter", "menu Production > Auto-Ratings", "wait 2");
        Near(0.14f, Stars());
    }

    [Fact]
    public void J30_ApplauseOnPowerUseAndTestSounds()
    {
        Crate();
        Assert.DoesNotContain("Sound:", Do("tap R primary"));
        Assert.Contains("Sound: cheer (1.40 s)", Do("menu Player > Applause Sound Effect", "tap R primary"));
        Assert.Contains("Played cheer sound (generated, 1.4s)", Do("menu Player > TEST: Play Cheer Sound"));
        string groan = Do("menu Player > TEST: Play Groan Sound");
        Assert.Contains("Sound: groan (0.90 s)", groan);
        Assert.Contains("Played groan sound (generated, 0.9s)", groan);
    }

    /// <summary>A RIFF WAVE file: fmt, then the extra chunks, then a data chunk that may claim more than it holds.</summary>
    private void Wav(string file, short format, short channels, short bits, byte[] samples, byte[] extra = null, int claimed = -1)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is written as 0, and the fmt chunk has the 16-byte PCM layout.
        w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVEfmt "u8.ToArray()); w.Write(16);
        // The rate is fixed at 8000 Hz, so the duration is bytes / (8000 × channels × bits / 8).
        w.Write(format); w.Write(channels); w.Write(8000); w.Write(8000 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write(extra ?? new byte[0]);
        // A non-negative claimed size replaces the real length in the data header, but only the
        // real samples are written.
        w.Write("data"u8.ToArray()); w.Write(claimed < 0 ? samples.Length : claimed); w.Write(samples);
        File.WriteAllBytes(Path.Combine(Dir, "UserData", "Puzzlevision", file), ms.ToArray());
    }

    [Fact]
    public void J31_CustomWavFilesReplaceTheGeneratedSounds()
    {
        // 32000 bytes of 2-channel 16-bit audio last 1.00 s. The 8-bit groan is refused with a
        // warning, and the 0.90 s generated groan plays.
        Wav("laugh.wav", 1, 2, 16, new byte[32000]);
        Wav("groan.wav", 1, 1, 8, new byte[800]);
        Assert.Contains("Sound: laugh (1.00 s)", Do("menu Player > TEST: Play Cheer Sound"));
        string groan = Do("menu Player > TEST: Play Groan Sound");
        Assert.Contains("[Warning] Sound file", groan);
        Assert.Contains("found format 1, 8-bit", groan);
        Assert.Contains("Sound: groan (0.90 s)", groan);
    }

    [Fact]
    public void WavChunkWalkSkipsPaddedOddChunksAndCutsAnOverlongDataSize()
    {
        // A LIST chunk of odd size 3 plus one pad byte. The 16000 bytes of mono 32-bit float last
        // 0.50 s, even though the header claims 1000000.
        byte[] list = { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 };
        Wav("laugh.wav", 3, 1, 32, new byte[16000], list, 1000000);
        Assert.Contains("Sound: laugh (0.50 s)", Do("menu Player > TEST: Play Cheer Sound"));
    }
}
