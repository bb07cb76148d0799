using FistVR;
using UnityEngine;

/// <summary>A closed-bolt rifle as its prefab is: bolt, charging handle and alt grip; the bolt slides
/// on z from Rear (-0.1) through the lock point (-0.02) to Forward (0).</summary>
public abstract class ClosedBoltTest : HostTest
{
    protected const float LockZ = -0.02f;
    protected const float RearZ = -0.1f;
    protected ClosedBoltWeapon Gun;
    protected ClosedBolt Bolt;
    protected ClosedBoltHandle Handle;
    protected FVRAlternateGrip Grip;

    protected GameObject BuildRifle(float boltZ = 0f)
    {
        GameObject go = Make("Rifle");
        Gun = go.AddComponent<ClosedBoltWeapon>();
        Bolt = Part<ClosedBolt>("Bolt", go.transform);
        Handle = Part<ClosedBoltHandle>("Handle", go.transform);
        Grip = Part<FVRAlternateGrip>("AltGrip", go.transform, new Vector3(0f, 0f, 0.3f));
        Bolt.Weapon = Gun;
        Bolt.Point_Bolt_Forward = Make("Forward", go.transform).transform;
        Bolt.Point_Bolt_LockPoint = Make("LockPoint", go.transform, new Vector3(0f, 0f, LockZ)).transform;
        Bolt.Point_Bolt_Rear = Make("Rear", go.transform, new Vector3(0f, 0f, RearZ)).transform;
        Gun.Bolt = Bolt;
        Gun.Handle = Handle;
        Gun.AltGrip = Grip;
        MoveBolt(boltZ);
        return go;
    }

    /// <summary>Sets the bolt where the game's bolt mechanics would have put it.</summary>
    protected void MoveBolt(float z, bool locked = false, float speed = 0f)
    {
        Bolt.transform.localPosition = new Vector3(0f, 0f, z);
        Bolt.m_boltZ_current = z;
        Bolt.m_isBoltLocked = locked;
        Bolt.m_curBoltSpeed = speed;
        Bolt.CurPos = z >= 0f ? ClosedBolt.BoltPos.Forward : z <= RearZ ? ClosedBolt.BoltPos.Rear
            : locked ? ClosedBolt.BoltPos.Locked : ClosedBolt.BoltPos.ForwardToMid;
    }
}
