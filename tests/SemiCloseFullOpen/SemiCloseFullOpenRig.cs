using System;
using FistVR;
using UnityEngine;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;

/// <summary>
/// Builds the selectable closed/open-bolt rifle as its prefab would: bolt (and handle) travelling
/// along Z between forward 0, lock -0.05 and rear -0.08, a chamber, a magazine and a hand on the gun.
/// </summary>
public abstract class SemiCloseFullOpenRig : HostTest
{
    protected SemiCloseFullOpenWeapon W;
    protected SemiCloseFullOpenBolt B;
    protected FVRFireArmChamber C;
    protected FVRFireArmMagazine M;
    protected FVRViveHand H;
    protected Transform Fore, Lock, Rear;

    protected static SemiCloseFullOpenWeapon.FireSelectorMode M_(Mode type, Sear sear, int burst = 2)
    {
        return new SemiCloseFullOpenWeapon.FireSelectorMode { ModeType = type, BoltMode = sear, BurstAmount = burst };
    }

    /// <summary>
    /// A bolt on an open sear starts at the lock point with an empty chamber; a closed bolt starts
    /// forward, and when ready with a round chambered and the hammer cocked. A null magazine leaves
    /// the well empty.
    /// </summary>
    protected void Build(int? magRounds, Action wire, params SemiCloseFullOpenWeapon.FireSelectorMode[] modes)
    {
        Build(magRounds, true, wire, modes);
    }

    protected void Build(int? magRounds, bool ready, Action wire, params SemiCloseFullOpenWeapon.FireSelectorMode[] modes)
    {
        GameObject gun = Make("Rifle");
        W = gun.AddComponent<SemiCloseFullOpenWeapon>();
        Fore = Make("Fore", gun.transform).transform;
        Lock = Make("Lock", gun.transform, new Vector3(0f, 0f, -0.05f)).transform;
        Rear = Make("Rear", gun.transform, new Vector3(0f, 0f, -0.08f)).transform;
        bool open = modes[0].BoltMode == Sear.OpenBolt;
        B = Part<SemiCloseFullOpenBolt>("Bolt", gun.transform, open ? Lock.localPosition : Vector3.zero);
        B.Weapon = W;
        B.Point_Bolt_Forward = Fore;
        B.Point_Bolt_LockPoint = Lock;
        B.Point_Bolt_Rear = Rear;
        B.Speed_Forward = 3f;
        B.Speed_Rearward = -3f;
        B.Speed_Held = 2f;
        C = Part<FVRFireArmChamber>("Chamber", gun.transform);
        C.RoundType = FireArmRoundType.a762x54mmR;
        W.Bolt = B;
        W.Chamber = C;
        W.RoundPos_Ejection = Make("Ejection", gun.transform).transform;
        W.FireSelector_Modes = modes;
        if (wire != null) wire();
        Activate(W);
        if (magRounds.HasValue)
        {
            M = Make("Mag").AddComponent<FVRFireArmMagazine>();
            M.RoundType = FireArmRoundType.a762x54mmR;
            M.m_numRounds = magRounds.Value;
            W.LoadMag(M);
        }
        if (!open && ready)
        {
            C.Autochamber(FireArmRoundClass.FMJ);
            W.CockHammer();
        }
        H = Hand();
        Grab(H, W);
        Frames(5);
    }

    protected int Shots { get { return Count("[shot]"); } }

    /// <summary>Pulls the trigger fully for the given frames, then lets it go for as many.</summary>
    protected void Pull(int frames = 60, bool release = true)
    {
        H.Input.TriggerFloat = 1f;
        Frames(frames);
        if (!release) return;
        H.Input.TriggerFloat = 0f;
        Frames(frames);
    }

    /// <summary>A touchpad press (with its one-frame Down edge) in a direction, then let go.</summary>
    protected void Touchpad(Vector2 dir, int frames = 1)
    {
        H.IsInStreamlinedMode = false;
        H.Input.TouchpadAxes = dir;
        H.Input.TouchpadDown = true;
        H.Input.TouchpadPressed = true;
        Frames(frames);
        H.Input.TouchpadPressed = false;
        H.Input.TouchpadAxes = Vector2.zero;
        Frames();
    }
}
