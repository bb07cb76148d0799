/*
 * Drives a grabbable charging handle along one local Z axis between forward, lock-notch and rear
 * markers, with an optional rotating catch that can hold it in the notch. Awake caches the marker
 * Z values, and UpdateHandle runs each frame. UpdateHandle works out the catch angle, picks travel
 * limits from it, then moves the handle toward the hand or springs it forward. When the handle
 * reciprocates, is not held and is not caught, UpdateHandle leaves it alone, and the bolt
 * positions it through SyncReciprocatingPosition. Both paths end in UpdateHandlePositionState,
 * which steps the discrete HandlePos and plays transition sounds.
 */
using UnityEngine;
using FistVR;

public class SemiCloseFullOpenBoltHandle : FVRInteractiveObject
{
    [Header("Bolt Handle")]
    [Tooltip("Reference to the parent SemiCloseFullOpenWeapon.")]
    public SemiCloseFullOpenWeapon Weapon;
    [Tooltip("Current discrete position state of the handle.")]
    public HandlePos CurPos;
    [Tooltip("Previous frame discrete position state of the handle.")]
    public HandlePos LastPos;

    [Tooltip("Transform marking the fully forward resting position of the handle.")]
    public Transform Point_Forward;
    [Tooltip("Transform marking the lock notch / sear position of the handle.")]
    public Transform Point_LockPoint;
    [Tooltip("Transform marking the furthest rearward pull position of the handle.")]
    public Transform Point_Rear;
    [Tooltip("Optional Transform marking the Z threshold behind which HK-style rotation catch engages.")]
    public Transform Point_SafetyRotLimit;

    [Tooltip("Local Z rotation angle when handle is in standard unlocked orientation.")]
    public float Rot_Standard;
    [Tooltip("Local Z rotation angle when handle is rotated into the lock notch.")]
    public float Rot_Safe;
    [Tooltip("Angular tolerance in degrees for snapping into Rot_Standard or Rot_Safe.")]
    public float Rot_SlipDistance;
    [Tooltip("Enable HK-style slapping to knock the handle out of Rot_Safe.")]
    public bool IsSlappable;
    [Tooltip("Transform used as slap impact center and forward slap direction.")]
    public Transform SlapPoint;

    [Header("Rotating Bit")]
    [Tooltip("Enable to visually pivot a folding handle piece depending on hand side.")]
    public bool HasRotatingPart;
    [Tooltip("Transform of the folding handle piece.")]
    public Transform RotatingPart;
    [Tooltip("Neutral local Euler angles of RotatingPart.")]
    public Vector3 RotatingPartNeutralEulers;
    [Tooltip("Local Euler angles when hand approaches from one side.")]
    public Vector3 RotatingPartLeftEulers;
    [Tooltip("Local Euler angles when hand approaches from the opposite side.")]
    public Vector3 RotatingPartRightEulers;
    [Tooltip("If true, RotatingPart remains folded while locked back.")]
    public bool StaysRotatedWhenBack;

    [Tooltip("Play HandleGrab audio event when grabbing the charging handle.")]
    public bool UsesSoundOnGrab;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;
    [Tooltip("If true, the handle visually moves with the bolt when not held. If false, it returns to Point_Forward independently like a non-reciprocating handle.")]
    public bool IsReciprocating = true;
    [Tooltip("Forward spring return speed when non-reciprocating and released (meters/sec).")]
    public float Speed_Forward = 5f;
    [Tooltip("Tracking speed when grabbed by the player hand (meters/sec).")]
    public float Speed_Held = 10f;
    [Tooltip("Spring acceleration factor toward Speed_Forward.")]
    public float SpringStiffness = 100f;

    [Header("Safety Catch Config")]
    [Tooltip("Enable HK-style rotational lock notch on the charging handle.")]
    public bool UsesRotation = false;
    [Tooltip("Maximum hand distance from SlapPoint to register a slap.")]
    public float SlapDistance = 0.1f;

    private float m_curSpeed;
    private float m_posZ_current;
    private float m_posZ_heldTarget;

    /// <summary>
    /// Marker Z values cached once in Awake, in each marker's local space; an unassigned marker
    /// leaves its value at 0.
    /// </summary>
    private float m_posZ_forward;
    private float m_posZ_lock;
    private float m_posZ_rear;
    private float m_posZ_safetyrotLimit;

