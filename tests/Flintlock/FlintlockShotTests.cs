using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class FlintlockShotTests : HostTest
{
    [Fact]
    public void PrimedLoadedCockedFlintlockFiresItsBallOnTriggerPull()
    {
        GameObject gun = Make("Flintlock");
        StreamlinedFlintlockWeapon weapon = gun.AddComponent<StreamlinedFlintlockWeapon>();
        Transform muzzle = Make("Muzzle", gun.transform, new Vector3(0f, 0f, 1f)).transform;
        StreamlinedFlintlockPan pan = Part<StreamlinedFlintlockPan>("Pan", gun.transform);
        StreamlinedFlintlockBarrel barrel = Part<StreamlinedFlintlockBarrel>("Barrel", gun.transform);
        GameObject ball = Make("Ball");
        ball.AddComponent<BallisticProjectile>();
        weapon.MuzzlePos = muzzle;
        weapon.FlashPans = new List<StreamlinedFlintlockPan> { pan };
        pan.Barrels = new List<StreamlinedFlintlockBarrel> { barrel };
        barrel.DefaultProjectilePrefab = ball;
        Activate(weapon);
        FVRViveHand hand = Hand();
        Grab(hand, weapon);
        Frames();

        for (int i = 0; i < 10; i++) barrel.SendMessage("OnTriggerEnter", Prop("flintlock_powdergrain"));
        barrel.SendMessage("OnTriggerEnter", Prop("flintlock_shot"));
        pan.SendMessage("OnTriggerEnter", Prop("flintlock_powdergrain"));
        pan.SetFrizenDown();
        hand.Input.AXButtonDown = true;
        Frames();
        hand.Input.TriggerFloat = 1f;
        Frames(20);

        Assert.Equal(StreamlinedFlintlockWeapon.HState.Uncocked, weapon.HammerState);
        Assert.Equal(0, barrel.GetLoadedProjectiles());
        Assert.Equal(0, barrel.GetPowderAmount());
        Assert.Equal(1, Count("[projectile] Ball(Clone) fired at 150 m/s"));
    }

    private Collider Prop(string tag)
    {
        GameObject go = Make(tag);
        go.tag = tag;
        go.AddComponent<Rigidbody>();
        return go.AddComponent<Collider>();
    }
}
