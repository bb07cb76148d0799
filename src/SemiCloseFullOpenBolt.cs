/*
 * Simulates a bolt that slides along its local Z axis between a forward point, a lock point and a
 * rear point, and turns that travel into firearm events on the owning weapon. UpdateBolt advances
 * the bolt by one frame using Time.deltaTime, so its owner must call it once per frame. Each call
 * picks a target from the grabbing hand, the handle's lerp or the spring speed, clamps it against
 * the catch, sear, safety and clip stops, moves the linked parts, classifies the position into
 * BoltPos, and fires edge-triggered events by comparing CurPos with LastPos. m_isBoltLocked is set
 * by LockBolt and ReleaseBolt, and m_curBoltSpeed is set by EndInteraction and
 * ImpartFiringImpulse; all of this is shared with UpdateBolt. The Z values cached in Awake are the
 * reference for every comparison.
 */
using FistVR;
using UnityEngine;

public class SemiCloseFullOpenBolt : FVRInteractiveObject
{
    /// <summary>
    /// Values run from front to rear, so ordered comparisons such as CurPos &gt;= Locked mean at or
    /// behind the lock point; reordering the members would break every event test in UpdateBolt.
    /// </summary>
    public enum BoltPos : int
    {
        Forward           = 0,
        ForwardToMid      = 1,
        Locked            = 2,
        LockedToRear      = 3,
        Rear              = 4
    }

    [Header("Bolt")]
    [Tooltip("Reference to the parent SemiCloseFullOpenWeapon.")]
    public SemiCloseFullOpenWeapon Weapon;

    [Tooltip("Forward spring return speed of the bolt (meters/sec).")]
    public float Speed_Forward;

    [Tooltip("Rearward recoil speed imparted to the bolt upon firing (negative value, meters/sec).")]
    public float Speed_Rearward;

    [Tooltip("Tracking speed when bolt is dragged by hand or charging handle.")]
    public float Speed_Held;

    [Tooltip("Current discrete position state of the bolt.")]
    public BoltPos CurPos;

    [Tooltip("Previous frame discrete position state of the bolt.")]
    public BoltPos LastPos;

    [Tooltip("Transform marking the fully closed forward battery position.")]
    public Transform Point_Bolt_Forward;

    [Tooltip("Transform marking the sear/bolt-catch lockback position.")]
    public Transform Point_Bolt_LockPoint;

    [Tooltip("Transform marking the furthest rearward travel limit.")]
    public Transform Point_Bolt_Rear;

    [Tooltip("Optional Transform marking the AK-style safety bolt stop position.")]
    public Transform Point_Bolt_SafetyLock;

    [Tooltip("Enable if Safe fire selector limits bolt rearward travel to Point_Bolt_SafetyLock.")]
    public bool UsesAKSafetyLock;

    [Tooltip("Enable to allow grabbing the bolt handle to lock/release the bolt catch using controller buttons.")]
    public bool HasBoltCatchReleaseButton;

    [Header("Reciprocating Barrel")]
    [Tooltip("Enable if the barrel reciprocates with the bolt on firing.")]
    public bool HasReciprocatingBarrel;

    [Tooltip("Transform of the reciprocating barrel.")]
    public Transform Barrel;

    [Tooltip("Local position of the barrel when forward.")]
    public Vector3 BarrelForward;

    [Tooltip("Local position of the barrel when rearward.")]
    public Vector3 BarrelRearward;

    [Header("Hammer / Carrier Sear Offset")]
    [Tooltip("Enable to animate an external hammer or FG-42 carrier-striker offset with bolt/cocked state.")]
    public bool HasHammer;

    [Tooltip("Transform of the animated hammer or carrier offset piece.")]
    public Transform Hammer;

    [Tooltip("Local Euler angles or local position of Hammer when uncocked/forward.")]
    public Vector3 HammerForward;

