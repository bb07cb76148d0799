// Builds the self-loading rifle as its prefab would: a ClosedBoltWeapon with its bolt and a live
// round chambered, the KretzRifleController with muzzle cup, peg, sounds and the chain over a wheel
// (centre on the rifle's origin, wheel radius 0.018, bolt side and stock exit 0.05 in front).
using FistVR;
using UnityEngine;
using Xunit;

public abstract class KretzTest : HostTest
{
    protected const float R = 0.018f;
    protected static readonly float TrackLength = 0.1f + Mathf.PI * R;
    protected KretzRifleController K;
    protected ClosedBoltWeapon Weapon;
    protected ClosedBolt Bolt;
    protected FVRFireArmChamber Chamber;

    protected KretzRifleController Rifle()
    {
        GameObject gun = Make("Rifle", null, new Vector3(0.5f, 1f, 0f));
        gun.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
        Weapon = gun.AddComponent<ClosedBoltWeapon>();
        Bolt = Part<ClosedBolt>("Bolt", gun.transform);
        Bolt.Weapon = Weapon;
        Bolt.Speed_Forward = 3.5f;
        Bolt.Point_Bolt_Forward = Make("BoltFore", gun.transform).transform;
        Bolt.Point_Bolt_Rear = Make("BoltRear", gun.transform, new Vector3(0f, 0f, -0.1f)).transform;
        Weapon.Bolt = Bolt;
        Chamber = Part<FVRFireArmChamber>("Chamber", gun.transform);
        Chamber.Firearm = Weapon;
        Chamber.SetRound(Make("Round").AddComponent<FVRFireArmRound>());
        Weapon.Chamber = Chamber;

        K = gun.AddComponent<KretzRifleController>();
        K.MuzzleCup = Make("Cup", gun.transform).transform;
        K.HoldOpenPeg = Make("Peg", gun.transform).transform;
        K.PegEngagedLocalPos = new Vector3(0f, 0.01f, 0f);
        K.PegEngagedLocalEuler = new Vector3(0f, 0f, 45f);
        K.BoltSlamRearProfile = new FVRFireArmRecoilProfile { name = "RearKick" };
        K.BoltSlamForwardProfile = new FVRFireArmRecoilProfile { name = "ForeKick" };
        K.ClockSpringWindSound = Sound("Wind");
        K.TrialsStudBlockSound = Sound("Stud");
        K.BoltSlamRearSound = Sound("SlamRear");
        K.BoltSlamForwardSound = Sound("SlamFore");
        K.PegEngageSound = Sound("PegIn");
        K.PegReleaseTwangSound = Sound("Twang");
        K.ChainBackwardSound = Sound("ChainBack");
        K.ChainForwardSound = Sound("ChainFore");

        Transform centre = Make("WheelCentre", gun.transform).transform;
        K.Point_WheelCenter = centre;
        K.Point_BoltSide = Make("BoltSide", centre, new Vector3(0f, R, 0.05f)).transform;
        K.Point_StockExit = Make("StockExit", centre, new Vector3(0f, -R, 0.05f)).transform;
        K.WheelTransform = Make("Wheel", centre).transform;
        K.ChainContainer = Make("Chain", gun.transform).transform;
        K.LinkPrefab = Make("Link");
        return K;
    }

    protected int Impulses { get { return Count("[bolt] Bolt firing impulse"); } }

    /// <summary>Sets how far the bolt is open (0 closed, 1 at the rear) by its travel.</summary>
    protected void Open(float lerp) { Bolt.m_boltZ_current = -0.1f * lerp; }

    protected Transform Link(int i) { return K.ChainContainer.GetChild(i); }

    /// <summary>Asserts a transform's (y, z) in the rifle's frame, which is the wheel's.</summary>
    protected void AssertAt(Transform t, float y, float z)
    {
        Vector3 p = Weapon.transform.InverseTransformPoint(t.position);
        Assert.Equal(0f, p.x, 1e-5);
        Assert.Equal(y, p.y, 1e-5);
        Assert.Equal(z, p.z, 1e-5);
    }

    protected static void AssertRot(Vector3 euler, Transform t)
    {
        Assert.True(Quaternion.Angle(Quaternion.Euler(euler), t.localRotation) < 0.01f, t.name + " " + t.localEulerAngles);
    }
}
