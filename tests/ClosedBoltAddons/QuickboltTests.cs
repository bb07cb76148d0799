/*
 * Tests the quickbolt add-on. A BY press on the hand holding the alt grip moves the gun hand onto
 * the bolt, and once the bolt has run to the rear and back, the hand returns to the gun. The tests
 * also cover the cooldown after that return, letting go of the bolt mid-cycle, and which gestures
 * and options may start a quickbolt.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class QuickboltTests : ClosedBoltTest
{
    private FVRViveHand m_gunHand;
    private FVRViveHand m_altHand;

    private ClosedBoltQBFixed Rig()
    {
        // The add-on is given its weapon before Activate so it is wired when the rifle wakes; both
        // hands then grab, the gun and the alt grip, as a two-handed hold.
        ClosedBoltQBFixed qb = BuildRifle().AddComponent<ClosedBoltQBFixed>();
        qb.ClosedBoltWeapon = Gun;
        Activate(qb);
        m_gunHand = Hand("GunHand");
        m_altHand = Hand("AltHand");
        Grab(m_gunHand, Gun);
        Grab(m_altHand, Grip);
        return qb;
    }

    private void PressBY()
    {
        m_altHand.Input.BYButtonDown = true;
        Frames();
    }

    private float GunTilt() { return Quaternion.Angle(Quaternion.identity, Gun.transform.rotation); }

    [Fact]
    public void AltHandButtonMovesGunHandOntoBoltAndBackAfterBoltCycles()
    {
        Rig();
        m_gunHand.Input.TriggerFloat = 0.3f; // finger resting on the trigger, not pressed
        PressBY();
        Assert.Same(Bolt, m_gunHand.CurrentInteractable);
        Assert.Same(m_gunHand, Bolt.m_hand);
        Assert.False(Gun.IsHeld);
        Frames();
        Assert.Same(Bolt, m_gunHand.CurrentInteractable);

        MoveBolt(RearZ);
        Frames();
        MoveBolt(0f);
        Frames();
        Assert.Same(Gun, m_gunHand.CurrentInteractable);
        Assert.Same(m_gunHand, Gun.m_hand);
        Assert.False(Bolt.IsHeld);
        // A trigger resting at 0.3 must still leave the gun flagged as triggered-up, with two
        // buzzes on the gun hand by now.
        Assert.True(Gun.m_hasTriggeredUpSinceBegin);
        Assert.Equal(2, Count("[haptics] GunHand buzz BeginInteraction"));

        // Cooldown (0.5 s): the hand's new pose is eased in, and no quickbolt starts.
        Gun.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
        // A press inside the cooldown keeps the gun in hand, and its tilt from 30° is pulled only
        // into the 0.01° to 5° range, not to zero.
        PressBY();
        Assert.InRange(GunTilt(), 0.01f, 5f);
        Assert.Same(Gun, m_gunHand.CurrentInteractable);
        // 45 frames at 1/90 s make the 0.5 s cooldown; after it, a set 60° tilt stays put and BY
        // again moves the hand to the bolt.
        Frames(45);
        Gun.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
        Frames();
        Assert.Equal(60f, GunTilt(), 2);
        PressBY();
        Assert.Same(Bolt, m_gunHand.CurrentInteractable);
    }

    [Fact]
    public void BoltLetGoMidCycleResetsWithoutRegrab()
    {
        Rig();
        PressBY();
        MoveBolt(RearZ);
        Frames();
        // Releasing the bolt at the rear must leave the gun hand empty when the bolt closes, and a
        // fresh grab must let the add-on start again.
        Bolt.ForceBreakInteraction();
        MoveBolt(0f);
        Frames();
        Assert.Null(m_gunHand.CurrentInteractable);
        Assert.False(Gun.IsHeld);

        Grab(m_gunHand, Gun);
        PressBY();
        Assert.Same(Bolt, m_gunHand.CurrentInteractable);
    }

    [Theory]
    [InlineData(false, 1f, 0f, true, false, true)]    // classic: touchpad pressed right
    [InlineData(false, 0f, 1f, true, false, false)]   // classic: pressed up
    [InlineData(false, 1f, 0f, false, false, false)]  // classic without the quickbolting option
    [InlineData(true, 0f, 0f, true, true, false)]     // straight-pull only, on a gun that reciprocates
    public void GestureStartsQuickboltOnlyWhereAllowed(bool streamlined, float x, float y, bool option, bool straightPullOnly, bool starts)
    {
        Rig().QuickboltOnlyOnStraightPull = straightPullOnly;
        m_gunHand.IsInStreamlinedMode = streamlined;
        GM.Options.QuickbeltOptions.BoltActionModeSetting = option ? QuickbeltOptions.BoltActionMode.Quickbolting : QuickbeltOptions.BoltActionMode.Disabled;
        m_gunHand.Input.TouchpadAxes = new Vector2(x, y);
        m_gunHand.Input.TouchpadDown = true;
        // GM.Options is global, so the finally block restores defaults for later tests even if the
        // press throws.
        try { PressBY(); }
        finally { GM.Options = new GameOptions(); }
        Assert.Same(starts ? Bolt : (FVRInteractiveObject)Gun, m_gunHand.CurrentInteractable);
    }
}
