using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;
using Pos = SemiCloseFullOpenBolt.BoltPos;

public class SemiCloseFullOpenStateTests : SemiCloseFullOpenRig
{
    private static readonly SemiCloseFullOpenWeapon.FireSelectorMode[] Modes =
    {
        M_(Mode.Safe, Sear.ClosedBolt), M_(Mode.Single, Sear.ClosedBolt), M_(Mode.FullAuto, Sear.OpenBolt)
    };

    [Fact]
    public void SavedFlagsAndChamberRestoreOnAFreshRifle()
    {
        Build(2, null, Modes);
        Touchpad(Vector2.left);
        Dictionary<string, string> flags = W.GetFlagDic();
        List<FireArmRoundClass> rounds = W.GetChamberRoundList();
        Assert.Equal(new[] { FireArmRoundClass.FMJ }, rounds);
        C.Fire();
        Assert.Null(W.GetChamberRoundList());

        Build(null, false, null, Modes);
        Assert.False(W.IsHammerCocked || C.IsFull);
        W.ConfigureFromFlagDic(flags);
        W.SetLoadedChambers(rounds);
        Assert.True(W.IsHammerCocked);
        Assert.Equal(1, W.FireSelectorModeIndex);
        Assert.True(C.IsFull && !C.IsSpent);

        W.ConfigureFromFlagDic(new Dictionary<string, string> { { "FireSelectorState", "7" } });
        Assert.Equal(2, W.FireSelectorModeIndex);
        Assert.True(W.IsActiveOpenBoltMode());
    }

    [Fact]
    public void TutorialStatesFollowSafetyChamberAndMagazineWhichTheReleaseButtonEjects()
    {
        Build(2, null, Modes);
        Assert.Equal(1, W.GetTutorialState());
        Touchpad(Vector2.left);
        Assert.Equal(3, W.GetTutorialState());
        C.Unload();
        Assert.Equal(2, W.GetTutorialState());
        M.m_numRounds = 0;
        Assert.Equal(5, W.GetTutorialState());
        Touchpad(Vector2.down);
        Assert.Null(W.Magazine);
        Assert.Equal(1, Count("[magazine] Mag ejected"));
        Assert.Equal(0, W.GetTutorialState());
    }

    [Fact]
    public void TheCatchButtonHoldsTheBoltBackAndTheReleaseButtonLetsItChamber()
    {
        Build(2, null, M_(Mode.Single, Sear.ClosedBolt));
        H.IsInStreamlinedMode = false;
        H.Input.TouchpadPressed = true;
        H.Input.TouchpadAxes = Vector2.right;
        Pull(60);
        H.Input.TouchpadPressed = false;
        Frames(30);
        Assert.Equal(1, Shots);
        Assert.Equal(Pos.Locked, B.CurPos);
        Assert.True(B.IsBoltLocked());
        Assert.False(C.IsFull);

        Touchpad(Vector2.up, 30);
        Assert.False(B.IsBoltLocked());
        Assert.Equal(1, Count("[sound] HandleForward"));
        Assert.Equal(Pos.Forward, B.CurPos);
        Assert.True(C.IsFull && !C.IsSpent);
        Assert.Equal(1, M.m_numRounds);
    }
}
