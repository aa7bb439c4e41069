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
        Assert.Equal(17, menu.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length - 1);
        Assert.DoesNotContain("Error in", Do("wait 6"));
    }

    [Fact]
    public void J3_ModeStepsByMenuAndWrapsOnSecondary()
    {
        Assert.Contains("Remote Mode: Shrink", Do("menu Remote > Remote Mode"));
        Assert.Contains("Remote mode: Grow", Do("tap R secondary"));
        Assert.Contains("Remote mode: Freeze", Do("menu Remote > Remote Mode - 2", "tap R secondary"));
    }
}
