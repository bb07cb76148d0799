using FistVR;
using UnityEngine;
using Xunit;

public class RifleGrenadeTests : HostTest
{
    private readonly ClosedBoltWeapon m_rifle;
    private readonly RifleGrenadeAdapterFixed m_adapter;
    private readonly RifleGrenadeGasValve m_valve;
    private readonly FVRViveHand m_hand;

    public RifleGrenadeTests()
    {
        m_rifle = Make("Rifle").AddComponent<ClosedBoltWeapon>();
        m_adapter = Part<RifleGrenadeAdapterFixed>("Adapter", m_rifle.transform);
        m_valve = Part<RifleGrenadeGasValve>("Valve", m_adapter.transform);
        m_valve.Adapter = m_adapter;
        Activate(m_rifle);
        m_hand = Hand();
    }

    [Fact]
    public void ValveTapTogglesTheAdaptersCutoffAndTheRifleFollowsBothWays()
    {
        Assert.True(m_valve.IsInteractable());
        m_valve.SimpleInteraction(m_hand);
        Assert.True(m_adapter.IsGasCutOff);
        Assert.False(m_rifle.ReciprocatesOnShot);
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));

        m_valve.SimpleInteraction(m_hand);
        Assert.False(m_adapter.IsGasCutOff);
        Assert.True(m_rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void ValveIsInertWithoutAnAdapterThatSupportsManualCutoff()
    {
        m_adapter.SupportsManualGasCutoff = false;
        Assert.False(m_valve.IsInteractable());

        m_valve.Adapter = null;
        Assert.False(m_valve.IsInteractable());
        m_valve.SimpleInteraction(m_hand);
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
        Assert.False(m_adapter.IsGasCutOff);
        Assert.True(m_rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void NewExplosionMappingHasAnEmptyPrefabList()
    {
        GrenadeExplosionMapping mapping = new GrenadeExplosionMapping();
        Assert.NotNull(mapping.ExplosionPrefabs);
        Assert.Empty(mapping.ExplosionPrefabs);
    }
}
