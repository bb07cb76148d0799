/*
 * Aligns the bolt to the grabbing hand when it comes out of a receiver socket, in one of two ways
 * chosen by SnapToPoseOverrideOnDetach. It either moves the whole bolt so that PoseOverride lands
 * on the hand pose, or leaves the bolt in place and puts a child grab point at the hand.
 * EndInteraction switches the grab-point child off again. Each grab therefore falls back to
 * PoseOverride unless MatchHandGrip sets the grab point up anew.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// Attach to a bolt object.
/// </summary>
public class TromboncinoStandaloneBolt : FVRPhysicalObject
{
    [Header("Socket Interface")]
    [Tooltip("Dedicated collider on the bolt head/tip that interfaces with receiver sockets. If unassigned, any collider on the bolt can trigger sockets.")]
    public Collider BoltDockCollider;
    [Tooltip("Transform at the front tip/head of the bolt used for closest-socket distance checks. Falls back to transform if unassigned.")]
    public Transform BoltDockTip;
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// When false, the bolt keeps the offset it had from the hand at the moment of extraction.
    /// </summary>
    [Header("Hand Grip Alignment")]
    [Tooltip("If true, snaps the bolt directly into your hand at PoseOverride upon extraction instead of keeping the tug-distance offset.")]
    public bool SnapToPoseOverrideOnDetach = true;

    public override void Awake()
    {
        base.Awake();
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        
        // Turn off the dynamic grab point override so the vanilla FVRPhysicalObject pose logic returns control back to PoseOverride
        UseGrabPointChild = false;
    }

    /// <summary>
    /// Matches the hand grip dynamically upon extraction from a receiver socket.
    /// </summary>
    public void MatchHandGrip(FVRViveHand hand)
    {
        // A null hand returns at once, so neither the bolt nor the grip flags change.
        if (hand == null) return;

        if (SnapToPoseOverrideOnDetach)
        {
            // Turn off Grab Point override
            UseGrabPointChild = false;

            if (PoseOverride != null)
            {
                // Calculate transformation offset to place bolt in hand at PoseOverride
                var initialHandMatrix = Matrix4x4.TRS(PoseOverride.position, PoseOverride.rotation, Vector3.one);
                var currentHandMatrix = Matrix4x4.TRS(hand.Input.Pos, hand.Input.Rot, Vector3.one);
                
                // Read right to left, this takes the bolt's pose relative to PoseOverride and
                // applies it in the hand's frame. PoseOverride ends at the hand and the bolt keeps
                // its offset from it. Example: if PoseOverride sits 0.1 ahead of the bolt origin,
                // the origin ends 0.1 behind the hand along that axis.
                var finalMatrix = currentHandMatrix * initialHandMatrix.inverse * transform.localToWorldMatrix;
                // Column 3 of a TRS matrix holds its translation.
                transform.position = finalMatrix.GetColumn(3);
                transform.rotation = FVRViveHand.QuaternionFromMatrix(finalMatrix);
            }
            else
            {
                // Fallback: match hand position/rotation directly
                transform.position = hand.Input.Pos;
                transform.rotation = hand.Input.Rot;
            }

            // Clear root rigidbody velocities for stable placement
            if (RootRigidbody != null)
            {
                // This runs after the move so that motion from before the snap does not carry
                // over.
                RootRigidbody.velocity = Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
            }

            if (EnableDebugLogging) Debug.Log("[TromboncinoStandaloneBolt] Snapped bolt to hand PoseOverride on extraction.");
        }
        else
        {
            // Grab-point child logic (keeps original tug distance, child rotates)
            if (m_grabPointTransform == null)
            {
                // The grab point is created only once and reused on later extractions. Parenting
                // it to the bolt makes it move with the bolt.
                var gpGo = new GameObject("DynamicGrabPoint");
                gpGo.transform.SetParent(transform);
                m_grabPointTransform = gpGo.transform;
            }

            m_grabPointTransform.position = hand.Input.Pos;
            m_grabPointTransform.rotation = hand.Input.Rot;
            UseGrabPointChild = true;
            UseGripRotInterp = false;
            if (EnableDebugLogging) Debug.Log("[TromboncinoStandaloneBolt] Matched hand grip on extraction.");
        }
    }
}
