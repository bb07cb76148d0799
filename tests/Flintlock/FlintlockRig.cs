// Shared rig for the flintlock tests: a gun built as its prefab would be and held in a hand, the
// props sent into its triggers, and readers for the log lines a shot writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FistVR;
using UnityEngine;

public abstract class FlintlockTest : HostTest
{
    protected StreamlinedFlintlockWeapon Gun;
    protected FVRViveHand H;
    protected StreamlinedFlintlockFrizzen Frizzen;

    protected StreamlinedFlintlockPan Pan { get { return Gun.FlashPans[0]; } }

    protected StreamlinedFlintlockBarrel Barrel { get { return Gun.FlashPans.Count > 0 ? Pan.Barrels[0] : Gun.DirectBarrels[0]; } }

    /// <summary>
    /// A flintlock held in the hand "Hand": the first of its pans (with its frizzen) feeds the
    /// barrels, or with no pans they are its direct barrels. Every sound slot is named after its
    /// field; prefab wires more before activation.
    /// </summary>
    protected void Build(int pans = 1, int barrels = 1, Action<StreamlinedFlintlockWeapon> prefab = null)
    {
        GameObject go = Make("Flintlock");
        go.AddComponent<Rigidbody>();
        Gun = go.AddComponent<StreamlinedFlintlockWeapon>();
        Gun.MuzzlePos = Make("Muzzle", go.transform, new Vector3(0f, 0f, 1f)).transform;
        Gun.Hammer = Make("Hammer", go.transform).transform;
        GameObject ball = Make("Ball");
        ball.AddComponent<BallisticProjectile>();
        List<StreamlinedFlintlockBarrel> list = new List<StreamlinedFlintlockBarrel>();
        for (int i = 0; i < barrels; i++)
        {
            StreamlinedFlintlockBarrel b = Part<StreamlinedFlintlockBarrel>("Barrel" + i, go.transform);
            b.DefaultProjectilePrefab = ball;
            list.Add(Sounds(b));
        }
        if (pans == 0) Gun.DirectBarrels = list;
        for (int i = 0; i < pans; i++)
        {
            StreamlinedFlintlockPan p = Part<StreamlinedFlintlockPan>("Pan" + i, go.transform);
            p.Frizen = Make("FrizenMesh", p.transform).transform;
            if (i == 0)
            {
                p.Barrels = list;
                Frizzen = p.Frizen.gameObject.AddComponent<StreamlinedFlintlockFrizzen>();
                Frizzen.Pan = p;
            }
            Gun.FlashPans.Add(Sounds(p));
        }
        Sounds(Gun);
        if (prefab != null) prefab(Gun);
        Activate(Gun);
        H = Hand();
        Grab(H, Gun);
    }

    private static T Sounds<T>(T c)
    {
        foreach (FieldInfo f in typeof(T).GetFields())
        {
            if (f.FieldType == typeof(AudioEvent)) f.SetValue(c, Sound(f.Name.Replace("AudEvent_", "")));
        }
        return c;
    }

    /// <summary>Trigger up, then a full-cock press (AX).</summary>
    protected void Cock()
    {
        H.Input.TriggerFloat = 0f;
        Frames();
        H.Input.AXButtonDown = true;
        Frames();
    }

    /// <summary>Cocks, then holds the trigger pulled for the given frames.</summary>
    protected void Shoot(int frames = 10)
    {
        Cock();
        H.Input.TriggerFloat = 1f;
        Frames(frames);
    }

    protected Collider Prop(string tag)
    {
        GameObject go = Make(tag);
        go.tag = tag;
        go.AddComponent<Rigidbody>();
        return go.AddComponent<Collider>();
    }

    protected T Prop<T>() where T : Component
    {
        return Prop(typeof(T).Name).gameObject.AddComponent<T>();
    }

    protected static void Touch(Component part, Component prop)
    {
        part.SendMessage("OnTriggerEnter", prop.GetComponent<Collider>());
    }

    protected void Grains(Component part, int count)
    {
        for (int i = 0; i < count; i++) Touch(part, Prop("flintlock_powdergrain"));
    }

    /// <summary>Powder grains and one ball down the first barrel's muzzle.</summary>
    protected void Load(int grains)
    {
        Grains(Barrel, grains);
        Touch(Barrel, Prop("flintlock_shot"));
    }

    protected int Snd(string name) { return Count("[sound] handling " + name + " at"); }

    protected int Buzz(string hand = "Hand") { return Count("[haptics] " + hand + " buzz BeginInteraction"); }

    /// <summary>The number after each occurrence of the text in the log.</summary>
    protected float[] Read(string before)
    {
        return Regex.Matches(Log, Regex.Escape(before) + @"(-?[\d.]+(E-?\d+)?)").Cast<Match>()
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
    }
}
