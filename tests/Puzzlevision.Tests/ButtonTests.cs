/*
 * Checks that controller buttons can be learned through the Remote menu or set as keys in the
 * preferences file, that they survive a restart, and that each bound button runs its job. Tests
 * send command strings through Do, press or tap hand buttons, then read bodies, Time.timeScale,
 * Physics.gravity and the rig position.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Puzzlevision.Tests;

public class ButtonTests : HostTest
{
    /// <summary>
    /// Writes the whole preferences file as one [Puzzlevision] section before Start(false), so each
    /// call replaces every key set by the call before it.
    /// </summary>
    private void Prefs(string lines)
    {
        File.WriteAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"), "[Puzzlevision]\n" + lines);
        Start(false);
    }

    [Fact]
    public void J32_LearnedButtonsWorkAndComeBackOnTheNextStart()
    {
        Crate();
        Do("menu Remote > LEARN: Fire Button", "wait 0.1");
        Assert.Contains("Bound fire button to L:GetSecondaryInteractionButtonDown", Do("tap L secondary"));
        Do("tap L secondary");
        Assert.True(Body("Crate").isKinematic);
        // Waiting 10.1 s with no press lets the mode-button learn run out, so after the restart
        // only the fire button is listed.
        Assert.Contains("Learn timed out", Do("menu Remote > LEARN: Mode Button", "wait 10.1"));
        // After the restart the learned fire binding is both listed and still freezes the crate,
        // which shows it was stored.
        Start(false);
        Crate();
        Assert.Contains("fire: L:GetSecondaryInteractionButtonDown | mode: (none)", Do("menu Remote > Show Learned Buttons"));
        Do("tap L secondary");
        Assert.True(Body("Crate").isKinematic);
        Do("menu Remote > Clear Learned Buttons");
        Start(false);
        Assert.Contains("fire: (none)", Do("menu Remote > Show Learned Buttons"));
    }

    [Fact]
    public void LearnSkipsAButtonAlreadyHeldAndLeftGroupLearnsOnlyTheLeftHand()
    {
        // R primary is already held when learning starts, so nothing binds within 0.2 s; only a
        // fresh press after the release does.
        Assert.DoesNotContain("Bound", Do("press R primary", "menu Remote > LEARN: Fire Button", "wait 0.2"));
        Assert.Contains("Bound fire button to R:GetPrimaryInteractionButtonDown", Do("release R primary", "tap R primary"));
        // The left-hand group ignores a right-hand tap and binds the next left tap under the key
        // fireL.
        Assert.DoesNotContain("Bound", Do("menu Remote > LEARN LEFT HAND: Fire", "wait 0.1", "tap R secondary"));
        Assert.Contains("Bound fireL button to L:GetPrimaryInteractionButtonDown", Do("tap L primary"));
    }

    [Fact]
    public void LearnedTelekinesisDownButtonHoldsThroughItsHeldForm()
    {
        Prefs("Button_tk = \"R:GetSecondaryInteractionButtonDown\"");
        Crate(6f);
        // Holding the Down-form binding for 0.5 s keeps the effect on, so the crate's z velocity
        // reads -3 after push Crate 0 0 0; after the release, the same push leaves it at zero.
        Do("press R secondary", "wait 0.5", "push Crate 0 0 0", "wait 0.1");
        Assert.Equal(-3f, Body("Crate").velocity.z, 2);
        Do("release R secondary", "push Crate 0 0 0", "wait 0.1");
        Assert.Equal(Vector3.zero, Body("Crate").velocity);
    }

    [Fact]
    public void J33_QuickButtonsRunTheirJobs()
    {
        Prefs("Button_ff = \"L:GetPrimaryInteractionButtonDown\"\nButton_break = \"L:GetSecondaryInteractionButtonDown\"\n" +
            "Button_take = \"R:GetPrimaryInteractionButtonDown\"\nButton_retake = \"R:GetSecondaryInteractionButtonDown\"");
        Crate();
        Do("tap L primary");
        Assert.Equal(2.5f, Time.timeScale);
        Assert.Contains("Commercial break! Froze 1 objects.", Do("tap L secondary"));
        Assert.Contains("Take 2 saved", Do("tap R primary"));
        Do("move 3 0 3", "tap R secondary");
        Assert.Equal(Vector3.zero, BoneLib.Player.RigManager.transform.position);
        // The second Prefs call drops the four earlier keys, so L primary and L secondary now run
        // jump and rewind instead.
        Prefs("Button_jump = \"L:GetPrimaryInteractionButtonDown\"\nButton_rewind = \"L:GetSecondaryInteractionButtonDown\"\n" +
            "Button_reset = \"R:GetSecondaryInteractionButtonDown\"");
        Do("tap L primary");
        Assert.Equal(8f, Body("Pelvis").velocity.y, 2);
        Do("wait 1", "move 2 0 0", "wait 0.5");
        Assert.Contains("Rewind: sent you back", Do("tap L secondary"));
        Assert.Equal(Vector3.zero, BoneLib.Player.RigManager.transform.position);
        Do("menu Reality Warp > Gravity", "tap R secondary");
        Assert.Equal(new Vector3(0f, -9.81f, 0f), Physics.gravity);
    }
}
