/*
 * Drives a lifter spoon on a bolt-action rifle's integrated tube magazine once per frame. Update
 * runs three steps in order: it notices rounds added to the tube and starts a hold timer with
 * haptic and sound cues, then works out how far down the spoon should be from bolt travel, a held
 * cartridge, a hand grab or that timer, and switches the tube load trigger and chamber access to
 * match, and finally slides a copy of the top tube round onto the spoon. SetManualHandPush and
 * ProjectPointOntoSpoonPath are public entry points that feed hand-driven push depth into the same
 * shared state. Every spoon position is one normalized depth value, 0 up and 1 down, that all
 * steps read and write.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Central logic manager for the Mauser Model 1887 trigger-guard-integrated lifter spoon.
/// Configures weapon magazine settings, tube retainer triggers, and animates interactive,
/// proxy round arrivals into the tubular storage area.
/// </summary>
public class Mauser1887Lifter : MonoBehaviour
{
    /// <summary>
    /// Every per-frame step is skipped while Rifle is null. A missing Magazine or Chamber is
    /// handled as an empty tube or an empty chamber, and the other steps still run.
    /// </summary>
    [Header("Weapon & Trigger References")]
    [Tooltip("Reference to the BoltActionRifle on this prefab. Auto-populated from this GameObject if left empty.")]
    public BoltActionRifle Rifle;

    /// <summary>
    /// Its active state is set only by UpdateLifterAndReloadState. That method turns it on only
    /// when the spoon is at least SpoonRoundUnlockThreshold down, the bolt is open far enough, no
    /// round has been extracted and the tube is not full. Awake only checks its tag and component.
    /// </summary>
    [Tooltip("Child GameObject (_MagazineReloadTrigger) with a trigger Collider, Tag 'FVRFireArmMagazineReloadTrigger', and FVRFireArmMagazineReloadTrigger component. Do NOT assign this to BoltActionRifle.ReloadTriggerWell.")]
    public GameObject TubeLoadTrigger;

    [Header("Lifter Spoon Transform & Pose")]
    [Tooltip("Transform of the pivoting lifter spoon mesh (ramp).")]
    public Transform LifterSpoon;

    /// <summary>
    /// The mesh and material are replaced each frame from the top tube round while a round is
    /// needed, so the prefab's own mesh is only a placeholder. Its starting local pose is cached in
    /// Awake as the resting spot.
    /// </summary>
    [Header("Spoon Round Visual & 3-Stage Interpolation")]
    [Tooltip("Child MeshFilter on LifterSpoon representing the cartridge resting in the spoon trough (e.g. cal_792x57mm_FMJ (1)).")]
    public MeshFilter SpoonRoundMeshFilter;

    [Tooltip("Child MeshRenderer on LifterSpoon representing the cartridge resting in the spoon trough.")]
    public MeshRenderer SpoonRoundMeshRenderer;

    /// <summary>
    /// This is the start pose of the slide. If neither this nor TubeLoadTrigger is set, the round
    /// appears straight at its resting pose on the spoon.
    /// </summary>
    [Tooltip("Optional Transform at the mouth of the tube magazine where rounds slide out from onto the lowered spoon. Defaults to TubeLoadTrigger if left empty.")]
    public Transform SpoonTubeMouthPoint;

    [Header("Physical Spoon Push Zone & Haptics")]
    [Tooltip("Empty Transform (_Spoon_Top) marking the TOP position where your hand or cartridge first contacts the spoon.")]
    public Transform SpoonTopPoint;

    /// <summary>
    /// ProjectPointOntoSpoonPath returns depth 0 at SpoonTopPoint and 1 at this point. If the two
    /// points coincide, every projected depth stays 0.
    /// </summary>
    [Tooltip("Empty Transform (_Spoon_Bottom) marking the BOTTOM position that exposes the under-barrel tube mouth.")]
    public Transform SpoonBottomPoint;

    [Header("Audio")]
    [Tooltip("Optional handling AudioEvent played when the bolt trips the spoon UP at Rear.")]
    public AudioEvent LifterSnapUpSound;

    [Tooltip("Optional handling AudioEvent played when pushing the spoon latches or reaches the bottom unlock stop.")]
    public AudioEvent SpoonBottomOutSound;

    [Tooltip("Optional handling AudioEvent played when a cartridge clicks past the tube retainer stop.")]
    public AudioEvent TubeStopClickSound;

    [Tooltip("Optional handling AudioEvent played when releasing an unlatched empty-hand grab lets the spoon snap back up.")]
    public AudioEvent SpoonSpringReturnSound;

    [Header("Lifter Settings")]
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Automatically sets HideAllProxies = false and IsDropInLoadable = true on the integrated tube magazine in Awake so tube rounds stay visible and loadable.")]
    public bool ConfigureMagazineDefaults = true;

    /// <summary>
    /// ApplySpoonRotationImmediate maps depth 0 to this pose and depth 1 to SpoonDownLocalEuler
    /// with a quaternion Slerp, so these two poses fully define the spoon's swing.
    /// </summary>
    [Tooltip("Local Euler angles of LifterSpoon when raised UP at the rear bolt stop.")]
    public Vector3 SpoonUpLocalEuler = Vector3.zero;

    [Tooltip("Local Euler angles of LifterSpoon when pressed DOWN flush with the receiver floor.")]
    public Vector3 SpoonDownLocalEuler = new Vector3(-25f, 0f, 0f);

    [Header("Spring Physics & Spoon Pushing")]
    [Tooltip("Speed in normalized units per second at which the spoon springs UP or moves under tension.")]
    public float SpoonUpSpeed = 14.0f;

    /// <summary>
    /// This speed is used whenever the target depth is deeper than the current depth, and
    /// SpoonUpSpeed covers every rise. At 8, a full top-to-bottom swing takes 0.125 s; at 14, a
    /// full rise takes about 0.07 s.
    /// </summary>
    [Tooltip("Speed in normalized units per second when depressing the spoon against spring resistance.")]
    public float SpoonPushResistanceSpeed = 8.0f;

    /// <summary>
    /// The same speed drives retraction back into the tube. At 8, a round crosses from the mouth to
    /// the spoon in 0.125 s.
    /// </summary>
    [Tooltip("Speed in normalized units per second for a round sliding between the tube mouth and the lowered spoon.")]
    public float TubeToSpoonSlideSpeed = 8.0f;

    /// <summary>
    /// This is compared with the distance from the held round's position to its projected point. A
    /// round outside the radius is ignored, however deep its projection.
    /// </summary>
    [Tooltip("Maximum distance in meters from the SpoonTopPoint-to-SpoonBottomPoint line for a held cartridge to engage the spoon.")]
    public float SpoonApproachRadius = 0.035f;

    [Tooltip("If true, disables loading directly into the chamber whenever the spoon is latched/pushed down so the magazine tube gets priority.")]
    public bool BlockChamberWhileSpoonDown = true;

    /// <summary>
    /// The three depth thresholds are meant to rise in order. This one closes the chamber;
    /// SpoonRoundUnlockThreshold makes a held round count as pushing and lets the trigger open;
    /// SpoonLatchThreshold latches a hand grab and marks the bottom-out cue.
    /// </summary>
    [Tooltip("Push depth (0.0 to 1.0) along SpoonTopPoint-to-SpoonBottomPoint before Chamber.IsAccessible is temporarily disabled when approaching with a held round.")]
    public float RoundChamberBlockPushLerp = 0.05f;

    /// <summary>
    /// For the trigger this is compared with the spoon's animated depth. For
    /// m_isRoundPushingSpoonDown it is compared with the held round's projected depth. The trigger
    /// can therefore trail the round while the spoon catches up.
    /// </summary>
    [Tooltip("Normalized push depth (0.0 to 1.0) required before TubeLoadTrigger turns on to allow loading rounds into the tube.")]
    public float SpoonRoundUnlockThreshold = 0.45f;

    [Tooltip("Normalized push depth (0.0 to 1.0) required when grabbing the spoon by hand to latch it down until the bolt closes.")]
    public float SpoonLatchThreshold = 0.65f;

    /// <summary>
    /// Values below 1 are treated as 1. With 4, depths 0 to 1 fall into tick indices 0 to 4, so a
    /// full push buzzes four times.
    /// </summary>
    [Tooltip("Number of graduated haptic spring-compression ticks felt while pushing the spoon from top to bottom.")]
    public int SpoonHapticTicks = 4;

    /// <summary>
    /// This is the shared gate for hand grabs, round pushes and the tube trigger. The bolt handle
    /// must also be out of its Forward state.
    /// </summary>
    [Tooltip("Minimum BoltLerp (0 = Forward, 1 = Rear) required to push the spoon down and load rounds into the tube.")]
    public float MinOpenBoltLerpForLoad = 0.6f;

    /// <summary>
    /// While this timer runs, the spoon is forced fully down, the chamber stays blocked and the
    /// spoon round stays retracted between palmed rounds.
    /// </summary>
    [Tooltip("Seconds to hold the spoon depressed after a round enters the tube so palmed multi-round loading stays smooth across H3VR's 0.3s cooldown.")]
    public float PostLoadHoldDuration = 0.45f;

    [Header("Bolt Action Stroke")]
    [Tooltip("BoltLerp threshold above which the bolt trips the lifter spoon UP (when Cut-Off is OFF).")]
    public float LifterTripBoltLerp = 0.97f;

    /// <summary>
    /// At this point a tripped spoon starts being driven down. Its depth goes from 0 here to 1 at
    /// SpoonBoltPushDownEndLerp, and reaching that end value also clears the per-stroke trip.
    /// </summary>
    [Tooltip("BoltLerp where the closing bolt begins pressing the raised spoon back down and unlatches any manual spoon hold.")]
    public float SpoonBoltPushDownStartLerp = 0.55f;

    [Tooltip("BoltLerp where the closing bolt has forced the spoon completely down.")]
    public float SpoonBoltPushDownEndLerp = 0.20f;

    // State variables
    private bool m_lifterTrippedThisStroke = false;
    /// <summary>
    /// Only SetManualHandPush sets this. It is cleared when the cut-off engages, when the bolt
    /// reaches SpoonBoltPushDownStartLerp or Forward, or when a grab returns to depth 0.25 or less.
    /// </summary>
    private bool m_isSpoonLatchedDown = false;

    // Active manual hand-driven physical pressing state
    private bool m_manualHandPushActive = false;
    /// <summary>
    /// Only SetManualHandPush writes these values, and they keep their last value between calls. An
    /// active grab therefore overrides the spoon depth until a call with active set to false
    /// arrives.
    /// </summary>
    private float m_manualHandPushLerp = 0f;
    private FVRViveHand m_manualHand = null;

    private float m_currentSpoonDownLerp = 1.0f; // 1.0 = fully down, 0.0 = fully up

    // Cached local transforms to keep magazine round display pinned to the unbent spoon
    private Vector3 m_spoonRoundRestLocalPos = Vector3.zero;
    private Quaternion m_spoonRoundRestLocalRot = Quaternion.identity;

    // Physical round interaction & hysteresis tracking
    private bool m_isRoundPushingSpoonDown = false;
    /// <summary>
    /// UpdateTubeInsertionFeedback counts this down, and it may go below zero. Every reader tests
    /// only for a value above zero.
    /// </summary>
    private float m_postLoadHoldTimer = 0f;
    /// <summary>
    /// Holds the previous frame's round count. It is seeded in Awake so rounds already in the tube
    /// at start do not count as a new load.
    /// </summary>
    private int m_lastNumRounds = 0;

    // Debouncing and state-tracking for physical haptics and audio cues
    private int m_lastSpoonHapticTick = 0;
    private bool m_wasSpoonBottomedOut = false;
    /// <summary>
    /// Lets chamber access be restored only on the frame the block ends. On other frames, chamber
    /// access is left as the rifle set it.
    /// </summary>
    private bool m_wasBlockingChamber = false;
    private bool m_lastTubeTriggerActive = false;

    // Interpolation state for removal and arrival sliders
    private bool m_hasCachedSpoonRoundRest = false;
    /// <summary>
    /// 0 means the spoon round is at the tube mouth or hidden, and 1 means it rests on the spoon.
    /// The round is shown only above 0.001.
    /// </summary>
    private float m_tubeToSpoonLerp = 0f;
    private bool m_wasSpoonRoundShowing = false;

    /// <summary>
    /// If Rifle cannot be found, Awake stops early. Any other missing reference only logs an error,
    /// and setup continues.
    /// </summary>
    private void Awake()
    {
        if (Rifle == null)
        {
            Rifle = GetComponent<BoltActionRifle>();
        }

        if (Rifle == null)
        {
            Debug.LogError("[Mauser1887Lifter] Missing BoltActionRifle reference on " + gameObject.name + ".");
            return;
        }

        if (Rifle.Magazine == null)
        {
            Debug.LogError("[Mauser1887Lifter] Rifle.Magazine is not assigned on " + gameObject.name + ".");
        }
        else
        {
            m_lastNumRounds = Rifle.Magazine.m_numRounds;

            if (ConfigureMagazineDefaults)
            {
                Rifle.Magazine.HideAllProxies = false;
                Rifle.Magazine.IsDropInLoadable = true;
            }

            // Suppress arrival animation on scene start if magazine is pre-loaded and the cut-off is disengaged
            if (Rifle.Magazine.m_numRounds > 0 && !IsCutOffEngaged())
            {
                // Starting at 1 puts a preloaded round on the spoon at once, instead of sliding it
                // from the tube mouth on the first frame.
                m_tubeToSpoonLerp = 1.0f;
            }
        }

        if (TubeLoadTrigger != null)
        {
            if (!TubeLoadTrigger.CompareTag("FVRFireArmMagazineReloadTrigger"))
            {
                Debug.LogError("[Mauser1887Lifter] TubeLoadTrigger GameObject MUST use Unity Tag 'FVRFireArmMagazineReloadTrigger'!");
            }

            FVRFireArmMagazineReloadTrigger magTrigger = TubeLoadTrigger.GetComponent<FVRFireArmMagazineReloadTrigger>();
            if (magTrigger == null || magTrigger.Magazine == null)
            {
                Debug.LogError("[Mauser1887Lifter] TubeLoadTrigger is missing FVRFireArmMagazineReloadTrigger or its Magazine reference!");
            }
        }

        if (SpoonRoundMeshFilter != null)
        {
            // Cached before any animation moves the transform. UpdateSpoonRoundVisual overwrites
            // the world pose while sliding and needs this pose to return to.
            m_spoonRoundRestLocalPos = SpoonRoundMeshFilter.transform.localPosition;
            m_spoonRoundRestLocalRot = SpoonRoundMeshFilter.transform.localRotation;
            m_hasCachedSpoonRoundRest = true;
        }

        // The spoon starts fully down and is posed at once, so it does not sweep from
        // SpoonUpLocalEuler on the first frame.
        m_currentSpoonDownLerp = 1.0f;
        ApplySpoonRotationImmediate();
    }

    private void Start()
    {
        if (Rifle != null && Rifle.Magazine != null && ConfigureMagazineDefaults)
        {
            // Refreshes the tube display once after Awake changed HideAllProxies, so the new
            // setting shows from the first frame.
            Rifle.Magazine.UpdateBulletDisplay();
        }
    }

    private void Update()
    {
        if (Rifle == null)
        {
            return;
        }

        // The order matters. The load check sets the hold timer before this frame's spoon target
        // reads it, and the spoon depth is settled before the round visual reads it.
        UpdateTubeInsertionFeedback();
        UpdateLifterAndReloadState();
        UpdateSpoonRoundVisual();
    }

    /// <summary>
    /// Returns true if the lifter spoon can be manually pushed or grabbed by hand.
    /// </summary>
    public bool CanManuallyInteractWithSpoon()
    {
        // Uses the same open-bolt rule as the internal loading gate and also requires the cut-off
        // to be off. A null Rifle returns false.
        if (Rifle == null)
        {
            return false;
        }

        if (Rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
        {
            return false;
        }

        if (Rifle.BoltLerp < MinOpenBoltLerpForLoad)
        {
            return false;
        }

        if (IsCutOffEngaged())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the state of a hand grabbing or releasing the lifter spoon.
    /// </summary>
    public void SetManualHandPush(bool active, float pushLerp, FVRViveHand hand)
    {
        // Latching uses hysteresis: depth 0.65 or more latches (with the default
        // SpoonLatchThreshold), 0.25 or less unlatches, and anything in between keeps the current
        // state. A grab hovering near one edge therefore does not flicker.
        bool wasActive = m_manualHandPushActive;
        m_manualHandPushActive = active;
        m_manualHandPushLerp = Mathf.Clamp01(pushLerp);
        m_manualHand = hand;

        if (active)
        {
            // Latch spoon down if pressed fully down past latch threshold
            if (m_manualHandPushLerp >= SpoonLatchThreshold)
            {
                // The buzz and sound fire only on the change from unlatched to latched, not on
                // every call while the grab is held deep.
                if (!m_isSpoonLatchedDown)
                {
                    m_isSpoonLatchedDown = true;
                    if (hand != null)
                    {
                        hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    }
                    if (SpoonBottomOutSound != null && LifterSpoon != null)
                    {
                        Rifle.PlayAudioAsHandling(SpoonBottomOutSound, LifterSpoon.position);
                    }
                }
            }
            else if (m_manualHandPushLerp <= 0.25f)
            {
                m_isSpoonLatchedDown = false;
            }
        }
        else
        {
            // Releasing grab
            if (wasActive && !m_isSpoonLatchedDown)
            {
                // Releasing while latched keeps the latch and plays no sound. The spoon then stays
                // down until the bolt or the cut-off clears the latch.
                if (SpoonSpringReturnSound != null && LifterSpoon != null)
                {
                    Rifle.PlayAudioAsHandling(SpoonSpringReturnSound, LifterSpoon.position);
                }
            }
        }
    }

    /// <summary>
    /// Projects a given world position onto the top-to-bottom spoon path and calculates the push lerp depth.
    /// </summary>
    public bool ProjectPointOntoSpoonPath(Vector3 worldPos, out float pushLerp, out float distToPath)
    {
        // On a false return, distToPath stays at 999, well outside any sensible
        // SpoonApproachRadius.
        pushLerp = 0f;
        distToPath = 999f;

        if (Rifle == null || SpoonTopPoint == null || SpoonBottomPoint == null)
        {
            return false;
        }

        Vector3 closest = Rifle.GetClosestValidPoint(SpoonTopPoint.position, SpoonBottomPoint.position, worldPos);
        distToPath = Vector3.Distance(worldPos, closest);

        float pathLength = Vector3.Distance(SpoonTopPoint.position, SpoonBottomPoint.position);
        // A path shorter than 0.1 mm leaves the depth at 0, but the method still returns true.
        if (pathLength > 0.0001f)
        {
            // Depth is the distance from the top point to the closest point, divided by the path
            // length. For example, a 0.04 m path with the closest point 0.018 m from the top gives
            // 0.45, the default unlock threshold.
            pushLerp = Vector3.Distance(SpoonTopPoint.position, closest) / pathLength;
            pushLerp = Mathf.Clamp01(pushLerp);
        }

        return true;
    }

    // ------------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------------

    private bool IsCutOffEngaged()
    {
        if (Rifle == null || Rifle.Magazine == null)
        {
            return false;
        }

        // The cut-off counts as engaged when the magazine reports it is not extractable. With no
        // rifle or magazine, it counts as off.
        return !Rifle.Magazine.IsExtractable;
    }

    private bool ShouldRetractSpoonRound(bool cutOff)
    {
        // Equivalent to cutOff || latched || round pushing || hold timer running. With none of
        // these true, it returns false and the round may slide onto the spoon.
        return !(!cutOff && !m_isSpoonLatchedDown && !m_isRoundPushingSpoonDown) || (m_postLoadHoldTimer > 0f);
    }

    private void UpdateTubeInsertionFeedback()
    {
        if (Rifle.Magazine == null)
        {
            return;
        }

        // Ticking down the hysteresis hold timer
        if (m_postLoadHoldTimer > 0f)
        {
            // Counts down before the new count is compared, so a load this frame restarts the
            // timer at the full PostLoadHoldDuration.
            m_postLoadHoldTimer -= Time.deltaTime;
        }

        int currentNumRounds = Rifle.Magazine.m_numRounds;
        // Any rise in the count, even by several rounds in one frame, fires a single set of cues.
        // A drop in the count only moves the baseline.
        if (currentNumRounds > m_lastNumRounds)
        {
            // Tube gained a cartridge (inserted via spoon push)!
            m_postLoadHoldTimer = PostLoadHoldDuration;

            // Give secondary hand haptic feedback on successful loading
            FVRViveHand secondaryHand = GetFreeLoadingHand();
            // The loading hand is the holder's other hand, so nothing buzzes there when the rifle
            // is not held.
            if (secondaryHand != null)
            {
                secondaryHand.Buzz(secondaryHand.Buzzer.Buzz_BeginInteraction);
            }

            // Give primary hand feedback if holding receiver
            if (Rifle.IsHeld && Rifle.m_hand != null)
            {
                Rifle.m_hand.Buzz(Rifle.m_hand.Buzzer.Buzz_BeginInteraction);
            }

            // Spatialized physical click when cartridge clicks past the tube retainer stop
            if (TubeStopClickSound != null)
            {
                // Falls back to the rifle's position when no bottom point is set.
                Vector3 playPos = SpoonBottomPoint != null ? SpoonBottomPoint.position : Rifle.transform.position;
                Rifle.PlayAudioAsHandling(TubeStopClickSound, playPos);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[Mauser1887Lifter] Cartridge clicked into tube (" + currentNumRounds + "/" + Rifle.Magazine.m_capacity + ").");
            }
        }

        m_lastNumRounds = currentNumRounds;
    }

    private void UpdateLifterAndReloadState()
    {
        bool cutOff = IsCutOffEngaged();
        float boltLerp = Rifle.BoltLerp;
        // True when the handle is out of Forward and the bolt is at least MinOpenBoltLerpForLoad
        // back. It gates every hand and round interaction below.
        bool boltIsOpenForLoad = (Rifle.CurBoltHandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward) && (boltLerp >= MinOpenBoltLerpForLoad);

        // 1. Lifter tripping at rear
        if (cutOff)
        {
            m_isSpoonLatchedDown = false;
        }

        // The trip fires once per stroke. The flag stays set until the bolt returns to
        // SpoonBoltPushDownEndLerp or Forward, so lingering near the rear does not replay the snap
        // sound.
        if (!cutOff && (Rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Rear || boltLerp >= LifterTripBoltLerp))
        {
            if (!m_lifterTrippedThisStroke)
            {
                m_lifterTrippedThisStroke = true;
                // Play snap sound only if the spoon isn't being held by hand or latched down
                if (LifterSnapUpSound != null && LifterSpoon != null && !m_manualHandPushActive && !m_isSpoonLatchedDown)
                {
                    Rifle.PlayAudioAsHandling(LifterSnapUpSound, LifterSpoon.position);
                }
            }
        }

        // Bolt closing down the spoon unlocks manual latch
        if (boltLerp <= SpoonBoltPushDownStartLerp || Rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
        {
            // A closing bolt at or below SpoonBoltPushDownStartLerp releases a hand latch, which
            // returns the spoon to the bolt-driven target below.
            m_isSpoonLatchedDown = false;
        }

        // Reset trip flag when bolt handle returns to shoulder-lock
        if (boltLerp <= SpoonBoltPushDownEndLerp || Rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
        {
            m_lifterTrippedThisStroke = false;
        }

        // 2. Hand pushing with held proxy round logic
        bool handIsPushingWithRound = false;
        float roundPushLerp = 0f;

        FVRViveHand secondaryHand = GetFreeLoadingHand();
        FVRFireArmRound heldProxyRound = null;
        // A held round counts only when all of these hold: the bolt is open enough, the rifle is
        // held, the other hand holds an unspent round of the rifle's RoundType, and that round
        // lies within SpoonApproachRadius of the push path.
        if (boltIsOpenForLoad && secondaryHand != null && secondaryHand.CurrentInteractable != null)
        {
            if (secondaryHand.CurrentInteractable is FVRFireArmRound)
            {
                heldProxyRound = (FVRFireArmRound)secondaryHand.CurrentInteractable;
                if (heldProxyRound.RoundType == Rifle.RoundType && !heldProxyRound.IsSpent)
                {
                    float pushLerp, distToPath;
                    if (ProjectPointOntoSpoonPath(heldProxyRound.transform.position, out pushLerp, out distToPath))
                    {
                        if (distToPath <= SpoonApproachRadius)
                        {
                            handIsPushingWithRound = true;
                            roundPushLerp = pushLerp;
                        }
                    }
                }
            }
        }

        // Apply specific reach thresholds:
        // - At 5% reach, temporarily close the chamber so H3VR abandons bypassing the tube magazine.
        // - At 45% reach, signal registration to the trigger wells to accept tube loading.
        bool chamberBlockActive = handIsPushingWithRound && (roundPushLerp >= RoundChamberBlockPushLerp);
        // With the defaults, a round at depth 0.3 blocks the chamber but does not yet count as
        // pushing. From 0.45 it also forces the spoon round to retract.
        m_isRoundPushingSpoonDown = handIsPushingWithRound && (roundPushLerp >= SpoonRoundUnlockThreshold);

        // Combine manual latch, temporary block, hysteresis-persistence, and manual drag into chamber block flag
        bool blockChamberActive = (BlockChamberWhileSpoonDown && m_isSpoonLatchedDown) ||
                                  chamberBlockActive ||
                                  m_manualHandPushActive ||
                                  (m_postLoadHoldTimer > 0f);

        // Any block reason closes the chamber every frame. BlockChamberWhileSpoonDown gates only
        // the latch reason, so a hand grab or the hold timer blocks the chamber regardless of it.
        if (Rifle.Chamber != null)
        {
            if (blockChamberActive)
            {
                Rifle.Chamber.IsAccessible = false;

                // Drop single cartridge hover highlight from the chamber while blocked
                if (heldProxyRound != null)
                {
                    heldProxyRound.HoveredOverChamber = null;
                }

                m_wasBlockingChamber = true;
            }
            else
            {
                if (m_wasBlockingChamber)
                {
                    // Access is restored only on the frame the block ends, and only if the handle
                    // is out of Forward, no round is extracted and the chamber is empty. Otherwise
                    // the chamber is set closed.
                    m_wasBlockingChamber = false;
                    // Trigger fallback evaluation when block clears
                    if (Rifle.CurBoltHandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward && !Rifle.HasExtractedRound() && !Rifle.Chamber.IsFull)
                    {
                        Rifle.Chamber.IsAccessible = true;
                    }
                    else
                    {
                        Rifle.Chamber.IsAccessible = false;
                    }
                }
            }
        }

        bool chamberHasRound = (Rifle.Chamber != null) && Rifle.Chamber.IsFull;
        bool needsRoundInTubeForRetract = (Rifle.Magazine != null) &&
                                          (Rifle.Magazine.m_numRounds > 0) &&
                                          !chamberHasRound &&
                                          !Rifle.HasExtractedRound();

        // Holds the spoon fully down while a round still needs to reach it and has covered less
        // than 85% of its slide, so the spoon does not rise under a half-arrived round.
        bool isMidTubeTransit = needsRoundInTubeForRetract &&
                                !ShouldRetractSpoonRound(cutOff) &&
                                m_tubeToSpoonLerp < 0.85f;

        float targetDownLerp;
        // Priority order: cut-off, latch and a round in transit all force the spoon fully down.
        // Otherwise a tripped spoon follows the bolt, and an untripped spoon rests down.
        if (cutOff)
        {
            targetDownLerp = 1.0f;
        }
        else if (m_isSpoonLatchedDown)
        {
            targetDownLerp = 1.0f;
        }
        else if (isMidTubeTransit)
        {
            targetDownLerp = 1.0f;
        }
        else if (m_lifterTrippedThisStroke)
        {
            if (boltLerp <= SpoonBoltPushDownStartLerp)
            {
                // With the defaults: boltLerp 0.55 gives 0, 0.375 gives 0.5, and 0.20 or less
                // gives 1. The closing bolt thus presses the spoon down over that stretch.
                targetDownLerp = Mathf.InverseLerp(SpoonBoltPushDownStartLerp, SpoonBoltPushDownEndLerp, boltLerp);
            }
            else
            {
                // Above SpoonBoltPushDownStartLerp, a tripped spoon stays fully up.
                targetDownLerp = 0f;
            }
        }
        else
        {
            targetDownLerp = 1.0f;
        }

        // These overrides run in order, so later ones win. A held round can only push deeper; a
        // hand grab replaces the value entirely, even with a shallower one; the post-load hold
        // forces full down over both.
        if (boltIsOpenForLoad)
        {
            // Physical hand-driven or projected round push depth
            if (handIsPushingWithRound)
            {
                targetDownLerp = Mathf.Max(targetDownLerp, roundPushLerp);
            }

            // Manual hand-driven visual clamp override
            if (m_manualHandPushActive)
            {
                targetDownLerp = m_isSpoonLatchedDown ? 1.0f : m_manualHandPushLerp;
            }

            // Persistent hold visual clamp override
            if (m_postLoadHoldTimer > 0f)
            {
                targetDownLerp = 1.0f;
            }
        }

        // MoveTowards never overshoots. At 90 frames per second and a speed of 8, the spoon moves
        // at most about 0.089 of its swing per frame.
        float moveSpeed = (targetDownLerp > m_currentSpoonDownLerp) ? SpoonPushResistanceSpeed : SpoonUpSpeed;
        m_currentSpoonDownLerp = Mathf.MoveTowards(m_currentSpoonDownLerp, targetDownLerp, Time.deltaTime * moveSpeed);

        // 3. Spring compression haptic stepping & physical bottom-out click
        FVRViveHand activePushHand = handIsPushingWithRound ? secondaryHand : (m_manualHandPushActive ? m_manualHand : null);
        bool isActivelyPushing = handIsPushingWithRound || m_manualHandPushActive;
        // The round-holding hand gets the haptics when a round pushes; otherwise the grabbing hand
        // does.
        UpdateSpoonHaptics(activePushHand, isActivelyPushing);

        // Posed every frame after the depth moves, and before the trigger check reads that same
        // depth.
        ApplySpoonRotationImmediate();

        // 4. Drive Load Trigger GameObject active state
        if (TubeLoadTrigger != null)
        {
            bool tubeIsFull = (Rifle.Magazine != null) && Rifle.Magazine.IsFull();
            bool spoonPastThreshold = (m_currentSpoonDownLerp >= SpoonRoundUnlockThreshold);

            // The trigger follows the spoon's animated depth, not the round's projected depth. It
            // turns off as soon as the tube is full or a round has been extracted.
            bool triggerShouldBeActive = boltIsOpenForLoad &&
                                         spoonPastThreshold &&
                                         !Rifle.HasExtractedRound() &&
                                         !tubeIsFull;

            if (TubeLoadTrigger.activeSelf != triggerShouldBeActive)
            {
                TubeLoadTrigger.SetActive(triggerShouldBeActive);
            }

            // m_lastTubeTriggerActive updates only while logging is enabled, so it follows the log
            // output rather than the trigger itself.
            if (EnableDebugLogging && triggerShouldBeActive != m_lastTubeTriggerActive)
            {
                m_lastTubeTriggerActive = triggerShouldBeActive;
                Debug.Log("[Mauser1887Lifter] TubeLoadTrigger active: " + triggerShouldBeActive +
                          " (SpoonDown=" + m_currentSpoonDownLerp.ToString("F2") +
                          ", Latched=" + m_isSpoonLatchedDown +
                          ", HasProxy=" + Rifle.HasExtractedRound() + ").");
            }
        }
    }

    private void UpdateSpoonHaptics(FVRViveHand activeHand, bool isActivelyPushing)
    {
        int ticks = Mathf.Max(1, SpoonHapticTicks);
        // With 4 ticks, depth 0.30 is tick 1 and 0.55 is tick 2. A buzz fires on every frame the
        // index changes, in either direction.
        int currentTick = Mathf.FloorToInt(m_currentSpoonDownLerp * ticks);

        // Bottom-out reuses SpoonLatchThreshold. Its cue is skipped when already latched, because
        // SetManualHandPush gave that cue on latching.
        bool isBottomedOut = m_currentSpoonDownLerp >= SpoonLatchThreshold;

        if (isActivelyPushing && activeHand != null)
        {
            if (currentTick != m_lastSpoonHapticTick)
            {
                activeHand.Buzz(activeHand.Buzzer.Buzz_BeginInteraction);
            }

            if (isBottomedOut && !m_wasSpoonBottomedOut && !m_isSpoonLatchedDown)
            {
                activeHand.Buzz(activeHand.Buzzer.Buzz_BeginInteraction);

                if (SpoonBottomOutSound != null && LifterSpoon != null)
                {
                    Rifle.PlayAudioAsHandling(SpoonBottomOutSound, LifterSpoon.position);
                }
            }
        }

        // Tracking updates even when nobody is pushing, so spoon motion driven by the bolt does
        // not cause a burst of buzzes when a push starts.
        m_lastSpoonHapticTick = currentTick;
        m_wasSpoonBottomedOut = isBottomedOut;
    }

    private void ApplySpoonRotationImmediate()
    {
        if (LifterSpoon == null)
        {
            return;
        }

        Quaternion upRot = Quaternion.Euler(SpoonUpLocalEuler);
        Quaternion downRot = Quaternion.Euler(SpoonDownLocalEuler);
        // Depth 0.5 gives the rotation halfway between the up and down poses, along the shortest
        // arc.
        LifterSpoon.localRotation = Quaternion.Slerp(upRot, downRot, m_currentSpoonDownLerp);
    }

    private void UpdateSpoonRoundVisual()
    {
        if (SpoonRoundMeshRenderer == null || SpoonRoundMeshFilter == null || !m_hasCachedSpoonRoundRest)
        {
            return;
        }

        bool chamberHasRound = (Rifle.Chamber != null) && Rifle.Chamber.IsFull;
        // A round belongs on the spoon only when the tube holds one and both the chamber and the
        // extraction slot are empty.
        bool needsRoundInTube = (Rifle.Magazine != null) &&
                                (Rifle.Magazine.m_numRounds > 0) &&
                                !chamberHasRound &&
                                !Rifle.HasExtractedRound();

        if (!needsRoundInTube)
        {
            // Tube has no active cartridges or chamber contains a round: retract instantly
            m_tubeToSpoonLerp = 0f;

            if (SpoonRoundMeshRenderer.enabled)
            {
                SpoonRoundMeshRenderer.enabled = false;
            }

            // When round leaves, refresh tube animating display
            if (m_wasSpoonRoundShowing && Rifle.Magazine != null)
            {
                // Refreshed only on the frame the spoon round disappears, so the magazine redraws
                // its display then.
                Rifle.Magazine.UpdateBulletDisplay();
            }
            m_wasSpoonRoundShowing = false;

            return;
        }

        // Identify the topmost visible round in the tube (LoadedRounds is bottom-to-top, so index m_numRounds - 1)
        int topRoundIndex = Rifle.Magazine.m_numRounds - 1;
        // Index m_numRounds - 1 is read as the top round. Any out-of-range or null entry hides the
        // spoon round instead of throwing.
        if (Rifle.Magazine.LoadedRounds == null || topRoundIndex < 0 || topRoundIndex >= Rifle.Magazine.LoadedRounds.Length || Rifle.Magazine.LoadedRounds[topRoundIndex] == null)
        {
            // Safety fallback: LoadedRounds structure failed to resolve, retract instantly
            m_tubeToSpoonLerp = 0f;
            if (SpoonRoundMeshRenderer.enabled)
            {
                SpoonRoundMeshRenderer.enabled = false;
            }
            m_wasSpoonRoundShowing = false;
            return;
        }

        // Transfer visual mesh and material from active tube round round visual
        SpoonRoundMeshFilter.mesh = Rifle.Magazine.LoadedRounds[topRoundIndex].LR_Mesh;
        // Copied every frame, so the spoon round always matches whichever round is on top.
        SpoonRoundMeshRenderer.material = Rifle.Magazine.LoadedRounds[topRoundIndex].LR_Material;

        bool cutOff = IsCutOffEngaged();

        // Animate tubeToSpoonLerp bidirectionally
        if (ShouldRetractSpoonRound(cutOff))
        {
            // Retracting back up into the tube (Cut-Off enabled, spoon latched or pushed, or post-load hold active)
            // Only retract while the lifter spoon is lowered
            if (m_tubeToSpoonLerp > 0f && m_currentSpoonDownLerp >= 0.7f)
            {
                // Retraction advances only while the spoon is at least 0.7 down, so a raised spoon
                // keeps its round until it is lowered again.
                m_tubeToSpoonLerp = Mathf.MoveTowards(m_tubeToSpoonLerp, 0f, Time.deltaTime * TubeToSpoonSlideSpeed);
            }
        }
        else
        {
            // Slide the cartridge towards the spoon trough when the lifter is lowered
            // or an arrival animation is already under way
            if (m_currentSpoonDownLerp >= 0.7f || m_tubeToSpoonLerp > 0.001f)
            {
                // Arrival starts once the spoon is 0.7 down. After that it keeps going even if the
                // spoon rises.
                m_tubeToSpoonLerp = Mathf.MoveTowards(m_tubeToSpoonLerp, 1.0f, Time.deltaTime * TubeToSpoonSlideSpeed);
            }
        }

        bool shouldShowOnSpoon = m_tubeToSpoonLerp > 0.001f;

        if (shouldShowOnSpoon)
        {
            Transform mouthStart = (SpoonTubeMouthPoint != null) ? SpoonTubeMouthPoint : (TubeLoadTrigger != null ? TubeLoadTrigger.transform : null);

            // Override parent-local pose ONLY while actively interpolating
            if (m_tubeToSpoonLerp < 0.999f && mouthStart != null && LifterSpoon != null)
            {
                // Lerp position and rotation between global tube mouth and lowered resting spot
                Vector3 targetWorldPos = LifterSpoon.TransformPoint(m_spoonRoundRestLocalPos);
                // The target is rebuilt each frame from the cached rest pose through LifterSpoon's
                // current transform, so the slide ends on the spoon even while it swings.
                Quaternion targetWorldRot = LifterSpoon.rotation * m_spoonRoundRestLocalRot;

                SpoonRoundMeshFilter.transform.position = Vector3.Lerp(mouthStart.position, targetWorldPos, m_tubeToSpoonLerp);
                SpoonRoundMeshFilter.transform.rotation = Quaternion.Slerp(mouthStart.rotation, targetWorldRot, m_tubeToSpoonLerp);
            }
            else
            {
                // Fully settled or fallback: restore cached local pose relative to parent transform
                SpoonRoundMeshFilter.transform.localPosition = m_spoonRoundRestLocalPos;
                // From 0.999 on, or without a mouth point, the cached local pose is restored so
                // the round moves with its parent.
                SpoonRoundMeshFilter.transform.localRotation = m_spoonRoundRestLocalRot;
            }

            // Hide the native internal magazine rounds visually (tubeRounds)
            if (Rifle.Magazine.DisplayBullets != null && Rifle.Magazine.DisplayBullets.Length > 0)
            {
                if (Rifle.Magazine.DisplayBullets[0] != null && Rifle.Magazine.DisplayBullets[0].activeSelf)
                {
                    // Only the first display bullet is hidden while the spoon round shows.
                    // UpdateBulletDisplay is called once the spoon round goes away.
                    Rifle.Magazine.DisplayBullets[0].SetActive(false);
                }
            }
        }
        else
        {
            // When retraction completes, refresh tube animating display
            if (m_wasSpoonRoundShowing)
            {
                Rifle.Magazine.UpdateBulletDisplay();
            }
        }

        if (SpoonRoundMeshRenderer.enabled != shouldShowOnSpoon)
        {
            SpoonRoundMeshRenderer.enabled = shouldShowOnSpoon;
        }

        m_wasSpoonRoundShowing = shouldShowOnSpoon;
    }

    private FVRViveHand GetFreeLoadingHand()
    {
        if (!Rifle.IsHeld || Rifle.m_hand == null)
        {
            return null;
        }

        // Returns the holder's OtherHand, which may be empty or holding anything.
        // UpdateLifterAndReloadState checks what it holds; the load feedback buzzes it regardless.
        return Rifle.m_hand.OtherHand;
    }

    private void OnDrawGizmosSelected()
    {
        if (SpoonTopPoint == null || SpoonBottomPoint == null)
        {
            return;
        }

        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(SpoonTopPoint.position, SpoonBottomPoint.position);
        // The spheres at both ends show SpoonApproachRadius, which is the allowed distance from
        // the line for a held round.
        Gizmos.DrawWireSphere(SpoonTopPoint.position, SpoonApproachRadius);
        Gizmos.DrawWireSphere(SpoonBottomPoint.position, SpoonApproachRadius);
    }
}
