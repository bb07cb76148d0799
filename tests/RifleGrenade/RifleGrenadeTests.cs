/*
 * Exercises a gas valve on a closed-bolt rifle that toggles a fixed rifle-grenade adapter's gas
 * cutoff, and checks that the rifle's ReciprocatesOnShot follows the cutoff. The constructor
 * builds one rifle with its valve and adapter, activates it, then creates a hand. Tests that need
 * wake-time or controller behaviour build a second rifle, so they can change state before
 * Activate. Assertions read the host log through Count, so a haptics count of 1 shows that the
 * interaction logged once.
 */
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
        m_valve = Valve(m_rifle);
        // The adapter is read back from the valve after Valve wires it, so m_adapter and
        // m_valve.Adapter are one object until a test reassigns the valve's Adapter.
        m_adapter = m_valve.Adapter;
        Activate(m_rifle);
        m_hand = Hand();
    }

    /// <summary>
    /// Makes the valve and the adapter children of the rifle and links the adapter only through the
    /// valve's Adapter field; every caller runs this before Activate.
    /// </summary>
    private RifleGrenadeGasValve Valve(ClosedBoltWeapon rifle)
    {
        RifleGrenadeGasValve valve = Part<RifleGrenadeGasValve>("Valve", rifle.transform);
        valve.Adapter = Part<RifleGrenadeAdapterFixed>("Adapter", rifle.transform);
        return valve;
    }

    [Fact]
    public void ValveTapTogglesTheAdaptersCutoffAndTheRifleFollowsBothWays()
    {
        Assert.True(m_valve.IsInteractable());
        // The first tap cuts the gas and stops reciprocation; the second tap below restores both.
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
        // Turning off manual cutoff alone makes the valve non-interactable; nulling Adapter
        // afterwards covers the missing-adapter case as well.
        m_adapter.SupportsManualGasCutoff = false;
        Assert.False(m_valve.IsInteractable());

        m_valve.Adapter = null;
        Assert.False(m_valve.IsInteractable());
        m_valve.SimpleInteraction(m_hand);
        // The tap still logs one buzz, but the adapter's cutoff and the rifle's reciprocation stay
        // unchanged.
        Assert.Equal(1, Count("[haptics] Hand buzz BeginInteraction"));
        Assert.False(m_adapter.IsGasCutOff);
        Assert.True(m_rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void ACutOffSetOnThePrefabTakesEffectOnTheRifleOnceItHasWoken()
    {
        ClosedBoltWeapon rifle = Make("Rifle2").AddComponent<ClosedBoltWeapon>();
        RifleGrenadeGasValve valve = Valve(rifle);
        // The cutoff is set before Activate, so it has to be applied when the rifle wakes rather
        // than by a tap; Frames lets that happen.
        valve.Adapter.IsGasCutOff = true;
        Activate(rifle);
        Frames();
        Assert.False(rifle.ReciprocatesOnShot);

        valve.SimpleInteraction(m_hand);
        Assert.False(valve.Adapter.IsGasCutOff);
        Assert.True(rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void OpeningTheGasGivesASelfCyclingRifleBackItsOwnSetting()
    {
        ClosedBoltWeapon rifle = Make("Rifle2").AddComponent<ClosedBoltWeapon>();
        rifle.Bolt = Part<ClosedBolt>("Bolt", rifle.transform);
        RifleGrenadeGasValve valve = Valve(rifle);
        // With this controller added, reopening the gas should restore the controller's own
        // non-reciprocating setting instead of forcing ReciprocatesOnShot to true.
        rifle.gameObject.AddComponent<KretzRifleController>();
        Activate(rifle);
        Frames();

        // Two taps first cut the gas, then reopen it.
        valve.SimpleInteraction(m_hand);
        valve.SimpleInteraction(m_hand);
        Assert.False(valve.Adapter.IsGasCutOff);
        Assert.False(rifle.ReciprocatesOnShot);
    }

    [Fact]
    public void NewExplosionMappingHasAnEmptyPrefabList()
    {
        GrenadeExplosionMapping mapping = new GrenadeExplosionMapping();
        Assert.NotNull(mapping.ExplosionPrefabs);
        Assert.Empty(mapping.ExplosionPrefabs);
    }
}
