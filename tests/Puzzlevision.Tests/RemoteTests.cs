/*
 * Fires each remote mode from the right hand at the crate the Crate helper places ahead of the
 * rig, at (0.25, 1.3, 3). A tap acts on the Rigidbody the aim ray hits, and misses come back as
 * log text from Do. Mode sets the right-hand mode directly, while the menu steps through modes one
 * at a time. Expected numbers assume no stars earned before a tap.
 */
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class RemoteTests : HostTest
{
    [Fact]
    public void J4_FreezeTogglesKinematicAndStopsTheBody()
    {
        Crate();
        // The crate is pushed first, so the freeze is seen to zero a real velocity; a second tap
        // toggles the freeze off.
        Do("push Crate 1 2 3", "tap R primary");
        Assert.True(Body("Crate").isKinematic);
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
        Do("tap R primary");
        Assert.False(Body("Crate").isKinematic);
    }

    [Fact]
    public void J5_ShrinkAndGrowScale()
    {
        Crate();
        Mode(RemoteMode.Shrink);
        Do("tap R primary");
        Assert.Equal(0.35f, Obj("Crate").transform.localScale.x, 3);
        // One step on from Shrink is Grow, which takes the shrunk 0.35 up to 0.49.
        Do("menu Remote > Remote Mode", "tap R primary");
        Assert.Equal(0.49f, Obj("Crate").transform.localScale.x, 3);
    }

    [Fact]
    public void J6_YankPlacesTheBodyAlongTheAim()
    {
        Crate();
        Mode(RemoteMode.Yank);
        // The upward push has to be cancelled: the yank sets the crate at z 1.8 on the aim line
        // with zero velocity.
        Do("push Crate 0 5 0", "tap R primary");
        Assert.Equal(new Vector3(0.25f, 1.3f, 1.8f), Body("Crate").position);
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
    }

    [Fact]
    public void J7_J8_LaunchAndReflectSetVelocityAlongTheAim()
    {
        Crate();
        Mode(RemoteMode.Launch);
        // Rating Power is stepped down so that the launch is a plain 25 m/s along the aim.
        Do("menu Remote > Rating Power - 4", "tap R primary");
        Assert.Equal(new Vector3(0f, 0f, 25f), Body("Crate").velocity);
        // The next mode reflects: -3 comes out as -15 and +20 as -20, so the larger of 15 and the
        // body's own speed is sent back along the aim.
        Do("menu Remote > Remote Mode", "push Crate 0 0 -3", "tap R primary");
        Assert.Equal(-15f, Body("Crate").velocity.z, 3);
        Do("push Crate 0 0 20", "tap R primary");
        Assert.Equal(-20f, Body("Crate").velocity.z, 3);
    }

    [Fact]
    public void J9_BlinkLandsShortOfAWall()
    {
        // The wall is centred at z 6, and the blink must land the rig at z 5, short of it.
        Do("spawn Wall wall 0.25 1.3 6 1");
        Mode(RemoteMode.Blink);
        Do("tap R primary");
        Assert.Equal(new Vector3(0.25f, 1.4f, 5f), BoneLib.Player.RigManager.transform.position);
    }

    [Fact]
    public void J10_MuteTogglesAudioSources()
    {
        Crate();
        Mode(RemoteMode.Mute);
        Assert.Contains("that object has no audio to mute", Do("tap R primary"));
        Do("audio Crate", "tap R primary");
        Assert.True(Obj("Crate").GetComponent<AudioSource>().mute);
        Do("tap R primary");
        Assert.False(Obj("Crate").GetComponent<AudioSource>().mute);
    }

    [Fact]
    public void J11_SpinTurnsOnceOverTheSetTimeThenStops()
    {
        Crate();
        Mode(RemoteMode.Spin);
        Do("menu Remote > Spin 2", "tap R primary", "wait 0.5");
        // Half a second in, the crate faces backward; by 1.1 s it has made one full turn and
        // stopped, still in place.
        Assert.True(Obj("Crate").transform.forward.z < -0.9f);
        Do("wait 0.6");
        Assert.True(Obj("Crate").transform.forward.z > 0.999f);
        Assert.Equal(new Vector3(0.25f, 1.3f, 3f), Body("Crate").position);
    }

    [Fact]
    public void J12_FloatRisesWithoutGravityUntilFiredAgain()
    {
        Crate();
        Mode(RemoteMode.Float);
        Do("tap R primary");
        Assert.False(Body("Crate").useGravity);
        Assert.Equal(0.5f, Body("Crate").velocity.y, 3);
        Do("tap R primary");
        Assert.True(Body("Crate").useGravity);
    }

    [Fact]
    public void J13_DuplicateAppearsBesideAndIsDeleted()
    {
        Crate();
        Mode(RemoteMode.Duplicate);
        Do("tap R primary");
        GameObject copy = Obj("Crate (copy)");
        Assert.True(copy.activeSelf);
        Assert.True(copy.transform.position.x > 0.8f);
        Assert.NotSame(Body("Crate"), copy.GetComponent<Rigidbody>());
        Do("menu Remote > Delete Duplicates");
        // Unity's equality reports a destroyed object as null, so the copy is gone while the
        // source stays.
        Assert.True(copy == null);
        Assert.NotNull(Obj("Crate"));
    }

    [Fact]
    public void J14_PurpleZapPerishesRestoresAndSpreadsAboveTwoStars()
    {
        Crate();
        Do("spawn Other sphere 1 1.3 3");
        Mode(RemoteMode.PurpleZap);
        // The sphere sits 0.75 m from the crate; with few stars, only the crate is zapped.
        Assert.DoesNotContain("'Other' is trapped", Do("tap R primary"));
        Assert.NotNull(Obj("PurpleZap"));
        Assert.NotNull(Obj("PurpleEnergyOrb"));
        Assert.False(Body("Crate").useGravity);
        // The zapped crate floats without gravity and perishes after 3 s, when the orb is
        // destroyed; restoring brings back both the crate and its gravity.
        Assert.Contains("'Crate' has perished.", Do("wait 3.1"));
        Assert.False(Obj("Crate").activeSelf);
        Assert.True(Obj("PurpleEnergyOrb") == null);
        Do("menu Remote > Restore Zapped Objects");
        Assert.True(Obj("Crate").activeSelf);
        Assert.True(Body("Crate").useGravity);
        // Maxing out puts the stars above two, and then the zap spreads to the nearby sphere.
        Assert.Contains("'Other' is trapped", Do("menu Remote > Max Out", "tap R primary"));
    }

    [Fact]
    public void J15_CutHidesAndRestores()
    {
        Crate();
        Mode(RemoteMode.Cut);
        Do("tap R primary");
        Assert.False(Obj("Crate").GetComponent<Renderer>().enabled);
        Assert.False(Obj("Crate").GetComponent<Collider>().enabled);
        Assert.True(Body("Crate").isKinematic);
        Do("menu Remote > Restore Cut Objects");
        Assert.True(Obj("Crate").GetComponent<Collider>().enabled);
        Assert.True(Obj("Crate").GetComponent<Renderer>().enabled);
        Assert.False(Body("Crate").isKinematic);
    }

    [Fact]
    public void J16_HeavyAndLightScaleMassAndReset()
    {
        Crate();
        Mode(RemoteMode.Heavy);
        Do("tap R primary");
        Assert.Equal(5f, Body("Crate").mass, 3);
        Do("menu Remote > Reset Masses", "menu Remote > Remote Mode", "tap R primary");
        // Heavy at zero stars is exactly ×5. Light then divides by 5 and by 1.175, the multiplier
        // after the heavy tap's 0.35 stars; 1 + 0.5 × stars also gives the 3.5 seen at five stars.
        Assert.Equal(0.2f / 1.175f, Body("Crate").mass, 2);
        Do("menu Remote > Reset Masses");
        Assert.Equal(1f, Body("Crate").mass);
    }

    [Fact]
    public void J17_MagnetPullsTowardTheCameraUntilReleased()
    {
        Crate();
        Mode(RemoteMode.Magnetize);
        Do("tap R primary", "wait 0.1");
        Vector3 v = Body("Crate").velocity;
        // The camera is above and behind the crate, to its left, so the pull has negative x and z
        // and positive y.
        Assert.True(v.z < -0.5f && v.y > 0f && v.x < 0f);
        Do("menu Remote > Release Magnets + Pins", "push Crate 0 0 0", "wait 0.1");
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
    }

    [Fact]
    public void J18_ColorSwapTintsAndRestores()
    {
        Crate();
        Mode(RemoteMode.ColorSwap);
        Do("tap R primary");
        Assert.NotEqual(Color.white, Colour("Crate"));
        Do("menu Remote > Restore Colors");
        Assert.Equal(Color.white, Colour("Crate"));
    }

    [Fact]
    public void J19_PinHoldsStillThenReleases()
    {
        Crate();
        Mode(RemoteMode.Pin);
        Do("push Crate 1 1 1", "tap R primary");
        // A pin sets drag to 8, drops gravity and stops the body. Tapping the same body again
        // unpins it, and the release entry clears a fresh pin.
        Assert.Equal(8f, Body("Crate").drag);
        Assert.False(Body("Crate").useGravity);
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
        Do("tap R primary");
        Assert.Equal(0f, Body("Crate").drag);
        Do("tap R primary", "menu Remote > Release Magnets + Pins");
        Assert.Equal(0f, Body("Crate").drag);
        Assert.True(Body("Crate").useGravity);
    }

    [Fact]
    public void J20_ObjectRewindSendsAMovedBodyBack()
    {
        Crate();
        Mode(RemoteMode.ObjectRewind);
        Assert.Contains("nothing recorded yet", Do("tap R primary"));
        Do("wait 1", "put Crate 0.25 1.3 4");
        // After a second of recording, the crate moved 1 m is sent back to z 3, and the next tap
        // finds it hasn't moved.
        Assert.Contains("sent 'Crate' back 1.0 m", Do("tap R primary"));
        Assert.Equal(3f, Body("Crate").position.z, 3);
        Assert.Contains("hasn't moved", Do("tap R primary"));
    }

    [Fact]
    public void J21_TelekinesisHoldsWhileTheTriggerIsDown()
    {
        Crate(6f);
        // Stepping back from Freeze wraps round to Telekinesis; the held crate is drawn toward the
        // hand at 3 m/s.
        Do("menu Remote > Remote Mode -", "press R primary", "wait 0.1");
        Assert.Equal(-3f, Body("Crate").velocity.z, 2);
        Do("point R 3 1.3 6", "wait 0.1");
        Assert.True(Body("Crate").velocity.x > 10f);
        Do("release R primary", "push Crate 0 0 0", "wait 0.1");
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
        // Dropping the targets while still pressed must end the hold just as a release does.
        Do("press R primary", "wait 0.1", "menu Remote > Drop Telekinesis Targets", "push Crate 0 0 0", "release R primary", "wait 0.1");
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
    }

    [Fact]
    public void J22_MissesAndRange()
    {
        Crate(40f);
        // The crate is beyond the default range until Range 3 reaches it; a wall without a
        // Rigidbody then blocks the ray.
        Assert.Contains("nothing in range", Do("tap R primary"));
        Do("menu Remote > Range 3", "tap R primary");
        Assert.True(Body("Crate").isKinematic);
        Do("spawn Wall wall 0.25 1.3 2 1");
        Assert.Contains("hit 'Wall' but it has no Rigidbody", Do("tap R primary"));
    }

    [Fact]
    public void J23_AimFromAxisAndPitch()
    {
        Do("spawn Crate cube 0 1.6 6");
        Assert.Contains("nothing in range", Do("tap R primary"));
        // Aim From moves where the ray starts, so the crate at 1.6 is hit. With Aim Axis set, the
        // crate ahead is missed, but the one above the rig is hit and unfrozen.
        Do("menu Remote > Aim From", "tap R primary");
        Assert.True(Body("Crate").isKinematic);
        Do("menu Remote > Aim From 2", "put Crate 0.25 1.3 6", "menu Remote > Aim Axis");
        Assert.Contains("nothing in range", Do("tap R primary"));
        Do("put Crate 0.25 6 0.3", "tap R primary");
        Assert.False(Body("Crate").isKinematic);
        // Stepping the axis back and pitching two steps hits the crate raised to 2.3 and freezes
        // it again.
        Do("menu Remote > Aim Axis -", "menu Remote > Aim Pitch 2", "put Crate 0.25 2.3 6", "tap R primary");
        Assert.True(Body("Crate").isKinematic);
    }

    [Fact]
    public void J24_LaserIsGreenOnABodyAndRedElsewhere()
    {
        Crate();
        Do("menu Player > Laser Pointer", "wait 0.1");
        Assert.Equal(Color.green, Colour("PuzzlevisionLaser"));
        // The laser turns green on a body and its length is scaled to the 2.35 m hit distance;
        // with the crate moved off, it turns red.
        Assert.Equal(2.35f, Obj("PuzzlevisionLaser").transform.localScale.z, 2);
        Do("put Crate 9 9 9", "wait 0.1");
        Assert.Equal(Color.red, Colour("PuzzlevisionLaser"));
        Do("menu Player > Laser Pointer", "wait 0.1");
        Assert.False(Obj("PuzzlevisionLaser").activeSelf);
    }

    [Fact]
    public void J25_ModeLabelShowsOneOrBothModes()
    {
        Do("menu Player > Show Mode Label", "wait 0.1");
        TextMesh label = Obj("PuzzlevisionModeLabel").GetComponent<TextMesh>();
        Assert.Equal("FREEZE", label.text);
        Assert.Equal(new Vector3(0f, 1.81f, 0.9f), label.transform.position);
        Do("menu Remote > USE BOTH HANDS", "tap R secondary", "wait 0.1");
        // With both hands on, the label shows both modes; the secondary tap has stepped the right
        // hand to Shrink.
        Assert.Equal("L: TELEKINESIS   R: SHRINK", label.text);
        Do("menu Remote > Remote Mode 10", "wait 0.1");
        Assert.Equal("L: TELEKINESIS   R: PURPLE ZAP", label.text);
    }

    [Fact]
    public void J26_BothHandsAndDelayedTestFire()
    {
        Do("spawn Box cube -0.25 1.3 3");
        Assert.DoesNotContain("Remote:", Do("tap L primary"));
        Do("menu Remote > USE BOTH HANDS", "menu Remote > Left Hand Mode", "tap L primary");
        Assert.True(Body("Box").isKinematic);
        // The left-hand test fire waits 3 s, so the box is still frozen at 2.9 s and unfrozen by
        // 3.1 s.
        Do("menu Remote > TEST: Fire Left", "wait 2.9");
        Assert.True(Body("Box").isKinematic);
        Do("wait 0.2");
        Assert.False(Body("Box").isKinematic);
        Crate();
        Do("menu Remote > TEST: Fire Remote in 3s", "wait 3.1");
        Assert.True(Body("Crate").isKinematic);
    }

    /// <summary>
    /// Six bodies 0.3 m apart are taken as one small group and the parent goes inactive; five, or
    /// six spaced 1 m apart, are not. Part0, the one hit, perishes either way.
    /// </summary>
    [Theory]
    [InlineData(6, 0.3f, true)]
    [InlineData(5, 0.3f, false)]
    [InlineData(6, 1f, false)]
    public void ZapTakesTheWholeOfASmallGroupOfSixOrMoreBodies(int parts, float spacing, bool whole)
    {
        var root = new GameObject("Ragdoll");
        for (int i = 0; i < parts; i++)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = "Part" + i;
            part.AddComponent<Rigidbody>();
            part.transform.SetParent(root.transform, false);
            part.transform.localScale = Vector3.one * 0.2f;
            part.transform.position = new Vector3(0.25f, 1.3f, 3f + i * spacing);
        }
        Mode(RemoteMode.PurpleZap);
        Do("tap R primary", "wait 3.1");
        Assert.Equal(whole, !root.activeSelf);
        Assert.False(Obj("Part0").activeInHierarchy);
    }
}
