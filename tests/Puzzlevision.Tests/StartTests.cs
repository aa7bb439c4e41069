/*
 * Checks what loading logs, the size of the menu root, how the remote mode steps, and that a
 * reload ends running timed effects while keeping the settings chosen in the menu.
 */
using Xunit;

namespace Puzzlevision.Tests;

public class StartTests : HostTest
{
    [Fact]
    public void J1_LoadsFromMelonInfoAndRunsFrames()
    {
        Assert.Contains("UserData/Puzzlevision", StartLog.Replace('\\', '/'));
        Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(Dir, "UserData", "Puzzlevision")));
        Assert.Contains("Fusion isn't installed", StartLog);
        Assert.Contains("[Puzzlevision] Puzzlevision loaded. It's showtime!", StartLog);
        string menu = Do("menu");
        // The first line of the menu output is a header, so 17 entries remain; six seconds of
        // frames must log no errors.
        Assert.Equal(17, menu.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length - 1);
        Assert.DoesNotContain("Error in", Do("wait 6"));
    }

    [Fact]
    public void J3_ModeStepsByMenuAndWrapsOnSecondary()
    {
        Assert.Contains("Remote Mode: Shrink", Do("menu Remote > Remote Mode"));
        Assert.Contains("Remote mode: Grow", Do("tap R secondary"));
        // After two steps back in the menu, the secondary tap must land on Freeze.
        Assert.Contains("Remote mode: Freeze", Do("menu Remote > Remote Mode - 2", "tap R secondary"));
    }

    [Fact]
    public void J2_ReloadRestoresTimeAndForgetsTheOldScene()
    {
        Crate();
        Do("menu Slow + Mute Zones > Place Slow Zone", "wait 0.1");
        Assert.Equal(0.5f, UnityEngine.Time.timeScale);
        Mode(RemoteMode.PurpleZap);
        // A zap pending and a TV shown before the reload must not carry over: nothing perishes,
        // and one toggle shows the TV again.
        Do("tap R primary", "menu Television > Toggle Puzzlevision TV", "reload");
        Assert.Equal(1f, UnityEngine.Time.timeScale);
        Assert.Equal(0.02f, UnityEngine.Time.fixedDeltaTime);
        Assert.Null(Obj("PuzzlevisionSlowZone"));
        string after = Do("wait 3.1");
        Assert.DoesNotContain("perished", after);
        Assert.DoesNotContain("Error in", after);
        Crate();
        Assert.Contains("'Crate' has perished.", Do("tap R primary", "wait 3.1"));
        Do("menu Television > Toggle Puzzlevision TV");
        Assert.True(Obj("PuzzlevisionTV").activeSelf);
    }

    [Fact]
    public void J2_ReloadEndsARunningCardGlitchAndFastForward()
    {
        UnityEngine.Vector3 normal = UnityEngine.Physics.gravity;
        Do("menu Cue Cards > 3", "wait 1", "reload");
        Assert.Equal(normal, UnityEngine.Physics.gravity);
        Assert.Equal(1f, UnityEngine.Time.timeScale);
        Do("menu Reality Warp > Scene Glitch", "wait 1", "reload");
        Assert.Equal(normal, UnityEngine.Physics.gravity);
        Do("menu Time > Time Scale - 4", "menu Time > Fast Forward", "wait 0.5", "reload");
        // The menu's 0.8 survives the reload, with the fixed step at 0.02 × 0.8 = 0.016; only the
        // fast forward is ended.
        Assert.Equal(0.8f, UnityEngine.Time.timeScale, 3);
        Assert.Equal(0.016f, UnityEngine.Time.fixedDeltaTime, 4);
    }
}