    [Tooltip("Local Euler angles or local position of Hammer when cocked/rearward.")]
    public Vector3 HammerRearward;

    [Header("Lock Latch Config")]
    [Tooltip("Enable to animate a lock latch visual when the bolt is fully closed and not held.")]
    public bool HasLockLatch;

    [Tooltip("Transform of the lock latch visual.")]
    public Transform LockLatch;

    [Tooltip("Interpolation style for the lock latch visual.")]
    public FVRPhysicalObject.InterpStyle LockLatch_Interp;

    [Tooltip("Axis for animating the lock latch visual.")]
    public FVRPhysicalObject.Axis LockLatch_Axis;

    [Tooltip("Min (open/held) and Max (closed/locked) position or angle values for LockLatch.")]
    public Vector2 LockLatch_Range;

    [Header("Rotating Bit")]
    [Tooltip("Enable to rotate a bolt handle piece left/right depending on grabbing hand side.")]
    public bool HasRotatingPart;

    [Tooltip("Transform of the rotating handle piece.")]
    public Transform RotatingPart;

    [Tooltip("Neutral local Euler angles of RotatingPart.")]
    public Vector3 RotatingPartNeutralEulers;

    [Tooltip("Local Euler angles when hand approaches from one side.")]
    public Vector3 RotatingPartLeftEulers;

    [Tooltip("Local Euler angles when hand approaches from the opposite side.")]
    public Vector3 RotatingPartRightEulers;

    [Header("Z Rot Part")]
    [Tooltip("Enable to drive a Z-rotating bolt head or cam piece via animation curve.")]
    public bool HasZRotPart;

    [Tooltip("Transform of the Z-rotating piece.")]
    public Transform ZRotPiece;

    [Tooltip("Animation curve mapping bolt progress (0 forward to 1 lock) to ZAngles.")]
    public AnimationCurve ZRotCurve;

    [Tooltip("Min and max Z Euler angles for ZRotPiece.")]
    public Vector2 ZAngles;

    [Tooltip("Enable downward Y dip on ZRotPiece as bolt moves back.")]
    public bool ZRotPieceDips;

    [Tooltip("Magnitude of downward Y dip for ZRotPiece.")]
    public float DipMagnitude;

    [Tooltip("Enable Z lag offset on ZRotPiece.")]
    public bool ZRotPieceLags;

    [Tooltip("Maximum Z lag offset for ZRotPiece.")]
    public float LagMagnitude;

    [Header("Z Scale Part")]
    [Tooltip("Enable to scale a recoil spring or telescoping piece on Z.")]
    public bool HasZScalePart;

    [Tooltip("Transform of the Z-scaling piece.")]
    public Transform ZScalePiece;

    [Tooltip("Animation curve mapping bolt progress to Z localScale.")]
    public AnimationCurve ZScaleCurve;

    /// <summary>
    /// Signed velocity along local Z. It is positive toward Forward, because the clamp treats rear
    /// as the minimum and forward as the maximum.
    /// </summary>
    private float m_curBoltSpeed;
    private float m_boltZ_current;
    private float m_boltZ_heldTarget;
    /// <summary>
    /// Cached once in Awake. The code assumes rear &lt; lock &lt; forward in Z, because Mathf.Clamp
    /// takes them as min and max and the final else in the classification treats anything not
    /// forward of lock as LockedToRear.
    /// </summary>
    private float m_boltZ_forward;
    private float m_boltZ_lock;
    private float m_boltZ_rear;
    /// <summary>
    /// Only filled when UsesAKSafetyLock is set with a point assigned; otherwise it keeps the float
    /// default.
    /// </summary>
    private float m_boltZ_safetylock;