    /// <summary>
    /// The catch logic runs only when UsesRotation is set and Point_SafetyRotLimit is assigned, so
    /// UsesRotation alone does not enable it.
    /// </summary>
    private bool m_hasRotCatch;
    private float m_currentRot;
    /// <summary>
    /// True while the catch angle holds the handle, either in the notch or partly rotated.
    /// ShouldControlBolt reads it, and it stops the reciprocating early return in UpdateHandle.
    /// </summary>
    private bool m_isAtLockAngle;

    public override void Awake()
    {
        base.Awake();
        if (Weapon == null)
        {
            Debug.LogError("[SemiCloseFullOpenBoltHandle] Weapon reference is missing on " + gameObject.name);
        }

        m_posZ_current = transform.localPosition.z;
        if (Point_Forward != null)
        {
            m_posZ_forward = Point_Forward.localPosition.z;
        }
        if (Point_LockPoint != null)
        {
            m_posZ_lock = Point_LockPoint.localPosition.z;
        }
        if (Point_Rear != null)
        {
            m_posZ_rear = Point_Rear.localPosition.z;
        }
        if (Point_SafetyRotLimit != null && UsesRotation)
        {
            m_posZ_safetyrotLimit = Point_SafetyRotLimit.localPosition.z;
            m_hasRotCatch = true;
            m_currentRot = Rot_Standard;
        }
    }

    /// <summary>
    /// Clamped to 0..1: 0 at the lock point, 1 fully forward.
    /// </summary>
    public float GetBoltLerpBetweenLockAndFore()
    {
        return Mathf.InverseLerp(m_posZ_lock, m_posZ_forward, m_posZ_current);
    }

    public float GetBoltLerpBetweenRearAndFore()
    {
        return Mathf.InverseLerp(m_posZ_rear, m_posZ_forward, m_posZ_current);
    }

    /// <summary>
    /// With rotation, this returns 0 at forward and 1 at the lock point. Otherwise it returns 0 at
    /// forward and 1 at rear; for example, with forward 0, rear -0.1 and current -0.05 it returns
    /// 0.5.
    /// </summary>
    public float GetBoltControlLerp()
    {
        if (UsesRotation)
        {
            return 1f - GetBoltLerpBetweenLockAndFore();
        }
        return Mathf.InverseLerp(m_posZ_forward, m_posZ_rear, m_posZ_current);
    }

    /// <summary>
    /// With the rotating catch, a handle sitting in the notch still counts as controlling the bolt
    /// after it is released.
    /// </summary>
    public bool ShouldControlBolt()
    {
        if (!UsesRotation)
        {
            return IsHeld;
        }
        return IsHeld || m_isAtLockAngle;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        if (UsesSoundOnGrab && Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleGrab);
        }
        base.BeginInteraction(hand);
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (HasRotatingPart && RotatingPart != null && m_hand != null)
        {
            // The sign of the palm-to-handle direction along the handle's right axis decides which
            // folded pose the rotating part shows.
            Vector3 holdDir = (transform.position - m_hand.PalmTransform.position).normalized;
            if (Vector3.Dot(holdDir, transform.right) > 0f)
            {
                RotatingPart.localEulerAngles = RotatingPartLeftEulers;
            }
            else
            {
                RotatingPart.localEulerAngles = RotatingPartRightEulers;
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        if (HasRotatingPart && !StaysRotatedWhenBack && RotatingPart != null)
        {
            RotatingPart.localEulerAngles = RotatingPartNeutralEulers;
        }

        // The release sound plays only when the bolt is neither locked nor held by the sear, that
        // is, when letting go lets it run forward.
        if (Weapon != null && Weapon.Bolt != null && !Weapon.Bolt.IsBoltLocked() && !Weapon.ShouldSearHoldBolt())
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.BoltRelease);
        }

