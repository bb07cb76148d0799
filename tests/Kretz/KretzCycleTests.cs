/*
 * Tests the shot cycle the controller runs on a ClosedBoltWeapon: a shot winds the spring, pushes
 * the muzzle cup out and, after a delay, gives the bolt one impulse, counted from logged lines.
 * Other tests cover what cancels that impulse, the gas switch, bolt slams with the rear dwell, and
 * the hold-open peg.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class KretzCycleTests : KretzTest
{
    [Fact]
    public void ShotPushesTheCupOutAndImpartsTheImpulseOnceAfterTheDelay()
    {
        Activate(Rifle());
        Frames();
        Assert.False(Weapon.ReciprocatesOnShot);
        Assert.Equal(3.5f, Bolt.Speed_Forward);

        Chamber.Fire();
        Frames();
        Assert.Equal(1, Count("[sound] handling Wind"));
        // After the first frame the cup has covered 25/90 of its 0.03 stroke, about 0.00833; six
        // more frames bring it fully out, still before the impulse.
        Assert.Equal(0.03f * 25f / 90f, K.MuzzleCup.localPosition.z, 1e-5);
        Frames(6);
        Assert.Equal(0, Impulses);
        Assert.Equal(0.03f, K.MuzzleCup.localPosition.z, 1e-5);
        // The impulse lands on the eighth frame after the shot, with the cup still out; one frame
        // later the cup is already 10/90 of the way back.
        Frames();
        Assert.Equal(1, Impulses);
        Frames();
        Assert.Equal(0.03f * (1f - 10f / 90f), K.MuzzleCup.localPosition.z, 1e-5);

        Frames(30);
        Assert.Equal(0f, K.MuzzleCup.localPosition.z, 1e-5);
        Assert.Equal(1, Impulses);
        Assert.Equal(1, Count("[sound] handling Wind"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShotWithBoltAwayOrGasCutDuringTheDelayGivesNoImpulse(bool cutDuringDelay)
    {
        Activate(Rifle());
        Frames();
        // With false the bolt is off Forward when the shot fires and back at Forward during the
        // delay, and neither wind nor impulse is expected. With true the wind plays, but the
        // cut-off during the delay cancels the impulse.
        if (!cutDuringDelay) Bolt.CurPos = ClosedBolt.BoltPos.ForwardToMid;
        Frames();
        Chamber.Fire();
        Frames();
        if (cutDuringDelay) K.SetGasCutOff(true);
        else Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Frames(20);

        Assert.Equal(cutDuringDelay ? 1 : 0, Count("[sound] handling Wind"));
        Assert.Equal(0, Impulses);
    }

    [Theory]
    [InlineData(0.3f, true)]
    [InlineData(0.1f, false)]
    public void TrialsModeBlocksTheImpulseWhileTheTriggerIsStillHeld(float triggerAtDelayEnd, bool blocked)
    {
        // The trigger is fully pulled at the shot. What decides the block is the pull when the
        // delay ends: 0.3 still counts as held and plays the stud sound, 0.1 does not.
        Rifle().HistoricallyAccurateTrialsMode = true;
        Activate(K);
        FVRViveHand hand = Hand();
        Grab(hand, Weapon);
        hand.Input.TriggerFloat = 1f;
        Frames();
        Chamber.Fire();
        Frames(3);
        hand.Input.TriggerFloat = triggerAtDelayEnd;
        Frames(10);

        Assert.Equal(blocked ? 0 : 1, Impulses);
        Assert.Equal(blocked ? 1 : 0, Count("[sound] handling Stud"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GasSwitchTapCutsOffTheCycleAndReturnSpeed(bool grab)
    {
        // With this flag the cut-off is expected to set the bolt's forward speed to 0, and
        // switching back to restore 3.5.
        Rifle().ZeroReturnSpeedWhenCutOff = true;
        KretzGasCutoffSwitch sw = Part<KretzGasCutoffSwitch>("GasSwitch", K.transform);
        sw.LeverVisual = Make("Lever", sw.transform).transform;
        sw.ToggleSound = Sound("Toggle");
        sw.AnimatePosition = true;
        sw.GasOffLocalPos = new Vector3(0f, 0f, 0.01f);
        Activate(K);
        FVRViveHand hand = Hand();
        Frames();

        // Both a grab and a simple interaction toggle the switch; either way the hand ends up
        // holding nothing and the switch is not held.
        Tap(sw, hand, grab);
        Assert.True(K.IsGasCutOff);
        Assert.True(sw.LeverVisual.localPosition == sw.GasOffLocalPos);
        AssertRot(sw.GasOffLocalEuler, sw.LeverVisual);
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
        Assert.Equal(1, Count("[sound] handling Toggle"));
        Assert.False(sw.IsHeld);
        Assert.Null(hand.CurrentInteractable);
        Assert.Equal(0f, Bolt.Speed_Forward);

        Chamber.Fire();
        Frames(20);
        Assert.Equal(0, Count("[sound] handling Wind"));
        Assert.Equal(0, Impulses);

        Tap(sw, hand, grab);
        Assert.False(K.IsGasCutOff);
        Assert.True(sw.LeverVisual.localPosition == Vector3.zero);
        AssertRot(Vector3.zero, sw.LeverVisual);
        Assert.Equal(2, Count("[sound] handling Toggle"));
        Assert.Equal(3.5f, Bolt.Speed_Forward);
    }

    private static void Tap(KretzGasCutoffSwitch sw, FVRViveHand hand, bool grab)
    {
        if (grab) Grab(hand, sw);
        else sw.SimpleInteraction(hand);
    }

    [Fact]
    public void SwitchWithoutControllerLogsAndIgnoresTaps()
    {
        KretzGasCutoffSwitch sw = Part<KretzGasCutoffSwitch>("GasSwitch", Make("Loose").transform);
        sw.ToggleSound = Sound("Toggle");
        Activate(sw);
        sw.SimpleInteraction(Hand());

        Assert.Equal(1, Count("Error: [KretzGasCutoffSwitch] Missing KretzRifleController"));
        Assert.Equal(0, Count("[haptics]"));
        Assert.Equal(0, Count("[sound]"));
    }

    [Fact]
    public void BoltSlamsDwellAtRearAndLockPosesThePeg()
    {
        // The 0.05 s dwell keeps the forward speed at 0 through the fourth frame at Rear and has
        // 3.5 back two frames later.
        Rifle().RearDwellTime = 0.05f;
        Activate(K);
        FVRViveHand hand = Hand();
        Grab(hand, Weapon);
        Frames();

        // A rearward speed arriving at Rear counts as a slam: recoil profile, gun-hand buzz,
        // sound, and the speed zeroed.
        Bolt.m_curBoltSpeed = -5f;
        Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        Frames();
        Assert.Equal(1, Count("[recoil] Rifle profile RearKick"));
        Assert.Equal(1, Count("[haptics] Hand buzz GunShot"));
        Assert.Equal(1, Count("[sound] handling SlamRear"));
        Assert.Equal(0f, Bolt.m_curBoltSpeed);
        Frames(3);
        Assert.Equal(0f, Bolt.Speed_Forward);
        Frames(2);
        Assert.Equal(3.5f, Bolt.Speed_Forward);

        Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Frames(3);
        Assert.Equal(1, Count("[recoil] Rifle profile ForeKick"));
        Assert.Equal(1, Count("[sound] handling SlamFore"));
        Assert.Equal(2, Count("[haptics] Hand buzz GunShot"));

        Bolt.m_isBoltLocked = true;
        Frames();
        Assert.True(K.HoldOpenPeg.localPosition == K.PegEngagedLocalPos);
        AssertRot(K.PegEngagedLocalEuler, K.HoldOpenPeg);
        Assert.Equal(1, Count("[sound] handling PegIn"));
        Bolt.m_isBoltLocked = false;
        Frames();
        Assert.True(K.HoldOpenPeg.localPosition == Vector3.zero);
        AssertRot(Vector3.zero, K.HoldOpenPeg);
        Assert.Equal(1, Count("[sound] handling Twang"));
    }

    [Fact]
    public void HeldBoltReachesRearWithoutDwell()
    {
        // A bolt held in the hand still slams with sound at Rear but gets no dwell, so the forward
        // speed stays 3.5.
        Activate(Rifle());
        Grab(Hand(), Bolt);
        Frames();
        Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        Frames();

        Assert.Equal(1, Count("[sound] handling SlamRear"));
        Assert.Equal(3.5f, Bolt.Speed_Forward);
    }
}