    /// <summary>
    /// Catch state. It only restrains the bolt once the bolt is at or behind the lock point, as the
    /// clamp test in UpdateBolt shows.
    /// </summary>
    private bool m_isBoltLocked;
    private bool m_isHandleHeld;
    /// <summary>
    /// 0 maps to the forward point and 1 to the rear point (see the held-target lerp in
    /// UpdateBolt). It keeps its last value when the handle is let go.
    /// </summary>
    private float m_handleLerp;
    /// <summary>
    /// Set only by a firing impulse taken from Forward and cleared on return to Forward, so manual
    /// cycling never moves the barrel.
    /// </summary>
    private bool m_isBarrelReciprocating;
    /// <summary>
    /// Last latch value sent to the weapon, so SetAnimatedComponent runs only when the target
    /// changes.
    /// </summary>
    private float m_lockLatchLerp;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Speed change per second as the spring pulls toward Speed_Forward. For example, going from -3
    /// to 2 at stiffness 5 takes one second of unrestricted travel.
    /// </summary>
    [Tooltip("Spring acceleration factor toward Speed_Forward.")]
    public float SpringStiffness = 5f;

    [Tooltip("Enable if empty magazines lock the bolt open.")]
    public bool HasLastRoundBoltHoldOpen = true;

    [Tooltip("FG-42 style: Pulling the bolt slightly rearward past Locked releases the empty-mag bolt stop once the empty magazine is removed or replaced.")]
    public bool ShortPullReleasesBoltStop = true;

    [Tooltip("Enable if an inserted stripper clip holds the bolt open.")]
    public bool DoesClipHoldBoltOpen = true;

    [Tooltip("If true, updates Weapon.Chamber.IsAccessible automatically based on bolt position.")]
    public bool ManageChamberAccessibility = false;

    [Tooltip("If false, Chamber.IsAccessible is true whenever bolt is not Forward (when ManageChamberAccessibility is enabled).")]
    public bool IsBoltLockbackRequiredForChamberAccessibility = true;

    [Tooltip("Rotation for pivoting hammers (Johnson LMG) or Translate for Z carrier offset (FG-42 Semi sear).")]
    public FVRPhysicalObject.InterpStyle HammerInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;

    /// <summary>
    /// The point transforms are read only here, so moving them later has no effect. The bolt and
    /// the three points must share one local space for the Z comparisons to mean anything.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        if (Weapon == null)
        {
            Debug.LogError("[SemiCloseFullOpenBolt] Weapon reference is missing on " + gameObject.name);
        }

        m_boltZ_current = transform.localPosition.z;

        if (Point_Bolt_Forward != null)
        {
            m_boltZ_forward = Point_Bolt_Forward.localPosition.z;
        }

        if (Point_Bolt_LockPoint != null)
        {
            m_boltZ_lock = Point_Bolt_LockPoint.localPosition.z;
        }

        if (Point_Bolt_Rear != null)
        {
            m_boltZ_rear = Point_Bolt_Rear.localPosition.z;
        }

