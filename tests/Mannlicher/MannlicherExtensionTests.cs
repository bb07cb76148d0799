/*
 * Tests MannlicherExtension on both a ClosedBoltWeapon and a BoltActionRifle, each wired by Build.
 * Theories run the same steps on both weapons through helpers that branch on m_cb: Bolt, BoltOpen,
 * Extracted and ReleaseFlag. The tests cover the two-stage trigger, the magazine release and clip
 * well, when an empty clip drops or is thrown up, bolt-stop haptics with the cocking piece, and
 * the weapon Awake picks.
 */
using FistVR;
using UnityEngine;
using Xunit;
using HState = FistVR.BoltActionRifle_Handle.BoltActionHandleState;

public class MannlicherExtensionTests : HostTest
{
    /// <summary>
    /// The base reference to whichever weapon Build made. Exactly one of m_cb and m_bar is set per
    /// build, and the helpers test m_cb for null to choose.
    /// </summary>
    private FVRFireArm m_gun;
    private ClosedBoltWeapon m_cb;
    private BoltActionRifle m_bar;
    private MannlicherExtension m_ext;
    private Transform m_trigger;
    private FVRViveHand m_hand;

    /// <summary>A closed-bolt or bolt-action rifle with the extension, wired as its prefab would be.</summary>
    private void Build(bool boltAction)
    {
        GameObject go = Make("Rifle");
        m_trigger = Make("Trigger", go.transform).transform;
        FVRFirearmMovingProxyRound proxy = Part<FVRFirearmMovingProxyRound>("Proxy", go.transform);
        if (boltAction)
        {
            m_gun = m_bar = go.AddComponent<BoltActionRifle>();
            m_bar.BoltHandle = Part<BoltActionRifle_Handle>("Handle", go.transform);
            m_bar.Trigger_Display = m_trigger;
            // Both weapons get a 30 degree rearward trigger. The extension is expected to take the
            // trigger over and clear the weapon's own reference to it.
            m_bar.Trigger_RearwardValue = 30f;
            m_bar.m_proxy = proxy;
        }
        else
        {
            m_gun = m_cb = go.AddComponent<ClosedBoltWeapon>();
            m_cb.Bolt = Part<ClosedBolt>("Bolt", go.transform);
            m_cb.Bolt.Point_Bolt_Forward = Make("Fore", go.transform).transform;
            m_cb.Bolt.Point_Bolt_LockPoint = Make("Lock", go.transform, new Vector3(0f, 0f, -0.1f)).transform;
            m_cb.Trigger = m_trigger;
            m_cb.Trigger_RearwardValue = 30f;
            m_cb.TriggerAxis = FVRPhysicalObject.Axis.Y;
            m_cb.MagazineReleaseButton = Make("MagRelease", go.transform).transform;
            m_cb.MagReleaseInterp = FVRPhysicalObject.InterpStyle.Translate;
            m_cb.MagReleasePressed = new Vector3(0f, 0f, -0.01f);
            m_cb.m_proxy = proxy;
        }
        m_ext = go.AddComponent<MannlicherExtension>();
        m_ext.SearWallSound = Sound("Wall");
        m_ext.SearResetSound = Sound("Reset");
        m_ext.EmptyClipDropSound = Sound("Drop");
        m_ext.UpwardEjectSound = Sound("Up");
        m_ext.MagazineTrigger = Make("MagTrigger", go.transform).gameObject;
        m_ext.BottomDropPoint = Make("Bottom", go.transform, new Vector3(0f, -0.1f, 0.05f)).transform;
        // The half turn about X points the drop point's up axis down; the drop test expects the
        // clip to leave at (0, -0.25, 0) with the speed override on.
        m_ext.BottomDropPoint.localRotation = Quaternion.Euler(180f, 0f, 0f);
        m_ext.OverrideBottomDropSpeed = true;
        m_ext.UpwardMagEjection = Make("Top", go.transform, new Vector3(0f, 0.1f, 0f)).transform;
        m_ext.CockingPiece = Make("CockingPiece", go.transform, new Vector3(0.01f, 0.02f, 0.5f)).transform;
        Activate(m_ext);
    }

    private void Hold()
    {
        m_hand = Hand();
        Grab(m_hand, m_gun);
        Frames();
    }

    private void Bolt(HState state)
    {
        // Maps the bolt-action handle states onto the closed bolt: Forward and Rear keep their
        // names, Mid becomes ForwardToMid.
        if (m_cb != null) m_cb.Bolt.CurPos = state == HState.Forward ? ClosedBolt.BoltPos.Forward : state == HState.Mid ? ClosedBolt.BoltPos.ForwardToMid : ClosedBolt.BoltPos.Rear;
        else m_bar.CurBoltHandleState = state;
    }

