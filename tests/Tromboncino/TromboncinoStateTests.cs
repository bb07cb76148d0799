/*
 * Checks rifle-wide state of the two-receiver rifle: the fire selector's stepping and its three
 * displays, ejection of partial and empty clips, and persistence of bolt location, side hammer and
 * chambered rounds. GetFlagDic writes the flags, and ConfigureFromFlagDic reads them back into a
 * freshly built rifle. DuplicateFromSpawnLock carries the same state into a copy, which each test
 * destroys at the end. Mounted encodes which bolts are on as "main", "side", both joined, or an
 * empty string.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class TromboncinoStateTests : TromboncinoTest
{
    [Fact]
    public void SelectorStepsOnlyWithTheActiveBoltForwardAndSyncsEveryDisplay()
    {
        Build();
        FVRViveHand hand = Hand();
        Grab(hand, Rifle);
        Rifle.SetVaultBoltLocation("Tromboncino");
        // With the side bolt active and at Rear, B/Y must not step the selector.
        Side.HandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
        hand.Input.BYButtonDown = true;
        Frames();
        Assert.Equal(0, Rifle.m_fireSelectorMode);

        Side.HandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
        hand.Input.BYButtonDown = true;
        Frames();
        Assert.Equal(1, Rifle.m_fireSelectorMode);
        Assert.Equal(1, Count("[sound] FireSelector"));
        // Mode 1 is Safe, so the displays take that entry's positions from the two lists, 90 and
        // 30, and the side safety display also reads 90.
        Assert.Equal(90f, Rifle.FireSelector_Display.localPosition.x);
        Assert.Equal(30f, Rifle.FireSelector_Display_Secondary.localPosition.x);
        Assert.Equal(90f, Rifle.TromboncinoSafetyDisplay.localPosition.x);
    }

    [Fact]
    public void PartialClipLeavesOutOfTheTopWithTheMainBoltOpenAndAnEmptyClipDropsNextFrame()
    {
        Build();
        FVRFireArmMagazine clip = Clip(3);
        Rifle.LoadMag(clip);
        // While the main bolt is closed the clip stays in; once the bolt is at Rear, the
        // three-round clip leaves from the top position with an upward velocity of 1.52.
        Rifle.EjectMag();
        Assert.Same(clip, Rifle.Magazine);

        Main.HandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
        Rifle.EjectMag();
        Assert.Null(Rifle.Magazine);
        Assert.True(clip.transform.position == Rifle.PartialClipTopEjectPos.position);
        Assert.Equal(1.52f, clip.RootRigidbody.velocity.y, 4);

        // An empty clip is accepted on load and removed on the next frame.
        FVRFireArmMagazine empty = Clip(0);
        Rifle.LoadMag(empty);
        Assert.Same(empty, Rifle.Magazine);
        Frames();
        Assert.Null(Rifle.Magazine);
    }

    // A copy of a rifle whose bolts are both out gets its own Carcano bolt mounted.
    [Theory]
    [InlineData("Tromboncino", "side", "side")]
    [InlineData("None", "", "main")]
    [InlineData("Bayonet", "main", "main")]
    public void BoltLocationIsSetSavedAndCopied(string location, string mounted, string copied)
    {
        TromboncinoRifle old = Build();
        // The rifle is first set to a different location, so the second call is a real change.
        old.SetVaultBoltLocation(location == "Tromboncino" ? "None" : "Tromboncino");
        old.SetVaultBoltLocation(location);
        Assert.Equal(mounted, Mounted(old));

        Dictionary<string, string> flags = old.GetFlagDic();
        TromboncinoRifle fresh = Build();
        fresh.ConfigureFromFlagDic(flags);
        Assert.Equal(mounted, Mounted(fresh));

        GameObject copy = old.DuplicateFromSpawnLock(null);
        Assert.Equal(copied, Mounted(copy.GetComponent<TromboncinoRifle>()));
        Object.DestroyImmediate(copy);
    }

    [Fact]
    public void SideHammerAndChamberedRoundsAreSavedAndCopied()
    {
        TromboncinoRifle old = Build();
        old.SetVaultBoltLocation("Tromboncino");
        // A spent AP propellant round and a grenade are both chambered, so round class and spent
        // state are each checked across restore and copy.
        old.CockTromboncinoHammer();
        old.PropellantChamber.Autochamber(FireArmRoundClass.AP);
        old.PropellantChamber.IsSpent = true;
        old.GrenadeChamber.Autochamber(FireArmRoundClass.Grenade);

        Dictionary<string, string> flags = old.GetFlagDic();
        TromboncinoRifle fresh = Build();
        fresh.ConfigureFromFlagDic(flags);
        Assert.True(fresh.IsTromboncinoCocked);
        Assert.True(fresh.PropellantChamber.IsSpent);
        Assert.Equal(FireArmRoundClass.AP, fresh.PropellantChamber.GetRound().RoundClass);
        Assert.Equal(FireArmRoundClass.Grenade, fresh.GrenadeChamber.GetRound().RoundClass);

        // Spent is cleared on the old rifle before copying, so the copy has to take the rifle's
        // current state rather than the earlier flags.
        old.PropellantChamber.IsSpent = false;
        GameObject copy = old.DuplicateFromSpawnLock(null);
        TromboncinoRifle dup = copy.GetComponent<TromboncinoRifle>();
        Assert.True(dup.IsTromboncinoCocked);
        Assert.False(dup.PropellantChamber.IsSpent);
        Assert.Equal(FireArmRoundClass.AP, dup.PropellantChamber.GetRound().RoundClass);
        Assert.Equal(FireArmRoundClass.Grenade, dup.GrenadeChamber.GetRound().RoundClass);
        Object.DestroyImmediate(copy);
    }

    [Fact]
    public void AnUncockedSideHammerStaysUncockedWhenRestoredOrCopiedWithItsBoltMounted()
    {
        TromboncinoRifle old = Build(BoltActionRifle.HammerCockType.OnForward);
        // Firing the armed side receiver drops its hammer; ClearLog empties the log, so the
        // HandleForward count below covers only the restore and the copy.
        Pull(ArmSide());
        Assert.False(old.IsTromboncinoCocked);
        ClearLog();

        Dictionary<string, string> flags = old.GetFlagDic();
        Assert.Equal("Uncocked", flags["TromboncinoHammerState"]);
        TromboncinoRifle fresh = Build(BoltActionRifle.HammerCockType.OnForward);
        fresh.ConfigureFromFlagDic(flags);
        Assert.True(fresh.TromboncinoBolt.IsBoltMounted);
        Assert.False(fresh.IsTromboncinoCocked);

        GameObject copy = old.DuplicateFromSpawnLock(null);
        Assert.False(copy.GetComponent<TromboncinoRifle>().IsTromboncinoCocked);
        // Restore and copy mount the side bolt without a forward stroke sound, and a forward
        // stroke cocks the hammer under OnForward in the update test.
        Assert.Equal(0, Count("[sound] HandleForward"));
        Object.DestroyImmediate(copy);
    }

    private static string Mounted(TromboncinoRifle r)
    {
        // The main handle is cast to read IsBoltMounted; with both bolts mounted the result is
        // "mainside".
        return (((TromboncinoBoltHandle)r.BoltHandle).IsBoltMounted ? "main" : "") + (r.TromboncinoBolt.IsBoltMounted ? "side" : "");
    }

    private FVRFireArmMagazine Clip(int rounds)
    {
        GameObject go = Make("Clip");
        // The Rigidbody gives the ejection test a launch velocity to read.
        go.AddComponent<Rigidbody>();
        FVRFireArmMagazine clip = go.AddComponent<FVRFireArmMagazine>();
        clip.m_numRounds = rounds;
        go.SetActive(true);
        return clip;
    }
}
