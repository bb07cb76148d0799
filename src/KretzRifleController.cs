/*
 * Runs a closed-bolt rifle's self-loading cycle itself. The rifle's native reciprocation is
 * switched off. Each Update watches the chamber for a newly spent round, and a coroutine then
 * pushes the muzzle cup out, waits CycleDelay and imparts the firing impulse to the bolt. Other
 * bolt changes are found by comparing with the previous frame's values: arriving at Rear or
 * Forward gives slam recoil, haptics and sounds plus an optional dwell at the rear, and the lock
 * state sets the hold-open peg pose. Spawned chain links are laid along a straight-arc-straight
 * track around a wheel and slid in proportion to how far the bolt is open, with a sound on each
 * change of direction. Bolt forward speed is shared state, and this code always writes it through
 * ApplyGasCutOffBoltSpeed from the value cached in Awake.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

public partial class KretzRifleController : MonoBehaviour
{
    /// <summary>
    /// Every per-frame method and coroutine uses Weapon and Weapon.Bolt. Awake and Update return
    /// early when either is missing, so a misconfigured rifle does nothing instead of failing every
    /// frame.
    /// </summary>
    [Header("Weapon References")]
    [Tooltip("Reference to the ClosedBoltWeapon on this rifle. Auto-populated from this GameObject if left empty.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("Optional handling AudioEvent played when the bolt safety stud catches and blocks the cycle in HistoricallyAccurateTrialsMode.")]
    public AudioEvent TrialsStudBlockSound;

    [Header("Muzzle Gas-Trap Cup")]
    [Tooltip("Transform of the blow-forward muzzle gas-trap cup.")]
    public Transform MuzzleCup;

    [Tooltip("Optional handling AudioEvent played when the muzzle cup winds the clock spring.")]
    public AudioEvent ClockSpringWindSound;

    [Header("Bolt Slam Recoil")]
    [Tooltip("Optional FVRFireArmRecoilProfile applied when the bolt slams into BoltPos.Rear.")]
    public FVRFireArmRecoilProfile BoltSlamRearProfile;

    [Tooltip("Optional FVRFireArmRecoilProfile applied when the bolt slams home into BoltPos.Forward.")]
    public FVRFireArmRecoilProfile BoltSlamForwardProfile;

    [Tooltip("Optional handling AudioEvent played when the bolt slams into Rear.")]
    public AudioEvent BoltSlamRearSound;

    [Tooltip("Optional handling AudioEvent played when the bolt slams into Forward.")]
    public AudioEvent BoltSlamForwardSound;

    [Header("Kretz Finger Hold-Open Visual")]
    [Tooltip("Transform of the manual side hold-open peg mesh, animated automatically when ClosedBolt.IsBoltLocked() changes.")]
    public Transform HoldOpenPeg;

    [Tooltip("Optional handling AudioEvent played when the hold-open peg engages.")]
    public AudioEvent PegEngageSound;

    [Tooltip("Optional handling AudioEvent played when pulling the bolt pops the peg loose with a metallic twang.")]
    public AudioEvent PegReleaseTwangSound;

    [Header("Procedural Endless Bike Chain")]
    [Tooltip("Parent Transform that holds the spawned chain link instances.")]
    public Transform ChainContainer;

    [Tooltip("Single rigid chain link prefab (or alternating outer link) spawned along the path.")]
    public GameObject LinkPrefab;

    [Tooltip("Optional second alternating link prefab (e.g. inner link) spawned on odd indices.")]
    public GameObject LinkPrefabAlt;

    [Tooltip("Empty Transform at the bolt/front end of the visible chain path.")]
    public Transform Point_BoltSide;

    [Tooltip("Empty Transform at the center of the pulley/wheel. Align its red (+X) axis along the wheel axle.")]
    public Transform Point_WheelCenter;

    [Tooltip("Empty Transform at the stock/exit end of the visible chain path.")]
    public Transform Point_StockExit;

    [Tooltip("Optional wheel mesh Transform rotated automatically in sync with chain travel.")]
    public Transform WheelTransform;

    [Tooltip("Optional handling AudioEvent played when the chain begins moving rearward (opening bolt).")]
    public AudioEvent ChainBackwardSound;

    [Tooltip("Optional handling AudioEvent played when the chain begins moving forward (closing bolt).")]
    public AudioEvent ChainForwardSound;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Clock-Spring Cycle Delay")]
    [Tooltip("Delay in seconds between live shot firing and the bolt starting rearward movement (simulating muzzle-cup wind-up and clock-spring transfer).")]
    public float CycleDelay = 0.07f;

    [Tooltip("Optional brief pause in seconds at BoltPos.Rear before the return spring drives the bolt forward.")]
    public float RearDwellTime = 0.02f;

    [Tooltip("If true, cutting off the gas stops the bolt return spring (manual straight-pull). If false, the bolt return spring still snaps it forward when cycled manually.")]
    public bool ZeroReturnSpeedWhenCutOff = false;

    [Tooltip("Current gas cut-off state. True disables self-loading cycle; false enables delayed self-loading.")]
    public bool IsGasCutOff = false;

    [Header("Historically Accurate Trials Mode")]
    [Tooltip("Easter-egg realism mode: if true, you must release the trigger before CycleDelay ends or the bolt safety stud blocks the self-loading cycle, forcing you to rack it manually.")]
    public bool HistoricallyAccurateTrialsMode = false;

    [Tooltip("Trigger pull value below which the finger is considered released for HistoricallyAccurateTrialsMode.")]
    public float TrialsTriggerReleaseThreshold = 0.2f;

    [Tooltip("Local Z position of MuzzleCup at rest.")]
    public float MuzzleCupRestLocalZ = 0f;

    [Tooltip("Local Z position of MuzzleCup when blown fully forward by muzzle blast.")]
    public float MuzzleCupForwardLocalZ = 0.03f;

    [Tooltip("Speed at which MuzzleCup snaps forward on firing.")]
    public float MuzzleCupForwardSpeed = 25f;

    [Tooltip("Speed at which MuzzleCup returns rearward as the clock spring discharges.")]
    public float MuzzleCupReturnSpeed = 10f;

    [Tooltip("Vertical recoil multiplier applied to BoltSlamRearProfile.")]
    public float BoltSlamRearVerticalMult = 1f;

    [Tooltip("Vertical recoil multiplier applied to BoltSlamForwardProfile.")]
    public float BoltSlamForwardVerticalMult = 1f;

    [Tooltip("If true, bypasses two-hand/shoulder recoil damping for bolt slams so the full Rear/Forward profile impulse is felt even when aimed.")]
    public bool IgnoreStabilizationForBoltSlam = true;

    [Tooltip("Triggers controller haptics on both hands when the bolt slams Rear or Forward.")]
    public bool EnableBoltSlamHaptics = true;

    [Tooltip("If true, uses strong Buzz_GunShot haptics on both hands for bolt slams instead of light Buzz_BeginInteraction.")]
    public bool UseStrongBoltSlamHaptics = true;

    [Tooltip("Local position of HoldOpenPeg when disengaged.")]
    public Vector3 PegDisengagedLocalPos = Vector3.zero;

    [Tooltip("Local position of HoldOpenPeg when engaged.")]
    public Vector3 PegEngagedLocalPos = Vector3.zero;

    [Tooltip("Local Euler angles of HoldOpenPeg when disengaged.")]
    public Vector3 PegDisengagedLocalEuler = Vector3.zero;

    [Tooltip("Local Euler angles of HoldOpenPeg when engaged.")]
    public Vector3 PegEngagedLocalEuler = Vector3.zero;

    [Tooltip("Radius in meters of the circular wheel that the chain wraps around.")]
    public float WheelRadius = 0.018f;

    [Tooltip("Target spacing in meters between consecutive chain link centers.")]
    public float LinkSpacing = 0.008f;

    [Tooltip("Total distance in meters the chain travels over a full Forward-to-Rear bolt stroke.")]
    public float ChainStrokeLength = 0.09f;

    [Tooltip("Flips which side of the wheel circle the chain wraps around.")]
    public bool InvertWheelWrap = false;

    [Tooltip("Reverses the chain travel direction relative to bolt opening.")]
    public bool ReverseChainDirection = false;

    [Tooltip("Local Euler offset applied to every spawned link prefab to orient it along the path.")]
    public Vector3 LinkLocalEulerOffset = Vector3.zero;

    [Tooltip("Multiplier for wheel spin direction (use 1 or -1 to match visual spin).")]
    public float WheelSpinSign = 1f;

    [Header("Editor Preview")]
    [Range(0f, 1f), Tooltip("Scrubs the chain preview from 0 (bolt closed) to 1 (bolt open) in Edit Mode after running Rebuild Chain Preview.")]
    public float PreviewChainLerp = 0f;

    /// <summary>
    /// Previous frame's spent-chamber state. A cycle starts only on the false-to-true edge, so a
    /// spent case left in the chamber doesn't retrigger it.
    /// </summary>
    private bool m_wasChamberSpent;
    private ClosedBolt.BoltPos m_lastBoltPos;
    private bool m_lastBoltLocked;
    /// <summary>
    /// Forward speed read from the bolt in Awake. It is restored whenever neither the dwell nor the
    /// cut-off zeroes the speed.
    /// </summary>
    private float m_normalForwardSpeed;
    /// <summary>
    /// True only while RearDwellRoutine is waiting, and it forces forward speed to zero.
    /// </summary>
    private bool m_isDwellingAtRear;
    /// <summary>
    /// Runs from 0 at rest to 1 fully forward and is eased toward m_muzzleCupTarget.
    /// DelayedCycleRoutine sets that target to 1 on firing and back to 0 after the delay.
    /// </summary>
    private float m_muzzleCupProgress;
    private float m_muzzleCupTarget;
    /// <summary>
    /// Handles are kept so that a new shot or slam restarts its routine instead of stacking a
    /// second one. Each routine clears its own handle when it finishes.
    /// </summary>
    private Coroutine m_cycleCoroutine;
    private Coroutine m_dwellCoroutine;
    /// <summary>
    /// Bolt openness from the previous frame, 0 closed to 1 open, used to find the chain's
    /// direction of travel.
    /// </summary>
    private float m_lastBoltOpenLerp;
    /// <summary>
    /// 1 while opening, -1 while closing, and 0 after 0.08 s without motion. A sound plays only
    /// when this changes to a nonzero value.
    /// </summary>
    private int m_lastChainMoveDir;
    private float m_chainIdleTimer;
    private List<Transform> m_chainLinks = new List<Transform>();

    private void Awake()
    {
        if (Weapon == null)
        {
            Weapon = GetComponent<ClosedBoltWeapon>();
        }

        if (Weapon == null || Weapon.Bolt == null)
        {
            Debug.LogError("[KretzRifleController] Missing ClosedBoltWeapon or ClosedBolt reference on " + gameObject.name + ".");
            return;
        }

        // Native auto-fire is permanently disabled; this controller owns the cycle.
        Weapon.ReciprocatesOnShot = false;

        // Cached here, before ApplyGasCutOffBoltSpeed can zero it. Every later restore of forward
        // speed uses this value.
        m_normalForwardSpeed = Weapon.Bolt.Speed_Forward;
        m_lastBoltPos = Weapon.Bolt.CurPos;
        m_lastBoltLocked = Weapon.Bolt.IsBoltLocked();

        // Seeding from the current chamber means a rifle that starts with a spent case chambered
        // doesn't cycle on its first frame.
        m_wasChamberSpent = Weapon.Chamber != null && Weapon.Chamber.IsFull && Weapon.Chamber.IsSpent;

        // GetBoltLerpBetweenRearAndFore is inverted so that 0 means closed and 1 open, the same
        // scale as PreviewChainLerp. Seeding the last value keeps a still bolt from reading as
        // chain motion on the first frame.
        m_lastBoltOpenLerp = 1f - Weapon.Bolt.GetBoltLerpBetweenRearAndFore();

        ApplyGasCutOffBoltSpeed();
        UpdateHoldOpenPegVisual();
        // Links must exist before the chain is posed. Otherwise the pose call finds an empty list
        // and only turns the wheel.
        InitializeChainLinksRuntime();
        UpdateChainVisualAtLerp(m_lastBoltOpenLerp);
    }

    private void Update()
    {
        if (Weapon == null || Weapon.Bolt == null)
        {
            return;
        }

        // Each step compares against its own previous-frame field, so all of them must run every
        // frame or edges would be missed.
        UpdateFiringDelayMonitor();
        UpdateMuzzleCupVisual();
        UpdateBoltEventsAndSlamRecoil();
        UpdateHoldOpenPegState();
        UpdateChainVisualAndAudioFromBolt();
    }

    /// <summary>
    /// Public entry for toggling the cut-off. Here it only changes forward speed; a cycle that is
    /// already waiting is cancelled when DelayedCycleRoutine checks IsGasCutOff again after its
    /// delay.
    /// </summary>
    public void SetGasCutOff(bool cutOff)
    {
        IsGasCutOff = cutOff;
        ApplyGasCutOffBoltSpeed();
        if (EnableDebugLogging)
        {
            Debug.Log("[KretzRifleController] Gas Cut-Off set to: " + IsGasCutOff);
        }
    }

    private void ApplyGasCutOffBoltSpeed()
    {
        if (Weapon == null || Weapon.Bolt == null)
        {
            return;
        }

        // The dwell takes precedence: while it runs, the bolt has no return speed whatever the
        // cut-off settings are.
        if (m_isDwellingAtRear || (IsGasCutOff && ZeroReturnSpeedWhenCutOff))
        {
            Weapon.Bolt.Speed_Forward = 0f;
        }
        else
        {
            Weapon.Bolt.Speed_Forward = m_normalForwardSpeed;
        }
    }

    private void UpdateFiringDelayMonitor()
    {
        bool isChamberSpent = (Weapon.Chamber != null && Weapon.Chamber.IsFull && Weapon.Chamber.IsSpent);

        // A shot counts only with the bolt Forward. A chamber that turns spent with the bolt
        // elsewhere is recorded but starts nothing.
        if (isChamberSpent && !m_wasChamberSpent && Weapon.Bolt.CurPos == ClosedBolt.BoltPos.Forward)
        {
            if (!IsGasCutOff)
            {
                // Stopping a routine that is still waiting means only the newest shot imparts an
                // impulse.
                if (m_cycleCoroutine != null) StopCoroutine(m_cycleCoroutine);
                m_cycleCoroutine = StartCoroutine(DelayedCycleRoutine());
            }
            else if (EnableDebugLogging)
            {
                Debug.Log("[KretzRifleController] Shot fired with Gas Cut-Off engaged; skipping self-loading cycle.");
            }
        }

        // Stored unconditionally, so the edge is used up even when the cut-off skipped the cycle.
        m_wasChamberSpent = isChamberSpent;
    }

    private void UpdateMuzzleCupVisual()
    {
        if (MuzzleCup == null) return;

        // Forward speed is used while the cup rises and return speed while it falls. With the
        // defaults at 90 frames per second, it rises about 0.28 per frame (about 4 frames to full)
        // and falls about 0.11 per frame (about 9 frames).
        float speed = m_muzzleCupTarget > m_muzzleCupProgress ? MuzzleCupForwardSpeed : MuzzleCupReturnSpeed;
        m_muzzleCupProgress = Mathf.MoveTowards(m_muzzleCupProgress, m_muzzleCupTarget, Time.deltaTime * speed);

        Vector3 localPos = MuzzleCup.localPosition;
        // Only local Z is rewritten; X and Y stay where they were placed.
        localPos.z = Mathf.Lerp(MuzzleCupRestLocalZ, MuzzleCupForwardLocalZ, m_muzzleCupProgress);
        MuzzleCup.localPosition = localPos;
    }

    private void UpdateBoltEventsAndSlamRecoil()
    {
        ClosedBolt.BoltPos currentPos = Weapon.Bolt.CurPos;

        // Effects fire once per arrival at Rear or Forward, not on every frame the bolt spends
        // there.
        if (currentPos != m_lastBoltPos)
        {
            if (currentPos == ClosedBolt.BoltPos.Rear)
            {
                ApplyBoltSlamEffects(BoltSlamRearProfile, BoltSlamRearVerticalMult, BoltSlamRearSound);

                // The dwell applies only to self-driven cycles. A held bolt, a locked bolt or a
                // cut-off gas system reaches Rear without pausing.
                if (!IsGasCutOff && RearDwellTime > 0f && !Weapon.Bolt.IsHeld && !Weapon.Bolt.IsBoltLocked())
                {
                    // Restarting the dwell keeps only one pause running.
                    if (m_dwellCoroutine != null) StopCoroutine(m_dwellCoroutine);
                    m_dwellCoroutine = StartCoroutine(RearDwellRoutine());
                }
            }
            else if (currentPos == ClosedBolt.BoltPos.Forward)
            {
                // A Forward arrival always slams, whether the bolt was released by hand or
                // returned after a cycle.
                ApplyBoltSlamEffects(BoltSlamForwardProfile, BoltSlamForwardVerticalMult, BoltSlamForwardSound);
            }
        }

        m_lastBoltPos = currentPos;
    }

    private void ApplyBoltSlamEffects(FVRFireArmRecoilProfile profile, float verticalMult, AudioEvent slamSound)
    {
        if (profile != null)
        {
            // With IgnoreStabilizationForBoltSlam set, all three flags are forced false, so Recoil
            // receives the profile as if the gun were unstabilized.
            bool stabTwoHand = IgnoreStabilizationForBoltSlam ? false : Weapon.IsTwoHandStabilized();
            bool stabForeGrip = IgnoreStabilizationForBoltSlam ? false : Weapon.IsForegripStabilized();
            bool stabShoulder = IgnoreStabilizationForBoltSlam ? false : Weapon.IsShoulderStabilized();

            Weapon.Recoil(stabTwoHand, stabForeGrip, stabShoulder, profile, verticalMult);
        }

        if (EnableBoltSlamHaptics)
        {
            // Each hand buzzes only if it currently holds the gun or its AltGrip.
            if (Weapon.IsHeld && Weapon.m_hand != null)
            {
                Weapon.m_hand.Buzz(UseStrongBoltSlamHaptics ? Weapon.m_hand.Buzzer.Buzz_GunShot : Weapon.m_hand.Buzzer.Buzz_BeginInteraction);
            }

            if (Weapon.AltGrip != null && Weapon.AltGrip.IsHeld && Weapon.AltGrip.m_hand != null)
            {
                Weapon.AltGrip.m_hand.Buzz(UseStrongBoltSlamHaptics ? Weapon.AltGrip.m_hand.Buzzer.Buzz_GunShot : Weapon.AltGrip.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        if (slamSound != null)
        {
            Weapon.PlayAudioAsHandling(slamSound, Weapon.Bolt.transform.position);
        }
    }

    private void UpdateHoldOpenPegState()
    {
        bool isLocked = Weapon.Bolt.IsBoltLocked();

        if (isLocked != m_lastBoltLocked)
        {
            // The field is updated first because UpdateHoldOpenPegVisual reads it, not the bolt.
            m_lastBoltLocked = isLocked;
            UpdateHoldOpenPegVisual();

            if (isLocked)
            {
                if (PegEngageSound != null)
                {
                    // If no peg is assigned, the sound plays at the bolt instead.
                    Vector3 pegPos = HoldOpenPeg != null ? HoldOpenPeg.position : Weapon.Bolt.transform.position;
                    Weapon.PlayAudioAsHandling(PegEngageSound, pegPos);
                }
            }
            else
            {
                if (PegReleaseTwangSound != null)
                {
                    Vector3 pegPos = HoldOpenPeg != null ? HoldOpenPeg.position : Weapon.Bolt.transform.position;
                    Weapon.PlayAudioAsHandling(PegReleaseTwangSound, pegPos);
                }
            }
        }
    }

    private void UpdateHoldOpenPegVisual()
    {
        // The peg snaps between two stored poses and is not interpolated.
        if (HoldOpenPeg == null) return;

        if (m_lastBoltLocked)
        {
            HoldOpenPeg.localPosition = PegEngagedLocalPos;
            HoldOpenPeg.localEulerAngles = PegEngagedLocalEuler;
        }
        else
        {
            HoldOpenPeg.localPosition = PegDisengagedLocalPos;
            HoldOpenPeg.localEulerAngles = PegDisengagedLocalEuler;
        }
    }

    [ContextMenu("Rebuild Chain Preview")]
    public void RebuildChainPreview()
    {
        // Passes edit mode so DestroyImmediate is used, then poses the links at the inspector's
        // preview value.
        BuildChainLinks(true);
        UpdateChainVisualAtLerp(PreviewChainLerp);
    }

    [ContextMenu("Clear Chain Preview")]
    public void ClearChainPreview()
    {
        if (ChainContainer == null) return;

        // The loop runs backward because DestroyImmediate removes each child at once and shifts
        // the later indices.
        for (int i = ChainContainer.childCount - 1; i >= 0; i--)
        {
            DestroyImmediate(ChainContainer.GetChild(i).gameObject);
        }
        m_chainLinks.Clear();
    }

    private void OnValidate()
    {
        // Works only in Edit Mode. It re-collects the links under the container and poses them, so
        // edits to the track or offset fields show at once without respawning.
        if (Application.isPlaying) return;

        if (ChainContainer != null && ChainContainer.childCount > 0)
        {
            CollectExistingChainLinks();
            UpdateChainVisualAtLerp(PreviewChainLerp);
        }
    }

    private void InitializeChainLinksRuntime()
    {
        if (ChainContainer == null) return;

        // Links already baked into the container by the editor preview are reused as they are. New
        // links spawn only into an empty container.
        if (ChainContainer.childCount > 0)
        {
            CollectExistingChainLinks();
        }
        else if (LinkPrefab != null)
        {
            BuildChainLinks(false);
        }
    }

    private void CollectExistingChainLinks()
    {
        m_chainLinks.Clear();
        if (ChainContainer == null) return;

        // Child order sets each link's slot along the track, so reordering the children reorders
        // the chain.
        for (int i = 0; i < ChainContainer.childCount; i++)
        {
            m_chainLinks.Add(ChainContainer.GetChild(i));
        }
    }

    private void BuildChainLinks(bool editMode)
    {
        if (ChainContainer == null || LinkPrefab == null) return;

        Vector2 a, b, tA, tB;
        float r, angA, deltaAng, len1, len2, len3, totalLen;

        // If the geometry can't be computed, nothing is destroyed and any existing links stay in
        // place.
        if (!ComputeTrackGeometry(out a, out b, out tA, out tB, out r, out angA, out deltaAng, out len1, out len2, out len3, out totalLen))
        {
            return;
        }

        // Clear existing children
        for (int i = ChainContainer.childCount - 1; i >= 0; i--)
        {
            GameObject go = ChainContainer.GetChild(i).gameObject;
            // Destroy takes effect only at the end of the frame, but the list is cleared at once
            // so the old links are no longer posed.
            if (editMode)
                DestroyImmediate(go);
            else
                Destroy(go);
        }
        m_chainLinks.Clear();

        // Spacing has a 1 mm floor so the division can't blow up. Example: a 0.15 m track at 0.008
        // spacing gives 18.75, which rounds to 19. With an alternate prefab the count becomes 20,
        // so the even/odd pattern also matches where the loop wraps.
        float spacing = Mathf.Max(0.001f, LinkSpacing);
        int linkCount = Mathf.Max(2, Mathf.RoundToInt(totalLen / spacing));
        if (LinkPrefabAlt != null && linkCount % 2 != 0)
        {
            linkCount += 1;
        }

        for (int i = 0; i < linkCount; i++)
        {
            GameObject prefab = (LinkPrefabAlt != null && i % 2 == 1) ? LinkPrefabAlt : LinkPrefab;
            GameObject spawned = Instantiate(prefab, ChainContainer);
            spawned.name = "ChainLink_" + i.ToString("00");
            m_chainLinks.Add(spawned.transform);
        }
    }

    private void UpdateChainVisualAndAudioFromBolt()
    {
        if (Weapon == null || Weapon.Bolt == null) return;

        // Inverted so that 0 means closed and 1 means open.
        float boltOpenLerp = 1f - Weapon.Bolt.GetBoltLerpBetweenRearAndFore();

        UpdateChainVisualAtLerp(boltOpenLerp);

        UpdateChainAudio(boltOpenLerp);
    }

    private void UpdateChainAudio(float boltOpenLerp)
    {
        // The threshold is bolt openness per frame: a change larger than 0.002 counts as motion.
        float delta = boltOpenLerp - m_lastBoltOpenLerp;
        float threshold = 0.002f;

        Vector3 audioPos = Point_WheelCenter != null ? Point_WheelCenter.position : Weapon.Bolt.transform.position;

        if (delta > threshold)
        {
            // Motion resets the idle timer. The sound plays only on a change of direction, not on
            // every moving frame.
            m_chainIdleTimer = 0f;
            if (m_lastChainMoveDir != 1)
            {
                m_lastChainMoveDir = 1;
                if (ChainBackwardSound != null) Weapon.PlayAudioAsHandling(ChainBackwardSound, audioPos);
            }
        }
        else if (delta < -threshold)
        {
            m_chainIdleTimer = 0f;
            if (m_lastChainMoveDir != -1)
            {
                m_lastChainMoveDir = -1;
                if (ChainForwardSound != null) Weapon.PlayAudioAsHandling(ChainForwardSound, audioPos);
            }
        }
        else
        {
            m_chainIdleTimer += Time.deltaTime;
            // Stillness must last 0.08 s before the direction resets, so a brief stall mid-stroke
            // doesn't replay the sound.
            if (m_chainIdleTimer >= 0.08f)
            {
                m_lastChainMoveDir = 0;
            }
        }

        m_lastBoltOpenLerp = boltOpenLerp;
    }

    private void UpdateChainVisualAtLerp(float openLerp)
    {
        // With no links and no wheel there is nothing to pose, so the geometry work is skipped.
        if (m_chainLinks.Count == 0 && WheelTransform == null) return;

        Vector2 a, b, tA, tB;
        float r, angA, deltaAng, len1, len2, len3, totalLen;

        if (!ComputeTrackGeometry(out a, out b, out tA, out tB, out r, out angA, out deltaAng, out len1, out len2, out len3, out totalLen))
        {
            return;
        }

        // Example: with the bolt half open and a stroke of 0.09, every link shifts 0.045 m along
        // the track.
        float strokeProgress = Mathf.Clamp01(openLerp) * ChainStrokeLength;
        if (ReverseChainDirection)
        {
            strokeProgress = -strokeProgress;
        }

        if (m_chainLinks.Count > 0)
        {
            // Spacing is recomputed from the track length and link count, so links always cover
            // the whole loop evenly, whatever LinkSpacing was.
            float linkSpacing = totalLen / m_chainLinks.Count;
            Quaternion rotOffset = Quaternion.Euler(LinkLocalEulerOffset);

            for (int i = 0; i < m_chainLinks.Count; i++)
            {
                Transform linkTransform = m_chainLinks[i];
                if (linkTransform == null) continue;

                // Repeat wraps the position into the track length, which makes the chain endless
                // and also handles a negative reversed stroke. With a 0.16 m track of 20 links,
                // link 19 sits at 0.152; a 0.045 shift takes it to 0.197, which wraps to 0.037
                // near the bolt end.
                float s = Mathf.Repeat(i * linkSpacing + strokeProgress, totalLen);
                Vector3 worldPos;
                Quaternion worldRot;

                EvaluateTrackWorld(s, a, b, tA, tB, r, angA, deltaAng, len1, len2, len3, out worldPos, out worldRot);

                linkTransform.position = worldPos;
                // The offset is applied after the path orientation, so it acts in the link's own
                // local frame.
                linkTransform.rotation = worldRot * rotOffset;
            }
        }

        if (WheelTransform != null)
        {
            float invertSign = InvertWheelWrap ? 1f : -1f;
            // Arc length divided by radius gives radians. A 0.045 m shift on an r of 0.018 m is
            // 2.5 rad, about 143°. The turn is about local X, the axle, with the sign set by
            // InvertWheelWrap and WheelSpinSign.
            float wheelSpinDeg = (strokeProgress / r) * Mathf.Rad2Deg * invertSign * WheelSpinSign;
            WheelTransform.localEulerAngles = new Vector3(wheelSpinDeg, 0f, 0f);
        }
    }

    private Vector2 ComputeCircleTangent(Vector2 p, float r, bool isEntryFromPoint, bool wrapCCW)
    {
        // The distance is clamped just outside the circle so Acos always gets a valid ratio, even
        // when p lies on or inside the wheel.
        float dist = Mathf.Max(p.magnitude, r + 0.0005f);
        
        float baseAngle = Mathf.Atan2(p.y, p.x);
        // alpha is the angle at the centre between p's direction and each tangent point. The two
        // candidates lie alpha on either side of p.
        float alpha = Mathf.Acos(Mathf.Clamp(r / dist, -1f, 1f));

        float angle1 = baseAngle + alpha;
        float angle2 = baseAngle - alpha;

        Vector2 t1 = new Vector2(Mathf.Cos(angle1) * r, Mathf.Sin(angle1) * r);
        Vector2 t2 = new Vector2(Mathf.Cos(angle2) * r, Mathf.Sin(angle2) * r);

        Vector2 entryVec = isEntryFromPoint ? t1 - p : p - t1;
        // The z of the cross product between the travel vector and t1 gives the turning sense at
        // t1. t1 is returned only when that sign is negative for counter-clockwise or positive for
        // clockwise; otherwise t2 is returned, including when the sign is zero.
        float cross = entryVec.x * t1.y - entryVec.y * t1.x;

        if (wrapCCW)
        {
            return cross >= 0 ? t2 : t1;
        }
        else
        {
            return cross <= 0 ? t2 : t1;
        }
    }

    private void EvaluateTrackWorld(
        float s, Vector2 a, Vector2 b, Vector2 tA, Vector2 tB,
        float r, float angA, float deltaAng,
        float len1, float len2, float len3,
        out Vector3 worldPos, out Quaternion worldRot)
    {
        Vector2 localPos2D;
        Vector2 localDir2D;

        // s is the distance along the track from the bolt end. The track runs straight from a to
        // tangent point tA, then along the arc, then straight from tB to exit b. A segment shorter
        // than 0.1 mm collapses to its start so nothing is divided by zero.
        if (s <= len1)
        {
            float t = len1 > 0.0001f ? s / len1 : 0f;
            localPos2D = Vector2.Lerp(a, tA, t);
            localDir2D = (tA - a).normalized;
        }
        else if (s <= len1 + len2)
        {
            float t = len2 > 0.0001f ? (s - len1) / len2 : 0f;
            // The angle moves linearly from angA by deltaAng, so equal steps of s give equal steps
            // around the arc.
            float angle = angA + deltaAng * t;
            localPos2D = new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            
            // The tangent's sense follows the sign of deltaAng, so links on the arc face the way
            // the chain travels.
            if (deltaAng >= 0f)
            {
                localDir2D = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
            }
            else
            {
                localDir2D = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
            }
        }
        else
        {
            float t = len3 > 0.0001f ? (s - len1 - len2) / len3 : 0f;
            localPos2D = Vector2.Lerp(tB, b, t);
            localDir2D = (b - tB).normalized;
        }

        // 2D x maps to the wheel's local Z and y to local Y, so the track lies in the plane normal
        // to the red X axle.
        worldPos = Point_WheelCenter.TransformPoint(new Vector3(0f, localPos2D.y, localPos2D.x));

        Vector3 forward = Point_WheelCenter.TransformDirection(new Vector3(0f, localDir2D.y, localDir2D.x)).normalized;
        // Up is perpendicular to both the travel direction and the axle. If travel runs along the
        // axle the cross product vanishes, and the wheel's own up is used instead.
        Vector3 up = Vector3.Cross(forward, Point_WheelCenter.right).normalized;
        
        if (up.sqrMagnitude < 0.0001f)
        {
            up = Point_WheelCenter.up;
        }

        worldRot = Quaternion.LookRotation(forward, up);
    }

    private void OnDrawGizmosSelected()
    {
        Vector2 a, b, tA, tB;
        float r, angA, deltaAng, len1, len2, len3, totalLen;

        if (!ComputeTrackGeometry(out a, out b, out tA, out tB, out r, out angA, out deltaAng, out len1, out len2, out len3, out totalLen))
        {
            return;
        }

        Gizmos.color = Color.yellow;
        int segments = 32;
        Vector3 prev = Vector3.zero;
        for (int i = 0; i <= segments; i++)
        {
            float angle = ((float)i / segments) * Mathf.PI * 2f;
            // The circle is drawn in the same local YZ plane that EvaluateTrackWorld uses, so it
            // lines up with the green path.
            Vector3 point = Point_WheelCenter.TransformPoint(new Vector3(0f, Mathf.Sin(angle) * r, Mathf.Cos(angle) * r));
            if (i > 0) Gizmos.DrawLine(prev, point);
            prev = point;
        }

        Gizmos.color = Color.green;
        int pathSegments = 40;
        prev = Vector3.zero;
        for (int i = 0; i <= pathSegments; i++)
        {
            // The path is sampled at 40 evenly spaced distances from the bolt end to the exit.
            float s = ((float)i / pathSegments) * totalLen;
            Vector3 worldPos;
            Quaternion worldRot;
            EvaluateTrackWorld(s, a, b, tA, tB, r, angA, deltaAng, len1, len2, len3, out worldPos, out worldRot);
            
            if (i > 0) Gizmos.DrawLine(prev, worldPos);
            prev = worldPos;
        }
    }

    private IEnumerator DelayedCycleRoutine()
    {
        // The cup is driven forward at once; UpdateMuzzleCupVisual animates it toward this target.
        m_muzzleCupTarget = 1f;

        if (ClockSpringWindSound != null)
        {
            Vector3 audioPos = MuzzleCup != null ? MuzzleCup.position : Weapon.transform.position;
            Weapon.PlayAudioAsHandling(ClockSpringWindSound, audioPos);
        }

        if (CycleDelay > 0f)
        {
            yield return new WaitForSeconds(CycleDelay);
        }

        m_muzzleCupTarget = 0f;

        // Conditions are checked again after the wait. A cut-off switched on, a bolt moved by
        // hand, or a missing weapon during the delay cancels the impulse.
        if (Weapon != null && Weapon.Bolt != null && !IsGasCutOff && Weapon.Bolt.CurPos == ClosedBolt.BoltPos.Forward)
        {
            // HistoricallyAccurateTrialsMode easter egg: if still holding the trigger
            // when the clock-spring cycle delay elapses, the safety stud catches and
            // blocks the rear cycle.
            bool blockedByStud = false;
            if (HistoricallyAccurateTrialsMode && Weapon.IsHeld && Weapon.m_hand != null)
            {
                // The trigger is sampled only here, at the end of the delay. If it is still above
                // the threshold, no impulse is imparted and the bolt stays forward.
                if (Weapon.m_hand.Input.TriggerFloat > TrialsTriggerReleaseThreshold)
                {
                    blockedByStud = true;
                }
            }

            if (blockedByStud)
            {
                if (TrialsStudBlockSound != null)
                {
                    Weapon.PlayAudioAsHandling(TrialsStudBlockSound, Weapon.Bolt.transform.position);
                }
                if (EnableDebugLogging)
                {
                    Debug.Log("[KretzRifleController] Trials Mode: trigger still held after CycleDelay; safety stud blocked bolt cycle.");
                }
            }
            else
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[KretzRifleController] Clock-spring delay elapsed; imparting firing impulse to bolt.");
                }

                Weapon.Bolt.ImpartFiringImpulse();
            }
        }

        // Clearing the handle lets UpdateFiringDelayMonitor tell that no cycle is pending.
        m_cycleCoroutine = null;
    }

    private IEnumerator RearDwellRoutine()
    {
        // The flag is set first so ApplyGasCutOffBoltSpeed zeroes forward speed. The bolt's
        // m_curBoltSpeed is also set to 0, so it stops at Rear at once.
        m_isDwellingAtRear = true;
        ApplyGasCutOffBoltSpeed();
        Weapon.Bolt.m_curBoltSpeed = 0f;

        yield return new WaitForSeconds(RearDwellTime);

        // Restores forward speed according to the cut-off settings in force at that moment.
        m_isDwellingAtRear = false;
        ApplyGasCutOffBoltSpeed();

        m_dwellCoroutine = null;
    }
}
