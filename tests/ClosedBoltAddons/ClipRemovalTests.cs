/*
 * Tests how the clip-removal add-on on a closed-bolt rifle handles a bolt moving forward past the
 * lock point: it either ejects the clip or pins the bolt at LockZ. Strokes are hand-pushed or
 * handless. Each rig is built inactive with a five-round clip wired to the gun, then activated so
 * the add-on wakes with everything in place. Ejections and haptic buzzes are counted from the log.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class ClipRemovalTests : ClosedBoltTest
{
    private ClosedBoltClipRemoval Rig(int rounds, float boltZ, bool locked = false)
    {
        ClosedBoltClipRemoval removal = BuildRifle(boltZ).AddComponent<ClosedBoltClipRemoval>();
        // BuildRifle's MoveBolt call has already cleared the lock flag, so the requested lock
        // state must be set after it.
        Bolt.m_isBoltLocked = locked;
        FVRFireArmClip clip = Make("Clip").AddComponent<FVRFireArmClip>();
        clip.m_capacity = 5;
        clip.m_numRounds = rounds;
        clip.FireArm = Gun;
        Gun.UsesClips = true;
        Gun.Clip = clip;
        Activate(removal);
        return removal;
    }

    /// <summary>
    /// The thresholds are 1 m/s plus 0.4 per round in the clip: 0 rounds gives 1.0, 2 gives 1.8 and
    /// 3 gives 2.2, so a full five gives the 3 m/s noted below.
    /// </summary>
    [Theory]
    [InlineData(0, 1.0f, false)]
    [InlineData(2, 1.8f, true)]
    [InlineData(3, 2.2f, false)]
    public void HandPushOntoClipEjectsAtThresholdAndPinsBoltBelowIt(int rounds, float threshold, bool byHandle)
    {
        // The bolt starts behind the lock point and is then set ahead of it, so the add-on sees a
        // forward stroke past LockZ.
        Rig(rounds, -0.05f);
        FVRViveHand hand = Hand();
        Grab(hand, byHandle ? (FVRInteractiveObject)Handle : Bolt);
        MoveBolt(-0.01f);
        // Just under the threshold, the bolt must be pinned at LockZ in both its transform and its
        // tracked z, and the clip kept.
        hand.Input.VelLinearWorld = new Vector3(0f, 0f, threshold - 0.01f);
        Frames();
        Assert.Equal(LockZ, Bolt.transform.localPosition.z);
        Assert.Equal(LockZ, Bolt.m_boltZ_current);
        Assert.True(Gun.Clip != null);

        hand.Input.VelLinearWorld = new Vector3(0f, 0f, threshold);
        Frames();
        Assert.True(Gun.Clip == null);
        Assert.Equal(1, Count("[clip] Clip ejected from Rifle"));
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
    }

    // A full clip needs 3 m/s; handless, the bolt is read at 1.44 m/s (0.016 in a 1/90 s frame).
    [Theory]
    [InlineData(LockZ, LockZ, true, 0f, true, true)]           // a locked bolt released in place
    [InlineData(-0.05f, -0.034f, false, 0f, true, true)]       // running forward past the lock point
    [InlineData(-0.05f, -0.034f, false, 0f, false, false)]     // slam ejection off: too slow, left alone
    [InlineData(-0.01f, -0.01f, false, 4f, false, true)]       // slam off: the bolt's own speed counts
    public void HandlessBoltEjectsOnSpringSlamWhateverTheSpeed(float fromZ, float toZ, bool wasLocked, float speed, bool slamOn, bool ejects)
    {
        Rig(5, fromZ, wasLocked).EjectOnSpringSlam = slamOn;
        FVRViveHand gunHand = Hand("GunHand");
        Grab(gunHand, Gun);
        // This first frame records the starting bolt position, so the next frame measures the
        // stroke from fromZ to toZ.
        Frames();
        Assert.True(Gun.Clip != null);

        MoveBolt(toZ, false, speed);
        Frames();
        Assert.Equal(ejects, Gun.Clip == null);
        Assert.Equal(ejects ? 1 : 0, Count("[haptics] GunHand buzz BeginInteraction"));
        Assert.Equal(toZ, Bolt.transform.localPosition.z);
    }

    [Fact]
    public void BlockWhenClipHasRoundsPinsBoltAndNeverEjectsUntilClipIsEmpty()
    {
        Rig(1, -0.05f).BlockWhenClipHasRounds = true;
        Frames();
        MoveBolt(-0.01f);
        Frames();
        Assert.Equal(LockZ, Bolt.transform.localPosition.z);

        FVRViveHand hand = Hand();
        Grab(hand, Bolt);
        // Even a 10 m/s push, far above any threshold, must not eject while a round remains;
        // emptying the clip lets the next frame eject it.
        hand.Input.VelLinearWorld = new Vector3(0f, 0f, 10f);
        MoveBolt(-0.01f);
        Frames();
        Assert.Equal(LockZ, Bolt.m_boltZ_current);
        Assert.True(Gun.Clip != null);

        Gun.Clip.m_numRounds = 0;
        Frames();
        Assert.True(Gun.Clip == null);
    }

    [Fact]
    public void WithoutClipNothingHappensAndBoltHistoryStaysFresh()
    {
        Rig(5, RearZ);
        FVRFireArmClip clip = Gun.Clip;
        Gun.Clip = null;
        FVRViveHand hand = Hand();
        Grab(hand, Bolt);
        hand.Input.VelLinearWorld = new Vector3(0f, 0f, 0.5f);
        MoveBolt(-0.01f);
        Frames();
        Assert.Equal(-0.01f, Bolt.transform.localPosition.z);

        // With the Awake-time z (-0.1) still stored, the static bolt would read as a spring slam.
        Bolt.ForceBreakInteraction();
        // The z tracked during the clipless frames must be current, so this frame sees no
        // movement; a stale jump of 0.09 in one frame would read as 8.1 m/s, past the 3 m/s needed
        // for a full clip.
        Gun.Clip = clip;
        Frames();
        Assert.True(Gun.Clip != null);
        Assert.Equal(0, Count("[clip]"));
    }
}
