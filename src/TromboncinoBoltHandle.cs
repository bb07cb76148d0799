/*
 * Drives one receiver's bolt on a two-receiver rifle and lets it be pulled out as a separate
 * object or docked back. While mounted, UpdateInteraction moves the bolt toward the hand, cocks
 * the Tromboncino hammer on the handle-rotation edge chosen by CockType, derives Forward/Mid/Rear
 * from the bolt's world travel fraction and feeds it to that side's bolt update. With the bolt
 * rear and handle up, drawing the hand a tug distance past Point_Rearward detaches it. That
 * distance is shorter while the rifle's trigger is held. DetachBolt ejects any chambered round and
 * spawns a standalone bolt into the hand; DockBolt reverses this.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Dual-receiver bolt action handle component.
/// Handles physical motion tracking, dynamic detachment threshold (with rifle trigger assist),
/// and safe bolt transfer between rifle chambers and minimised standalone instances.
/// </summary>
public class TromboncinoBoltHandle : BoltActionRifle_Handle
{
    /// <summary>
    /// Chooses which rifle data this handle uses: Carcano reads and writes the base rifle's chamber
    /// and bolt state, Tromboncino uses the TromboncinoRifle's propellant chamber and its own bolt
    /// update.
    /// </summary>
    public enum ReceiverSide
    {
        Carcano,
        Tromboncino
    }

    [Header("Receiver Assignment")]
    [Tooltip("Specifies whether this bolt handle belongs to the main Carcano rifle or the right-side Tromboncino receiver.")]
    public ReceiverSide Side = ReceiverSide.Carcano;

    [Header("Detached Bolt Configuration")]
    [Tooltip("Asset reference to the detached TromboncinoStandaloneBolt prefab.")]
    public GameObject DetachedBoltPrefab;
    [Tooltip("Receiver socket component placed at the rear of this receiver.")]
    public TromboncinoBoltSocket ReceiverSocket;
    [Tooltip("Transform on the front face of the bolt cylinder where the cartridge seats. Falls back to BoltActionHandleRoot if empty.")]
    public Transform BoltFace;
    [Tooltip("Bolt child objects (BoltHandle, Hammer_Geo, Tromboncinom28_Safety) to hide when this bolt is removed without disabling _BoltRoot.")]
    public GameObject[] BoltVisualsToHide;

    [Header("Two-Stage Tug Detachment")]
    [Tooltip("If true, quickbolting (initiated via touchpad/BY on the foregrip) will never yank the bolt out.")]
    public bool BlockDetachDuringQuickbolt = true;
    [Tooltip("If true, the bolt can ONLY be removed while holding the main-hand rifle trigger (prevents accidental yanks under stress).")]
    public bool RequireTriggerToDetach = false;
    /// <summary>
    /// Both distances are world units measured along the Forward-to-Rearward axis beyond
    /// Point_Rearward; with the defaults, holding the rifle trigger cuts the required pull from
    /// 0.14 to 0.015.
    /// </summary>
    [Tooltip("Pull distance rearward past Point_Rearward required to remove the bolt WITHOUT holding the rifle trigger.")]
    public float HardTugDistance = 0.14f;
    [Tooltip("Pull distance rearward past Point_Rearward required to remove the bolt WHILE holding the rifle trigger.")]
    public float GentleTugDistance = 0.015f;

    [Header("Audio Events")]
    [Tooltip("Sound played when the bolt is extracted from this receiver.")]
    public AudioEvent AudEvent_Detach;
    [Tooltip("Sound played when the bolt is docked into this receiver.")]
    public AudioEvent AudEvent_Dock;

    // State tracking
    private bool m_isBoltMounted = true;
    /// <summary>
    /// Seconds before a tug may detach; reset to 0.5 on every mount, removal or dock and counted
    /// down only inside UpdateInteraction, so it elapses only while the bolt is held.
    /// </summary>
    private float m_detachCooldown = 0f;
    /// <summary>
    /// Hysteresis latch: must be set, by being near Point_Rearward or away from the rear/up pose,
    /// before reaching the full tug distance can detach.
    /// </summary>
    private bool m_canTugDetach = false;
    /// <summary>
    /// Set after docking so the hand that docked, already past Point_Rearward, cannot pull the bolt
    /// straight back out. Cleared when travel drops below 0.85, the hand comes within a quarter of
    /// the tug distance, or the interaction ends.
    /// </summary>
    private bool m_requireFreshPullAfterDock = false;
    /// <summary>
    /// Stays null when the owning rifle is a plain BoltActionRifle; every Tromboncino path checks
    /// it.
    /// </summary>
    private TromboncinoRifle m_tromboncinoRifle;
    /// <summary>
    /// Accumulated virtual handle progress, clamped to 0..1, used only by DriveTromboncinoBolt.
    /// </summary>
    private float m_fakeTromboncinoDrive = 0f;
    private Collider m_myCollider;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    public bool IsBoltMounted => m_isBoltMounted;

    public override void Awake()
    {
        base.Awake();
        m_tromboncinoRifle = Rifle as TromboncinoRifle;
        m_myCollider = GetComponent<Collider>();

        // Fill in missing extraction transforms on the parent rifle/receiver
        if (Side == ReceiverSide.Carcano && Rifle != null)
        {
            // Only unset extraction transforms are filled, so editor assignments win; the bolt
            // face is preferred over the root as the ejecting point.
            Transform src = BoltFace != null ? BoltFace : BoltActionHandleRoot;
            if (Rifle.Extraction_ChamberPos == null && Rifle.Chamber != null)
            {
                Rifle.Extraction_ChamberPos = Rifle.Chamber.transform;
            }
            if (Rifle.Extraction_Ejecting == null && src != null)
            {
                Rifle.Extraction_Ejecting = src;
            }
        }
        else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
        {
            Transform src = BoltFace != null ? BoltFace : BoltActionHandleRoot;
            if (m_tromboncinoRifle.TromboncinoExtraction_ChamberPos == null && m_tromboncinoRifle.PropellantChamber != null)
            {
                m_tromboncinoRifle.TromboncinoExtraction_ChamberPos = m_tromboncinoRifle.PropellantChamber.transform;
            }
            if (m_tromboncinoRifle.TromboncinoExtraction_Ejecting == null && src != null)
            {
                m_tromboncinoRifle.TromboncinoExtraction_Ejecting = src;
            }
        }

        // Ensure proper initial component visibility and component states
        if (Side == ReceiverSide.Carcano)
        {
            // A Carcano bolt starts mounted with its socket disarmed. A Tromboncino bolt starts
            // removed: rearward, hidden, chamber closed and socket armed to accept a standalone
            // bolt.
            m_isBoltMounted = true;
            SetBoltVisualsActive(true);
            if (ReceiverSocket != null) ReceiverSocket.SetArmed(false);
        }
        else
        {
            ForceSetMountedState(false);
        }
    }

    /// <summary>
    /// Calculates the world-space travel LERP fraction (0.0 = Forward/Home, 1.0 = Rearward/Back) for this bolt.
    /// </summary>
    private float CalculateWorldBoltLerp()
    {
        // Projects the root onto the Forward-to-Rearward segment. Example: Forward at 0, Rearward
        // at 0.1 on one axis, root at 0.03 gives Dot 0.003 over lenSq 0.01, so 0.3. Positions past
        // either end clamp to 0 or 1, and a near-zero segment returns 0.
        if (Point_Forward == null || Point_Rearward == null || BoltActionHandleRoot == null) return 0f;

        Vector3 start = Point_Forward.position;
        Vector3 end = Point_Rearward.position;
        Vector3 delta = end - start;
        float lenSq = delta.sqrMagnitude;
        if (lenSq <= 0.000001f) return 0f;

        float currentDist = Vector3.Dot(BoltActionHandleRoot.position - start, delta);
        return Mathf.Clamp01(currentDist / lenSq);
    }

    /// <summary>
    /// Converts the local HandPosOffset vector from BoltActionHandleRoot space into world space.
    /// </summary>
    private Vector3 GetHandPosOffsetWorld()
    {
        if (BoltActionHandleRoot == null) return Vector3.zero;
        // Uses only the root's unit axes, so scale is ignored, giving a world vector that can be
        // subtracted from a world hand position.
        return (HandPosOffset.x * BoltActionHandleRoot.right) +
               (HandPosOffset.y * BoltActionHandleRoot.up) +
               (HandPosOffset.z * BoltActionHandleRoot.forward);
    }

    private void SetBoltVisualsActive(bool active)
    {
        if (m_myCollider != null)
        {
            // The collider follows visibility, so a removed bolt cannot be grabbed.
            m_myCollider.enabled = active;
        }

        // Listed visuals take priority. Otherwise the handle child toggles, but never the root or
        // this object, since deactivating this object would stop this component.
        if (BoltVisualsToHide != null && BoltVisualsToHide.Length > 0)
        {
            for (int i = 0; i < BoltVisualsToHide.Length; i++)
            {
                if (BoltVisualsToHide[i] != null)
                {
                    BoltVisualsToHide[i].SetActive(active);
                }
            }
        }
        else if (BoltActionHandle != null && BoltActionHandle != BoltActionHandleRoot && BoltActionHandle != transform)
        {
            BoltActionHandle.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Snaps the bolt to a mounted pose (forward, handle down, socket disarmed) or a removed pose
    /// (rearward, handle up, socket armed, chamber closed). It pushes the matching state to the
    /// rifle without ejecting, spawning or playing sound. Mounting also sets the fresh-pull flag,
    /// and both poses restart the 0.5 s cooldown.
    /// </summary>
    public void ForceSetMountedState(bool mounted)
    {
        m_isBoltMounted = mounted;
        m_canTugDetach = false;
        m_requireFreshPullAfterDock = mounted;
        m_detachCooldown = 0.5f;

        if (mounted)
        {
            if (BoltActionHandleRoot != null && Point_Forward != null)
            {
                BoltActionHandleRoot.position = Point_Forward.position;
            }
            SetBoltVisualsActive(true);
            if (BoltActionHandle != null)
            {
                // MinRot is the closed handle angle; the removed and docked poses use
                // UnlockThreshold, matching their handle-up state.
                rotAngle = MinRot;
                BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, rotAngle);
            }
            if (UsesExtraRotationPiece && ExtraRotationPiece != null)
            {
                ExtraRotationPiece.localEulerAngles = new Vector3(0f, 0f, rotAngle);
            }
            HandleState = BoltActionHandleState.Forward;
            LastHandleState = BoltActionHandleState.Forward;
            HandleRot = BoltActionHandleRot.Down;
            LastHandleRot = BoltActionHandleRot.Down;

            if (ReceiverSocket != null) ReceiverSocket.SetArmed(false);

            if (Side == ReceiverSide.Carcano && Rifle != null)
            {
                Rifle.CurBoltHandleState = BoltActionHandleState.Forward;
                Rifle.LastBoltHandleState = BoltActionHandleState.Forward;
                Rifle.BoltLerp = 0f;
            }
            else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
            {
                m_tromboncinoRifle.ForceTromboncinoBoltState(BoltActionHandleState.Forward, 0f);
            }
        }
        else
        {
            if (BoltActionHandleRoot != null && Point_Rearward != null)
            {
                BoltActionHandleRoot.position = Point_Rearward.position;
            }
            SetBoltVisualsActive(false);
            if (BoltActionHandle != null)
            {
                rotAngle = UnlockThreshold;
                BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, rotAngle);
            }
            HandleState = BoltActionHandleState.Rear;
            LastHandleState = BoltActionHandleState.Rear;
            HandleRot = BoltActionHandleRot.Up;
            LastHandleRot = BoltActionHandleRot.Up;

            if (ReceiverSocket != null) ReceiverSocket.SetArmed(true);

            FVRFireArmChamber ch = GetTargetChamber();
            if (ch != null)
            {
                // The chamber stays inaccessible while the bolt is out, as DetachBolt also does.
                ch.IsAccessible = false;
            }

            if (Side == ReceiverSide.Carcano && Rifle != null)
            {
                Rifle.CurBoltHandleState = BoltActionHandleState.Rear;
                Rifle.LastBoltHandleState = BoltActionHandleState.Rear;
                Rifle.BoltLerp = 1f;
            }
            else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
            {
                m_tromboncinoRifle.ForceTromboncinoBoltState(BoltActionHandleState.Rear, 1f);
            }
        }
    }

    /// <summary>
    /// The Tromboncino side falls back to the base rifle's chamber when the rifle is not a
    /// TromboncinoRifle; it returns null only when no rifle is assigned.
    /// </summary>
    private FVRFireArmChamber GetTargetChamber()
    {
        if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
            return m_tromboncinoRifle.PropellantChamber;
        if (Rifle != null)
            return Rifle.Chamber;
        return null;
    }

    public override bool IsInteractable()
    {
        // A removed bolt is never grabbable. On a TromboncinoRifle, the rifle's per-receiver check
        // and selection restriction replace the base check.
        if (!m_isBoltMounted) return false;

        if (m_tromboncinoRifle != null)
        {
            return m_tromboncinoRifle.CanReceiverBoltMove(this) && !IsSelectionRestricted();
        }
        return base.IsInteractable();
    }

    /// <summary>
    /// Moves the Tromboncino bolt by a signed progress step instead of a hand. From 0 to 0.5 the
    /// target slerps from bolt-down to bolt-up, lifting the handle; from 0.5 to 1 it lerps from
    /// bolt-up to bolt-back. For example, a total of 0.75 is halfway along the rearward stroke.
    /// Ignored when unmounted, on the Carcano side, or without a TromboncinoRifle.
    /// </summary>
    public void DriveTromboncinoBolt(float amount)
    {
        if (!m_isBoltMounted || Side != ReceiverSide.Tromboncino || m_tromboncinoRifle == null) return;

        m_fakeTromboncinoDrive += amount;
        m_fakeTromboncinoDrive = Mathf.Clamp(m_fakeTromboncinoDrive, 0f, 1f);

        Vector3 localTarget;
        if (m_fakeTromboncinoDrive < 0.5f)
        {
            localTarget = Vector3.Slerp(m_localHandPos_BoltDown, m_localHandPos_BoltUp, m_fakeTromboncinoDrive * 2f);
        }
        else
        {
            localTarget = Vector3.Lerp(m_localHandPos_BoltUp, m_localHandPos_BoltBack, (m_fakeTromboncinoDrive - 0.5f) * 2f);
        }

        // The stored hand positions are rifle-local, so they are converted to world space before
        // the base manipulation.
        Vector3 worldTarget = Rifle.transform.TransformPoint(localTarget);

        base.ManipulateBoltUsingPosition(worldTarget, true);

        float lerp = CalculateWorldBoltLerp();
        // These 0.05/0.95 bands are wider than the 0.025/0.975 bands used for hand-driven motion.
        if (lerp < 0.05f) HandleState = BoltActionHandleState.Forward;
        else if (lerp > 0.95f) HandleState = BoltActionHandleState.Rear;
        else HandleState = BoltActionHandleState.Mid;

        // The hammer cocks once per transition: OnUp when the handle first reaches Up, OnClose
        // when it first returns Down.
        if (HandleRot == BoltActionHandleRot.Up && LastHandleRot != BoltActionHandleRot.Up)
        {
            if (Rifle.CockType == BoltActionRifle.HammerCockType.OnUp)
            {
                m_tromboncinoRifle.CockTromboncinoHammer();
            }
        }
        else if (HandleRot == BoltActionHandleRot.Down && LastHandleRot != BoltActionHandleRot.Down)
        {
            if (Rifle.CockType == BoltActionRifle.HammerCockType.OnClose)
            {
                m_tromboncinoRifle.CockTromboncinoHammer();
            }
        }

        m_tromboncinoRifle.UpdateTromboncinoBolt(HandleState, lerp, false);
        LastHandleState = HandleState;
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        if (!m_isBoltMounted) return;

        // While a clip sits in the Carcano, touching the bolt ejects the clip and skips all bolt
        // motion that frame.
        if (Side == ReceiverSide.Carcano && Rifle != null && Rifle.Clip != null)
        {
            Rifle.EjectClip();
            return;
        }

        if (m_detachCooldown > 0f) m_detachCooldown -= Time.deltaTime;

        BoltActionHandleRot prevRot = HandleRot;
        // Moves the handle toward the hand and updates HandleRot. The result is later checked with
        // UsesQuickRelease to return the hand to the rifle.
        bool QuickBeltKeyPressed = base.ManipulateBoltUsingPosition(hand.Input.Pos, false);

        if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
        {
            if (HandleRot == BoltActionHandleRot.Up && prevRot != BoltActionHandleRot.Up)
            {
                if (Rifle.CockType == BoltActionRifle.HammerCockType.OnUp)
                {
                    m_tromboncinoRifle.CockTromboncinoHammer();
                }
            }
            else if (HandleRot == BoltActionHandleRot.Down && prevRot != BoltActionHandleRot.Down)
            {
                if (Rifle.CockType == BoltActionRifle.HammerCockType.OnClose)
                {
                    m_tromboncinoRifle.CockTromboncinoHammer();
                }
            }
        }

        // ── Dynamic Two-Stage Tug Threshold ───────────────────────────────────
        bool isCatchHeld = false;
        float currentLerp = CalculateWorldBoltLerp();
        // The assist flag comes from the bolt hand: A/X in streamlined mode, otherwise a touchpad
        // press within 45 degrees of straight down.
        if (m_hand != null)
        {
            if (m_hand.IsInStreamlinedMode)
            {
                if (m_hand.Input.AXButtonPressed) isCatchHeld = true;
            }
            else
            {
                if (m_hand.Input.TouchpadPressed && Vector3.Angle(m_hand.Input.TouchpadAxes, Vector2.down) < 45f) isCatchHeld = true;
            }
        }

        // The end bands are 2.5% of travel; for example, a lerp of 0.98 is Rear and 0.97 is Mid.
        if (currentLerp < 0.025f)
        {
            HandleState = BoltActionHandleState.Forward;
        }
        else if (currentLerp > 0.975f)
        {
            HandleState = BoltActionHandleState.Rear;
        }
        else
        {
            HandleState = BoltActionHandleState.Mid;
        }

        // A non-null round from the bolt update blocks detachment and makes the bolt hand take
        // that round at the end.
        FVRFireArmRound nextRound = null;
        if (Side == ReceiverSide.Carcano && Rifle != null)
        {
            nextRound = Rifle.UpdateBolt(HandleState, currentLerp, isCatchHeld);
        }
        else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
        {
            nextRound = m_tromboncinoRifle.UpdateTromboncinoBolt(HandleState, currentLerp, isCatchHeld);
        }

        LastHandleState = HandleState;
        UpdateProxyRoundPosition();

        // Hold state and trigger bookkeeping are set here directly, since this override never
        // calls the base update.
        IsHeld = true;
        m_hand = hand;
        if (!m_hasTriggeredUpSinceBegin)
        {
            if (m_hand.Input.TriggerFloat < 0.15f) m_hasTriggeredUpSinceBegin = true;
        }

        if (triggerCooldown > 0f) triggerCooldown -= Time.deltaTime;

        if (m_requireFreshPullAfterDock)
        {
            // Sliding the bolt below 85% of its travel counts as a fresh pull, re-enabling
            // detachment after a dock.
            if (currentLerp < 0.85f)
            {
                m_requireFreshPullAfterDock = false;
            }
        }

        // ── Two-Stage Physical Detachment Check ──────────────────────────────
        if (HandleState == BoltActionHandleState.Rear && HandleRot == BoltActionHandleRot.Up && nextRound == null)
        {
            // Detach assist reads the trigger of the hand holding the rifle, not the bolt hand.
            bool triggerActive = (Rifle != null && Rifle.IsHeld && Rifle.m_hand != null && Rifle.m_hand.Input.TriggerPressed);
            bool quickboltBlock = (BlockDetachDuringQuickbolt && m_wasTPInitiated);
            bool triggerBlock = (RequireTriggerToDetach && !triggerActive);
            float requiredTugDist = triggerActive ? GentleTugDistance : HardTugDistance;

            // Physical distance of hand past Point_Rearward along receiver channel axis
            Vector3 axis = (Point_Rearward.position - Point_Forward.position).normalized;
            // Removing the hand offset yields the handle point, so pullDist is 0 with the handle
            // exactly at Point_Rearward and grows as it is drawn further back.
            Vector3 grabPos = hand.Input.Pos - GetHandPosOffsetWorld();
            float pullDist = Vector3.Dot(grabPos - Point_Rearward.position, axis);

            // Fail-safe reset if bolt slides forward easily
            if (m_requireFreshPullAfterDock && pullDist < (requiredTugDist * 0.25f))
            {
                m_requireFreshPullAfterDock = false;
            }

            if (!quickboltBlock && !triggerBlock && !m_requireFreshPullAfterDock)
            {
                if (m_detachCooldown <= 0f)
                {
                    // Hysteresis tracking: cock pull flag when hand is near Point_Rearward
                    if (pullDist < (requiredTugDist * 0.5f))
                    {
                        m_canTugDetach = true;
                    }

                    // Without the trigger, the latch sets once pullDist is under 0.07 and
                    // detachment fires at 0.14 or more. With the trigger held, the same steps
                    // happen at 0.0075 and 0.015.
                    if (m_canTugDetach && pullDist >= requiredTugDist)
                    {
                        // Trigger assist animation sync if rifle trigger was pulled
                        if (triggerActive && m_tromboncinoRifle != null)
                        {
                            m_tromboncinoRifle.NotifyTriggerUsedForBoltRelease();
                        }

                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[TromboncinoBoltHandle] Detaching bolt from {Side} (TriggerAssist={triggerActive}, Pull={pullDist:F3}).");
                        }
                        // DetachBolt ends this interaction, so returning avoids using the hand
                        // again this frame.
                        DetachBolt(hand);
                        return;
                    }
                }
            }
        }
        else
        {
            // Outside the rear/up pose, the latch arms freely once the cooldown has run and no
            // fresh pull is pending.
            if (!m_requireFreshPullAfterDock && m_detachCooldown <= 0f)
            {
                m_canTugDetach = true;
            }
        }

        // Quick-Return relocation if nothing seats
        if (nextRound == null)
        {
            // Hands control back to the rifle only for a touchpad-initiated grab when the rifle is
            // unheld or only alt-held.
            if (QuickBeltKeyPressed && UsesQuickRelease && m_wasTPInitiated && Rifle != null)
            {
                if (Rifle.IsAltHeld || !Rifle.IsHeld)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    EndInteraction(hand);
                    Rifle.BeginInteraction(hand);
                    hand.ForceSetInteractable(Rifle);
                    if (!hand.Input.TriggerPressed) Rifle.SetHasTriggeredUp();
                }
            }
        }

        // Shared hand transition on seating
        if (nextRound != null)
        {
            // When a round is produced, the bolt hand drops the bolt and takes the round.
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            EndInteraction(hand);
            nextRound.BeginInteraction(hand);
            hand.ForceSetInteractable(nextRound);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Ending a grab clears any pending fresh pull, so a later grab can detach once the latch
        // rearms.
        m_requireFreshPullAfterDock = false;
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (m_isBoltMounted)
        {
            UpdateProxyRoundPosition();
        }
    }

    /// <summary>
    /// Keeps a chambered proxy round at the bolt face, or the root, so it travels with the bolt.
    /// </summary>
    private void UpdateProxyRoundPosition()
    {
        FVRFireArmChamber ch = GetTargetChamber();
        if (ch != null && ch.IsFull && ch.ProxyRound != null)
        {
            Transform src = BoltFace != null ? BoltFace : BoltActionHandleRoot;
            if (src != null)
            {
                ch.ProxyRound.position = src.position;
                ch.ProxyRound.rotation = src.rotation;
            }
        }
    }

    // ── Extraction and Position Composition ──────────────────────────────────

    public void DetachBolt(FVRViveHand hand)
    {
        if (hand != null)
        {
            // The bolt is released from the hand first so the spawned standalone bolt can take
            // that same hand.
            hand.EndInteractionIfHeld(this);
            EndInteraction(hand);
        }

        m_isBoltMounted = false;
        m_canTugDetach = false;
        m_requireFreshPullAfterDock = false;

        FVRFireArmChamber ch = GetTargetChamber();
        if (ch != null)
        {
            if (ch.IsFull)
            {
                // Ejection point precedence: the Tromboncino ejection transform on that side, then
                // the rifle's EjectionPos, then the chamber itself. The round is thrown upward at
                // 1.2 with no spin.
                Transform ej = (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null && m_tromboncinoRifle.TromboncinoEjectionPos != null)
                    ? m_tromboncinoRifle.TromboncinoEjectionPos
                    : (Rifle != null && Rifle.EjectionPos != null ? Rifle.EjectionPos : ch.transform);
                ch.EjectRound(ej.position, Vector3.up * 1.2f, Vector3.zero, ej.position, ej.rotation, false);
            }
            ch.IsAccessible = false;
        }

        if (ReceiverSocket != null) ReceiverSocket.SetArmed(false);
        SetBoltVisualsActive(false);

        // The standalone bolt spawns where the bolt root was, falling back to this object's
        // transform.
        Vector3 spawnPos = transform.position;
        Quaternion spawnRot = transform.rotation;
        if (BoltActionHandleRoot != null)
        {
            spawnPos = BoltActionHandleRoot.position;
            spawnRot = BoltActionHandleRoot.rotation;
        }

        if (DetachedBoltPrefab != null)
        {
            GameObject go = Instantiate(DetachedBoltPrefab, spawnPos, spawnRot);
            TromboncinoStandaloneBolt standaloneBolt = go.GetComponent<TromboncinoStandaloneBolt>();
            // Sound and hand transfer happen only if the prefab carries TromboncinoStandaloneBolt;
            // without a prefab the bolt is hidden and nothing spawns.
            if (standaloneBolt != null)
            {
                if (AudEvent_Detach != null)
                {
                    if (Rifle != null) Rifle.PlayAudioAsHandling(AudEvent_Detach, spawnPos);
                    else SM.PlayGenericSound(AudEvent_Detach, spawnPos);
                }

                if (hand != null)
                {
                    standaloneBolt.BeginInteraction(hand);
                    hand.ForceSetInteractable(standaloneBolt);
                    standaloneBolt.MatchHandGrip(hand);
                }
            }
        }

        // The receiver is left reporting a fully open bolt.
        if (Side == ReceiverSide.Carcano && Rifle != null)
        {
            Rifle.CurBoltHandleState = BoltActionHandleState.Rear;
            Rifle.LastBoltHandleState = BoltActionHandleState.Rear;
            Rifle.BoltLerp = 1f;
        }
        else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
        {
            m_tromboncinoRifle.UpdateTromboncinoBolt(BoltActionHandleState.Rear, 1f, false);
        }
    }

    /// <summary>
    /// Consumes the standalone bolt and restores this bolt at the rear with the handle up, so the
    /// player then pushes it forward and turns it down. A null standalone does nothing.
    /// </summary>
    public void DockBolt(TromboncinoStandaloneBolt standalone, FVRViveHand hand)
    {
        if (standalone == null) return;

        if (hand != null)
        {
            hand.EndInteractionIfHeld(standalone);
            standalone.EndInteraction(hand);
        }
        standalone.ClearQuickbeltState();
        Destroy(standalone.gameObject);

        if (BoltActionHandleRoot != null && Point_Rearward != null)
        {
            BoltActionHandleRoot.position = Point_Rearward.position;
        }
        SetBoltVisualsActive(true);
        if (BoltActionHandle != null)
        {
            rotAngle = UnlockThreshold;
            BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, rotAngle);
        }
        HandleState = BoltActionHandleState.Rear;
        LastHandleState = BoltActionHandleState.Rear;
        HandleRot = BoltActionHandleRot.Up;
        LastHandleRot = BoltActionHandleRot.Up;

        m_isBoltMounted = true;
        // The cooldown and fresh-pull flag stop the hand that just docked, still near the rear,
        // from tugging the bolt straight back out.
        m_detachCooldown = 0.5f;
        m_canTugDetach = false;
        m_requireFreshPullAfterDock = true;

        if (AudEvent_Dock != null && Point_Rearward != null)
        {
            if (Rifle != null) Rifle.PlayAudioAsHandling(AudEvent_Dock, Point_Rearward.position);
            else SM.PlayGenericSound(AudEvent_Dock, Point_Rearward.position);
        }

        if (m_tromboncinoRifle != null)
        {
            m_tromboncinoRifle.SyncSafetyDisplays();
        }

        if (Side == ReceiverSide.Carcano && Rifle != null)
        {
            Rifle.CurBoltHandleState = BoltActionHandleState.Rear;
            Rifle.LastBoltHandleState = BoltActionHandleState.Rear;
            Rifle.BoltLerp = 1f;
            // The Carcano side also runs a full bolt update at the fully open position after
            // setting its state fields.
            Rifle.UpdateBolt(BoltActionHandleState.Rear, 1f, false);
        }
        else if (Side == ReceiverSide.Tromboncino && m_tromboncinoRifle != null)
        {
            m_tromboncinoRifle.UpdateTromboncinoBolt(BoltActionHandleState.Rear, 1f, false);
        }

        UpdateProxyRoundPosition();

        if (hand != null)
        {
            // The docking hand takes the mounted bolt directly, so the stroke continues without a
            // regrab.
            BeginInteraction(hand);
            hand.ForceSetInteractable(this);
        }

        if (EnableDebugLogging) Debug.Log($"[TromboncinoBoltHandle] Docked standalone bolt into {Side} receiver.");
    }
}
