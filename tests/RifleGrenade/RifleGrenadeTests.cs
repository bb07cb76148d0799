using FistVR;
using UnityEngine;
using Xunit;

public class RifleGrenadeTests : HostTest
{
    private RifleGrenadeGasValve BuildRifle(out ClosedBoltWeapon rifle, out RifleGrenadeAdapterFixed adapter)
    {
        rifle = Make("Rifle").AddComponent<ClosedBoltWeapon>();
        adapter = Part<RifleGrenadeAdapterFixed>("Adapter", rifle.transform);
        RifleGrenadeGasValve valve = Part<RifleGrenadeGasValve>("Valve", adapter.transform);
        valve.Adapter = adapter;
        Activate(rifle);
        return valve;
    }

    [Fact]
    public void ValveTapTogglesTheAdaptersCutoffAndTheRifleFollowsBothWays()
    {
        ClosedBoltWeapon rifle;
        RifleGrenadeAdapterFixed adapter;
        RifleGrenadeGasValve valve = BuildRifle(out rifle, out adapter);
        FVRViveHand hand = Hand();

        Assert.True(valve.IsInteractable());
        valve.SimpleInteraction(hand);
        Assert.True(adapter.IsGasCutOff);
        Assert.False(rifle.ReciprocatesOnShot);
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));

        valve.SimpleInteraction(hand);
        Assert.False(adapter.IsGasCutOff);
        Assert.True(rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void ValveIsInertWithoutAnAdapterThatSupportsManualCutoff()
    {
        ClosedBoltWeapon rifle;
        RifleGrenadeAdapterFixed adapter;
        RifleGrenadeGasValve valve = BuildRifle(out rifle, out adapter);
        FVRViveHand hand = Hand();

        adapter.SupportsManualGasCutoff = false;
        Assert.False(valve.IsInteractable());

        valve.Adapter = null;
        Assert.False(valve.IsInteractable());
        valve.SimpleInteraction(hand);
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
        Assert.False(adapter.IsGasCutOff);
        Assert.True(rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void NewExplosionMappingHasAnEmptyPrefabList()
    {
        GrenadeExplosionMapping mapping = new GrenadeExplosionMapping();
        Assert.NotNull(mapping.ExplosionPrefabs);
        Assert.Empty(mapping.ExplosionPrefabs);
    }
}
