/*
 * Follows a flintlock barrel from muzzle loading to discharge. It checks what the muzzle accepts,
 * when the ramrod tamps, and how long ignition waits. It also checks what a charge emits, which
 * rules leave a load in place, the overcharge blowup, and the heavy-recoil drop. Props are sent
 * into the barrel's trigger with Touch, and results are read from the barrel's counters and the
 * log.
 */
using FistVR;
using UnityEngine;
using Xunit;
using HState = StreamlinedFlintlockWeapon.HState;

public class FlintlockBarrelTests : FlintlockTest
{
    [Fact]
    public void MuzzleTakesPowderShotPaperAndRoundsAndTheRamrodTamps()
    {
        // Load(3) puts three grains and a ball down the muzzle; the torn paper and the round then
        // bring the totals to nine powder and three projectiles.
        Build();
        Frames();
        Load(3);
        Assert.Equal(3, Barrel.GetPowderAmount());
        Assert.Equal(1, Barrel.GetLoadedProjectiles());
        FlintlockPaperCartridge paper = Prop<FlintlockPaperCartridge>();
        paper.CState = FlintlockPaperCartridge.CartridgeState.Torn;
        paper.numPowderChunksLeft = 6;
        Touch(Barrel, paper);
        Touch(Barrel, Prop<FVRFireArmRound>());
        Assert.Equal(9, Barrel.GetPowderAmount());
        Assert.Equal(3, Barrel.GetLoadedProjectiles());
        Assert.False(Barrel.IsTamped());

        FlintlockRamRod rod = Prop<FlintlockRamRod>();
        // The ramrod is held in the off hand here; the next test touches an ungrabbed rod and
        // expects no tamp.
        Grab(Hand("Off"), rod);
        Touch(Barrel, rod);
        Assert.True(Barrel.IsTamped());
        Assert.Equal(1, Snd("Tamp"));
        Assert.Equal(1, Buzz("Off"));
    }

    [Fact]
    public void MuzzleRefusesRepeatsOverfillWholeCartridgesAndDownwardLoadsAndSpillsLoosePowder()
    {
        Build();
        Barrel.MaxPowder = 4;
        Barrel.CanSpillPowderWhenInverted = true;
        Frames();
        Collider grain = Prop("flintlock_powdergrain");
        // The same grain touched twice counts once, and five more stop at the MaxPowder of 4.
        Touch(Barrel, grain);
        Touch(Barrel, grain);
        Assert.Equal(1, Barrel.GetPowderAmount());
        Grains(Barrel, 5);
        Assert.Equal(4, Barrel.GetPowderAmount());
        FlintlockRamRod rod = Prop<FlintlockRamRod>();
        Touch(Barrel, rod);
        Assert.False(Barrel.IsTamped());
        Touch(Barrel, Prop<FlintlockPaperCartridge>());
        FVRFireArmRound spent = Prop<FVRFireArmRound>();
        spent.IsSpent = true;
        Touch(Barrel, spent);
        Assert.Equal(0, Barrel.GetLoadedProjectiles());

        // A 90° pitch about x turns the muzzle at local (0, 0, 1) to point down, so shot is
        // refused and loose powder spills: one unit after 8 frames, all of it within 30 more.
        Gun.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
        Touch(Barrel, Prop("flintlock_shot"));
        Assert.Equal(0, Barrel.GetLoadedProjectiles());
        Frames(8);
        Assert.Equal(3, Barrel.GetPowderAmount());
        Frames(30);
        Assert.Equal(0, Barrel.GetPowderAmount());
    }

