/*
 * Tests the flash pan. A primed pan struck through a closed frizzen burns down, then fires every
 * barrel it feeds. Grains are taken only with the frizzen open and the gun upright, and heat or a
 * projectile ignites only an open primed pan. The frizzen refuses to close over an uncocked
 * hammer.
 */
using FistVR;
using UnityEngine;
using Xunit;
using FState = StreamlinedFlintlockPan.FState;

public class FlintlockPanTests : FlintlockTest
{
    [Fact]
    public void PrimedPanStruckThroughItsFrizzenBurnsThenFiresEveryBarrel()
    {
        Build(1, 2);
        foreach (StreamlinedFlintlockBarrel b in Pan.Barrels) Grains(b, 5);
        Grains(Pan, 3);
        Shoot();
        // With the frizzen open the hammer strikes no spark.
        Assert.Equal(0, Snd("FlashpanIgnite") + Snd("Spark"));
        Frizzen.SimpleInteraction(Hand("Off"));
        Assert.Equal(FState.Down, Pan.FrizenState);

        Shoot(4);
        Assert.Equal(1, Snd("FlashpanIgnite"));
        Assert.Equal(1, Snd("Spark"));
        // Four frames into the pull, the pan is mid-burn from its three grains and the barrels are
        // untouched; after 20 more it is spent and both barrels have fired.
        Assert.InRange(Pan.GetPanContents(), 1f, 2.9f);
        Assert.All(Pan.Barrels, b => Assert.Equal(5, b.GetPowderAmount()));
        Frames(20);
        Assert.Equal(0f, Pan.GetPanContents());
        Assert.All(Pan.Barrels, b => Assert.Equal(0, b.GetPowderAmount()));
        Assert.Equal(2, Count("gunshot tail 13"));
    }

    [Fact]
    public void PanTakesOneGrainPerBodyOnlyOpenAndUprightAndSpillsWhenTilted()
    {
        Build();
        Pan.MaxPanGrains = 2;
        Pan.AllowPanSpill = true;
        // A grain is refused with the frizzen closed, and again with it open but the gun rolled
        // 100°.
        Pan.SetFrizenDown();
        Grains(Pan, 1);
        Pan.SetFrizenUp();
        Gun.transform.localEulerAngles = new Vector3(0f, 0f, 100f);
        Grains(Pan, 1);
        Assert.Equal(0f, Pan.GetPanContents());

        Gun.transform.localEulerAngles = Vector3.zero;
        Collider grain = Prop("flintlock_powdergrain");
        Touch(Pan, grain);
        // A child collider of an accepted grain shares that grain's rigidbody and is not counted
        // again.
        Touch(Pan, Make("Crumb", grain.transform).AddComponent<Collider>());
        Assert.Equal(1f, Pan.GetPanContents());
        Grains(Pan, 1);
        Collider extra = Prop("flintlock_powdergrain");
        Touch(Pan, extra);
        Frames();
        Assert.Equal(2f, Pan.GetPanContents());
        // Past MaxPanGrains the extra grain is left in place, while the accepted grain object is
        // destroyed.
        Assert.True(extra != null && grain == null);

        Gun.transform.localEulerAngles = new Vector3(0f, 0f, 130f);
        // Rolled 130°, one grain spills at once and the other only between five and nine frames
        // later.
        Frames();
        Assert.Equal(1f, Pan.GetPanContents());
        Frames(4);
        Assert.Equal(1f, Pan.GetPanContents());
        Frames(5);
        Assert.Equal(0f, Pan.GetPanContents());
    }

    [Fact]
    public void HeatOrAShotIgnitesOnlyAnOpenPrimedPan()
    {
        Build();
        Grains(Pan, 2);
        Pan.SetFrizenDown();
        Pan.Damage(new Damage { Dam_Thermal = 1f });
        Pan.SetFrizenUp();
        // Melee damage does not ignite, and heat ignites only once the frizzen is open.
        Pan.Damage(new Damage { Class = Damage.DamageClass.Melee });
        Assert.Equal(0, Snd("FlashpanIgnite"));
        Pan.Damage(new Damage { Dam_Thermal = 1f });
        Assert.Equal(1, Snd("FlashpanIgnite"));

        Frames(20);
        Assert.Equal(0f, Pan.GetPanContents());
        Grains(Pan, 2);
        Pan.Damage(new Damage { Class = Damage.DamageClass.Projectile });
        Assert.Equal(2, Snd("FlashpanIgnite"));
    }

    [Fact]
    public void FrizzenTapTogglesButWillNotCloseOverAnUncockedHammer()
    {
        Build();
        Pan.AllowClosingUncocked = false;
        FVRViveHand off = Hand("Off");
        Frizzen.SimpleInteraction(off);
        Assert.Equal(FState.Up, Pan.FrizenState);
        Assert.Equal(1, Snd("FrizenBlocked"));

        Cock();
        Frizzen.SimpleInteraction(off);
        Assert.Equal(FState.Down, Pan.FrizenState);
        Assert.Equal(0f, Pan.Frizen.localEulerAngles.x, 3);
        Frizzen.SimpleInteraction(off);
        Assert.Equal(FState.Up, Pan.FrizenState);
        Assert.Equal(45f, Pan.Frizen.localEulerAngles.x, 3);
        Assert.Equal(1, Snd("FrizenDown"));
        Assert.Equal(1, Snd("FrizenUp"));
        Assert.Equal(3, Buzz("Off"));
    }
}
