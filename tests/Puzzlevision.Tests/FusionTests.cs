/*
 * Checks the Fusion bridge for shared effects. What the local player makes shows up as remote
 * copies (PurpleEnergyOrb, RemoteWallTV, RemotePortal, RemoteSpot) only while sharing is on.
 * Received copies move and expire, messages are checked for length, and received values are
 * capped, clamped, or dropped when they are not finite.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class FusionTests : HostTest
{
    /// <summary>
    /// Counts only objects still in GameObject.All and active in the hierarchy, so destroyed copies
    /// and hidden ones both drop out.
    /// </summary>
    private static int Count(string name) => GameObject.All.Count(g => g.name == name && g.activeInHierarchy);

    [Fact]
    public void J48_SharedEffectsGoToTheOtherPlayerOnlyWhileSharing()
    {
        Start(true);
        Assert.Contains("Fusion support loaded", StartLog);
        Assert.Contains("Fusion support: loaded, sharing my effects: True", Do("menu Fusion (Multiplayer) > Fusion Status"));
        Crate();
        Mode(RemoteMode.PurpleZap);
        Do("tap R primary", "menu Production > Toggle Wall of TVs", "menu Production > Place Portal", "menu Production > Spotlight", "wait 0.1");
        Assert.Equal(2, Count("PurpleEnergyOrb"));
        Assert.Equal(8, Count("RemoteWallTV"));
        Assert.Equal(1, Count("RemotePortal"));
        Assert.Equal(1, Count("RemoteSpot"));
        // Show My Effects turns sharing off, so toggling the wall and removing the portals now
        // leave the 8 remote TVs and the 1 remote portal in place.
        Do("menu Fusion (Multiplayer) > Show My Effects", "menu Production > Toggle Wall of TVs", "menu Production > Remove Portal TVs", "wait 0.1");
        Assert.Contains("sharing my effects: False", Do("menu Fusion (Multiplayer) > Fusion Status"));
        Assert.Equal(8, Count("RemoteWallTV"));
        Assert.Equal(1, Count("RemotePortal"));
    }

    [Fact]
    public void J49_ReceivedEffectsAnimateAndASilentSpotlightGoes()
    {
        Start(true);
        Crate();
        Mode(RemoteMode.PurpleZap);
        Do("tap R primary", "menu Production > Toggle Wall of TVs", "menu Production > Spotlight", "wait 0.1");
        GameObject tv = Obj("RemoteWallTV");
        Vector3 before = tv.transform.position;
        Do("wait 0.5");
        Assert.NotEqual(before, tv.transform.position);
        Assert.Equal(6f, Obj("RemoteSpot").GetComponent<Light>().intensity);
        // By 3.6 s after the zap, no orb is left.
        Do("wait 3");
        Assert.Equal(0, Count("PurpleEnergyOrb"));
        // With sharing off, the remote spotlight is still there 1.5 s later but is gone by 2.1 s.
        Do("menu Fusion (Multiplayer) > Show My Effects", "wait 1.5");
        Assert.NotNull(Obj("RemoteSpot"));
        Do("wait 0.6");
        Assert.Null(Obj("RemoteSpot"));
    }

    [Fact]
    public void BridgeCarriesEveryFieldAndDropsShortMessages()
    {
        Start(true);
        Main.SendFx(new FxEvent { Kind = FxKind.Spot, On = true, A = new Vector3(1, 2, 3), B = new Vector3(0, 0, -1), F = 33f, F2 = 7f, Unreliable = true });
        Main.SendFx(new FxEvent { Kind = FxKind.Portal, On = true, N = 1, A = new Vector3(4, 0, 5), B = Vector3.right });
        Do("wait 0.05");
        Light spot = Obj("RemoteSpot").GetComponent<Light>();
        Assert.Equal(new Vector3(1, 2, 3), spot.transform.position);
        Assert.Equal(new Vector3(0, 0, -1), spot.transform.forward);
        Assert.Equal(33f, spot.spotAngle);
        Assert.Equal(7f, spot.intensity);
        // The portal stands at A but with y 0.9 instead of 0, and it faces B; with N = 1 it comes
        // out orange.
        Assert.Equal(new Vector3(4, 0.9f, 5), Obj("RemotePortal").transform.position);
        Assert.Equal(new Vector3(1, 0, 0), Obj("RemotePortal").transform.forward);
        Assert.Equal(new Color(1f, 0.5f, 0f), Colour("RemotePortal"));
        Main.SendFx(new FxEvent { Kind = FxKind.Spot, On = false });
        Do("wait 0.05");
        Assert.Null(Obj("RemoteSpot"));
        // Exactly one mod-message handler is registered; feeding it raw bytes shows that 34 bytes
        // are dropped and 35 bytes give one orb.
        var receive = LabFusion.Network.ModMessages.Handlers.Values.Single();
        receive("Player 3", new byte[34]);
        Do("wait 0.05");
        Assert.Equal(0, Count("PurpleEnergyOrb"));
        receive("Player 3", new byte[35]);
        Do("wait 0.05");
        Assert.Equal(1, Count("PurpleEnergyOrb"));
    }

    [Fact]
    public void RemoteEffectsAreCappedClampedAndNonFiniteOnesDropped()
    {
        // 45 zaps from one sender give only 40 orbs, and an F of 100 still leaves each orb's scale
        // near 1.
        for (int i = 0; i < 45; i++) Main.ReceiveFx("P", new FxEvent { Kind = FxKind.Zap, B = Vector3.one, F = 100f, F2 = 0f });
        for (int i = 0; i < 9; i++)
        {
            // Nine senders each ask for a TV wall and a portal with N = 7, yet only 64 TVs and 8
            // portals appear, and N = 7 still gives the same orange as N = 1.
            Main.ReceiveFx("P" + i, new FxEvent { Kind = FxKind.TvWall, On = true });
            Main.ReceiveFx("P" + i, new FxEvent { Kind = FxKind.Portal, On = true, N = 7 });
        }
        // F 500 and F2 -3 come out as a 120 degree spot angle and an intensity of 1; the three
        // spots with NaN or infinite values are dropped, which leaves one.
        Main.ReceiveFx("S", new FxEvent { Kind = FxKind.Spot, On = true, F = 500f, F2 = -3f });
        Main.ReceiveFx("N", new FxEvent { Kind = FxKind.Spot, On = true, A = new Vector3(float.NaN, 0, 0) });
        Main.ReceiveFx("I", new FxEvent { Kind = FxKind.Spot, On = true, B = new Vector3(0, float.PositiveInfinity, 0) });
        Main.ReceiveFx("F", new FxEvent { Kind = FxKind.Spot, On = true, F2 = float.NaN });
        Do("wait 0.05");
        Assert.Equal(40, Count("PurpleEnergyOrb"));
        Assert.InRange(Obj("PurpleEnergyOrb").transform.localScale.x, 0.9f, 1.1f);
        Assert.Equal(64, Count("RemoteWallTV"));
        Assert.Equal(8, Count("RemotePortal"));
        Assert.Equal(new Color(1f, 0.5f, 0f), Colour("RemotePortal"));
        Assert.Equal(1, Count("RemoteSpot"));
        Light spot = Obj("RemoteSpot").GetComponent<Light>();
        Assert.Equal(120f, spot.spotAngle);
        Assert.Equal(1f, spot.intensity);
        // All orbs are still there 14.85 s after arrival and all are gone by 15.05 s.
        Do("wait 14.8");
        Assert.Equal(40, Count("PurpleEnergyOrb"));
        Do("wait 0.2");
        Assert.Equal(0, Count("PurpleEnergyOrb"));
    }
}