    [Fact]
    public void IgnitedBarrelWaitsItsDelayThenFiresByItsChargeAndClears()
    {
        Build(0, 1);
        // The fixed 0.05 s delay is 4.5 frames at 1/90 s, so the three frames of Shoot(3) are too
        // early and four more are enough.
        Barrel.IgniteDelayRange = new Vector2(0.05f, 0.05f);
        Barrel.TampMode = StreamlinedFlintlockBarrel.TampingMode.None;
        Barrel.RequireWadding = true;
        Barrel.MinPowderForFullVelocity = 4;
        Barrel.MinVelocityMult = 0.5f;
        FlintlockPaperCartridge paper = Prop<FlintlockPaperCartridge>();
        paper.CState = FlintlockPaperCartridge.CartridgeState.Torn;
        paper.numPowderChunksLeft = 2;
        Touch(Barrel, paper);
        Barrel.MuzzleEffects = new[] { new MuzzleEffect { Entry = MuzzleEffectEntry.Smoke_Flintlock, Size = MuzzleEffectSize.Standard } };
        Barrel.MuzzleOverFireSystem = Part<ParticleSystem>("OverFire", Gun.transform);
        Barrel.IgniteProjectile_NotVisible = Make("Jet");
        Barrel.IgniteProjectile_NotVisible.AddComponent<BallisticProjectile>();

        Shoot(3);
        Assert.Equal(0, Count("[projectile]"));
        Frames(4);
        Assert.Equal(new[] { 225f }, Read("Ball(Clone) fired at "));
        // Five lines start at the muzzle: the ball plus the four jets.
        Assert.Equal(5, Count("from (0.00, 0.00, 1.00)"));
        Assert.Equal(0.3f + 2.2f * 2f / 60f, Read("profile default x")[0], 4);
        Assert.Equal(1, Count("gunshot tail 4"));
        Assert.Equal(1, Count("Smoke_Flintlock_Standard(Clone) emits 2 at (0.00, 0.00, 1.00)"));
        Assert.Equal(1, Count("OverFire emits 4"));
        Assert.Equal(4, Count("Jet(Clone) fired at 300"));
        Assert.Equal(0, Barrel.GetPowderAmount());
        Assert.Equal(0, Barrel.GetLoadedProjectiles());
        Assert.True(Gun.IsHeld);
    }

    [Theory]
    [InlineData("wadding", 1, 0)]
    [InlineData("tamp", 1, 0)]
    [InlineData("powder", 1, 0)]
    [InlineData("min", 0, 2)]
    public void ShortOrUnseatedChargesLeaveTheLoadIn(string rule, int squibs, int powderLeft)
    {
        // Each case loads two grains and a ball with one rule set. Missing wadding, an untamped
        // load or the squib check sound a squib and burn the powder. A 3-grain minimum leaves both
        // grains and sounds no squib. In every case the ball stays and nothing fires or recoils.
        Build(0, 1);
        Barrel.RequireWadding = rule == "wadding";
        Barrel.RequireTampToFire = rule == "tamp";
        Barrel.EnableSquibCheck = rule == "powder";
        if (rule == "min") Barrel.MinPowderToFire = 3;
        Load(2);
        Shoot();

        Assert.Equal(squibs, Snd("Squib"));
        Assert.Equal(powderLeft, Barrel.GetPowderAmount());
        Assert.Equal(1, Barrel.GetLoadedProjectiles());
        Assert.Equal(0, Count("[projectile]"));
        Assert.Equal(0, Count("[recoil]"));
    }

    [Fact]
    public void RoundSetsPelletsAndSpreadAndStackedLoadsSlowTheShot()
    {
        Build(0, 1);
        Barrel.TampMode = StreamlinedFlintlockBarrel.TampingMode.None;
        // Zero spread on both the barrel and the round keeps every pellet on the muzzle axis.
        Barrel.ExtraSpreadPerProjectile = 0f;
        GameObject pellet = Make("Pellet");
        pellet.AddComponent<BallisticProjectile>().MuzzleVelocityBase = 400f;
        FVRFireArmRound round = Prop<FVRFireArmRound>();
        round.BallisticProjectilePrefab = pellet;
        round.NumProjectiles = 3;
        round.ProjectileSpread = 0f;
        Touch(Barrel, round);
        Assert.Equal(10, Barrel.GetPowderAmount());
        // The ball stacks on the round's load: six pellets fire, each expected at 400/√2 ≈ 282.84
        // m/s for the two stacked loads.
        Touch(Barrel, Prop("flintlock_shot"));
        Shoot();

        float[] speeds = Read("Pellet(Clone) fired at ");
        Assert.Equal(6, speeds.Length);
        Assert.All(speeds, v => Assert.Equal(400f / Mathf.Sqrt(2f), v, 2));
        Assert.Equal(6, Count("along (0.00, 0.00, 1.00)"));
    }

