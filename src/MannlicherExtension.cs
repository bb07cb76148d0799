/*
 * Adds two-stage trigger feel, clip bottom-drop, upward clip ejection, bolt-stop haptics and a
 * moving cocking piece to either a ClosedBoltWeapon or a BoltActionRifle, reaching both through
 * one FVRFireArm reference. Awake resolves the weapon, takes over its trigger mesh and rewrites
 * its firing and reset thresholds. Update then runs, in a fixed order each frame: trigger
 * animation, mag release reading, insertion-trigger gating, clip tracking and bottom drop, upward
 * ejection, bolt-stop haptics and cocking piece placement. Small helpers hide which weapon type is
 * present. Both ejection paths clear the shared clip-tracking fields, so a clip that has left is
 * never acted on twice.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using OtherLoader;
using OpenScripts2;

/// <summary>
/// Attach to the rifle's GameObject; every per-frame behaviour stays idle if Awake cannot resolve a
/// weapon.
/// </summary>
public class MannlicherExtension : MonoBehaviour
{
    [Header("Weapon References")]
    [Tooltip("Reference to the ClosedBoltWeapon on this rifle. Auto-populated from this GameObject if both weapon fields are left empty.")]
    public ClosedBoltWeapon Weapon;
    [Tooltip("Reference to the BoltActionRifle on this rifle. Auto-populated from this GameObject if ClosedBoltWeapon is not present.")]
    public BoltActionRifle BoltActionWeapon;

    [Tooltip("Optional magazine insertion trigger GameObject. If assigned, it will only be active when the bolt is fully at Rear. Do not assign BoltActionRifle.ReloadTriggerWell to this same object.")]
    public GameObject MagazineTrigger;

    [Header("Two-Stage Trigger")]
    [Tooltip("Enables simulated two-stage trigger mechanics with tactile wall haptics, sear audio, and non-linear travel.")]
    public bool EnableTwoStageTrigger = true;

    [Tooltip("Transform of the trigger mesh. If left empty, it will be automatically acquired from Weapon.Trigger or BoltActionWeapon.Trigger_Display.")]
    public Transform TwoStageTrigger;

    [Tooltip("Motion interpolation style for the trigger.")]
    public FVRPhysicalObject.InterpStyle TriggerInterp = FVRPhysicalObject.InterpStyle.Rotation;

    [Tooltip("Local axis along which the trigger rotates or translates.")]
    public FVRPhysicalObject.Axis TriggerAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("Trigger rotation angle or translation value at complete rest (0% pull).")]
    public float TriggerForwardVal = 0f;

    [Tooltip("Trigger rotation angle or translation value at full rearward break (100% pull).")]
    public float TriggerRearwardVal = 20f;

    [Tooltip("Finger pull threshold (0.0 to 1.0) where stage one slack ends and the heavy second-stage wall begins.")]
    public float StageOneEndThreshold = 0.58f;

    [Tooltip("Fraction of total visual trigger movement (0.0 to 1.0) consumed during stage one slack take-up.")]
    public float StageOneTravelPercent = 0.78f;

    [Tooltip("Finger pull threshold (0.0 to 1.0) required to break the second stage and drop the striker/hammer.")]
    public float FiringBreakThreshold = 0.85f;

    [Tooltip("Optional handling AudioEvent played the instant the finger meets the second-stage wall.")]
    public AudioEvent SearWallSound;

    [Tooltip("Optional handling AudioEvent played when releasing the trigger past the reset point.")]
    public AudioEvent SearResetSound;

    [Tooltip("Optional transform at the bottom of the magwell where empty clips exit. Uses FVRFireArm.MagazineEjectPos if left empty.")]
    public Transform BottomDropPoint;

    [Header("Empty Clip Bottom Drop")]
    [Tooltip("If true, the empty clip drops out the bottom after the bolt finishes closing at Forward. If false, it drops as soon as the last round is stripped into the mid/forward stroke.")]
    public bool DropEmptyClipOnChamber = true;

    [Tooltip("Optional handling AudioEvent played when an empty clip drops out of the bottom.")]
    public AudioEvent EmptyClipDropSound;

    [Tooltip("Short delay in seconds before an already-empty clip drops out the bottom after being inserted.")]
    public float EmptyClipTunnelDelay = 0.1f;

    [Tooltip("If true, overrides the clip prefab's native EjectionSpeed when dropping out the bottom.")]
    public bool OverrideBottomDropSpeed = false;

    [Tooltip("Downward speed applied along BottomDropPoint's +Y axis (or -Weapon.up if BottomDropPoint is empty) when OverrideBottomDropSpeed is enabled.")]
    public float BottomDropSpeed = 0.25f;

    [Header("Manual Upward Clip Ejection")]
    [Tooltip("Transform above the receiver where partially loaded clips are ejected when pressing the mag release with the bolt at Rear. Clip is launched along this transform's +Y axis.")]
    public Transform UpwardMagEjection;

    [Tooltip("Optional handling AudioEvent played when manually ejecting a clip upward.")]
    public AudioEvent UpwardEjectSound;

    [Tooltip("Upward ejection velocity in meters per second applied along UpwardMagEjection's +Y axis.")]
    public float UpwardEjectSpeed = 1.5f;

    [Header("Straight-Pull Enhancements")]
    [Tooltip("Triggers a crisp controller haptic buzz when the bolt reaches Forward or Rear while held.")]
    public bool EnableBoltLockHaptics = true;

    [Tooltip("Optional cocking piece transform driven linearly along local Z by hammer cocked state and bolt position.")]
    public Transform CockingPiece;

    [Tooltip("Local Z position of the cocking piece when uncocked and bolt is closed.")]
    public float CockingPieceForwardZ = 0.0f;

    [Tooltip("Local Z position of the cocking piece when cocked rearward.")]
    public float CockingPieceCockedZ = -0.015f;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Whichever weapon Awake resolved, seen through its common base; while this is null, Update
    /// returns at once.
    /// </summary>
    private FVRFireArm m_fireArm;
    /// <summary>
    /// Clip seen on the previous frame; a change in this reference is how insertion and removal are
    /// detected.
    /// </summary>
    private FVRFireArmMagazine m_lastTrackedMag;
    /// <summary>
    /// Set only when a new clip is first seen: true if it held a round then, so a later empty state
    /// means it was emptied by feeding.
    /// </summary>
    private bool m_trackedMagHadRound;
    /// <summary>
    /// Pending drop and its countdown in seconds, used only for a clip that arrived already empty.
    /// </summary>
    private bool m_emptyInsertDropPending;
    private float m_emptyInsertDropTimer;

    /// <summary>
    /// Bolt state from the previous frame, kept so haptics fire only on the frame the bolt arrives
    /// at a stop.
    /// </summary>
    private bool m_lastBoltAtForward;
    private bool m_lastBoltAtRear;
    private bool m_hasInitializedBoltPos;

    /// <summary>
    /// Mag release held this frame and last frame; the pair is compared so the button mesh moves
    /// only on a change.
    /// </summary>
    private bool m_isMagReleaseButtonHeld;
    private bool m_wasMagReleaseButtonHeld;

    /// <summary>
    /// Latch for the pull being beyond the stage wall; it is set at StageOneEndThreshold and
    /// cleared 0.08 lower.
    /// </summary>
    private bool m_wasPastWall;

    private void Awake()
    {
        // The lookup runs only when both fields are empty, and it prefers ClosedBoltWeapon when
        // both components exist.
        if (Weapon == null && BoltActionWeapon == null)
        {
            Weapon = GetComponent<ClosedBoltWeapon>();
            if (Weapon == null)
            {
                BoltActionWeapon = GetComponent<BoltActionRifle>();
            }
        }

        // If both references are assigned in the inspector, ClosedBoltWeapon wins, and every
        // helper below follows the same priority.
        if (Weapon != null)
        {
            m_fireArm = Weapon;
        }
        else if (BoltActionWeapon != null)
        {
            m_fireArm = BoltActionWeapon;
        }

        // Returning here leaves m_fireArm null, so Update, FixedUpdate and LateUpdate do nothing
        // useful for this rifle.
        if (m_fireArm == null)
        {
            Debug.LogError("[MannlicherExtension] Missing ClosedBoltWeapon or BoltActionRifle reference on " + gameObject.name + ".");
            return;
        }

        // Warn if MagazineTrigger is BoltActionRifle's ReloadTriggerWell, which BoltActionRifle forces active while held.
        if (BoltActionWeapon != null && MagazineTrigger != null && BoltActionWeapon.ReloadTriggerWell == MagazineTrigger)
        {
            // Nothing is changed for this case beyond the optional warning.
            if (EnableDebugLogging)
            {
                Debug.LogWarning("[MannlicherExtension] MagazineTrigger is the same GameObject as BoltActionRifle.ReloadTriggerWell; BoltActionRifle will force it active while held.");
            }
        }

        if (EnableTwoStageTrigger)
        {
            InitializeTwoStageTrigger();
        }

        // Seeds the bolt edge state so the first Update does not buzz just because the rifle
        // starts with the bolt at a stop.
        if (HasValidBolt())
        {
            m_lastBoltAtForward = IsBoltForward();
            m_lastBoltAtRear = IsBoltRear();
            m_hasInitializedBoltPos = true;
        }
    }

    /// <summary>
    /// Moves the trigger mesh into this component's care and copies the weapon's pose values when
    /// the mesh is taken from the weapon. It then points the weapon's firing and reset thresholds
    /// at the two-stage points. Called only from Awake.
    /// </summary>
    private void InitializeTwoStageTrigger()
    {
        if (TwoStageTrigger == null)
        {
            // Clearing the weapon's trigger reference and HasTrigger leaves the mesh to
            // UpdateTwoStageTrigger alone.
            if (Weapon != null && Weapon.Trigger != null)
            {
                TwoStageTrigger = Weapon.Trigger;
                TriggerForwardVal = Weapon.Trigger_ForwardValue;
                TriggerRearwardVal = Weapon.Trigger_RearwardValue;
                TriggerInterp = Weapon.TriggerInterpStyle;
                TriggerAxis = Weapon.TriggerAxis;

                Weapon.HasTrigger = false;
                Weapon.Trigger = null;
            }
            else if (BoltActionWeapon != null && BoltActionWeapon.Trigger_Display != null)
            {
                // No axis is copied from BoltActionRifle, so TriggerAxis keeps its inspector value
                // on that path.
                TwoStageTrigger = BoltActionWeapon.Trigger_Display;
                TriggerForwardVal = BoltActionWeapon.Trigger_ForwardValue;
                TriggerRearwardVal = BoltActionWeapon.Trigger_RearwardValue;
                TriggerInterp = BoltActionWeapon.TriggerInterpStyle;

                BoltActionWeapon.Trigger_Display = null;
            }
        }
        else
        {
            // An assigned transform is detached from the weapon only when it is the very transform
            // the weapon uses.
            if (Weapon != null && Weapon.Trigger == TwoStageTrigger)
            {
                Weapon.HasTrigger = false;
                Weapon.Trigger = null;
            }
            if (BoltActionWeapon != null && BoltActionWeapon.Trigger_Display == TwoStageTrigger)
            {
                BoltActionWeapon.Trigger_Display = null;
            }
        }

        // The trigger resets just before the stage-one wall (StageOneEndThreshold - 0.1f) and breaks at FiringBreakThreshold.
        float customResetThreshold = Mathf.Max(0.05f, StageOneEndThreshold - 0.1f);
        // With defaults the reset is max(0.05, 0.58 - 0.1) = 0.48 and the break is 0.85. A
        // StageOneEndThreshold of 0.1 would clamp the reset to 0.05.
        if (Weapon != null)
        {
            Weapon.TriggerFiringThreshold = FiringBreakThreshold;
            Weapon.TriggerResetThreshold = customResetThreshold;
        }
        else if (BoltActionWeapon != null)
        {
            BoltActionWeapon.TriggerFiringThreshold = FiringBreakThreshold;
            BoltActionWeapon.TriggerResetThreshold = customResetThreshold;
        }
    }

    private void Update()
    {
        // A missing weapon or bolt skips everything. Clip tracking runs before upward ejection, so
        // a clip inserted this frame is registered before the release can throw it out.
        if (m_fireArm == null || !HasValidBolt()) return;

        if (EnableTwoStageTrigger)
        {
            UpdateTwoStageTrigger();
        }

        UpdateMagReleaseButtonVisual();
        UpdateMagazineTriggerGating();
        UpdateMagazineTracking();
        UpdateManualUpwardEjection();
        UpdateStraightPullFeedback();
        UpdateCockingPieceVisual();
    }

    /// <summary>
    /// Writes the bolt-action rifle's release flag again in the physics step and after all Updates,
    /// so the value computed in Update is also present at those points in the frame.
    /// </summary>
    private void FixedUpdate()
    {
        if (BoltActionWeapon != null)
        {
            BoltActionWeapon.m_isMagReleasePressed = m_isMagReleaseButtonHeld;
        }
    }

    private void LateUpdate()
    {
        if (BoltActionWeapon != null)
        {
            BoltActionWeapon.m_isMagReleasePressed = m_isMagReleaseButtonHeld;
        }
    }

    /// <summary>
    /// Reads the raw finger pull, gives feedback when the pull crosses the stage wall, and drives
    /// the trigger mesh along a two-slope curve between TriggerForwardVal and TriggerRearwardVal.
    /// </summary>
    private void UpdateTwoStageTrigger()
    {
        float rawPull = 0f;
        // The pull stays zero unless the rifle is held in its main hand and not alt-held. Letting
        // go therefore also clears the wall latch and returns the mesh to rest.
        if (m_fireArm.IsHeld && !m_fireArm.IsAltHeld && m_fireArm.m_hand != null)
        {
            rawPull = m_fireArm.m_hand.Input.TriggerFloat;
        }

        // Detect crossing the stage wall
        if (rawPull >= StageOneEndThreshold)
        {
            // The buzz and sound fire only on the frame the wall is first reached, not on every
            // frame past it.
            if (!m_wasPastWall)
            {
                m_wasPastWall = true;
                if (m_fireArm.IsHeld && m_fireArm.m_hand != null)
                {
                    m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_BeginInteraction);
                }
                if (SearWallSound != null)
                {
                    Vector3 soundPos = (TwoStageTrigger != null) ? TwoStageTrigger.position : m_fireArm.transform.position;
                    m_fireArm.PlayAudioAsHandling(SearWallSound, soundPos);
                }
            }
        }
        else if (rawPull <= StageOneEndThreshold - 0.08f)
        {
            // With defaults the latch clears only below 0.50, so a finger wavering around 0.58
            // does not repeat the wall and reset sounds.
            if (m_wasPastWall)
            {
                m_wasPastWall = false;
                if (m_fireArm.IsHeld && m_fireArm.m_hand != null)
                {
                    m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_BeginInteraction);
                }
                if (SearResetSound != null)
                {
                    Vector3 soundPos = (TwoStageTrigger != null) ? TwoStageTrigger.position : m_fireArm.transform.position;
                    m_fireArm.PlayAudioAsHandling(SearResetSound, soundPos);
                }
            }
        }

        // Apply visual non-linear travel mapping to TwoStageTrigger using SetAnimatedComponent
        if (TwoStageTrigger != null)
        {
            // With defaults, a pull of 0.29 gives 0.5 * 0.78 = 0.39 of travel, and a pull of 0.85
            // gives 0.78 + 0.22 * (0.27 / 0.42) ≈ 0.921. That is about 18.4 degrees on a 0-to-20
            // range. Both branches give 0.78 at 0.58, so the motion has no jump at the wall.
            float visualLerp;
            if (rawPull <= StageOneEndThreshold)
            {
                // The 0.001 guards avoid dividing by zero. A zero threshold keeps stage one at
                // rest, and an empty stage-two range jumps straight to full travel.
                float stage1Progress = (StageOneEndThreshold > 0.001f) ? (rawPull / StageOneEndThreshold) : 0f;
                visualLerp = stage1Progress * StageOneTravelPercent;
            }
            else
            {
                float stage2Range = 1f - StageOneEndThreshold;
                float stage2Progress = (stage2Range > 0.001f) ? ((rawPull - StageOneEndThreshold) / stage2Range) : 1f;
                visualLerp = Mathf.Lerp(StageOneTravelPercent, 1f, stage2Progress);
            }

            float visualValue = Mathf.Lerp(TriggerForwardVal, TriggerRearwardVal, visualLerp);
            m_fireArm.SetAnimatedComponent(TwoStageTrigger, visualValue, TriggerInterp, TriggerAxis);
        }
    }

    /// <summary>
    /// A ClosedBoltWeapon needs a Bolt, while a BoltActionRifle counts as valid as soon as it is
    /// present.
    /// </summary>
    private bool HasValidBolt()
    {
        if (Weapon != null) return Weapon.Bolt != null;
        if (BoltActionWeapon != null) return BoltActionWeapon != null; // Return true if the rifle exists
        return false;
    }

    private bool IsBoltForward()
    {
        if (Weapon != null && Weapon.Bolt != null)
        {
            return Weapon.Bolt.CurPos == ClosedBolt.BoltPos.Forward;
        }
        else if (BoltActionWeapon != null)
        {
            return BoltActionWeapon.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward;
        }
        return false;
    }

    private bool IsBoltRear()
    {
        if (Weapon != null && Weapon.Bolt != null)
        {
            return Weapon.Bolt.CurPos == ClosedBolt.BoltPos.Rear;
        }
        else if (BoltActionWeapon != null)
        {
            return BoltActionWeapon.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Rear;
        }
        return false;
    }

    /// <summary>
    /// Compares enum integer values, so it is true for every BoltPos declared at or before
    /// ForwardToMid. For the bolt-action rifle, only the Mid and Forward handle states count.
    /// </summary>
    private bool IsBoltMidOrForward()
    {
        if (Weapon != null && Weapon.Bolt != null)
        {
            return Weapon.Bolt.CurPos <= ClosedBolt.BoltPos.ForwardToMid;
        }
        else if (BoltActionWeapon != null)
        {
            return BoltActionWeapon.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Mid ||
                   BoltActionWeapon.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward;
        }
        return false;
    }

    private bool HasWeaponExtractedRound()
    {
        if (Weapon != null)
        {
            return Weapon.HasExtractedRound();
        }
        else if (BoltActionWeapon != null)
        {
            return BoltActionWeapon.HasExtractedRound();
        }
        return false;
    }

    private bool IsWeaponHammerCocked()
    {
        if (Weapon != null)
        {
            return Weapon.IsHammerCocked;
        }
        else if (BoltActionWeapon != null)
        {
            return BoltActionWeapon.IsHammerCocked;
        }
        return false;
    }

    /// <summary>
    /// Returns the 0-to-1 blend UpdateCockingPieceVisual uses, where 1 means CockingPieceForwardZ.
    /// The bolt-action value is BoltLerp inverted, and with no weapon the result is 1.
    /// </summary>
    private float GetBoltUncockedForwardLerp()
    {
        if (Weapon != null && Weapon.Bolt != null)
        {
            return Weapon.Bolt.GetBoltLerpBetweenLockAndFore();
        }
        else if (BoltActionWeapon != null)
        {
            return 1f - BoltActionWeapon.BoltLerp;
        }
        return 1f;
    }

    /// <summary>
    /// Null unless the bolt or bolt handle itself is grabbed, so stop haptics reach only the hand
    /// working the bolt.
    /// </summary>
    private FVRViveHand GetHeldBoltHand()
    {
        if (Weapon != null && Weapon.Bolt != null && Weapon.Bolt.IsHeld)
        {
            return Weapon.Bolt.m_hand;
        }
        else if (BoltActionWeapon != null && BoltActionWeapon.BoltHandle != null && BoltActionWeapon.BoltHandle.IsHeld)
        {
            return BoltActionWeapon.BoltHandle.m_hand;
        }
        return null;
    }

    /// <summary>
    /// Reports a held state, not a press edge. Streamlined controls use the A/X button. Touchpad
    /// controls need a click at least 0.3 from centre and within 45 degrees of straight down: (0.2,
    /// -0.5) is about 22 degrees and counts, while (0.5, -0.3) is about 59 degrees and does not.
    /// </summary>
    private bool CheckMagReleaseButtonHeld()
    {
        // Also false while m_hasTriggeredUpSinceBegin is false, matching the same gate used for
        // upward ejection.
        if (!m_fireArm.IsHeld || m_fireArm.IsAltHeld || m_fireArm.m_hand == null || !m_fireArm.m_hasTriggeredUpSinceBegin)
        {
            return false;
        }

        FVRViveHand hand = m_fireArm.m_hand;
        if (hand.IsInStreamlinedMode)
        {
            return hand.Input.AXButtonPressed;
        }
        else
        {
            Vector2 axes = hand.Input.TouchpadAxes;
            return hand.Input.TouchpadPressed && axes.magnitude > 0.3f && Vector2.Angle(axes, Vector2.down) <= 45f;
        }
    }

    /// <summary>
    /// Computes the held state once per frame. For ClosedBoltWeapon it mirrors the flag and moves
    /// the release button mesh only on frames where the state changed; for the bolt-action rifle it
    /// writes the flag that FixedUpdate and LateUpdate rewrite.
    /// </summary>
    private void UpdateMagReleaseButtonVisual()
    {
        m_isMagReleaseButtonHeld = CheckMagReleaseButtonHeld();

        if (Weapon != null)
        {
            Weapon.IsMagReleaseButtonHeld = m_isMagReleaseButtonHeld;

            if (Weapon.MagazineReleaseButton != null && m_wasMagReleaseButtonHeld != m_isMagReleaseButtonHeld)
            {
                Vector3 targetVal = m_isMagReleaseButtonHeld ? Weapon.MagReleasePressed : Weapon.MagReleaseUnpressed;
                m_fireArm.SetAnimatedComponent(Weapon.MagazineReleaseButton, targetVal, Weapon.MagReleaseInterp);
            }
        }
        else if (BoltActionWeapon != null)
        {
            BoltActionWeapon.m_isMagReleasePressed = m_isMagReleaseButtonHeld;
        }

        // Stored for the next frame's change test.
        m_wasMagReleaseButtonHeld = m_isMagReleaseButtonHeld;
    }

    /// <summary>
    /// The insertion trigger is active only while the bolt is at Rear, so clips can be seated only
    /// with the action fully open. SetActive is called only when the state differs.
    /// </summary>
    private void UpdateMagazineTriggerGating()
    {
        if (MagazineTrigger == null) return;

        bool shouldBeActive = IsBoltRear();
        if (MagazineTrigger.activeSelf != shouldBeActive)
        {
            MagazineTrigger.SetActive(shouldBeActive);
        }
    }

    /// <summary>
    /// Detects a new clip by a change in reference. A clip that arrives empty is dropped after a
    /// short delay; a clip that arrived loaded is dropped once it runs empty and the bolt condition
    /// below is met.
    /// </summary>
    private void UpdateMagazineTracking()
    {
        FVRFireArmMagazine mag = m_fireArm.Magazine;
        if (mag != m_lastTrackedMag)
        {
            // Resetting on every change, including removal, keeps a pending drop meant for one
            // clip from firing on another.
            m_lastTrackedMag = mag;
            m_emptyInsertDropPending = false;
            m_emptyInsertDropTimer = 0f;

            if (mag != null)
            {
                m_trackedMagHadRound = mag.HasARound();
                if (!m_trackedMagHadRound)
                {
                    m_emptyInsertDropPending = true;
                    // The wait is at least 0.02 seconds, even when EmptyClipTunnelDelay is zero or
                    // negative; the default waits 0.1 seconds.
                    m_emptyInsertDropTimer = Mathf.Max(0.02f, EmptyClipTunnelDelay);
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MannlicherExtension] Empty clip inserted; scheduling bottom drop in " + m_emptyInsertDropTimer.ToString("F2") + "s.");
                    }
                }
            }
            else
            {
                m_trackedMagHadRound = false;
            }
        }

        if (mag == null) return;

        // Handle empty clip insertion tunnel timer
        if (m_emptyInsertDropPending)
        {
            m_emptyInsertDropTimer -= Time.deltaTime;
            if (m_emptyInsertDropTimer <= 0f)
            {
                m_emptyInsertDropPending = false;
                // Checked again because a round may have reached the clip during the wait, in
                // which case the drop is cancelled.
                if (!mag.HasARound())
                {
                    DropEmptyClip(mag);
                }
            }
        }
        else if (m_trackedMagHadRound && !mag.HasARound())
        {
            // Reached only for clips inserted with rounds. With DropEmptyClipOnChamber, the drop
            // waits for the bolt at Forward and HasExtractedRound reporting false. Otherwise it
            // happens as soon as the bolt is Mid or Forward.
            bool ejectCondition = false;

            if (DropEmptyClipOnChamber)
            {
                if (IsBoltForward() && !HasWeaponExtractedRound())
                {
                    ejectCondition = true;
                }
            }
            else
            {
                if (IsBoltMidOrForward())
                {
                    ejectCondition = true;
                }
            }

            if (ejectCondition)
            {
                DropEmptyClip(mag);
            }
        }
    }

    /// <summary>
    /// Ejects the clip through the weapon and clears all tracking state. It then optionally moves
    /// the clip to BottomDropPoint, overrides its speed and plays the drop sound.
    /// </summary>
    private void DropEmptyClip(FVRFireArmMagazine mag)
    {
        if (EnableDebugLogging)
        {
            Debug.Log("[MannlicherExtension] Dropping empty en-bloc clip out the bottom.");
        }

        m_fireArm.EjectMag(true);
        m_lastTrackedMag = null;
        m_trackedMagHadRound = false;
        m_emptyInsertDropPending = false;
        m_emptyInsertDropTimer = 0f;

        // Used only to place the sound: BottomDropPoint first, then the weapon's MagazineEjectPos,
        // then the weapon itself.
        Transform referenceDropPoint = (BottomDropPoint != null) ? BottomDropPoint : m_fireArm.MagazineEjectPos;

        // Re-position the clip at BottomDropPoint to ensure identical drop point regardless of EjectMag target
        if (BottomDropPoint != null)
        {
            // Moved after EjectMag, so this placement overrides wherever the eject put the clip.
            mag.transform.position = BottomDropPoint.position;
            mag.transform.rotation = BottomDropPoint.rotation;
        }

        if (OverrideBottomDropSpeed)
        {
            Rigidbody magRb = mag.RootRigidbody;
            if (magRb != null)
            {
                // BottomDropPoint's +Y is used as the drop direction, so that transform must point
                // +Y out of the magwell. With the defaults and a still player, the clip leaves at
                // 0.25 m/s plus the weapon's own velocity and spin.
                Vector3 dropDir = (BottomDropPoint != null) ? BottomDropPoint.up : -m_fireArm.transform.up;
                magRb.velocity = GetInheritedWeaponVelocity() + (dropDir * BottomDropSpeed);

                if (m_fireArm.RootRigidbody != null)
                {
                    magRb.angularVelocity = m_fireArm.RootRigidbody.angularVelocity;
                }
            }
        }

        if (EmptyClipDropSound != null)
        {
            Vector3 soundPos = (referenceDropPoint != null) ? referenceDropPoint.position : m_fireArm.transform.position;
            m_fireArm.PlayAudioAsHandling(EmptyClipDropSound, soundPos);
        }
    }

    /// <summary>
    /// Acts on the press frame (AXButtonDown or TouchpadDown) rather than the held state. It runs
    /// only with the bolt at Rear and HasWeaponExtractedRound false, and throws out the current
    /// clip however many rounds remain.
    /// </summary>
    private void UpdateManualUpwardEjection()
    {
        if (!m_fireArm.IsHeld || m_fireArm.IsAltHeld || m_fireArm.m_hand == null || !m_fireArm.m_hasTriggeredUpSinceBegin) return;
        if (!IsBoltRear()) return;
        if (HasWeaponExtractedRound()) return;

        FVRViveHand hand = m_fireArm.m_hand;
        bool buttonPressedDown = false;

        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.AXButtonDown)
            {
                buttonPressedDown = true;
            }
        }
        else
        {
            Vector2 axes = hand.Input.TouchpadAxes;
            if (hand.Input.TouchpadDown && axes.magnitude > 0.3f && Vector2.Angle(axes, Vector2.down) <= 45f)
            {
                buttonPressedDown = true;
            }
        }

        if (!buttonPressedDown) return;

        FVRFireArmMagazine mag = m_fireArm.Magazine;
        if (mag == null) return;

        if (EnableDebugLogging)
        {
            Debug.Log("[MannlicherExtension] Manually ejecting en-bloc clip upward.");
        }

        if (BoltActionWeapon != null)
        {
            // Puts the bolt-action rifle's release at its pressed value before the eject.
            BoltActionWeapon.m_magReleaseCurValue = BoltActionWeapon.MagReleasePressedValue;
        }

        m_fireArm.EjectMag(true);
        // Clearing tracking here keeps UpdateMagazineTracking from treating the departed clip as
        // emptied and dropping it again.
        m_lastTrackedMag = null;
        m_trackedMagHadRound = false;
        m_emptyInsertDropPending = false;
        m_emptyInsertDropTimer = 0f;

        if (UpwardMagEjection != null)
        {
            mag.transform.position = UpwardMagEjection.position;
            mag.transform.rotation = UpwardMagEjection.rotation;

            Rigidbody magRb = mag.RootRigidbody;
            if (magRb != null)
            {
                // With a still weapon and player, the clip leaves at 1.5 m/s along
                // UpwardMagEjection's +Y, carrying the weapon's spin.
                magRb.velocity = GetInheritedWeaponVelocity() + (UpwardMagEjection.up * UpwardEjectSpeed);
                if (m_fireArm.RootRigidbody != null)
                {
                    magRb.angularVelocity = m_fireArm.RootRigidbody.angularVelocity;
                }
            }

            if (UpwardEjectSound != null)
            {
                m_fireArm.PlayAudioAsHandling(UpwardEjectSound, UpwardMagEjection.position);
            }
        }
        else
        {
            // Without UpwardMagEjection the clip stays wherever EjectMag placed it, and the sound
            // plays at the weapon.
            if (EnableDebugLogging)
            {
                Debug.LogWarning("[MannlicherExtension] UpwardMagEjection transform is not assigned; clip ejected using default MagazineEjectPos.");
            }
            if (UpwardEjectSound != null)
            {
                m_fireArm.PlayAudioAsHandling(UpwardEjectSound, m_fireArm.transform.position);
            }
        }
    }

    /// <summary>
    /// Buzzes the bolt hand only on the frame the bolt arrives at Forward or Rear, using last
    /// frame's state for the edge test.
    /// </summary>
    private void UpdateStraightPullFeedback()
    {
        bool atForward = IsBoltForward();
        bool atRear = IsBoltRear();

        // Seeds the state here when Awake could not, and skips haptics on this first frame.
        if (!m_hasInitializedBoltPos)
        {
            m_lastBoltAtForward = atForward;
            m_lastBoltAtRear = atRear;
            m_hasInitializedBoltPos = true;
            return;
        }

        if (EnableBoltLockHaptics)
        {
            if ((atForward && !m_lastBoltAtForward) || (atRear && !m_lastBoltAtRear))
            {
                FVRViveHand hand = GetHeldBoltHand();
                if (hand != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }

        // Updated even with haptics off, so turning them on later does not buzz for a stale state.
        m_lastBoltAtForward = atForward;
        m_lastBoltAtRear = atRear;
    }

    /// <summary>
    /// While cocked, the piece is held at CockingPieceCockedZ. Otherwise it follows the bolt: with
    /// defaults and a blend of 0.5 it sits at -0.0075. Only local Z is written; X and Y are kept.
    /// </summary>
    private void UpdateCockingPieceVisual()
    {
        if (CockingPiece == null) return;

        float targetZ;
        if (IsWeaponHammerCocked())
        {
            targetZ = CockingPieceCockedZ;
        }
        else
        {
            float uncockedForwardLerp = GetBoltUncockedForwardLerp();
            targetZ = Mathf.Lerp(CockingPieceCockedZ, CockingPieceForwardZ, uncockedForwardLerp);
        }

        Vector3 locPos = CockingPiece.localPosition;
        locPos.z = targetZ;
        CockingPiece.localPosition = locPos;
    }

    /// <summary>
    /// Adds the weapon body's velocity and the player's filtered movement, so an ejected clip
    /// starts moving with the player. Either part is skipped when absent, giving zero when both
    /// are.
    /// </summary>
    private Vector3 GetInheritedWeaponVelocity()
    {
        Vector3 inheritedVel = Vector3.zero;
        if (m_fireArm.RootRigidbody != null)
        {
            inheritedVel += m_fireArm.RootRigidbody.velocity;
        }
        if (GM.CurrentMovementManager != null)
        {
            inheritedVel += GM.CurrentMovementManager.GetFilteredVel();
        }
        return inheritedVel;
    }
}