        base.EndInteraction(hand);
    }

    /// <summary>
    /// Input runs 0 at rear to 1 forward; 0.5 puts the handle halfway between Point_Rear and
    /// Point_Forward. No sound plays, so following the bolt stays silent.
    /// </summary>
    public void SyncReciprocatingPosition(float boltLerpRearToFore)
    {
        m_posZ_current = Mathf.Lerp(m_posZ_rear, m_posZ_forward, boltLerpRearToFore);
        transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, m_posZ_current);
        UpdateHandlePositionState(false);
    }

    public void UpdateHandle()
    {
        if (Weapon == null)
        {
            return;
        }

        bool isHeld = IsHeld;
        if (isHeld && m_hand != null && Point_Forward != null && Point_Rear != null)
        {
            // The hand position is projected onto the forward-rear line and converted to the
            // weapon's local Z. That value becomes the target that the held handle chases below.
            Vector3 closestPoint = GetClosestValidPoint(Point_Forward.position, Point_Rear.position, m_hand.Input.Pos);
            m_posZ_heldTarget = Weapon.transform.InverseTransformPoint(closestPoint).z;
        }

        // Default travel is the full rear-to-forward range; the catch logic below may shorten it.
        Vector2 limits = new Vector2(m_posZ_rear, m_posZ_forward);

        if (m_hasRotCatch)
        {
            float targetRot = m_currentRot;

            // A slap needs the handle not held, the weapon held, the catch in the notch, and the
            // other hand within SlapDistance of SlapPoint. That hand must move broadly along
            // SlapPoint.forward (dot above 0.3) faster than 1 unit per second.
            if (!IsHeld && IsSlappable && Weapon.IsHeld && m_isAtLockAngle && SlapPoint != null && Weapon.m_hand != null && Weapon.m_hand.OtherHand != null)
            {
                FVRViveHand otherHand = Weapon.m_hand.OtherHand;
                float distToSlap = Vector3.Distance(SlapPoint.position, otherHand.Input.Pos);
                float handDot = Vector3.Dot(SlapPoint.forward, otherHand.Input.VelLinearWorld.normalized);

                if (distToSlap < SlapDistance && handDot > 0.3f)
                {
                    float velMag = otherHand.Input.VelLinearWorld.magnitude;
                    if (velMag > 1f)
                    {
                        targetRot = Rot_Standard;
                        if (Weapon.Bolt != null)
                        {
                            Weapon.Bolt.ReleaseBolt();
                        }
                        Weapon.PlayAudioEvent(FirearmAudioEventType.HandleDown);

                        if (HasRotatingPart && RotatingPart != null)
                        {
                            RotatingPart.localEulerAngles = RotatingPartNeutralEulers;
                        }

                        if (EnableDebugLogging)
                        {
                            Debug.Log("[SemiCloseFullOpenBoltHandle] Slapped handle out of lock notch.");
                        }
                    }
                }
            }

            // This is the normalised place of the current angle between the lower and upper catch
            // angles. For example, with Standard 0, Safe 90 and angle 60, it gives 0.67, so a
            // released handle snaps to 90.
            float catchAngleLerp = Mathf.InverseLerp(Mathf.Min(Rot_Standard, Rot_Safe), Mathf.Max(Rot_Standard, Rot_Safe), targetRot);

            if (isHeld && m_hand != null)
            {
                // The handle can only be twisted once it has been pulled behind the safety limit.
                // Ahead of the limit, the held angle stays at its last value.
                if (m_posZ_current < m_posZ_safetyrotLimit)
                {
                    Vector3 handDir = m_hand.Input.Pos - transform.position;
                    handDir = Vector3.ProjectOnPlane(handDir, transform.forward).normalized;

                    Vector3 referenceUp = Weapon.transform.up;
                    // This is the signed angle around the handle's forward axis between the
                    // weapon's up and the hand direction, in degrees. It is clamped to the span
                    // between the two catch angles.
                    targetRot = Mathf.Atan2(Vector3.Dot(transform.forward, Vector3.Cross(referenceUp, handDir)), Vector3.Dot(referenceUp, handDir)) * Mathf.Rad2Deg;
                    targetRot = Mathf.Clamp(targetRot, Mathf.Min(Rot_Standard, Rot_Safe), Mathf.Max(Rot_Standard, Rot_Safe));
                }
            }
            else
            {
                // On release, the catch snaps to whichever end angle is nearer, with ties going to
                // the lower angle.
                if (catchAngleLerp <= 0.5f)
                {
                    targetRot = Mathf.Min(Rot_Standard, Rot_Safe);
                }
                else
                {
                    targetRot = Mathf.Max(Rot_Standard, Rot_Safe);
                }
            }

            // Near the safe angle, forward travel stops at the lock point. At an in-between angle,
            // it stops at the safety limit, so a half-turned handle cannot go forward past the
            // limit.
            if (Mathf.Abs(targetRot - Rot_Safe) < Rot_SlipDistance)
            {
                limits = new Vector2(m_posZ_rear, m_posZ_lock);
                m_isAtLockAngle = true;
            }
            else if (Mathf.Abs(targetRot - Rot_Standard) < Rot_SlipDistance)
            {
                m_isAtLockAngle = false;
            }
            else
            {
                limits = new Vector2(m_posZ_rear, m_posZ_safetyrotLimit);
                m_isAtLockAngle = true;
            }

            // The full local rotation is rewritten with X and Y zeroed, and only when the angle
            // differs from the last one written by more than 0.1 degrees.
            if (Mathf.Abs(targetRot - m_currentRot) > 0.1f)
            {
                transform.localEulerAngles = new Vector3(0f, 0f, targetRot);
                m_currentRot = targetRot;
            }
        }

        // A free reciprocating handle gets its position from the bolt through
        // SyncReciprocatingPosition, so it is not moved here.
        if (!isHeld && IsReciprocating && !m_isAtLockAngle)
        {
            return;
        }

        if (isHeld)
        {
            m_curSpeed = 0f;
        }
        else
        {
            // The spring speeds up toward Speed_Forward at SpringStiffness per second; with 100
            // and a 0.01 s frame, that adds 1 per frame up to 5. Positive speed moves toward
            // higher Z.
            if (m_curSpeed >= 0f || CurPos != HandlePos.Forward)
            {
                m_curSpeed = Mathf.MoveTowards(m_curSpeed, Speed_Forward, Time.deltaTime * SpringStiffness);
            }
        }

        float nextPosZ = m_posZ_current;
        if (isHeld)
        {
            nextPosZ = Mathf.MoveTowards(m_posZ_current, m_posZ_heldTarget, Speed_Held * Time.deltaTime);
        }
        else
        {
            nextPosZ = m_posZ_current + (m_curSpeed * Time.deltaTime);
        }

        nextPosZ = Mathf.Clamp(nextPosZ, limits.x, limits.y);

        // When the clamp stops movement, the speed resets to 0, so the spring builds up again from
        // rest next time.
        if (Mathf.Abs(nextPosZ - m_posZ_current) > Mathf.Epsilon)
        {
            m_posZ_current = nextPosZ;
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, m_posZ_current);
        }
        else
        {
            m_curSpeed = 0f;
        }

        UpdateHandlePositionState(true);
    }

    private void UpdateHandlePositionState(bool playAudio)
    {
        HandlePos computedPos;

        // Marker matches use a 0.001 tolerance. Between markers, the state is set by which side of
        // the lock point the handle is on.
        if (Mathf.Abs(m_posZ_current - m_posZ_forward) < 0.001f)
        {
            computedPos = HandlePos.Forward;
        }
        else if (Mathf.Abs(m_posZ_current - m_posZ_lock) < 0.001f)
        {
            computedPos = HandlePos.Locked;
        }
        else if (Mathf.Abs(m_posZ_current - m_posZ_rear) < 0.001f)
        {
            computedPos = HandlePos.Rear;
        }
        else if (m_posZ_current > m_posZ_lock)
        {
            computedPos = HandlePos.ForwardToMid;
        }
        else
        {
            computedPos = HandlePos.LockedToRear;
        }

        int curIdx = (int)CurPos;
        // CurPos moves at most one enum step per call, so the declared order of HandlePos matters.
        // For example, going from Forward straight to a Rear reading gives ForwardToMid this call.
        CurPos = (HandlePos)Mathf.Clamp((int)computedPos, curIdx - 1, curIdx + 1);

        if (playAudio)
        {
            if (CurPos == HandlePos.Forward && LastPos != HandlePos.Forward)
            {
                Event_ArriveAtFore();
            }
            else if (CurPos == HandlePos.Locked && LastPos == HandlePos.LockedToRear && m_isAtLockAngle)
            {
                Event_HitLockPosition();
            }
            else if (CurPos == HandlePos.Rear && LastPos != HandlePos.Rear)
            {
                Event_SmackRear();
            }
        }

        LastPos = CurPos;
    }

    private void Event_ArriveAtFore()
    {
        if (Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward);
        }

        if (HasRotatingPart && RotatingPart != null)
        {
            RotatingPart.localEulerAngles = RotatingPartNeutralEulers;
        }
    }

    private void Event_HitLockPosition()
    {
        if (Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp);
        }
    }

    private void Event_SmackRear()
    {
        if (Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleBack);
        }
    }

    /// <summary>
    /// Members are ordered from front to back, and the one-step clamp in UpdateHandlePositionState
    /// relies on that order.
    /// </summary>
    public enum HandlePos
    {
        Forward,
        ForwardToMid,
        Locked,
        LockedToRear,
        Rear
    }
}