    /// <summary>How far the bolt is open: toward the lock point for the closed bolt, BoltLerp for the bolt action.</summary>
    private void BoltOpen(float open)
    {
        // Open 0.25 puts the closed bolt at -0.025, a quarter of the way to the lock point, or
        // sets BoltLerp to 0.25 on the bolt action.
        if (m_cb != null) m_cb.Bolt.m_boltZ_current = -0.1f * open;
        else m_bar.BoltLerp = open;
    }

    /// <summary>
    /// A full proxy is a round extracted and riding the bolt; the clip tests use it to mark a round
    /// between clip and chamber.
    /// </summary>
    private void Extracted(bool full) { (m_cb != null ? m_cb.m_proxy : m_bar.m_proxy).IsFull = full; }

    private bool ReleaseFlag { get { return m_cb != null ? m_cb.IsMagReleaseButtonHeld : m_bar.m_isMagReleasePressed; } }

    private FVRFireArmMagazine Load(int rounds)
    {
        GameObject go = Make("Clip");
        go.AddComponent<Rigidbody>();
        FVRFireArmMagazine clip = go.AddComponent<FVRFireArmMagazine>();
        clip.m_numRounds = rounds;
        go.SetActive(true);
        m_gun.LoadMag(clip);
        return clip;
    }

