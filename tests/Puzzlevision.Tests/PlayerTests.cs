/*
 * Drives the player-side menu powers through HostTest's text commands, then reads Unity's global
 * gravity, time scale and listener volume, or the rig and named bodies, directly. Menu entries
 * move in fixed steps: 0.05 of time scale, 1 of gravity and 0.1 of volume, so "- 2" or "4" is that
 * many steps. Timed effects are checked by waiting just short of their end and then just past it.
 */
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class PlayerTests : HostTest
{
    /// <summary>
    /// Read fresh on each use, so each assert sees where the last command left the rig; the tests
    /// expect it to start at the origin.
    /// </summary>
    private static Vector3 Rig => BoneLib.Player.RigManager.transform.position;
    private static readonly Vector3 NormalGravity = new Vector3(0f, -9.81f, 0f);

    [Fact]
    public void J50_RetakePutsYouAndNearbyBodiesBack()
    {
        Crate();
        Assert.Contains("No Take 2 saved yet.", Do("menu Show Business > Take 2: Retake"));
        Assert.Contains("Take 2 saved (1 objects)", Do("menu Show Business > Take 2: Save"));
        // The crate is both moved and pushed, so the retake must put back its position and also
        // zero its velocity.
        Do("move 3 0 3", "put Crate 9 1 9", "push Crate 1 1 1", "menu Show Business > Take 2: Retake");
        Assert.Equal(Vector3.zero, Rig);
        Assert.Equal(new Vector3(0.25f, 1.3f, 3f), Body("Crate").position);
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
    }

    [Fact]
    public void J51_CueCardsSetTheSceneThenRestore()
    {
        Assert.Contains("No custom card saved yet", Do("menu Cue Cards > 5: Custom Scene"));
        // Six steps off the duration make card 3 end before the 2.1 s wait is over; card 3 itself
        // sets zero gravity and a 0.35 time scale.
        Do("menu Cue Cards > Scene Duration - 6", "menu Cue Cards > 3");
        Assert.Equal(Vector3.zero, Physics.gravity);
        Assert.Equal(0.35f, Time.timeScale);
        Do("wait 2.1");
        Assert.Equal(NormalGravity, Physics.gravity);
        Assert.Equal(1f, Time.timeScale);
        Do("menu Cue Cards > 1");
        Assert.Equal(new Vector3(0f, -1.5f, 0f), Physics.gravity);
        Do("menu Cue Cards > End Scene Now");
        Assert.Equal(NormalGravity, Physics.gravity);
        // Gravity one step to -10.81 and time scale four steps down to 0.8 are saved, then changed
        // again, so card 5 must bring back the saved pair and not the current values.
        Do("menu Reality Warp > Gravity", "menu Time > Time Scale - 4", "menu Cue Cards > Save Current Gravity",
            "menu Reality Warp > Gravity -", "menu Time > Time Scale 4", "menu Cue Cards > 5");
        Assert.Equal(new Vector3(0f, -10.81f, 0f), Physics.gravity);
        Assert.Equal(0.8f, Time.timeScale, 3);
    }

    [Fact]
    public void J52_J53_TimeScaleAndFastForward()
    {
        Do("menu Time > Time Scale - 2");
        Assert.Equal(0.9f, Time.timeScale, 3);
        // The fixed step follows the time scale: 0.02 × 0.9 = 0.018.
        Assert.Equal(0.018f, Time.fixedDeltaTime, 4);
        // Fast forward holds 2.5 for 3 s, so 2.9 s is still inside it, and at 3.1 s the 0.9 chosen
        // before returns.
        Do("menu Time > Fast Forward (3s)", "wait 2.9");
        Assert.Equal(2.5f, Time.timeScale);
        Do("wait 0.2");
        Assert.Equal(0.9f, Time.timeScale, 3);
    }

    [Fact]
    public void SlowZoneHalvesWhicheverTimeScaleWins()
    {
        Do("menu Slow + Mute Zones > Place Slow Zone", "wait 0.05");
        Assert.Equal(0.5f, Time.timeScale);
        Do("menu Cue Cards > 3", "wait 0.05");
        // The zone halves whichever scale wins: card 3's 0.35 becomes 0.175, fast forward's 2.5
        // becomes 1.25, and once both end the menu's 0.9 becomes 0.45.
        Assert.Equal(0.175f, Time.timeScale, 3);
        Do("menu Time > Fast Forward (3s)", "wait 0.05");
        Assert.Equal(1.25f, Time.timeScale, 3);
        Do("menu Cue Cards > End Scene Now", "menu Time > Time Scale - 2", "wait 4");
        Assert.Equal(0.45f, Time.timeScale, 3);
    }

    [Fact]
    public void J54_RewindPutsYouAndNearbyObjectsBack()
    {
        Crate();
        Assert.Contains("not enough history", Do("menu Time > Rewind: Back To Where I Was"));
        Do("wait 1", "move 2 0 0", "put Crate 5 1 5", "wait 1", "menu Time > Rewind Also Resets Nearby Objects");
        // The 2.0 s in the message comes from the two 1 s waits; the first attempt is refused for
        // lack of history.
        Assert.Contains("sent you back to where you were 2.0s ago", Do("menu Time > Rewind: Back To Where I Was"));
        Assert.Equal(Vector3.zero, Rig);
        Assert.Equal(new Vector3(0.25f, 1.3f, 3f), Body("Crate").position);
    }

    [Fact]
    public void J55_J56_AudioAndGravitySliders()
    {
        Do("menu Audio Control > Mute Everything");
        Assert.Equal(0f, AudioListener.volume);
        // Mute is a toggle, so the second press gives back 1, and three 0.1 steps then leave 0.7.
        Do("menu Audio Control > Mute Everything", "menu Audio Control > Volume - 3");
        Assert.Equal(0.7f, AudioListener.volume, 3);
        Do("menu Reality Warp > Gravity - 2");
        Assert.Equal(new Vector3(0f, -7.81f, 0f), Physics.gravity);
    }

    [Fact]
    public void J57_SceneGlitchThrowsGravityAboutThenReturns()
    {
        Do("menu Reality Warp > Scene Glitch (5s)", "wait 1");
        Assert.NotEqual(NormalGravity, Physics.gravity);
        // The glitch turns gravity's direction but keeps its magnitude of 9.81 until the 5 s end.
        Assert.Equal(9.81f, Physics.gravity.magnitude, 2);
        Do("wait 4.1");
        Assert.Equal(NormalGravity, Physics.gravity);
    }

    [Fact]
    public void J58_ResetRealityPutsEverythingBack()
    {
        Crate();
        // A freeze, gravity, time, mute, slow zone, personal gravity and a running card are all
        // set, so one Reset Reality has to undo each of them.
        Do("tap R primary", "menu Reality Warp > Gravity 3", "menu Time > Time Scale - 4", "menu Audio Control > Mute Everything",
            "menu Slow + Mute Zones > Place Slow Zone", "menu Player > Your Gravity - 10", "menu Cue Cards > 3", "wait 0.1", "menu Reality Warp > Reset Reality");
        Assert.Equal(NormalGravity, Physics.gravity);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(1f, AudioListener.volume);
        Assert.False(Body("Crate").isKinematic);
        Assert.False(Obj("PuzzlevisionSlowZone").activeSelf);
        // A zero push followed by 0.1 s shows that no personal gravity force is left on the
        // pelvis.
        Do("push Pelvis 0 0 0", "wait 0.1");
        Assert.Equal(Vector3.zero, Body("Pelvis").velocity);
    }

    [Fact]
    public void J59_TelevisionShowsBeforeYouAndTeleports()
    {
        Do("menu Television > Toggle Puzzlevision TV", "wait 0.1");
        Assert.Equal(new Vector3(0f, 1.6f, 2.5f), Obj("PuzzlevisionTV").transform.position);
        Color c = Colour("PuzzlevisionTV");
        Do("wait 0.1");
        Assert.NotEqual(c, Colour("PuzzlevisionTV"));
        Do("menu Television > Teleport To TV");
        Assert.Equal(new Vector3(0f, 1.8f, 2.5f), Rig);
        Do("menu Television > Toggle Puzzlevision TV");
        Assert.False(Obj("PuzzlevisionTV").activeSelf);
    }

    [Fact]
    public void J60_J61_J62_SuperJumpSpeedBoostAndYourGravity()
    {
        Do("menu Player > Super Jump Now");
        Assert.Equal(8f, Body("Pelvis").velocity.y);
        Assert.Equal(8f, Body("LeftHand").velocity.y);
        Do("push Pelvis 3 0 0", "menu Player > Speed Boost (10s)", "wait 0.1");
        // The boost lifts a 3 m/s push to about 4; after the 10 s boost the same push stays at
        // exactly 3.
        Assert.InRange(Body("Pelvis").velocity.x, 3.5f, 4.5f);
        Do("wait 10", "push Pelvis 3 0 0", "wait 0.1");
        Assert.Equal(3f, Body("Pelvis").velocity.x);
        Do("push Pelvis 0 0 0", "menu Player > Your Gravity - 10", "wait 0.1");
        // From rest, about 1 m/s upward after 0.1 s means a net upward pull near 10 m/s².
        Assert.InRange(Body("Pelvis").velocity.y, 0.9f, 1.1f);
    }

    [Fact]
    public void J63_RatingStrengthPunchesAndLightensTouchedBodies()
    {
        Crate(0.6f);
        Do("wait 0.1");
        Assert.Equal(1f, Body("Crate").mass);
        Do("menu Remote > Max Out Ratings", "wait 0.05");
        // At five stars the touched crate's mass is divided by 3.5, so a 6 m/s hand push sends it
        // above 10 m/s.
        Assert.Equal(1f / 3.5f, Body("Crate").mass, 2);
        Do("push RightHand 0 0 6", "wait 0.05");
        Assert.True(Body("Crate").velocity.z > 10f);
        Do("menu Player > Rating Strength");
        Assert.Equal(1f, Body("Crate").mass);
    }
}
