/*
 * Works out the chain's straight-arc-straight track around the wheel for KretzRifleController.
 * The track is computed in a flat 2D frame with the wheel centre at the origin: 2D x is the
 * wheel's local Z and 2D y its local Y, the same mapping EvaluateTrackWorld uses to go back to
 * world space. The chain runs straight from the bolt-side point to a tangent point on the wheel,
 * wraps the wheel along an arc in the sense InvertWheelWrap picks, and leaves it at a second
 * tangent point to run straight to the stock exit. It is kept in its own file because chain
 * building, posing and the gizmo all call it and need the same answer.
 */
using UnityEngine;

public partial class KretzRifleController : MonoBehaviour
{
    /// <summary>
    /// Returns false when a point of the track is missing; callers then leave the chain alone.
    /// angA and deltaAng are in radians, as EvaluateTrackWorld feeds them straight to Cos and Sin.
    /// deltaAng is positive for a counter-clockwise wrap in the 2D frame and negative for a
    /// clockwise one, and len2 is r times its magnitude.
    /// </summary>
    private bool ComputeTrackGeometry(out Vector2 a, out Vector2 b, out Vector2 tA, out Vector2 tB, out float r, out float angA, out float deltaAng, out float len1, out float len2, out float len3, out float totalLen)
    {
        a = Vector2.zero;
        b = Vector2.zero;
        tA = Vector2.zero;
        tB = Vector2.zero;
        r = 0f;
        angA = 0f;
        deltaAng = 0f;
        len1 = 0f;
        len2 = 0f;
        len3 = 0f;
        totalLen = 0f;

        // The wheel centre is checked too because callers transform through it as soon as this
        // returns true.
        if (Point_WheelCenter == null || Point_BoltSide == null || Point_StockExit == null)
        {
            return false;
        }

        Vector3 localA = Point_WheelCenter.InverseTransformPoint(Point_BoltSide.position);
        Vector3 localB = Point_WheelCenter.InverseTransformPoint(Point_StockExit.position);
        a = new Vector2(localA.z, localA.y);
        b = new Vector2(localB.z, localB.y);

        // A zero or negative radius would put every tangent point on the centre and make the
        // wheel spin divide by zero, so 0.1 mm is the floor.
        r = Mathf.Max(0.0001f, WheelRadius);

        // UpdateChainVisualAtLerp spins the wheel counter-clockwise in this frame for forward
        // chain travel when InvertWheelWrap is off, and clockwise when it is on. The arc must
        // turn the same way or the links would slide against the wheel. With both points in
        // front of the wheel, the default sense wraps the chain round the back, away from them.
        bool wrapCCW = !InvertWheelWrap;

        // The chain enters the wheel from a and leaves it toward b. ComputeCircleTangent clamps
        // the distance, so a point on or inside the wheel still gives a real tangent point.
        tA = ComputeCircleTangent(a, r, true, wrapCCW);
        tB = ComputeCircleTangent(b, r, false, wrapCCW);

        angA = Mathf.Atan2(tA.y, tA.x);
        float angB = Mathf.Atan2(tB.y, tB.x);

        // The raw difference is brought into one turn in the wrap sense. Example: tA at +90°
        // and tB at -90° give -180°, which becomes +180° counter-clockwise round the back.
        float twoPi = Mathf.PI * 2f;
        deltaAng = Mathf.Repeat(angB - angA, twoPi);
        if (!wrapCCW && deltaAng > 0f)
        {
            deltaAng -= twoPi;
        }

        len1 = Vector2.Distance(a, tA);
        len2 = r * Mathf.Abs(deltaAng);
        len3 = Vector2.Distance(tB, b);
        // tA always lies on the wheel and ComputeCircleTangent never returns a itself, so len1
        // keeps this above zero and the callers' Repeat and divisions stay finite.
        totalLen = len1 + len2 + len3;

        return true;
    }
}