        if (UsesAKSafetyLock && Point_Bolt_SafetyLock != null)
        {
            m_boltZ_safetylock = Point_Bolt_SafetyLock.localPosition.z;
        }
    }

    /// <summary>
    /// Gives 0 at or behind the lock point and 1 at forward, clamped. For example, with lock at
    /// 0.02, forward at 0.10 and current at 0.06, it returns 0.5, so parts driven by 1 minus it sit
    /// halfway.
    /// </summary>
    public float GetBoltLerpBetweenLockAndFore()
    {
        return Mathf.InverseLerp(m_boltZ_lock, m_boltZ_forward, m_boltZ_current);
    }

    /// <summary>
    /// Same mapping, but over the whole stroke: 0 at rear and 1 at forward.
    /// </summary>
    public float GetBoltLerpBetweenRearAndFore()
    {
        return Mathf.InverseLerp(m_boltZ_rear, m_boltZ_forward, m_boltZ_current);
    }

    /// <summary>
    /// Only raises the flag and never moves the bolt. The clamp in UpdateBolt applies it once the
    /// bolt reaches the lock point. Repeat calls do nothing.
    /// </summary>
    public void LockBolt()
    {
        if (!m_isBoltLocked)
        {
            m_isBoltLocked = true;

            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenBolt] Bolt catch engaged.");
            }
        }
    }

    /// <summary>
    /// The forward sound plays only when the bolt is actually free to run home: not grabbed and not
    /// held by the sear.
    /// </summary>
    public void ReleaseBolt()
    {
        if (m_isBoltLocked)
        {
            if (!IsHeld && Weapon != null && !Weapon.ShouldSearHoldBolt())
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward);
            }

            m_isBoltLocked = false;

            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenBolt] Bolt catch released.");
            }
        }
    }

    /// <summary>
    /// Jumps the bolt without touching LastPos, so the next UpdateBolt sees a fresh arrival at Rear
    /// and runs the rear-impact event.
    /// </summary>
    public void SnapToRear()
    {
        CurPos = BoltPos.Rear;
        m_boltZ_current = m_boltZ_rear;

        if (Point_Bolt_Rear != null)
        {
            transform.localPosition = Point_Bolt_Rear.localPosition;
        }
    }

    public bool IsBoltLocked()
    {
        return m_isBoltLocked;
    }

    /// <summary>
    /// Besides the rotating handle piece, the controller buttons can work the catch while the bolt
    /// is grabbed. Each of these buttons also drops the grab, which lets EndInteraction start the
    /// spring return.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (HasRotatingPart && RotatingPart != null && m_hand != null)
        {
            // Direction from the palm to the bolt. A positive dot with the bolt's right axis means
            // the palm sits on the bolt's left side.
            Vector3 palmToBoltDir = (transform.position - m_hand.PalmTransform.position).normalized;
            if (Vector3.Dot(palmToBoltDir, transform.right) > 0)
            {
                RotatingPart.localEulerAngles = RotatingPartLeftEulers;
            }
            else
            {
                RotatingPart.localEulerAngles = RotatingPartRightEulers;
            }
        }

        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.AXButtonDown && HasBoltCatchReleaseButton)
            {
                LockBolt();
                ForceBreakInteraction();
            }
            else if (hand.Input.BYButtonDown && HasBoltCatchReleaseButton)
            {
                ReleaseBolt();
                ForceBreakInteraction();
            }
        }
        else
        {
            if (hand.Input.TouchpadDown && HasBoltCatchReleaseButton)
            {
                // Each press is accepted inside a 90-degree cone around straight down (lock) or
                // straight up (release).
                if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) < 45f)
                {
                    LockBolt();
                    ForceBreakInteraction();
                }
                else if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.up) < 45f)
                {
                    ReleaseBolt();
                    ForceBreakInteraction();
                }
            }
        }
    }

    /// <summary>
    /// On release, a free bolt gets full Speed_Forward at once instead of accelerating from zero.
    /// The sound is skipped if the bolt was already home or is being held back.
    /// </summary>
    public override void EndInteraction(FVRViveHand hand)
    {
        if (HasRotatingPart && RotatingPart != null)
        {
            RotatingPart.localEulerAngles = RotatingPartNeutralEulers;
        }

        if (Weapon != null)
        {
            if (!m_isBoltLocked && !Weapon.ShouldSearHoldBolt())
            {
                m_curBoltSpeed = Speed_Forward;
            }

            if (CurPos > BoltPos.Forward && !m_isBoltLocked && !Weapon.ShouldSearHoldBolt())
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward);
            }
        }

        base.EndInteraction(hand);
    }

    /// <summary>
    /// A false state leaves the last lerp in place. The lerp only matters while the state is true.
    /// </summary>
    public void UpdateHandleHeldState(bool state, float lerp)
    {
        m_isHandleHeld = state;
        if (state)
        {
            m_handleLerp = lerp;
        }
    }

    /// <summary>
    /// Replaces any current speed with the recoil speed. The barrel is tied to this cycle only if
    /// the shot came from a closed bolt.
    /// </summary>
    public void ImpartFiringImpulse()
    {
        m_curBoltSpeed = Speed_Rearward;

        if (CurPos == BoltPos.Forward)
        {
            m_isBarrelReciprocating = true;
        }
    }

    public bool IsBoltForwardOfSafetyLock()
    {
        return m_boltZ_current > m_boltZ_safetylock;
    }

    /// <summary>
    /// Order matters: the clamp range must be built before the move, the position must be
    /// classified before the events, and LastPos is stored last so that the next call can detect
    /// transitions.
    /// </summary>
    public void UpdateBolt()
    {
        if (Weapon == null)
        {
            return;
        }

        // Mounted means driven by the hand or by the external handle. In that case the bolt tracks
        // a target instead of using momentum.
        bool isMounted = IsHeld || m_isHandleHeld;

        if (IsHeld && m_hand != null && Point_Bolt_Forward != null && Point_Bolt_Rear != null)
        {
            // Projects the hand onto the forward-to-rear segment, then converts the point into
            // Weapon space to get a Z target.
            Vector3 closestP = GetClosestValidPoint(Point_Bolt_Forward.position, Point_Bolt_Rear.position, m_hand.Input.Pos);
            m_boltZ_heldTarget = Weapon.transform.InverseTransformPoint(closestP).z;
        }
        else if (m_isHandleHeld)
        {
            m_boltZ_heldTarget = Mathf.Lerp(m_boltZ_forward, m_boltZ_rear, m_handleLerp);
        }

        bool shouldSearHold = Weapon.ShouldSearHoldBolt();

        Vector2 clampRange = new Vector2(m_boltZ_rear, m_boltZ_forward);

        // The catch or sear only stops a bolt that has already reached the lock point. For
        // example, with lock at 0.02 and a locked bolt at 0.01, the range becomes [rear, 0.02], so
        // neither the spring nor the hand can carry it past 0.02.
        if (m_boltZ_current <= m_boltZ_lock && (m_isBoltLocked || shouldSearHold))
        {
            clampRange = new Vector2(m_boltZ_rear, m_boltZ_lock);
        }

        // Later checks overwrite earlier ones. The safety limit applies while the bolt is at or
        // forward of the safety point, which confines it to the safety-to-forward span.
        if (UsesAKSafetyLock && Weapon.IsWeaponOnSafe() && m_boltZ_current >= m_boltZ_safetylock)
        {
            clampRange = new Vector2(m_boltZ_safetylock, m_boltZ_forward);
        }

        // A present clip overrides the safety range and holds the bolt at or behind the lock
        // point.
        if (DoesClipHoldBoltOpen && Weapon.Clip != null)
        {
            clampRange = new Vector2(m_boltZ_rear, m_boltZ_lock);
        }

        if (isMounted)
        {
            m_curBoltSpeed = 0f;
        }
        else if (!(CurPos >= BoltPos.LockedToRear && LastPos < BoltPos.Rear && m_curBoltSpeed < 0f))
        {
            m_curBoltSpeed = Mathf.MoveTowards(m_curBoltSpeed, Speed_Forward, Time.deltaTime * SpringStiffness);
        }

        float targetZ = m_boltZ_current;

        if (isMounted)
        {
            targetZ = Mathf.MoveTowards(m_boltZ_current, m_boltZ_heldTarget, Speed_Held * Time.deltaTime);
        }
        else
        {
            // For example, a speed of -4 over a 0.011 s frame moves the bolt 0.044 rearward before
            // clamping.
            targetZ = m_boltZ_current + (m_curBoltSpeed * Time.deltaTime);
        }

        targetZ = Mathf.Clamp(targetZ, clampRange.x, clampRange.y);

        // A bolt that did not move has hit a stop or is at rest. Its speed is zeroed, so after
        // striking the rear stop the spring accelerates it forward from zero.
        if (Mathf.Abs(targetZ - m_boltZ_current) > Mathf.Epsilon)
        {
            m_boltZ_current = targetZ;
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, m_boltZ_current);

            if (HasReciprocatingBarrel && m_isBarrelReciprocating && Barrel != null)
            {
                // The progress runs from 0 at forward to 1 at the lock point and stays 1 behind
                // it, so the barrel stays fully rearward for the rest of the stroke.
                float lerpVal = 1f - GetBoltLerpBetweenLockAndFore();
                Barrel.localPosition = Vector3.Lerp(BarrelForward, BarrelRearward, lerpVal);
            }

            if (HasZRotPart && ZRotPiece != null && ZRotCurve != null)
            {
                float lerpVal = 1f - GetBoltLerpBetweenLockAndFore();
                float curveVal = ZRotCurve.Evaluate(lerpVal);
                ZRotPiece.localEulerAngles = new Vector3(0f, 0f, Mathf.Lerp(ZAngles.x, ZAngles.y, curveVal));

                if (ZRotPieceDips || ZRotPieceLags)
                {
                    Vector3 posOffset = Vector3.zero;
                    if (ZRotPieceDips)
                    {
                        posOffset.y = Mathf.Lerp(0f, -DipMagnitude, lerpVal);
                    }
                    if (ZRotPieceLags)
                    {
                        // The offset is the distance travelled from forward, capped at
                        // LagMagnitude. The whole localPosition is overwritten, so the piece rests
                        // at its parent's origin.
                        float distFromForward = Mathf.Abs(m_boltZ_forward - m_boltZ_current); 
                        posOffset.z = Mathf.Clamp(distFromForward, 0f, LagMagnitude);
                    }
                    ZRotPiece.localPosition = posOffset;
                }
            }

            if (HasZScalePart && ZScalePiece != null && ZScaleCurve != null)
            {
                float lerpVal = 1f - GetBoltLerpBetweenLockAndFore();
                float scaleVal = ZScaleCurve.Evaluate(lerpVal);
                // Only Z is driven; X and Y are forced to 1.
                ZScalePiece.localScale = new Vector3(1f, 1f, scaleVal);
            }
        }
        else
        {
            m_curBoltSpeed = 0f;
        }

        // A cocked hammer stays fully rearward. Otherwise it follows the bolt: rearward at or
        // behind the lock point, forward at battery. The vector is read as a position or as Euler
        // angles depending on HammerInterpStyle.
        if (HasHammer && Hammer != null)
        {
            Vector3 hLerpTarget;
            if (Weapon.IsHammerCocked)
            {
                hLerpTarget = HammerRearward;
            }
            else
            {
                float zLerp = GetBoltLerpBetweenLockAndFore();
                hLerpTarget = Vector3.Lerp(HammerRearward, HammerForward, zLerp);
            }

            if (HammerInterpStyle == FVRPhysicalObject.InterpStyle.Translate)
            {
                Hammer.localPosition = hLerpTarget;
            }
            else
            {
                Hammer.localEulerAngles = hLerpTarget;
            }
        }

        BoltPos newPos;
        // Uses a 0.001 tolerance, tested in the order forward, lock, rear. If two points lie
        // within that tolerance, the earlier one wins.
        if (Mathf.Abs(m_boltZ_current - m_boltZ_forward) < 0.001f)
        {
            newPos = BoltPos.Forward;
        }
        else if (Mathf.Abs(m_boltZ_current - m_boltZ_lock) < 0.001f)
        {
            newPos = BoltPos.Locked;
        }
        else if (Mathf.Abs(m_boltZ_current - m_boltZ_rear) < 0.001f)
        {
            newPos = BoltPos.Rear;
        }
        else if (m_boltZ_current > m_boltZ_lock)
        {
            newPos = BoltPos.ForwardToMid;
        }
        else
        {
            newPos = BoltPos.LockedToRear;
        }

        CurPos = newPos;

        // Set true whenever the bolt is not fully home.
        Weapon.IsBreachOpenForGasOut = CurPos >= BoltPos.ForwardToMid;

        // A short pull releases the catch when a hand-driven bolt first crosses behind the lock
        // point. It is refused if an empty magazine must come out first, or if a missing magazine
        // is meant to keep the bolt locked.
        if (ShortPullReleasesBoltStop && m_isBoltLocked)
        {
            if (isMounted && CurPos >= BoltPos.LockedToRear && LastPos < BoltPos.LockedToRear)
            {
                bool mustRemoveEmptyMag = HasLastRoundBoltHoldOpen && Weapon.Magazine != null && !Weapon.Magazine.HasARound();
                if (!mustRemoveEmptyMag && (!Weapon.BoltLocksWhenNoMagazineFound || Weapon.Magazine != null))
                {
                    ReleaseBolt();
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[SemiCloseFullOpenBolt] Short-pull released bolt stop.");
                    }
                }
            }
        }

        // Every event fires only on the frame of the transition. A fast bolt that skips Locked
        // between frames still gets the eject, because that test uses >= Locked.
        if (CurPos == BoltPos.Rear && LastPos != BoltPos.Rear)
        {
            BoltEvent_SmackRear();
        }

        if (CurPos == BoltPos.Locked && LastPos != BoltPos.Locked)
        {
            BoltEvent_BoltCaught();
        }

        if (CurPos >= BoltPos.Locked && LastPos < BoltPos.Locked)
        {
            BoltEvent_EjectRound();
        }

        // Fires when the bolt comes back forward of the lock point from Locked or behind; this
        // starts feeding the next round.
        if (CurPos < BoltPos.Locked && LastPos > BoltPos.ForwardToMid)
        {
            BoltEvent_ExtractRoundFromMag();
        }

        if (CurPos == BoltPos.Forward && LastPos != BoltPos.Forward)
        {
            BoltEvent_ArriveAtFore();
        }

        // Runs after the events, so a catch engaged here limits travel from the next frame on. The
        // hold-open needs an empty magazine and an empty or absent chamber; holding the catch
        // button locks regardless.
        if (CurPos >= BoltPos.Locked)
        {
            if ((HasLastRoundBoltHoldOpen && Weapon.Magazine != null && !Weapon.Magazine.HasARound() && (Weapon.Chamber == null || !Weapon.Chamber.IsFull)) || Weapon.IsBoltCatchButtonHeld)
            {
                LockBolt();
            }
        }

        if (ManageChamberAccessibility && Weapon.Chamber != null)
        {
            // With lockback not required, any position off Forward opens the chamber. Otherwise
            // only Locked or further rear opens it.
            if (!IsBoltLockbackRequiredForChamberAccessibility && CurPos != BoltPos.Forward)
            {
                Weapon.Chamber.IsAccessible = true;
            }
            else if (CurPos == BoltPos.Locked || CurPos == BoltPos.LockedToRear || CurPos == BoltPos.Rear)
            {
                Weapon.Chamber.IsAccessible = true;
            }
            else
            {
                Weapon.Chamber.IsAccessible = false;
            }
        }

        if (HasLockLatch && LockLatch != null)
        {
            // The latch is closed only when the bolt is home and not grabbed.
            float targetLatchLerp = (CurPos == BoltPos.Forward && !IsHeld) ? 1f : 0f;

            if (Mathf.Abs(targetLatchLerp - m_lockLatchLerp) > 0.001f)
            {
                m_lockLatchLerp = targetLatchLerp;
                Weapon.SetAnimatedComponent(LockLatch, Mathf.Lerp(LockLatch_Range.x, LockLatch_Range.y, m_lockLatchLerp), LockLatch_Interp, LockLatch_Axis);
            }
        }

        LastPos = CurPos;
    }

    /// <summary>
    /// The round is chambered before the fire decision, so an open-bolt strike fires the round just
    /// fed. Either way, the slide sound depends on whether the bolt is being driven.
    /// </summary>
    public void BoltEvent_ArriveAtFore()
    {
        if (Weapon == null)
        {
            return;
        }

        Weapon.ChamberRound();

        if (HasReciprocatingBarrel && m_isBarrelReciprocating && Barrel != null)
        {
            m_isBarrelReciprocating = false;
            Barrel.localPosition = BarrelForward;
        }

        if (Weapon.ConsumeFireOnBoltClose())
        {
            if (IsHeld || m_isHandleHeld)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideForwardHeld);
            }
            else
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideForward);
            }

            if (Weapon.FireFromOpenBolt())
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[SemiCloseFullOpenBolt] Fired on arrival at Forward (Open-Bolt strike).");
                }
            }
        }
        else
        {
            // The closing path tells the weapon the bolt closed without firing and uncocks the
            // hammer.
            Weapon.OnBoltClosedWithoutFiring();

            Weapon.CockHammer(false);

            if (IsHeld || m_isHandleHeld)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideForwardHeld);
            }
            else
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideForward);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenBolt] Closed into battery without firing.");
            }
        }
    }

    public void BoltEvent_EjectRound()
    {
        if (Weapon == null)
        {
            return;
        }

        Weapon.EjectExtractedRound();

        // The flag is true only in closed-bolt mode with the bolt worked by hand or by the handle;
        // the firing cycle and open-bolt mode pass false.
        bool isClassicFG42Cock = !Weapon.IsActiveOpenBoltMode() && (IsHeld || m_isHandleHeld);
        Weapon.CockHammer(isClassicFG42Cock);
    }

    public void BoltEvent_ExtractRoundFromMag()
    {
        if (Weapon != null)
        {
            Weapon.BeginChamberingRound();
        }
    }

    /// <summary>
    /// The locked-back sound takes priority over the sear catch. A bolt that reaches Locked with
    /// neither the catch nor the sear engaged makes no sound.
    /// </summary>
    public void BoltEvent_BoltCaught()
    {
        if (Weapon == null)
        {
            return;
        }

        if (m_isBoltLocked)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideBackLocked);
        }
        else if (Weapon.ShouldSearHoldBolt())
        {
            Weapon.OnBoltCaughtOnSear();
            Weapon.PlayAudioEvent(FirearmAudioEventType.CatchOnSear);
        }
    }

    public void BoltEvent_SmackRear()
    {
        if (Weapon == null)
        {
            return;
        }

        // Pulling the bolt fully rear by hand releases the catch, unless the sear holds it or the
        // weapon keeps the bolt locked with no magazine.
        if (!Weapon.ShouldSearHoldBolt())
        {
            if (IsHeld || m_isHandleHeld)
            {
                if (!Weapon.BoltLocksWhenNoMagazineFound || Weapon.Magazine != null)
                {
                    ReleaseBolt();
                }
            }
        }

        if (Weapon.EjectsMagazineOnEmpty && Weapon.Magazine != null && !Weapon.Magazine.HasARound())
        {
            Weapon.EjectMag(false);
        }

        // Runs after the release above, so a missing magazine re-locks the catch on this impact.
        if (Weapon.BoltLocksWhenNoMagazineFound && Weapon.Magazine == null)
        {
            LockBolt();
        }

        // A grabbed bolt always uses the held sound. A held handle uses it only when the clip set
        // actually contains held clips.
        if (IsHeld || (Weapon.HasHandle && Weapon.Handle != null && Weapon.Handle.IsHeld && Weapon.AudioClipSet != null && Weapon.AudioClipSet.BoltSlideBackHeld.Clips.Count > 0))
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideBackHeld);
        }
        else
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.BoltSlideBack);
        }
    }
}
