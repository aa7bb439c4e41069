/*
 * Runs the mod's menu pages through the host's command strings and checks what each does to
 * bodies, time scale, audio sources, lights, spawned props and the player rig. Most tests start
 * with a Crate cube and a Ball sphere from CrateAndBall, then alternate menu commands, waits that
 * advance time, and moves of the rig.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class PageTests : HostTest
{
    private void CrateAndBall() => Do("spawn Crate cube 0.25 1.3 3", "spawn Ball sphere 2 1 4");

    [Fact]
    public void J34_CommercialBreakFreezesThenThawsAndIntermissionWaits()
    {
        CrateAndBall();
        Assert.Contains("Froze 2 objects", Do("menu Commercial Break > Start Commercial Break"));
        Assert.True(Body("Ball").isKinematic);
        // A break thaws on its own within 5.1 s.
        Assert.Contains("We're back!", Do("wait 5.1"));
        Assert.False(Body("Ball").isKinematic);
        Do("menu Commercial Break > Start Commercial Break", "menu Commercial Break > End Break Early");
        Assert.False(Body("Ball").isKinematic);
        // Unlike a break, intermission keeps the crate frozen for at least 20 s, until End
        // Intermission is chosen.
        Do("menu Show Business > Start Intermission", "wait 20");
        Assert.True(Body("Crate").isKinematic);
        Do("menu Show Business > End Intermission");
        Assert.False(Body("Crate").isKinematic);
    }

    [Fact]
    public void J35_J36_J37_BurstPowersKickBodies()
    {
        CrateAndBall();
        Assert.Contains("Plot twist! Shook up 2 objects.", Do("menu Burst Powers > Plot Twist"));
        Assert.NotEqual(Vector3.zero, Body("Ball").velocity);
        // The ball is zeroed first so the shockwave's push is seen alone: it goes away along +x
        // and +z, and the vacuum then pulls it back along -x and -z.
        Do("push Ball 0 0 0");
        Assert.Contains("Shockwave hit 2 objects.", Do("menu Burst Powers > Shockwave"));
        Assert.True(Body("Ball").velocity.x > 5f && Body("Ball").velocity.z > 5f);
        Assert.Contains("Vacuum pulled 2 objects.", Do("menu Burst Powers > Vacuum"));
        Assert.True(Body("Ball").velocity.x < -1f && Body("Ball").velocity.z < -1f);
    }

    [Fact]
    public void J38_J39_FloatingAndRewriteLastTheDurationOrEndNow()
    {
        CrateAndBall();
        // The duration is lowered by 5 first, so floating and the rewrite both end within 1.3 s,
        // which restores gravity and the ball's 0.5 scale.
        Do("menu Burst Powers > Float/Rewrite Duration - 5", "menu Burst Powers > Cue the Floating", "menu Burst Powers > Script Rewrite");
        Assert.False(Body("Ball").useGravity);
        Assert.True(Body("Ball").velocity.y > 0.5f);
        float s = Obj("Ball").transform.localScale.x;
        Assert.InRange(s, 0.2f, 1.1f);
        Assert.NotEqual(0.5f, s);
        Do("wait 1.3");
        Assert.True(Body("Ball").useGravity);
        Assert.Equal(0.5f, Obj("Ball").transform.localScale.x);
        // With the duration raised by 20, Undo Floating + Rewrite Now restores the ball at once,
        // with no wait.
        Do("menu Burst Powers > Float/Rewrite Duration 20", "menu Burst Powers > Cue the Floating", "menu Burst Powers > Script Rewrite",
            "menu Burst Powers > Undo Floating + Rewrite Now");
        Assert.True(Body("Ball").useGravity);
        Assert.Equal(0.5f, Obj("Ball").transform.localScale.x);
    }

    [Fact]
    public void J40_SlowZoneSlowsBodiesAndYouWhileInside()
    {
        Crate();
        Do("menu Slow + Mute Zones > Place Slow Zone", "push Crate 0 0 5", "wait 0.05");
        // The zone sits at (0, 1.6, 5) and is ringed by 24 PuzzleSlowRing objects.
        Assert.Equal(new Vector3(0f, 1.6f, 5f), Obj("PuzzlevisionSlowZone").transform.position);
        Assert.Equal(24, GameObject.All.Count(g => g.name == "PuzzleSlowRing"));
        // A push of 5 on z comes out between 1 and 4.5, with some upward velocity, and time runs
        // at half speed while the rig is inside; at z -8 it is back to 1.
        Assert.InRange(Body("Crate").velocity.z, 1f, 4.5f);
        Assert.True(Body("Crate").velocity.y > 0f);
        Assert.Equal(0.5f, Time.timeScale);
        Do("move 0 0 -8", "wait 0.05");
        Assert.Equal(1f, Time.timeScale);
        Do("move 0 0 0", "wait 0.05", "menu Slow + Mute Zones > Remove Slow Zone");
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Obj("PuzzlevisionSlowZone").activeSelf);
        // Obj finds the inactive zone above, so a null for the rings means they left the scene
        // list.
        Assert.Null(Obj("PuzzleSlowRing"));
    }

    [Fact]
    public void J41_MuteZoneSilencesSourcesInsideAndHandsBackEachOnesVolume()
    {
        CrateAndBall();
        Do("spawn Radio cube 0 1 30", "audio Crate", "audio Ball", "audio Radio");
        Obj("Crate").GetComponent<AudioSource>().volume = 0.4f;
        Obj("Ball").GetComponent<AudioSource>().volume = 0.8f;
        Do("menu Slow + Mute Zones > Place Mute Zone", "wait 0.2");
        // The Radio spawned at 0 1 30 is untouched, while inside the zone the ball is muted, the
        // crate's volume drops to 0, and AudioListener.volume drops to 0.
        Assert.True(Obj("Ball").GetComponent<AudioSource>().mute);
        Assert.Equal(0f, Obj("Crate").GetComponent<AudioSource>().volume);
        Assert.False(Obj("Radio").GetComponent<AudioSource>().mute);
        Assert.Equal(0f, AudioListener.volume);
        // Moving the ball to z 40 takes it out of the zone and gives back its own 0.8; the crate
        // gets its 0.4 back only when the zone is removed.
        Do("put Ball 0 1 40", "wait 0.2");
        Assert.False(Obj("Ball").GetComponent<AudioSource>().mute);
        Assert.Equal(0.8f, Obj("Ball").GetComponent<AudioSource>().volume);
        Do("menu Slow + Mute Zones > Remove Mute Zone");
        Assert.Equal(0.4f, Obj("Crate").GetComponent<AudioSource>().volume);
        Assert.False(Obj("Crate").GetComponent<AudioSource>().mute);
        Assert.Equal(1f, AudioListener.volume);
    }

    [Fact]
    public void J42_GravityZoneGivesBodiesInsideItsGravity()
    {
        Crate();
        Do("menu Gravity Zone > Place Zone", "wait 0.1");
        float vy = Body("Crate").velocity.y;
        Assert.InRange(vy, 0.5f, 1.2f);
        Do("menu Gravity Zone > Remove Zone", "wait 0.1");
        // The stub runs no physics, so once the zone is gone the velocity stays where the zone
        // left it.
        Assert.Equal(vy, Body("Crate").velocity.y);
    }

    [Fact]
    public void J43_WallOfTvsCirclesTheAimPointAndHides()
    {
        Do("menu Production > Toggle Wall of TVs", "wait 0.2");
        Transform tv = Obj("PuzzleWallTV3").transform;
        // Removes the height and the z of 5 to give the TV's ground-plane offset from (0, y, 5): a
        // TV at (3, 1, 5) gives (3, 0, 0), of length 3.
        Vector3 flat = tv.position - new Vector3(0f, tv.position.y, 5f);
        Assert.Equal(3f, flat.magnitude, 2);
        Vector3 before = tv.position;
        Do("wait 0.5");
        Assert.NotEqual(before, tv.position);
        Do("menu Production > Toggle Wall of TVs");
        Assert.Equal(0, GameObject.All.Count(g => g.name.StartsWith("PuzzleWallTV") && g.activeSelf));
    }

    [Fact]
    public void J44_PortalsTeleportAfterTheirCooldown()
    {
        Do("menu Production > Place Portal TV", "move 0 0 4.5", "look 5 1.6 4.5", "menu Production > Place Portal TV", "wait 0.5");
        // 0.5 s after the second portal the rig has not moved; by 1.1 s it is at (3.8, 0, 4.5),
        // and a further second brings no jump back.
        Assert.Equal(new Vector3(0f, 0f, 4.5f), BoneLib.Player.RigManager.transform.position);
        Do("wait 0.6");
        Assert.Equal(new Vector3(3.8f, 0f, 4.5f), BoneLib.Player.RigManager.transform.position);
        Do("wait 1");
        Assert.Equal(new Vector3(3.8f, 0f, 4.5f), BoneLib.Player.RigManager.transform.position);
        Do("menu Production > Remove Portal TVs");
        Assert.False(Obj("PuzzlePortalA").activeSelf);
        Assert.False(Obj("PuzzlePortalB").activeSelf);
    }

    [Fact]
    public void J45_SpotlightFollowsItsModeAndMenuSettings()
    {
        Do("menu Production > Spotlight", "menu Production > Spotlight Brightness", "menu Production > Spotlight Width", "wait 0.1");
        Light spot = Obj("PuzzlevisionSpot").GetComponent<Light>();
        Assert.Equal(LightType.Spot, spot.type);
        // One press each of Brightness and Width gives an intensity of 7 and an angle of 45.
        Assert.Equal(7f, spot.intensity);
        Assert.Equal(45f, spot.spotAngle);
        Assert.Equal(new Vector3(0.25f, 1.3f, 0.3f), spot.transform.position);
        // Each Spotlight Mode press moves the spot: first above at a height of 4.5 pointing
        // straight down, then to (0, 1.6, 0), then to (-0.25, 1.3, 0.3).
        Do("menu Production > Spotlight Mode", "wait 3");
        Assert.Equal(4.5f, spot.transform.position.y, 2);
        Assert.Equal(Vector3.down, spot.transform.forward);
        Do("menu Production > Spotlight Mode", "wait 0.1");
        Assert.Equal(new Vector3(0f, 1.6f, 0f), spot.transform.position);
        Do("menu Production > Spotlight Mode", "wait 0.1");
        Assert.Equal(new Vector3(-0.25f, 1.3f, 0.3f), spot.transform.position);
        Do("menu Production > Spotlight", "wait 0.1");
        Assert.False(spot.gameObject.activeSelf);
    }

    [Fact]
    public void J46_ShowrunnerEventFiresAfterTheInterval()
    {
        Do("menu Production > Event Interval - 5", "menu Production > Showrunner Events");
        // With the interval lowered by 5, no event comes by 14.9 s and one comes by 15.1 s.
        Assert.DoesNotContain("BREAKING NEWS", Do("wait 14.9"));
        Assert.Contains("BREAKING NEWS! Random event #", Do("wait 0.2"));
    }

    [Fact]
    public void J47_PropsSpawnBeforeYouWithTheirMassAndClear()
    {
        foreach (string p in new[] { "Crate", "Big Crate", "Ball", "Plank", "Barrel" }) Do("menu Props Department > Spawn " + p);
        var props = GameObject.All.Where(g => g.name == "PuzzleProp").ToList();
        // GameObject.All keeps creation order, so the masses line up with the spawn order: Crate
        // 5, Big Crate 25, Ball 2, Plank 4, Barrel 8.
        Assert.Equal(new[] { 5f, 25f, 2f, 4f, 8f }, props.Select(g => g.GetComponent<Rigidbody>().mass));
        Assert.All(props, g => Assert.Equal(new Vector3(0f, 1.8f, 1.5f), g.transform.position));
        Do("menu Props Department > Clear All Props");
        Assert.Null(Obj("PuzzleProp"));
    }
}
