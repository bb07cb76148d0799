// The start: does the host's part and no more. It builds a flintlock from the project's own
// components as its prefab would (inactive, fields wired, then activated), puts it in a hand,
// loads powder and a ball through the muzzle, primes the pan, cocks, pulls the trigger and runs
// frames on the engine stand-in. The stand-in's log lines show the hammer, the pan and the shot.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        GameObject gun = new GameObject("Flintlock");
        // The object stays inactive while its components are added and wired, so Unity holds back
        // their Awake until SetActive(true) below, by which time every field they read is set.
        gun.SetActive(false);
        StreamlinedFlintlockWeapon weapon = gun.AddComponent<StreamlinedFlintlockWeapon>();
        Transform muzzle = Child("Muzzle", gun.transform, new Vector3(0f, 0f, 1f));
        Transform hammer = Child("Hammer", gun.transform, new Vector3(0f, 0.05f, 0.1f));
        StreamlinedFlintlockPan pan = Child("Pan", gun.transform, new Vector3(0.02f, 0.03f, 0.12f)).gameObject.AddComponent<StreamlinedFlintlockPan>();
        // The frizzen component sits on its own mesh child under the pan, and the pan gets that
        // same transform as Frizen, so the pan and the frizzen point at one object.
        Transform frizzenMesh = Child("FrizzenMesh", pan.transform, Vector3.zero);
        StreamlinedFlintlockFrizzen frizzen = frizzenMesh.gameObject.AddComponent<StreamlinedFlintlockFrizzen>();
        StreamlinedFlintlockBarrel barrel = Child("Barrel", gun.transform, new Vector3(0f, 0f, 0.5f)).gameObject.AddComponent<StreamlinedFlintlockBarrel>();

        GameObject ball = new GameObject("MusketBall");
        // The ball is a plain scene object that the barrel uses as its projectile prefab; it is
        // never activated or placed here.
        ball.AddComponent<BallisticProjectile>();

        weapon.MuzzlePos = muzzle;
        weapon.Hammer = hammer;
        weapon.FlashPans = new List<StreamlinedFlintlockPan> { pan };
        weapon.AudEvent_HammerCock = Sound("HammerCock");
        weapon.AudEvent_HammerHit_Clean = Sound("HammerHit");
        weapon.AudEvent_Spark = Sound("Spark");
        weapon.Sparks = Child("Sparks", hammer, Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        pan.Frizen = frizzenMesh;
        pan.Flash_Fire = Child("PanFire", pan.transform, Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        pan.Barrels = new List<StreamlinedFlintlockBarrel> { barrel };
        pan.AudEvent_FrizenDown = Sound("FrizzenClose");
        pan.AudEvent_FlashpanIgnite = Sound("PanIgnite");
        pan.AudEvent_PowderLandOnFlashpan = Sound("PowderOnPan");
        frizzen.Pan = pan;
        barrel.Muzzle = muzzle;
        barrel.DefaultProjectilePrefab = ball;
        barrel.AudEvent_InsertPowder = Sound("PowderPoured");
        barrel.AudEvent_InsertShot = Sound("BallRammed");
        // Activation runs the components' Awake with every reference assigned above already in
        // place.
        gun.SetActive(true);

        GameObject handObject = new GameObject("RightHand");
        FVRViveHand hand = handObject.AddComponent<FVRViveHand>();
        // ForceSetInteractable makes the hand's Update call the weapon's UpdateInteraction each
        // frame, and BeginInteraction marks it held by this hand and clears the base class's
        // trigger-up flag, which the first frame sets again because TriggerFloat starts at 0,
        // below 0.15.
        hand.ForceSetInteractable(weapon);
        weapon.BeginInteraction(hand);
        Time.StandInRunFrame(1f / 90f);

        Console.WriteLine("-- loading 20 grains and a ball through the muzzle");
        // Each grain is a separate prop touching the barrel, so 20 calls give 20 grains; the
        // grains and the ball differ only by their tag.
        for (int i = 0; i < 20; i++) Touch(barrel, Prop("Grain", "flintlock_powdergrain"));
        Touch(barrel, Prop("Ball", "flintlock_shot"));
        Console.WriteLine("-- priming the pan and closing the frizzen");
        Touch(pan, Prop("Grain", "flintlock_powdergrain"));
        Touch(pan, Prop("Grain", "flintlock_powdergrain"));
        frizzen.SimpleInteraction(hand);
        Time.StandInRunFrame(1f / 90f);
        Console.WriteLine("barrel: " + barrel.GetPowderAmount() + " grains, " + barrel.GetLoadedProjectiles() + " ball; pan: " + pan.GetPanContents() + " grains");

        Console.WriteLine("-- cocking");
        // AXButtonDown is an edge that the hand's LateUpdate clears, so it is seen in exactly one
        // frame, the one run next.
        hand.Input.AXButtonDown = true;
        Time.StandInRunFrame(1f / 90f);
        Console.WriteLine("hammer: " + weapon.HammerState);

        Console.WriteLine("-- pulling the trigger");
        // Both trigger fields are set, and unlike the button edge they stay set through all 30
        // frames that follow.
        hand.Input.TriggerFloat = 1f;
        hand.Input.TriggerPressed = true;
        // 30 frames of 1/90 s give about a third of a second of game time for the hammer, the pan
        // and the shot to show up in the log.
        for (int i = 0; i < 30; i++) Time.StandInRunFrame(1f / 90f);
        Console.WriteLine("hammer: " + weapon.HammerState + "; pan: " + pan.GetPanContents() + " grains; barrel: " + barrel.GetPowderAmount() + " grains, " + barrel.GetLoadedProjectiles() + " ball");
    }

    private static Transform Child(string name, Transform parent, Vector3 localPos)
    {
        // worldPositionStays false keeps the new object's local transform, so the local position
        // set next is measured from the parent.
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        return t;
    }

    private static AudioEvent Sound(string name)
    {
        AudioEvent ev = new AudioEvent();
        // AudioEvent.ToString prints the first clip's name, so the log lines name each sound by
        // this string.
        ev.Clips.Add(new AudioClip { name = name });
        return ev;
    }

    // A loose prop as the game spawns it: a tagged body with a collider.
    private static Collider Prop(string name, string tag)
    {
        GameObject go = new GameObject(name);
        go.tag = tag;
        go.AddComponent<Rigidbody>();
        // The collider is returned because OnTriggerEnter receives the other body's Collider.
        return go.AddComponent<Collider>();
    }

    // Trigger contacts are not simulated: the run sends them.
    private static void Touch(Component target, Collider other)
    {
        // SendMessage calls OnTriggerEnter on every component of the target's object that defines
        // it, not only on target itself.
        target.gameObject.SendMessage("OnTriggerEnter", other);
    }
}
