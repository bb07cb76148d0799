using UnityEngine;
using Xunit;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;
using Behavior = SemiCloseFullOpenWeapon.SelectorBehaviorWhileCocked;

public class SemiCloseFullOpenSelectorTests : SemiCloseFullOpenRig
{
    // From Single on a cocked sear to Single on the other sear, then two pulls. Each step reads
    // "bolt position:shots:hammer hits": the closed sear fires by the hammer and leaves the bolt
    // forward, the open sear fires as the bolt closes and catches it back at Locked.
    [Theory]
    [InlineData(Behavior.DeferCloseThenFire, Sear.OpenBolt, 1, "Locked:0:0 Forward:0:0 Forward:1:1")]
    [InlineData(Behavior.DeferUntilShotFired, Sear.OpenBolt, 1, "Locked:0:0 Forward:1:0 Forward:2:1")]
    [InlineData(Behavior.ImmediateDropToClosed, Sear.OpenBolt, 1, "Forward:0:0 Forward:1:1 Forward:2:2")]
    [InlineData(Behavior.BlockUntilUncocked, Sear.OpenBolt, 0, "Locked:0:0 Locked:1:0 Locked:2:0")]
    [InlineData(Behavior.DeferUntilShotFired, Sear.ClosedBolt, 1, "Forward:0:0 Locked:1:1 Locked:2:1")]
    public void ACockedSwitchOfSearIsSettledAsTheBehaviorSays(Behavior behavior, Sear from, int index, string trace)
    {
        Sear to = from == Sear.OpenBolt ? Sear.ClosedBolt : Sear.OpenBolt;
        Build(3, () => W.SelectorBehavior = behavior, M_(Mode.Single, from), M_(Mode.Single, to));

        Touchpad(Vector2.left, 30);
        Assert.Equal(index, W.FireSelectorModeIndex);
        Assert.Equal(index, Count("[sound] FireSelector"));
        string steps = Step();
        Pull();
        steps += " " + Step();
        Pull();
        steps += " " + Step();

        Assert.Equal(trace, steps);
    }

    private string Step() { return B.CurPos + ":" + Shots + ":" + Count("[sound] HammerHit"); }
}
