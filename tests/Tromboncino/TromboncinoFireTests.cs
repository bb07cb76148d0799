/*
 * Fires both receivers of the rig that TromboncinoTest builds. The side receiver launches a cup
 * grenade, or vents when the cup is empty, and its Safe mode keeps the hammer from falling. The
 * main receiver fires a Carcano round, then does not fire again after a trigger-assisted bolt
 * release until the trigger is let go and pulled.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class TromboncinoFireTests : TromboncinoTest
{
    [Fact]
    public void SideReceiverLaunchesTheCupGrenadeFromItsMuzzle()
    {
        Build();
        FVRViveHand hand = ArmSide();
        Load(Rifle.GrenadeChamber, "GrenadeRound", 2);
        Pull(hand);

        Assert.False(Rifle.IsTromboncinoCocked);
        Assert.True(Rifle.PropellantChamber.IsSpent);
        // 60 m/s is the projectile's base 50 times the cup's 1.5 times the rifle's 0.8; the
        // round's two projectiles each leave the muzzle at (0.1, 0, 0.6) along +Z.
        Assert.Equal(2, Count("[projectile] SR2(Clone) fired at 60 m/s along (0.00, 0.00, 1.00) from (0.10, 0.00, 0.60)"));
        Assert.Equal(1, Count("[sound] shot Launch"));
        Assert.False(Rifle.GrenadeChamber.IsFull);
        Assert.Equal(1, Count("[recoil] Tromboncino profile LauncherRecoil"));
    }

    [Fact]
    public void SideReceiverHoldsOnSafeAndVentsWithAnEmptyCup()
    {
        Build();
        FVRViveHand hand = ArmSide();
        // Index 1 is Safe in Build's selector list, so the pull leaves the hammer cocked and logs
        // no HammerHit.
        Rifle.m_fireSelectorMode = 1;
        Pull(hand);
        Assert.True(Rifle.IsTromboncinoCocked);
        Assert.Equal(0, Count("HammerHit"));

        Rifle.m_fireSelectorMode = 0;
        // Back on Single with an empty cup, the propellant is spent and Vent plays, nothing is
        // launched, and the default recoil profile is logged instead of LauncherRecoil.
        Pull(hand);
        Assert.False(Rifle.IsTromboncinoCocked);
        Assert.True(Rifle.PropellantChamber.IsSpent);
        Assert.Equal(1, Count("[sound] shot Vent"));
        Assert.Equal(0, Count("[projectile]"));
        Assert.Equal(1, Count("[recoil] Tromboncino profile default"));
    }

    [Fact]
    public void MainReceiverFiresThroughTheBaseAndWaitsForTriggerResetAfterATriggerAssistedRelease()
    {
        Build();
        Rifle.m_isHammerCocked = true;
        Load(Rifle.Chamber, "Carcano");
        FVRViveHand gunHand = Hand("GunHand"), boltHand = Hand("BoltHand");
        Grab(gunHand, Rifle);
        Pull(gunHand);
        Assert.Equal(1, Count("[shot] Tromboncino fires"));

        // With the rifle's trigger held, 0.02 past the rear point releases the bolt (hard tug 0.14).
        Grab(boltHand, Main);
        OpenBolt(boltHand, 0f);
        Move(boltHand, 0f, 0.05f, -0.12f);
        Assert.False(Main.IsBoltMounted);

        Rifle.SetVaultBoltLocation("Carcano");
        // After remounting, cocking and loading, the trigger is still held from the first pull, so
        // no shot may follow; only a fresh Pull, which releases and then presses, fires the second
        // shot.
        Rifle.m_isHammerCocked = true;
        Load(Rifle.Chamber, "Carcano");
        Frames(3);
        Assert.Equal(1, Count("[shot] Tromboncino fires"));
        Pull(gunHand);
        Assert.Equal(2, Count("[shot] Tromboncino fires"));
    }
}