    [Fact]
    public void OverchargeBlowsTheGunUpOnceThenCockingAndTheHammerStop()
    {
        // The debris template sits under an inactive root, so it never logs; only spawned copies
        // write their Awake line.
        GameObject shelf = Make("Shelf");
        Make("Debris", shelf.transform).AddComponent<Debris>();
        GameObject stock = null, wreck = null;
        Build(0, 1, g =>
        {
            stock = Make("Stock", g.transform);
            wreck = Make("Wreck", g.transform);
            wreck.SetActive(false);
            g.DisableOnDestroy.Add(stock);
            g.EnableOnDestroy.Add(wreck);
            g.SpawnOnDestroy.Add(shelf.transform.GetChild(0).gameObject);
            g.SpawnOnDestroyPoint = Make("Point", g.transform, new Vector3(0f, 1f, 0f)).transform;
        });
        Barrel.EnableOverpressureBlowup = true;
        Barrel.OverpressurePowderThreshold = 2;
        // A fixed delay lets the falling hammer land before the blowup stops its animation.
        Barrel.IgniteDelayRange = new Vector2(0.03f, 0.03f);
        Load(3);
        // Three grains over the threshold of 2 blow the gun up: stock off, wreck on, and one
        // debris at the spawn point.
        Shoot();
        Assert.False(stock.activeSelf);
        Assert.True(wreck.activeSelf);
        Assert.Equal(1, Count("[debris] at (0.00, 1.00, 0.00)"));
        Assert.Equal(1, Count("gunshot tail 8"));
        Assert.Equal(0, Barrel.GetLoadedProjectiles());

        Load(3);
        // A second overcharge fires again but spawns no more debris, so the blowup happens only
        // once.
        Barrel.Ignite();
        Frames(10);
        Assert.Equal(2, Count("gunshot tail 8"));
        Assert.Equal(1, Count("[debris]"));

        // After the blowup a cock press leaves the hammer uncocked, and a forced full cock neither
        // falls to the trigger nor moves the hammer from 0°.
        Cock();
        Assert.Equal(HState.Uncocked, Gun.HammerState);
        Gun.MoveToFullCock();
        H.Input.TriggerFloat = 1f;
        Frames(10);
        Assert.Equal(HState.Fullcock, Gun.HammerState);
        Assert.Equal(0f, Gun.Hammer.localEulerAngles.x, 3);
    }

    [Fact]
    public void HeavyRecoilThrowsTheGunOutOfTheHand()
    {
        // With the drop threshold at 0.35, a two-grain shot is expected to throw the gun from the
        // hand with exactly these velocities.
        Build(0, 1);
        Barrel.HeavyRecoilDropThreshold = 0.35f;
        Load(2);
        Shoot();

        Assert.False(Gun.IsHeld);
        Assert.Null(H.CurrentInteractable);
        Assert.Equal(new Vector3(0f, 1f, -8f), Gun.RootRigidbody.velocity);
        Assert.Equal(new Vector3(-5f, 0f, 0f), Gun.RootRigidbody.angularVelocity);
    }

    /// <summary>
    /// Marks each spawned debris copy with one log line holding its position.
    /// </summary>
    private class Debris : MonoBehaviour
    {
        private void Awake() { Debug.Log("[debris] at " + transform.position); }
    }
}
