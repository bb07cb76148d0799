using UnityEngine;
using Xunit;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;
using Pos = SemiCloseFullOpenBolt.BoltPos;

public class SemiCloseFullOpenFireTests : SemiCloseFullOpenRig
{
    [Fact]
    public void ClosedBoltSingleFiresOncePerPullCyclesTheBoltAndHoldsOpenOnTheLastRound()
    {
        Build(2, null, M_(Mode.Single, Sear.ClosedBolt));

        Pull(60, false);
        Assert.Equal(1, Shots);
        Assert.Equal(1, Count("[sound] HammerHit"));
        Assert.Equal(1, Count("ejects spent"));
        Assert.Equal(Pos.Forward, B.CurPos);
        Assert.True(C.IsFull && !C.IsSpent);
        Assert.True(W.IsHammerCocked);
        Assert.Equal(1, M.m_numRounds);

        Frames(30);
        Assert.Equal(1, Shots);
        H.Input.TriggerFloat = 0f;
        Frames(5);
        Pull();
        Assert.Equal(2, Shots);
        Assert.Equal(0, M.m_numRounds);
        Assert.Equal(Pos.Forward, B.CurPos);

        Pull();
        Assert.Equal(3, Shots);
        Assert.Equal(Pos.Locked, B.CurPos);
        Assert.True(B.IsBoltLocked());
        Assert.False(C.IsFull);
        Assert.Equal(1, Count("[sound] BoltSlideBackLocked"));
    }

    [Fact]
    public void OpenBoltSingleReleasesTheSearFeedsFiresOnClosingAndIsCaughtAgain()
    {
        Build(2, null, M_(Mode.Single, Sear.OpenBolt));
        Assert.Equal(Pos.Locked, B.CurPos);

        Pull();
        Assert.Equal(1, Shots);
        Assert.Equal(1, Count("[sound] Prefire"));
        Assert.Equal(1, M.m_numRounds);
        Assert.Equal(Pos.Locked, B.CurPos);
        Assert.False(B.IsBoltLocked());
        Assert.False(C.IsFull);
        Assert.Equal(1, Count("ejects spent"));
        Assert.Equal(2, Count("[sound] CatchOnSear"));

        Pull();
        Assert.Equal(2, Shots);
        Assert.Equal(0, M.m_numRounds);
    }

    // One held pull with a magazine of 3 (closed bolt: plus the round chambered), BurstAmount 2.
    [Theory]
    [InlineData(Sear.ClosedBolt, Mode.Burst, 2, 1, Pos.Forward, false)]
    [InlineData(Sear.ClosedBolt, Mode.FullAuto, 4, 0, Pos.Locked, true)]
    [InlineData(Sear.OpenBolt, Mode.Burst, 2, 1, Pos.Locked, false)]
    [InlineData(Sear.OpenBolt, Mode.FullAuto, 3, 0, Pos.Locked, true)]
    public void AHeldPullFiresAsTheModeSays(Sear sear, Mode mode, int shots, int left, Pos end, bool locked)
    {
        Build(3, null, M_(mode, sear));

        Pull(200, false);

        Assert.Equal(shots, Shots);
        Assert.Equal(left, M.m_numRounds);
        Assert.Equal(end, B.CurPos);
        Assert.Equal(locked, B.IsBoltLocked());
    }
}