    private void Pull(float pull, int frames = 2)
    {
        m_hand.Input.TriggerFloat = pull;
        Frames(frames);
    }

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected + ", got " + actual);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void TwoStageTriggerTakesTheMeshFollowsTheCurveAndFeelsTheWall(bool boltAction)
    {
        Build(boltAction);
        if (boltAction) Assert.Null(m_bar.Trigger_Display);
        else Assert.True(m_cb.Trigger == null && !m_cb.HasTrigger);
        Assert.Equal(0.85f, boltAction ? m_bar.TriggerFiringThreshold : m_cb.TriggerFiringThreshold, 4);
        Assert.Equal(0.48f, boltAction ? m_bar.TriggerResetThreshold : m_cb.TriggerResetThreshold, 4);
        Hold();
        // The closed bolt's axis (Y) is copied, the bolt action keeps the inspector's X; both copy the 0-30 range.
        int axis = boltAction ? 0 : 1;

        Pull(0.29f);
        // The expected angles fit a two-stage curve: pulls 0 to 0.58 cover the first 0.78 of the
        // travel and 0.58 to 1 the last 0.22. At 0.29 that is 0.39 of 30, 11.7 degrees.
        Assert.Equal(0.39f * 30f, m_trigger.localEulerAngles[axis], 2);
        Assert.Equal(0, Count("[sound] handling Wall"));
        Pull(0.6f);
        Pull(0.85f);
        // At 0.85 the pull is 0.27 into the 0.42-wide second stage: 0.78 + 0.22 times 0.643 is
        // about 0.921 of 30, about 27.6 degrees. The wall sound and one buzz come on the way
        // there.
        Assert.Equal((0.78f + 0.22f * 0.27f / 0.42f) * 30f, m_trigger.localEulerAngles[axis], 2);
        Assert.Equal(1, Count("[sound] handling Wall"));
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
        // 0.55 is still above the 0.48 reset threshold, so there is no reset; 0.4 is below it and
        // gives the reset sound and a second buzz.
        Pull(0.55f);
        Assert.Equal(0, Count("[sound] handling Reset"));
        Pull(0.4f);
        Assert.Equal(1, Count("[sound] handling Reset"));
        Assert.Equal(2, Count("[haptics] Hand buzz BeginInteraction"));
        Pull(0f);
        Assert.Equal(0f, m_trigger.localEulerAngles[axis], 3);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void MagReleaseReachesTheWeaponAndTheClipWellOpensOnlyAtRear(bool boltAction)
    {
        Build(boltAction);
        m_hand = Hand();
        // Both are already down at the grab. The release is expected to wait until the trigger has
        // come up, then follow the A/X button.
        m_hand.Input.TriggerFloat = 1f;
        m_hand.Input.AXButtonPressed = true;
        Grab(m_hand, m_gun);
        Frames(2);
        Assert.False(ReleaseFlag); // not before the trigger has come up since the grab
        Assert.False(m_ext.MagazineTrigger.activeSelf);
        Pull(0f);
        Assert.True(ReleaseFlag);
        if (!boltAction) Near(m_cb.MagReleasePressed, m_cb.MagazineReleaseButton.localPosition);
        m_hand.Input.AXButtonPressed = false;
        Frames();
        Assert.False(ReleaseFlag);
        if (!boltAction) Near(Vector3.zero, m_cb.MagazineReleaseButton.localPosition);

        // Outside streamlined mode a pressed touchpad counts as a release: (0.2, -0.5) points
        // mostly down and counts, while (0.5, -0.3) points mostly sideways and does not.
        m_hand.IsInStreamlinedMode = false;
        m_hand.Input.TouchpadPressed = true;
        m_hand.Input.TouchpadAxes = new Vector2(0.2f, -0.5f);
        Frames();
        Assert.True(ReleaseFlag);
        m_hand.Input.TouchpadAxes = new Vector2(0.5f, -0.3f);
        Frames();
        Assert.False(ReleaseFlag);

        Bolt(HState.Rear);
        Frames();
        Assert.True(m_ext.MagazineTrigger.activeSelf);
        Bolt(HState.Mid);
        Frames();
        Assert.False(m_ext.MagazineTrigger.activeSelf);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void ClipEmptiedByFeedingDropsOutOfTheBottomWhenTheBoltClosesOnTheLastRound(bool boltAction)
    {
        Build(boltAction);
        Bolt(HState.Rear);
        FVRFireArmMagazine clip = Load(1);
        Frames(2);
        clip.m_numRounds = 0;
        Extracted(true);
        Bolt(HState.Mid);
        Frames(2);
        Bolt(HState.Forward);
        Frames();
        Assert.Same(clip, m_gun.Magazine); // still in while the round is on its way to the chamber
        // Only once the proxy empties, with the round chambered, is the empty clip expected to
        // drop from the bottom point at the overridden downward speed.
        Extracted(false);
        Frames();

        Assert.Null(m_gun.Magazine);
        Near(m_ext.BottomDropPoint.position, clip.transform.position);
        Near(new Vector3(0f, -0.25f, 0f), clip.RootRigidbody.velocity);
        Assert.Equal(1, Count("[sound] handling Drop at " + m_ext.BottomDropPoint.position));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void WithoutDropOnChamberTheEmptiedClipDropsAtMidStrokeNotAtRear(bool boltAction)
    {
        Build(boltAction);
        // With the drop on chamber off, the emptied clip stays while the bolt sits at Rear and
        // drops once the bolt leaves Rear with a round extracted.
        m_ext.DropEmptyClipOnChamber = false;
        Bolt(HState.Rear);
        FVRFireArmMagazine clip = Load(1);
        Frames();
        clip.m_numRounds = 0;
        Frames(3);
        Assert.Same(clip, m_gun.Magazine);
        Bolt(HState.Mid);
        Extracted(true);
        Frames();
        Assert.Null(m_gun.Magazine);
        Assert.Equal(1, Count("[sound] handling Drop"));
    }

    [Fact]
    public void ClipInsertedEmptyDropsAfterItsDelayUnlessARoundArrives()
    {
        Build(false);
        Bolt(HState.Rear);
        // An empty clip is expected to stay for five frames and be gone after ten. The second clip
        // gets a round after two frames, so it stays and no second drop sound plays.
        FVRFireArmMagazine clip = Load(0);
        Frames(5);
        Assert.Same(clip, m_gun.Magazine);
        Frames(5);
        Assert.Null(m_gun.Magazine);
        Near(m_ext.BottomDropPoint.position, clip.transform.position);
        Assert.Equal(1, Count("[sound] handling Drop"));

        FVRFireArmMagazine second = Load(0);
        Frames(2);
        second.m_numRounds = 1;
        Frames(20);
        Assert.Same(second, m_gun.Magazine);
        Assert.Equal(1, Count("[sound] handling Drop"));
    }

    /// <summary>
    /// The closed bolt is driven with the streamlined A/X button, the bolt action with a downward
    /// touchpad press.
    /// </summary>
    [Theory, InlineData(false, true), InlineData(true, false)]
    public void MagReleaseAtRearThrowsTheClipUpAndItIsNotDroppedAgain(bool boltAction, bool streamlined)
    {
        Build(boltAction);
        Hold();
        m_hand.IsInStreamlinedMode = streamlined;
        FVRFireArmMagazine clip = Load(3);
        Bolt(HState.Mid);
        Press(streamlined);
        Bolt(HState.Rear);
        Extracted(true);
        Press(streamlined);
        Extracted(false);
        // Vector2.right is a sideways click, which is not expected to release the clip.
        m_hand.Input.TouchpadDown = true;
        m_hand.Input.TouchpadAxes = Vector2.right;
        Frames();
        Assert.Same(clip, m_gun.Magazine); // not short of Rear, with a round extracted, or by a sideways touchpad click

        // At Rear with no round extracted, the press throws the clip up from the upward point at
        // 1.5 and plays the upward sound there.
        Press(streamlined);
        Assert.Null(m_gun.Magazine);
        Near(m_ext.UpwardMagEjection.position, clip.transform.position);
        Near(new Vector3(0f, 1.5f, 0f), clip.RootRigidbody.velocity);
        Assert.Equal(1, Count("[sound] handling Up at " + m_ext.UpwardMagEjection.position));
        if (boltAction) Assert.Equal(m_bar.MagReleasePressedValue, m_bar.m_magReleaseCurValue);
        // Emptying the thrown clip later must not drop it again: it stays at the upward point with
        // no drop sound.
        clip.m_numRounds = 0;
        Frames(20);
        Near(m_ext.UpwardMagEjection.position, clip.transform.position);
        Assert.Equal(0, Count("[sound] handling Drop"));
    }

    private void Press(bool streamlined)
    {
        if (streamlined)
        {
            m_hand.Input.AXButtonDown = true;
        }
        else
        {
            m_hand.Input.TouchpadDown = true;
            m_hand.Input.TouchpadAxes = Vector2.down;
        }
        Frames();
    }

    [Theory, InlineData(false), InlineData(true)]
    public void BoltStopsBuzzTheBoltHandAndTheCockingPieceFollowsTheBolt(bool boltAction)
    {
        Build(boltAction);
        Hold();
        FVRViveHand boltHand = Hand("BoltHand");
        FVRInteractiveObject bolt = boltAction ? (FVRInteractiveObject)m_bar.BoltHandle : m_cb.Bolt;
        Grab(boltHand, bolt);
        // Cocked, with the bolt a quarter open, the cocking piece's z is expected at -0.015 with x
        // and y kept. With the hammer down below, the same opening gives -0.00375, a quarter as
        // far.
        if (boltAction) m_bar.m_isHammerCocked = true;
        else m_cb.m_isHammerCocked = true;
        BoltOpen(0.25f);
        Frames(2);
        Assert.Equal(0, Count("buzz"));
        Near(new Vector3(0.01f, 0.02f, -0.015f), m_ext.CockingPiece.localPosition);

        if (boltAction) m_bar.m_isHammerCocked = false;
        else m_cb.m_isHammerCocked = false;
        Bolt(HState.Mid);
        Frames();
        Assert.Equal(-0.00375f, m_ext.CockingPiece.localPosition.z, 5);
        Bolt(HState.Rear);
        Frames(2);
        // Reaching Rear and then Forward each buzz the hand on the bolt once; the gun hand is
        // never buzzed, and once the bolt is let go, reaching Rear adds no buzz.
        Assert.Equal(1, Count("[haptics] BoltHand buzz"));
        Bolt(HState.Forward);
        BoltOpen(0f);
        Frames(2);
        Assert.Equal(2, Count("[haptics] BoltHand buzz"));
        Assert.Equal(0f, m_ext.CockingPiece.localPosition.z, 5);
        Assert.Equal(0, Count("[haptics] Hand buzz"));

        bolt.ForceBreakInteraction();
        Bolt(HState.Rear);
        Frames();
        Assert.Equal(2, Count("buzz"));
    }

    [Fact]
    public void AwakePrefersTheClosedBoltWeaponAndStaysIdleWithoutAWeapon()
    {
        // One object carries both weapons. The extension is expected to use the closed bolt,
        // clearing its trigger and setting 0.85, and to leave the bolt action's trigger and 0.75
        // as they were. A second object has no weapon and only logs an error naming it.
        GameObject both = Make("Both");
        ClosedBoltWeapon cb = both.AddComponent<ClosedBoltWeapon>();
        BoltActionRifle bar = both.AddComponent<BoltActionRifle>();
        cb.Trigger = Make("CbTrigger", both.transform).transform;
        bar.Trigger_Display = Make("BarTrigger", both.transform).transform;
        both.AddComponent<MannlicherExtension>();
        GameObject bare = Make("Bare");
        bare.AddComponent<MannlicherExtension>();
        Activate(cb);
        bare.SetActive(true);
        Frames(2);

        Assert.Null(cb.Trigger);
        Assert.Equal(0.85f, cb.TriggerFiringThreshold, 4);
        Assert.NotNull(bar.Trigger_Display);
        Assert.Equal(0.75f, bar.TriggerFiringThreshold, 4);
        Assert.Equal(1, Count("Error: [MannlicherExtension] Missing ClosedBoltWeapon or BoltActionRifle reference on Bare."));
    }
}
