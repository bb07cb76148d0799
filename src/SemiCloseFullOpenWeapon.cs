/*
 * Runs a firearm that fires either from a closed bolt with a hammer or from an open bolt held back
 * on a sear, with the choice made by each selector position. Each frame, FVRUpdate settles any
 * deferred mode switch, animates parts and moves the handle and bolt. UpdateInteraction then reads
 * hand input and runs the trigger state machine, which either drops the hammer or releases the
 * open-bolt sear. m_activeSearMode, the sear actually in use, can lag the selected mode through
 * m_pendingSearModeSwitch; the next shot, bolt closure or trigger pull settles it. Public hooks
 * expose feeding, chambering, ejection and sear-held firing to the cycling code, and flag
 * dictionaries save and restore the hammer and selector state.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// m_fireSelectorMode indexes FireSelector_Modes everywhere, and every lookup assumes the array is
/// non-empty and the index is in range.
/// </summary>
public class SemiCloseFullOpenWeapon : FVRFireArm
{
    // ---- ENUMS & CONFIGS ----
    public enum FireSelectorModeType
    {
        /// <summary>
        /// A mode of this type stops all firing logic in UpdateInputAndAnimate and cancels a queued
        /// open-bolt shot.
        /// </summary>
        Safe,
        /// <summary>
        /// Needs the trigger to fall to TriggerResetThreshold between shots, and in open-bolt mode
        /// re-engages the sear on every chambering stroke.
        /// </summary>
        Single,
        /// <summary>
        /// Keeps firing without a trigger reset while m_camBurst is above zero; the counter is
        /// refilled from BurstAmount.
        /// </summary>
        Burst,
        /// <summary>
        /// Keeps firing while the trigger stays held, with no reset needed, unless dual-stage
        /// firing demands a deeper pull.
        /// </summary>
        FullAuto,
        /// <summary>
        /// A single Fire call sends BurstAmount projectiles at once: the chambered round plus extra
        /// rounds stripped straight from the magazine.
        /// </summary>
        SuperFastBurst
    }

    public enum BoltOperationMode
    {
        /// <summary>
        /// Fires by dropping a cocked hammer while the bolt rests forward.
        /// </summary>
        ClosedBolt,
        /// <summary>
        /// Fires by releasing the sear so the held-back bolt runs forward and fires as it closes.
        /// </summary>
        OpenBolt
    }

    public enum SelectorBehaviorWhileCocked
    {
        /// <summary>
        /// Has no deferral branch in HandleModeTransition, so the new bolt mode is applied at once;
        /// a held-back open bolt is freed to close without firing.
        /// </summary>
        ImmediateDropToClosed,  // Auto -> Semi immediately closes without firing (Johnson LMG style)
        /// <summary>
        /// Shares the deferral in HandleModeTransition with DeferCloseThenFire; DropHammer,
        /// FireFromOpenBolt, OnBoltClosedWithoutFiring or FVRUpdate then completes the pending
        /// switch.
        /// </summary>
        DeferUntilShotFired,     // Pull#1 fires open-bolt then stays closed
        DeferCloseThenFire,      // Pull#1 closes bolt, Pull#2 fires closed-bolt (FG-42 style)
        /// <summary>
        /// ToggleFireSelector enforces this by skipping any non-Safe position whose bolt mode
        /// differs from the active sear while the weapon is cocked.
        /// </summary>
        BlockUntilUncocked       // Prevents switching modes while cocked
    }

    [System.Serializable]
    public class FireSelectorMode
    {
        [Tooltip("Local position or angle for this selector mode.")]
        public float SelectorPosition;
        [Tooltip("Firing behavior for this selector mode.")]
        public FireSelectorModeType ModeType;
        [Tooltip("Bolt operation mode (ClosedBolt or OpenBolt) for this selector mode.")]
        public BoltOperationMode BoltMode;
        /// <summary>
        /// On trigger reset the burst counter is refilled only once it has run down to zero.
        /// Example with BurstAmount 3: a pull that fires 2 rounds leaves 1, and the next pull fires
        /// just that 1.
        /// </summary>
        [Tooltip("Enable AR-style burst behavior that does not reset burst counter on partial pull.")]
        public bool ARStyleBurst;
        /// <summary>
        /// Loaded into m_engagementDelay at every trigger reset; while it counts down,
        /// UpdateInputAndAnimate reads the trigger as 0.
        /// </summary>
        [Tooltip("Minimum delay in seconds before firing can re-engage after trigger reset.")]
        public float EngagementDelay;
        /// <summary>
        /// Copied into m_camBurst. For SuperFastBurst, Fire adds BurstAmount - 1 extra projectiles,
        /// so 3 gives up to 2 extras.
        /// </summary>
        [Tooltip("Number of rounds fired per burst when ModeType is Burst or SuperFastBurst.")]
        public int BurstAmount = 3;
    }

    // ---- INSPECTOR FIELDS ----

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;
    [Header("Weapon Feature Config")]
    [Tooltip("Enable if the weapon has a fire selector control.")]
    public bool HasFireSelectorButton = true;
    [Tooltip("Enable if the weapon has a magazine release control.")]
    public bool HasMagReleaseButton = true;
    [Tooltip("Enable if the weapon has a bolt release control.")]
    public bool HasBoltReleaseButton = true;
    [Tooltip("Enable if the weapon has a manual bolt catch control.")]
    public bool HasBoltCatchButton = true;
    [Tooltip("Enable if the weapon uses a separate SemiCloseFullOpenBoltHandle component.")]
    public bool HasHandle = false;

    [Header("Dual-Mode Transition Config")]
    [Tooltip("Controls how switching between ClosedBolt and OpenBolt behaves while cocked. ImmediateDropToClosed (Johnson LMG): Auto->Semi immediately closes without firing. DeferUntilShotFired: Pull #1 fires open-bolt then stays closed. DeferCloseThenFire (FG-42 two-pull): Pull #1 closes bolt without firing, Pull #2 fires closed-bolt. BlockUntilUncocked: prevents switching modes while cocked.")]
    public SelectorBehaviorWhileCocked SelectorBehavior = SelectorBehaviorWhileCocked.DeferCloseThenFire;
    [Tooltip("If true, pulling the trigger in OpenBolt mode automatically releases an empty-mag bolt catch if a loaded magazine is inserted.")]
    public bool OpenBoltTriggerReleasesBoltCatch = true;

    [Header("Component Connections")]
    [Tooltip("Reference to the SemiCloseFullOpenBolt component.")]
    public SemiCloseFullOpenBolt Bolt;
    [Tooltip("Optional reference to the SemiCloseFullOpenBoltHandle component when HasHandle is enabled.")]
    public SemiCloseFullOpenBoltHandle Handle;
    [Tooltip("Reference to the weapon chamber.")]
    public FVRFireArmChamber Chamber;
    [Tooltip("Optional Transform for animating the trigger.")]
    public Transform Trigger;
    [Tooltip("Optional Transform for animating the primary fire selector switch.")]
    public Transform FireSelectorSwitch;
    [Tooltip("Optional Transform for animating a secondary fire selector switch.")]
    public Transform FireSelectorSwitch2;

    [Header("Round Positions")]
    [Tooltip("Transform marking the proxy round position during extraction/ejection.")]
    public Transform RoundPos_Ejecting;
    [Tooltip("Transform marking the world point and orientation where ejected rounds spawn.")]
    public Transform RoundPos_Ejection;
    [Tooltip("Transform marking the proxy round position when stripped from the magazine.")]
    public Transform RoundPos_MagazinePos;
    [Tooltip("Local velocity applied to ejected rounds.")]
    public Vector3 EjectionSpeed = new Vector3(4f, 2.5f, -1.2f);
    [Tooltip("Local angular velocity applied to ejected rounds.")]
    public Vector3 EjectionSpin = new Vector3(20f, 180f, 30f);
    [Tooltip("Emit delinker particles when firing belted ammunition.")]
    public bool UsesDelinker = false;
    [Tooltip("Particle system for belt delinking.")]
    public ParticleSystem DelinkerSystem;

    [Header("Trigger Config")]
    [Tooltip("Enable to animate the trigger Transform.")]
    public bool HasTrigger = false;
    [Tooltip("Local position or angle value when trigger is fully forward.")]
    public float Trigger_ForwardValue;
    [Tooltip("Local position or angle value when trigger is fully pulled rearward.")]
    public float Trigger_RearwardValue;
    [Tooltip("Axis used to animate the trigger.")]
    public Axis TriggerAxis;
    /// <summary>
    /// Compared with &gt;=. The gap down to TriggerResetThreshold gives hysteresis, so a trigger
    /// resting between 0.4 and 0.8 neither fires nor resets.
    /// </summary>
    [Tooltip("Trigger pull threshold (0 to 1) required to fire or drop the sear.")]
    public float TriggerFiringThreshold = 0.8f;
    [Tooltip("Trigger release threshold (0 to 1) required to reset trigger and re-engage open-bolt sear.")]
    public float TriggerResetThreshold = 0.4f;
    /// <summary>
    /// A fresh pull after a reset still fires at TriggerFiringThreshold. This value only gates
    /// continued full-auto fire without a reset, which needs a reading strictly above 0.95.
    /// </summary>
    [Tooltip("Trigger threshold (0 to 1) for dual-stage full-auto triggers.")]
    public float TriggerDualStageThreshold = 0.95f;
    [Tooltip("Enable if full-auto requires pulling past TriggerDualStageThreshold while semi fires at TriggerFiringThreshold.")]
    public bool UsesDualStageFullAuto = false;
    [Tooltip("Interpolation style used to animate the trigger.")]
    public InterpStyle TriggerInterpStyle = InterpStyle.Rotation;

    [Header("Fire Selector Config")]
    [Tooltip("Interpolation style for the primary fire selector switch.")]
    public InterpStyle FireSelector_InterpStyle = InterpStyle.Rotation;
    [Tooltip("Axis for the primary fire selector switch.")]
    public Axis FireSelector_Axis;
    [Tooltip("Fire selector modes array. Each entry configures both fire mode and ClosedBolt/OpenBolt behavior.")]
    public FireSelectorMode[] FireSelector_Modes;

    [Header("Secondary Fire Selector Config")]
    [Tooltip("Interpolation style for the secondary fire selector switch.")]
    public InterpStyle FireSelector_InterpStyle2 = InterpStyle.Rotation;
    [Tooltip("Axis for the secondary fire selector switch.")]
    public Axis FireSelector_Axis2;
    [Tooltip("Secondary fire selector visual positions matching FireSelector_Modes indices.")]
    public FireSelectorMode[] FireSelector_Modes2;

    [Header("Magazine Release Button")]
    [Tooltip("Optional Transform for animating the magazine release button.")]
    public Transform MagazineReleaseButton;
    [Tooltip("Interpolation style for the magazine release button.")]
    public InterpStyle MagReleaseInterp;
    [Tooltip("Local position or rotation when magazine release is unpressed.")]
    public Vector3 MagReleaseUnpressed;
    [Tooltip("Local position or rotation when magazine release is pressed.")]
    public Vector3 MagReleasePressed;

    [Header("Bolt Release Visual")]
    [Tooltip("Enable to animate the bolt catch Transform.")]
    public bool HasBoltReleaseVisual = false;
    [Tooltip("Optional Transform for animating the bolt catch.")]
    public Transform BoltCatch;
    [Tooltip("Interpolation style for the bolt catch.")]
    public InterpStyle BoltCatchInterp;
    [Tooltip("Local position or rotation when bolt catch is engaged.")]
    public Vector3 BoltCatch_Caught;
    [Tooltip("Local position or rotation when bolt catch is released.")]
    public Vector3 BoltCatch_Released;

    [Header("Special Features")]
    [Tooltip("Automatically ejects the magazine when empty.")]
    public bool EjectsMagazineOnEmpty = false;
    [Tooltip("If true, ClipTrigger is only active when the bolt is pulled back to or past Locked.")]
    public bool DoesClipEntryRequireBoltBack = true;
    [Tooltip("Enable if firing imparts rearward recoil impulse to the bolt.")]
    public bool ReciprocatesOnShot = true;
    [Tooltip("Locks the bolt back when no magazine is inserted.")]
    public bool BoltLocksWhenNoMagazineFound = false;
    [Tooltip("Automatically drops a locked bolt (in ClosedBolt mode) or clears LRBHO catch (in OpenBolt mode) when a loaded magazine is inserted.")]
    public bool BoltDropsWhenMagazineInserted = false;
    [Tooltip("Automatically drops an empty-mag bolt catch when the empty magazine is ejected (FG-42 follower-stop style).")]
    public bool BoltDropsWhenEmptyMagazineEjected = false;
    [Tooltip("Enable to override the magazine mounting transform.")]
    public bool UsesMagMountTransformOverride = false;
    [Tooltip("Transform used as magazine mounting override when UsesMagMountTransformOverride is enabled.")]
    public Transform MagMountTransformOverride;

    /// <summary>
    /// Cleared at the start of every UpdateInputAndAnimate and set again only while the matching
    /// input is pressed, so it always reflects the current frame.
    /// </summary>
    [HideInInspector] [Tooltip("Runtime state indicating whether the magazine release control is currently held.")]
    public bool IsMagReleaseButtonHeld = false;
    [HideInInspector] [Tooltip("Runtime state indicating whether the bolt release control is currently held.")]
    public bool IsBoltReleaseButtonHeld = false;
    [HideInInspector] [Tooltip("Runtime state indicating whether the bolt catch control is currently held.")]
    public bool IsBoltCatchButtonHeld = false;

    // ---- PRIVATE RUNTIME STATE ----
    private FVRFirearmMovingProxyRound m_proxy;

    /// <summary>
    /// Latest trigger pull, from 0 to 1. It is forced to 0 until the trigger has come up since the
    /// grab and while m_engagementDelay is running.
    /// </summary>
    private float m_triggerFloat = 0.0f;
    /// <summary>
    /// Cleared whenever the hammer drops or the sear is released by a pull, and set again once the
    /// pull falls to TriggerResetThreshold.
    /// </summary>
    private bool m_hasTriggerReset = false;
    /// <summary>
    /// Rounds left in the current burst. Closed-bolt shots decrement it in the trigger logic;
    /// open-bolt cycles decrement it in BeginChamberingRound.
    /// </summary>
    private int m_camBurst = 0;
    /// <summary>
    /// Set by CockHammer or by restored flags; DropHammer clears it and fires.
    /// </summary>
    private bool m_isHammerCocked = false;
    /// <summary>
    /// Counts down by Time.deltaTime in FVRUpdate.
    /// </summary>
    private float m_engagementDelay = 0.0f;
    private int m_fireSelectorMode = 0;
    /// <summary>
    /// Holds the last applied button state, so the button is animated only when the state changes.
    /// </summary>
    private bool m_wasMagReleaseHeldDown = false;
    private bool m_wasBoltCaught = false;
    /// <summary>
    /// Starts at 1 so no recent shot is assumed. It only grows while below 1, which caps it near 1.
    /// </summary>
    private float m_timeSinceFiredShot = 1.0f;

    /// <summary>
    /// True means the sear will catch the bolt. It has an effect only while the active sear is
    /// OpenBolt, as ShouldSearHoldBolt shows.
    /// </summary>
    private bool m_isOpenBoltSearEngaged = true;
    /// <summary>
    /// Queues a shot for the bolt's next closing stroke; ConsumeFireOnBoltClose reports it.
    /// </summary>
    private bool m_fireOnNextBoltClose = false;
    /// <summary>
    /// The sear in effect right now, which can differ from the selected mode's BoltMode while
    /// m_pendingSearModeSwitch is set.
    /// </summary>
    private BoltOperationMode m_activeSearMode = BoltOperationMode.ClosedBolt;
    /// <summary>
    /// Set when a change of bolt mode was chosen while cocked under a deferring SelectorBehavior.
    /// </summary>
    private bool m_pendingSearModeSwitch = false;

    public bool IsHammerCocked => m_isHammerCocked;
    public int FireSelectorModeIndex => m_fireSelectorMode;
    public bool IsOpenBoltSearEngaged => m_isOpenBoltSearEngaged;

    // ---- UNITY LIFECYCLE & AWAKE ----

    public override void Awake()
    {
        // Runs first so base initialisation is done before chambers and the proxy are added.
        base.Awake();

        // Missing references are only logged. Later methods check for null and skip the related
        // work.
        if (Bolt == null)
            Debug.LogError("[SemiCloseFullOpenWeapon] Bolt reference is missing on " + gameObject.name);
        if (Chamber == null)
            Debug.LogError("[SemiCloseFullOpenWeapon] Chamber reference is missing on " + gameObject.name);

        // With no modes, the weapon falls back to closed-bolt behaviour, and every later mode
        // lookup is guarded by the same emptiness check.
        if (FireSelector_Modes == null || FireSelector_Modes.Length == 0)
        {
            Debug.LogError("[SemiCloseFullOpenWeapon] FireSelector_Modes is empty on " + gameObject.name);
            m_activeSearMode = BoltOperationMode.ClosedBolt;
        }
        else
        {
            // m_fireSelectorMode is still 0 here, so the weapon starts on the first mode's bolt
            // type.
            m_activeSearMode = FireSelector_Modes[m_fireSelectorMode].BoltMode;
        }

        if (Chamber != null)
        {
            // Registers the chamber in the base chamber list.
            FChambers.Add(Chamber);
        }

        // Explicit zero covers the empty-modes case, where ResetCamBurst returns without setting
        // the counter.
        m_camBurst = 0;
        ResetCamBurst();

        // Starts with the sear able to catch the bolt and no shot or switch pending.
        m_isOpenBoltSearEngaged = true;
        m_fireOnNextBoltClose = false;
        m_pendingSearModeSwitch = false;

        // Instantiate proxy physical round object
        GameObject proxyObj = new GameObject("m_proxyRound");
        // The proxy holds a round stripped from the feed between BeginChamberingRound and
        // ChamberRound, and is initialised against the weapon's transform.
        m_proxy = proxyObj.AddComponent<FVRFirearmMovingProxyRound>();
        m_proxy.Init(this.transform);
    }

    public void NukeShadows()
    {
        // Turns off shadows on both displayed rounds: the stripped proxy and the chamber's proxy
        // renderer.
        if (m_proxy != null)
        {
            m_proxy.NukeShadowCasting();
        }
        if (Chamber != null && Chamber.ProxyRenderer != null)
        {
            Chamber.ProxyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    // ---- INTERNAL MODE & ROUND QUERY ----

    public bool HasExtractedRound()
    {
        // True while a stripped round waits in the proxy and has not yet been chambered.
        return m_proxy != null && m_proxy.IsFull;
    }

    public bool IsActiveOpenBoltMode()
    {
        // Reflects the sear in effect, not the selector position; see IsSelectedOpenBoltMode.
        return m_activeSearMode == BoltOperationMode.OpenBolt;
    }

    public bool IsSelectedOpenBoltMode()
    {
        if (FireSelector_Modes == null || FireSelector_Modes.Length == 0) return false;
        // Reads the selector position, which can differ from the active sear while a switch is
        // pending.
        return FireSelector_Modes[m_fireSelectorMode].BoltMode == BoltOperationMode.OpenBolt;
    }

    public bool IsWeaponOnSafe()
    {
        if (FireSelector_Modes == null || FireSelector_Modes.Length == 0) return false;
        return FireSelector_Modes[m_fireSelectorMode].ModeType == FireSelectorModeType.Safe;
    }

    public bool ShouldSearHoldBolt()
    {
        // In closed-bolt mode this is always false, whatever m_isOpenBoltSearEngaged holds.
        return m_activeSearMode == BoltOperationMode.OpenBolt && m_isOpenBoltSearEngaged;
    }

    public bool ConsumeFireOnBoltClose()
    {
        // Returns true without clearing the flag; FireFromOpenBolt, OnBoltClosedWithoutFiring, the
        // sear hooks and trigger reset clear it. Only a Safe selector cancels it here.
        if (!m_fireOnNextBoltClose) return false;
        if (IsWeaponOnSafe())
        {
            m_fireOnNextBoltClose = false;
            return false;
        }
        return true;
    }

    public void OnBoltClosedWithoutFiring()
    {
        // The queued shot is dropped, and a pending switch is completed now that the bolt has
        // closed, unless the selector is on Safe.
        m_fireOnNextBoltClose = false;
        if (m_pendingSearModeSwitch && !IsWeaponOnSafe() && FireSelector_Modes != null && FireSelector_Modes.Length > 0)
        {
            m_activeSearMode = FireSelector_Modes[m_fireSelectorMode].BoltMode;
            m_pendingSearModeSwitch = false;
        }
    }

    public void OnBoltCaughtOnSear()
    {
        // Once the sear catches the bolt, the queued shot is cancelled so the bolt stays back. A
        // released sear, as with the trigger held on automatic, leaves the queue for the next
        // stroke.
        if (m_isOpenBoltSearEngaged)
        {
            m_fireOnNextBoltClose = false;
        }
    }

    // ---- HANDLE & RELEASE SYNCS ----

    public bool IsBoltOrHandleHeld()
    {
        // Counts as held when a hand holds the bolt directly, or when a separate handle is enabled
        // and reports that it controls the bolt.
        if (Bolt != null && Bolt.IsHeld)
        {
            return true;
        }

        if (HasHandle && Handle != null && Handle.ShouldControlBolt())
        {
            return true;
        }

        return false;
    }

    // ---- TUTORIAL ----

    public override int GetTutorialState()
    {
        // Returns 0 with no magazine and 5 when the magazine is empty. On Safe it returns 1, and 2
        // when not ready (see below). Otherwise it returns 3 with no AltGrip, else 4.
        if (Magazine == null)
        {
            return 0;
        }
        else if (Magazine != null && Magazine.HasARound() == false)
        {
            return 5;
        }
        else
        {
            if (IsWeaponOnSafe())
            {
                return 1;
            }

            if (IsActiveOpenBoltMode())
            {
                // The 0.4 s window stops the normal cycling right after a shot from briefly
                // meeting this test: an open bolt that is forward, or a closed bolt with an empty
                // chamber.
                if (Bolt != null && Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward && m_timeSinceFiredShot > 0.4f)
                {
                    return 2;
                }
            }
            else
            {
                if (Chamber != null && !Chamber.IsFull && m_timeSinceFiredShot > 0.4f)
                {
                    return 2;
                }
            }

            if (AltGrip == null)
            {
                return 3;
            }

            return 4;
        }
    }

    public void SecondaryFireSelectorClicked()
    {
        // Only plays the selector sound; the mode index is not changed.
        PlayAudioEvent(FirearmAudioEventType.FireSelector, 1.0f);
    }

    // ---- HAMMER ACTUATION ----

    public void CockHammer(bool playPrefireSound = false)
    {
        // Does nothing if already cocked, so the prefire sound plays only on the transition.
        if (!m_isHammerCocked)
        {
            m_isHammerCocked = true;
            if (playPrefireSound)
            {
                PlayAudioEvent(FirearmAudioEventType.Prefire, 1.0f);
            }
        }
    }

    public void DropHammer()
    {
        // An uncocked hammer makes this a no-op, so calling it without a cocked hammer neither
        // fires nor completes a pending switch.
        if (m_isHammerCocked)
        {
            m_isHammerCocked = false;
            PlayAudioEvent(FirearmAudioEventType.HammerHit, 1.0f);

            // Fire returns false when the chamber cannot fire, for example when it is empty or
            // spent; the switch below still proceeds.
            bool fired = Fire();

            // Completes a switch deferred while the hammer was cocked; this shot was the last one
            // on the old closed-bolt sear.
            if (m_pendingSearModeSwitch && !IsWeaponOnSafe() && FireSelector_Modes != null && FireSelector_Modes.Length > 0)
            {
                FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
                m_activeSearMode = mode.BoltMode;
                m_pendingSearModeSwitch = false;

                if (m_activeSearMode == BoltOperationMode.OpenBolt)
                {
                    // If the shot went off and the trigger is still held, FullAuto or Burst with
                    // rounds left keep the sear released and queue the next shot, so firing
                    // continues on the open bolt. Any other case engages the sear so the bolt is
                    // caught on its way back.
                    if (fired && m_triggerFloat >= TriggerFiringThreshold)
                    {
                        if (mode.ModeType == FireSelectorModeType.FullAuto ||
                           (mode.ModeType == FireSelectorModeType.Burst && m_camBurst > 0))
                        {
                            m_isOpenBoltSearEngaged = false;
                            m_fireOnNextBoltClose = true;
                        }
                        else
                        {
                            m_isOpenBoltSearEngaged = true;
                            m_fireOnNextBoltClose = false;
                        }
                    }
                    else
                    {
                        m_isOpenBoltSearEngaged = true;
                        m_fireOnNextBoltClose = false;
                    }
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[SemiCloseFullOpenWeapon] Deferred sear switch applied on hammer drop -> " + m_activeSearMode);
                }
            }
        }
    }

    public void ResetCamBurst()
    {
        // With no modes the counter and delay are left as they are.
        if (FireSelector_Modes == null || FireSelector_Modes.Length == 0) return;

        FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
        m_camBurst = mode.BurstAmount;
        // Also cancels any engagement delay, so a selector change can fire at once.
        m_engagementDelay = 0.0f;
    }

    // ---- MODE TRANSITIONS & CONTROLS ----

    private bool IsWeaponCockedOnEitherSear()
    {
        // Without a bolt the weapon is never counted as cocked.
        if (Bolt == null)
        {
            return false;
        }

        if (m_activeSearMode == BoltOperationMode.ClosedBolt)
        {
            // Cocked on the closed sear means the bolt is fully forward with the hammer cocked.
            return Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward && m_isHammerCocked;
        }

        // BoltPos compares by order; any position at or past Locked counts as held back, and
        // cocked on the open sear means it is held there by the sear.
        return Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked && m_isOpenBoltSearEngaged;
    }

    protected virtual void ToggleFireSelector()
    {
        // With one mode or none the selector cannot move; only the burst counter is refreshed.
        if (FireSelector_Modes == null || FireSelector_Modes.Length <= 1)
        {
            ResetCamBurst();
            return;
        }

        bool cocked = IsWeaponCockedOnEitherSear();
        int nextMode = m_fireSelectorMode;
        bool foundValidNext = false;

        // Tries at most Length - 1 candidates, so the current mode is never picked again. Example:
        // 3 modes at index 2 try index 0, then index 1.
        for (int i = 0; i < FireSelector_Modes.Length - 1; i++)
        {
            nextMode++;
            if (nextMode >= FireSelector_Modes.Length)
            {
                nextMode -= FireSelector_Modes.Length;
            }

            FireSelectorMode candMode = FireSelector_Modes[nextMode];

            // While the bolt sits behind the UsesAKSafetyLock position, Safe cannot be selected
            // and the selector moves past it.
            if (Bolt != null && Bolt.UsesAKSafetyLock && !Bolt.IsBoltForwardOfSafetyLock() && candMode.ModeType == FireSelectorModeType.Safe)
            {
                continue;
            }

            if (SelectorBehavior == SelectorBehaviorWhileCocked.BlockUntilUncocked)
            {
                // Safe is always allowed. Other positions are skipped only if they would change
                // the bolt type while cocked.
                if (cocked && candMode.ModeType != FireSelectorModeType.Safe && candMode.BoltMode != m_activeSearMode)
                {
                    continue;
                }
            }

            foundValidNext = true;
            break;
        }

        // When every candidate was skipped, the mode, sound and animation all stay as they were.
        if (!foundValidNext)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenWeapon] Selector change blocked while cocked.");
            }
            return;
        }

        FireSelectorMode prevMode = FireSelector_Modes[m_fireSelectorMode];
        m_fireSelectorMode = nextMode;
        FireSelectorMode newMode = FireSelector_Modes[m_fireSelectorMode];

        // With the trigger nearly released, the burst is refilled from the new mode; ResetCamBurst
        // after the transition refills it again.
        if (m_triggerFloat < 0.1f)
        {
            m_camBurst = newMode.BurstAmount;
            m_engagementDelay = 0.0f;
        }

        PlayAudioEvent(FirearmAudioEventType.FireSelector, 1.0f);

        if (FireSelectorSwitch != null)
        {
            // Moves the primary switch to the new mode's SelectorPosition using its own
            // interpolation style and axis.
            SetAnimatedComponent(FireSelectorSwitch, newMode.SelectorPosition, FireSelector_InterpStyle, FireSelector_Axis);
        }

        // The secondary switch follows the same index in its own array and is skipped if that
        // array is shorter.
        if (FireSelectorSwitch2 != null && FireSelector_Modes2 != null && m_fireSelectorMode < FireSelector_Modes2.Length)
        {
            FireSelectorMode secondaryMode = FireSelector_Modes2[m_fireSelectorMode];
            SetAnimatedComponent(FireSelectorSwitch2, secondaryMode.SelectorPosition, FireSelector_InterpStyle2, FireSelector_Axis2);
        }

        // Runs while prevMode and m_activeSearMode still describe the old state, and before
        // ResetCamBurst refills the counter from the new mode.
        HandleModeTransition(prevMode, newMode);
        ResetCamBurst();
    }

    private void HandleModeTransition(FireSelectorMode prevMode, FireSelectorMode newMode)
    {
        if (EnableDebugLogging)
        {
            Debug.Log("[SemiCloseFullOpenWeapon] Selector moved: " + prevMode.ModeType + " -> " + newMode.ModeType +
                      " (TargetBolt=" + newMode.BoltMode + ", ActiveSear=" + m_activeSearMode + ")");
        }

        // Safe leaves the active sear and any pending switch alone. It cancels a queued shot and
        // makes sure a held-back open bolt stays on the sear.
        if (newMode.ModeType == FireSelectorModeType.Safe)
        {
            m_fireOnNextBoltClose = false;
            if (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked && m_activeSearMode == BoltOperationMode.OpenBolt)
            {
                m_isOpenBoltSearEngaged = true;
            }
            return;
        }

        // The two cocked states decide whether a switch of bolt type may be deferred; they match
        // IsWeaponCockedOnEitherSear.
        bool openBoltHeldBack = Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked &&
                                m_activeSearMode == BoltOperationMode.OpenBolt &&
                                m_isOpenBoltSearEngaged;

        bool closedBoltHammerCocked = Bolt != null && Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward &&
                                      m_activeSearMode == BoltOperationMode.ClosedBolt &&
                                      m_isHammerCocked;

        // Same bolt type as the active sear, so any deferred switch is dropped; selecting back
        // before firing cancels it. The sear re-engages unless the trigger is already past the
        // firing threshold.
        if (newMode.BoltMode == m_activeSearMode)
        {
            m_pendingSearModeSwitch = false;

            if (m_activeSearMode == BoltOperationMode.OpenBolt && m_triggerFloat < TriggerFiringThreshold)
            {
                m_isOpenBoltSearEngaged = true;
            }
            return;
        }

        // Only the two Defer behaviours wait; with the weapon cocked on the old sear, the switch
        // is parked until the next shot or pull.
        if (SelectorBehavior == SelectorBehaviorWhileCocked.DeferUntilShotFired || SelectorBehavior == SelectorBehaviorWhileCocked.DeferCloseThenFire)
        {
            if ((m_activeSearMode == BoltOperationMode.OpenBolt && openBoltHeldBack) ||
                (m_activeSearMode == BoltOperationMode.ClosedBolt && closedBoltHammerCocked))
            {
                m_pendingSearModeSwitch = true;
                if (EnableDebugLogging)
                {
                    Debug.Log("[SemiCloseFullOpenWeapon] Mode switch deferred until next trigger pull.");
                }
                return;
            }
        }

        // Immediate switch to open bolt. The sear engages only when the trigger is not held past
        // the threshold; a trigger already held leaves it released.
        if (newMode.BoltMode == BoltOperationMode.OpenBolt)
        {
            m_pendingSearModeSwitch = false;
            m_activeSearMode = BoltOperationMode.OpenBolt;
            m_fireOnNextBoltClose = false;

            if (m_triggerFloat < TriggerFiringThreshold)
            {
                m_isOpenBoltSearEngaged = true;
            }
        }
        else
        {
            // Immediate switch to closed bolt with m_fireOnNextBoltClose cleared, so a bolt
            // released from the open sear runs forward and can chamber without firing.
            m_pendingSearModeSwitch = false;
            m_activeSearMode = BoltOperationMode.ClosedBolt;
            m_fireOnNextBoltClose = false;

            if (openBoltHeldBack)
            {
                m_isOpenBoltSearEngaged = false;
                // The sear-drop sound plays only when neither the bolt catch nor a hand is holding
                // the bolt.
                if (Bolt != null && !Bolt.IsBoltLocked() && !IsBoltOrHandleHeld())
                {
                    PlayAudioEvent(FirearmAudioEventType.Safety, 1.0f);
                }

                if (EnableDebugLogging)
                {
                    Debug.Log("[SemiCloseFullOpenWeapon] Auto->Semi: Immediately dropping bolt closed without firing.");
                }
            }
            else
            {
                m_isOpenBoltSearEngaged = false;
            }
        }
    }

    // ---- PROXY EXTRACTOR & CHAMBER INSERTION ----

    public void EjectExtractedRound()
    {
        // Ejects whatever round is in the chamber, not the stripped proxy; RoundPos_Ejection is
        // used without a null check.
        if (Chamber != null && Chamber.IsFull)
        {
            // Local EjectionSpeed and EjectionSpin are mapped onto the weapon's axes. The default
            // (4, 2.5, -1.2) gives 4 along right, 2.5 along up and 1.2 backward.
            Chamber.EjectRound(
                RoundPos_Ejection.position,
                base.transform.right * EjectionSpeed.x + base.transform.up * EjectionSpeed.y + base.transform.forward * EjectionSpeed.z,
                base.transform.right * EjectionSpin.x + base.transform.up * EjectionSpin.y + base.transform.forward * EjectionSpin.z,
                RoundPos_Ejection.position,
                RoundPos_Ejection.rotation,
                false
            );
        }
    }

    public void BeginChamberingRound()
    {
        // In open-bolt mode every chambering stroke counts as one shot of the burst.
        if (m_activeSearMode == BoltOperationMode.OpenBolt && FireSelector_Modes != null && FireSelector_Modes.Length > 0)
        {
            FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
            if (m_camBurst > 0)
            {
                m_camBurst--;
            }

            // Single, SuperFastBurst and a finished Burst re-engage the sear so the bolt is caught
            // after this round. Burst 3 traced: strokes take the counter 3→2, 2→1, then 1→0, which
            // engages the sear.
            if (mode.ModeType == FireSelectorModeType.Single || mode.ModeType == FireSelectorModeType.SuperFastBurst ||
               (mode.ModeType == FireSelectorModeType.Burst && m_camBurst <= 0))
            {
                m_isOpenBoltSearEngaged = true;
            }
        }

        bool roundStripped = false;
        GameObject roundObject = null;

        // A belt takes priority over a magazine, and a belt-box magazine never feeds through this
        // path. A full proxy blocks stripping, so a waiting round is never replaced.
        if (HasBelt)
        {
            if (!m_proxy.IsFull && BeltDD.HasARound())
            {
                roundStripped = true;
                roundObject = BeltDD.RemoveRound(false);
            }
        }
        else if (!m_proxy.IsFull && Magazine != null && !Magazine.IsBeltBox && Magazine.HasARound())
        {
            roundStripped = true;
            roundObject = Magazine.RemoveRound(false);
        }

        if (roundStripped && roundObject != null)
        {
            // Only a successfully removed round is shown in the proxy.
            m_proxy.SetFromPrefabReference(roundObject);
        }
    }

    public bool ChamberRound()
    {
        // Moves the stripped round into the chamber only if the chamber is empty. Otherwise it
        // returns false and the proxy keeps its round.
        if (m_proxy != null && m_proxy.IsFull && Chamber != null && !Chamber.IsFull)
        {
            Chamber.SetRound(m_proxy.Round, false);
            m_proxy.ClearProxy();
            return true;
        }
        return false;
    }

    public override Transform GetMagMountingTransform()
    {
        // The override is used only when the flag is set and the transform is assigned; otherwise
        // mounting falls back to the base transform.
        if (UsesMagMountTransformOverride && MagMountTransformOverride != null)
        {
            return MagMountTransformOverride;
        }
        return base.GetMagMountingTransform();
    }

    public bool FireFromOpenBolt()
    {
        // Fires before any pending switch is completed, so this shot uses the old sear mode.
        bool fired = Fire();

        // A switch deferred while the bolt was held back on the sear is completed on this shot.
        if (m_pendingSearModeSwitch && !IsWeaponOnSafe() && FireSelector_Modes != null && FireSelector_Modes.Length > 0)
        {
            m_activeSearMode = FireSelector_Modes[m_fireSelectorMode].BoltMode;
            m_pendingSearModeSwitch = false;

            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenWeapon] Deferred open-bolt switch applied on shot -> " + m_activeSearMode);
            }
        }

        if (fired)
        {
            // The next close-fire is queued only while still in open-bolt mode with the sear
            // released. A failed shot clears it, so a dead chamber does not keep triggering fire
            // attempts.
            m_fireOnNextBoltClose = (m_activeSearMode == BoltOperationMode.OpenBolt && !m_isOpenBoltSearEngaged);
        }
        else
        {
            m_fireOnNextBoltClose = false;
        }

        return fired;
    }

    public bool Fire()
    {
        // With no chamber, or when the chamber will not fire, nothing happens and false is
        // returned.
        if (Chamber == null || !Chamber.Fire())
        {
            return false;
        }

        // Restarts the timer that GetTutorialState reads.
        m_timeSinceFiredShot = 0.0f;

        Fire(Chamber, GetMuzzle(), true, 1f, -1f);

        // Stabilisation is worked out once and reused for each extra recoil in a super-fast burst.
        bool twoHandStabilized = IsTwoHandStabilized();
        bool foregripStabilized = AltGrip != null;
        bool shoulderStabilized = IsShoulderStabilized();

        Recoil(twoHandStabilized, foregripStabilized, shoulderStabilized, null, 1f);

        bool wasSuperFast = false;
        if (FireSelector_Modes != null && FireSelector_Modes.Length > 0)
        {
            FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
            if (mode.ModeType == FireSelectorModeType.SuperFastBurst)
            {
                // Each extra projectile removes one magazine round and reuses the chambered
                // round's data. BurstAmount 3 with 2 rounds in the magazine gives 3 projectiles
                // and 3 recoils; an empty magazine gives just the chambered shot.
                for (int i = 0; i < mode.BurstAmount - 1; i++)
                {
                    if (Magazine != null && Magazine.HasARound())
                    {
                        Magazine.RemoveRound();
                        Fire(Chamber, GetMuzzle(), false, 1f, -1f);
                        wasSuperFast = true;
                        Recoil(twoHandStabilized, foregripStabilized, shoulderStabilized, null, 1f);
                    }
                }
            }
        }

        FireMuzzleSmoke();

        if (UsesDelinker && HasBelt && DelinkerSystem != null)
        {
            DelinkerSystem.Emit(1);
        }

        if (HasBelt && BeltDD != null)
        {
            BeltDD.PopEjectFlaps();
            BeltDD.AddJitter();
        }

        // A burst with extra projectiles uses the tail-class PlayAudioGunShot overload; a single
        // shot uses the round-based one.
        if (wasSuperFast)
        {
            PlayAudioGunShot(false, Chamber.GetRound().TailClass, Chamber.GetRound().TailClassSuppressed, GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
        }
        else
        {
            PlayAudioGunShot(Chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment(), 1f);
        }

        // The firing impulse goes to the bolt only when ReciprocatesOnShot is set.
        if (ReciprocatesOnShot && Bolt != null)
        {
            Bolt.ImpartFiringImpulse();
        }

        return true;
    }

    // ---- VR UPDATE ROUTINE ----

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // A pending switch also completes once the bolt rests forward with the hammer down, so
        // nothing is left cocked on the old sear; a new open-bolt mode starts with the sear
        // engaged.
        if (m_pendingSearModeSwitch && !IsWeaponOnSafe() && Bolt != null && Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward && !m_isHammerCocked)
        {
            if (FireSelector_Modes != null && FireSelector_Modes.Length > 0)
            {
                m_activeSearMode = FireSelector_Modes[m_fireSelectorMode].BoltMode;
                m_pendingSearModeSwitch = false;
                if (m_activeSearMode == BoltOperationMode.OpenBolt)
                {
                    m_isOpenBoltSearEngaged = true;
                }
            }
        }

        // Animation reads last frame's trigger and button values, because input is processed later
        // in UpdateInteraction.
        UpdateComponents();

        if (m_engagementDelay > 0f)
        {
            m_engagementDelay -= Time.deltaTime;
        }

        // The handle updates before the bolt so the bolt sees this frame's handle control and
        // lerp.
        if (HasHandle && Handle != null && Bolt != null)
        {
            Handle.UpdateHandle();
            Bolt.UpdateHandleHeldState(Handle.ShouldControlBolt(), Handle.GetBoltControlLerp());
        }

        if (Bolt != null)
        {
            Bolt.UpdateBolt();
        }

        // After the bolt has moved, a reciprocating handle that is neither held nor caught in its
        // notch follows the bolt's rear-to-fore position.
        if (HasHandle && Handle != null && Bolt != null && Handle.IsReciprocating && !Handle.ShouldControlBolt())
        {
            Handle.SyncReciprocatingPosition(Bolt.GetBoltLerpBetweenRearAndFore());
        }

        // Clip loading is possible only while the bolt is at or past Locked; SetActive is called
        // only on a real change.
        if (UsesClips && DoesClipEntryRequireBoltBack && ClipTrigger != null && Bolt != null)
        {
            if (Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
            {
                if (!ClipTrigger.activeSelf) ClipTrigger.SetActive(true);
            }
            else
            {
                if (ClipTrigger.activeSelf) ClipTrigger.SetActive(false);
            }
        }

        // Runs after the bolt update so the displayed rounds match the bolt's new position.
        UpdateDisplayRoundPositions();

        // Incremented only while below 1, so after a second it stops near 1.
        if (m_timeSinceFiredShot < 1.0f)
        {
            m_timeSinceFiredShot += Time.deltaTime;
        }
    }

    // ---- MAGAZINE EVENTS ----

    public override void LoadMag(FVRFireArmMagazine mag)
    {
        // The base call runs first so the magazine is attached before the release check.
        base.LoadMag(mag);

        if (Bolt != null && mag != null && Bolt.IsBoltLocked())
        {
            // A locked bolt is released for any magazine when BoltLocksWhenNoMagazineFound is set,
            // or for a loaded one when BoltDropsWhenMagazineInserted is set.
            if (BoltLocksWhenNoMagazineFound || (BoltDropsWhenMagazineInserted && mag.HasARound()))
            {
                Bolt.ReleaseBolt();
            }
        }
    }

    public override void EjectMag(bool PhysicalRelease = false)
    {
        // Emptiness is read before the base call, since afterwards Magazine no longer refers to
        // the ejected magazine.
        bool magWasEmpty = false;
        if (Magazine != null && !Magazine.HasARound())
        {
            magWasEmpty = true;
        }

        base.EjectMag(PhysicalRelease);

        if (Bolt != null && Bolt.IsBoltLocked())
        {
            if (magWasEmpty && BoltDropsWhenEmptyMagazineEjected)
            {
                // The queued shot is cleared so the dropped bolt only closes and does not fire.
                m_fireOnNextBoltClose = false;
                Bolt.ReleaseBolt();
            }
        }
    }

    // ---- INTERACTION LIFECYCLE ----

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        // Input and the trigger state machine run only while the weapon is held in a hand.
        UpdateInputAndAnimate(hand);
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Letting go counts as releasing the trigger: the open sear re-engages so automatic fire
        // stops, and a held-back bolt loses any queued shot.
        m_triggerFloat = 0.0f;

        if (m_activeSearMode == BoltOperationMode.OpenBolt)
        {
            m_isOpenBoltSearEngaged = true;
            if (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
            {
                m_fireOnNextBoltClose = false;
            }
        }

        base.EndInteraction(hand);
    }

    public override void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot)
    {
        // Same release handling as EndInteraction, applied when the weapon goes into a quickbelt
        // slot.
        m_triggerFloat = 0.0f;

        if (m_activeSearMode == BoltOperationMode.OpenBolt)
        {
            m_isOpenBoltSearEngaged = true;
            if (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
            {
                m_fireOnNextBoltClose = false;
            }
        }

        base.EndInteractionIntoInventorySlot(hand, slot);
    }

    // ---- CORE INPUT & TRIGGER STATE MACHINE ----

    private void UpdateInputAndAnimate(FVRViveHand hand)
    {
        // The held flags are rebuilt every frame from the current input.
        IsBoltReleaseButtonHeld = false;
        IsBoltCatchButtonHeld = false;
        IsMagReleaseButtonHeld = false;

        // While held by the alternate grip, none of the input or firing logic runs, and
        // m_triggerFloat keeps its last value.
        if (IsAltHeld)
        {
            return;
        }

        // The trigger is read only after it has come up since the grab and once the engagement
        // delay has run out.
        if (m_hasTriggeredUpSinceBegin && m_engagementDelay <= 0.0f)
        {
            m_triggerFloat = hand.Input.TriggerFloat;
        }
        else
        {
            m_triggerFloat = 0.0f;
        }

        // Reset fires once per release. It refills the burst as set by ARStyleBurst, starts the
        // engagement delay and re-engages a released open sear.
        if (!m_hasTriggerReset && m_triggerFloat <= TriggerResetThreshold)
        {
            m_hasTriggerReset = true;

            if (FireSelector_Modes != null && FireSelector_Modes.Length > 0)
            {
                FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
                if (mode.ARStyleBurst && m_camBurst <= 0)
                {
                    m_camBurst = mode.BurstAmount;
                }
                else if (!mode.ARStyleBurst)
                {
                    m_camBurst = mode.BurstAmount;
                }

                // The delay starts now, so the next pull reads as 0 until it runs out.
                m_engagementDelay = mode.EngagementDelay;
            }

            if (m_activeSearMode == BoltOperationMode.OpenBolt && !m_isOpenBoltSearEngaged)
            {
                m_isOpenBoltSearEngaged = true;
                if (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
                {
                    m_fireOnNextBoltClose = false;
                }
            }

            // The reset sound plays once per release, on Safe too, because this runs before the
            // Safe check.
            PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1.0f);
        }

        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.BYButtonDown)
            {
                // In streamlined mode the BY button releases a locked bolt only in closed-bolt
                // mode; otherwise it moves the selector.
                if (Bolt != null && Bolt.IsBoltLocked() && HasBoltReleaseButton && m_activeSearMode != BoltOperationMode.OpenBolt)
                {
                    Bolt.ReleaseBolt();
                }
                else if (HasFireSelectorButton)
                {
                    ToggleFireSelector();
                }
            }

            if (hand.Input.AXButtonDown && HasMagReleaseButton)
            {
                // With EjectsMagazineOnEmpty, manual release works only while a hand holds the
                // bolt at or past Locked and no round waits in the proxy.
                if (!EjectsMagazineOnEmpty || (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked && Bolt.IsHeld && !m_proxy.IsFull))
                {
                    ReleaseMag();
                }
            }

            if (hand.Input.AXButtonPressed && HasMagReleaseButton)
            {
                IsMagReleaseButtonHeld = true;
            }
        }
        else
        {
            // The touchpad is split into 45° sectors around each direction, and presses within 0.2
            // of the centre are ignored.
            Vector2 touchpad = hand.Input.TouchpadAxes;
            if (hand.Input.TouchpadDown && touchpad.magnitude > 0.2f)
            {
                if (Vector2.Angle(touchpad, Vector2.left) <= 45f && HasFireSelectorButton)
                {
                    ToggleFireSelector();
                }
                else if (Vector2.Angle(touchpad, Vector2.up) <= 45f && HasBoltReleaseButton)
                {
                    // An up press releases the bolt only in closed-bolt mode, so it cannot let an
                    // open bolt run forward.
                    if (Bolt != null && m_activeSearMode != BoltOperationMode.OpenBolt)
                    {
                        Bolt.ReleaseBolt();
                    }
                }
                else if (Vector2.Angle(touchpad, Vector2.down) <= 45f && HasMagReleaseButton)
                {
                    if (!EjectsMagazineOnEmpty || (Bolt != null && Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked && Bolt.IsHeld && !m_proxy.IsFull))
                    {
                        ReleaseMag();
                    }
                }
            }

            // A held press gives continuous states: up for bolt release, right for bolt catch,
            // down for magazine release.
            if (hand.Input.TouchpadPressed && touchpad.magnitude > 0.2f)
            {
                if (Vector2.Angle(touchpad, Vector2.up) <= 45f)
                {
                    if (HasBoltReleaseButton)
                    {
                        IsBoltReleaseButtonHeld = true;
                    }
                }
                else if (Vector2.Angle(touchpad, Vector2.right) <= 45f)
                {
                    if (HasBoltCatchButton)
                    {
                        IsBoltCatchButtonHeld = true;
                    }
                }
                else if (Vector2.Angle(touchpad, Vector2.down) <= 45f && HasMagReleaseButton)
                {
                    IsMagReleaseButtonHeld = true;
                }
            }
        }

        // Firing needs modes and a bolt; the input handling above still ran.
        if (FireSelector_Modes == null || FireSelector_Modes.Length == 0 || Bolt == null)
        {
            return;
        }

        FireSelectorMode currentMode = FireSelector_Modes[m_fireSelectorMode];

        // On Safe, or before the trigger has come up since the grab, no firing logic runs.
        if (currentMode.ModeType == FireSelectorModeType.Safe || !m_hasTriggeredUpSinceBegin)
        {
            return;
        }

        // Fires only at or past TriggerFiringThreshold, and only after a reset or in a mode that
        // repeats. Example: in Single with the trigger held at 1.0 after a shot, this stays false
        // until the pull falls to 0.4.
        bool fireThresholdMet = (m_triggerFloat >= TriggerFiringThreshold &&
                                 (m_hasTriggerReset ||
                                  (currentMode.ModeType == FireSelectorModeType.FullAuto &&
                                   (!UsesDualStageFullAuto || m_triggerFloat > TriggerDualStageThreshold)) ||
                                  (currentMode.ModeType == FireSelectorModeType.Burst && m_camBurst > 0)));

        if (m_activeSearMode == BoltOperationMode.OpenBolt)
        {
            if (fireThresholdMet)
            {
                if (Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
                {
                    // A catch-locked bolt is released by the pull when the option allows and the
                    // magazine is missing or loaded; otherwise the pull does nothing.
                    if (Bolt.IsBoltLocked())
                    {
                        if (OpenBoltTriggerReleasesBoltCatch && (Magazine == null || Magazine.HasARound()))
                        {
                            Bolt.ReleaseBolt();
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (m_isOpenBoltSearEngaged)
                    {
                        // A last-round hold-open with an empty non-belt magazine keeps the bolt
                        // back even on a trigger pull.
                        if (Bolt.HasLastRoundBoltHoldOpen && Magazine != null && !Magazine.HasARound() && !Magazine.IsBeltBox)
                        {
                            return;
                        }

                        if (SelectorBehavior == SelectorBehaviorWhileCocked.DeferCloseThenFire && m_pendingSearModeSwitch && currentMode.BoltMode == BoltOperationMode.ClosedBolt)
                        {
                            m_pendingSearModeSwitch = false;
                            m_activeSearMode = BoltOperationMode.ClosedBolt;
                            m_isOpenBoltSearEngaged = false;
                            m_fireOnNextBoltClose = false;
                            // Clearing the reset means this same pull cannot also fire; a release
                            // and a second pull are needed, now on the closed sear.
                            m_hasTriggerReset = false;

                            PlayAudioEvent(FirearmAudioEventType.Safety, 1.0f);

                            if (EnableDebugLogging)
                            {
                                Debug.Log("[SemiCloseFullOpenWeapon] FG-42 Auto->Semi Pull #1: Closing bolt without firing; Pull #2 will fire.");
                            }
                        }
                        else
                        {
                            // Releasing the sear with a queued shot lets the bolt run forward,
                            // chamber and fire as it closes.
                            m_isOpenBoltSearEngaged = false;
                            m_fireOnNextBoltClose = true;
                            m_hasTriggerReset = false;

                            PlayAudioEvent(FirearmAudioEventType.Prefire, 1.0f);

                            if (EnableDebugLogging)
                            {
                                Debug.Log("[SemiCloseFullOpenWeapon] Open-Bolt sear released to fire.");
                            }
                        }
                    }
                }
                else if (Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward)
                {
                    // Covers a bolt already forward with a live round and cocked hammer after a
                    // switch to open bolt. That round is fired through the hammer.
                    if (Chamber != null && Chamber.IsFull && !Chamber.IsSpent && m_isHammerCocked)
                    {
                        m_isOpenBoltSearEngaged = false;
                        // Uses m_camBurst > 1 because this shot uses one round of the burst. Burst
                        // 3: the counter is 3, so the next shot is queued and the counter drops to
                        // 2.
                        m_fireOnNextBoltClose = (currentMode.ModeType == FireSelectorModeType.FullAuto ||
                                                 (currentMode.ModeType == FireSelectorModeType.Burst && m_camBurst > 1));
                        m_hasTriggerReset = false;

                        if (m_camBurst > 0)
                        {
                            m_camBurst--;
                        }

                        DropHammer();

                        if (EnableDebugLogging)
                        {
                            Debug.Log("[SemiCloseFullOpenWeapon] Fired chambered round into Open-Bolt mode.");
                        }
                    }
                }
            }
            else if (m_triggerFloat <= TriggerResetThreshold)
            {
                // Dropping to the reset threshold re-engages the sear, so a bolt that is still
                // cycling is caught; a held-back bolt loses any queued shot.
                if (!m_isOpenBoltSearEngaged)
                {
                    m_isOpenBoltSearEngaged = true;
                    if (Bolt.CurPos >= SemiCloseFullOpenBolt.BoltPos.Locked)
                    {
                        m_fireOnNextBoltClose = false;
                    }
                }
            }
        }
        else
        {
            // The closed sear fires only with the bolt fully forward, and DropHammer does nothing
            // unless the hammer is cocked.
            if (fireThresholdMet && Bolt.CurPos == SemiCloseFullOpenBolt.BoltPos.Forward)
            {
                if (m_camBurst > 0)
                {
                    m_camBurst--;
                }

                m_hasTriggerReset = false;
                DropHammer();
            }
        }
    }

    // ---- ANIMATION & POSITIONING ----

    private void UpdateComponents()
    {
        if (HasTrigger && Trigger != null)
        {
            // Trigger pull maps straight onto the animation range: 0.5 sits halfway between the
            // forward and rearward values.
            SetAnimatedComponent(Trigger, Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, m_triggerFloat), TriggerInterpStyle, TriggerAxis);
        }

        if (HasMagReleaseButton && MagazineReleaseButton != null)
        {
            // The button animates fully to its pressed or unpressed pose, and only on a state
            // change.
            float magBtnProgress = IsMagReleaseButtonHeld ? 1f : 0f;
            Vector3 magTargetPos = Vector3.Lerp(MagReleaseUnpressed, MagReleasePressed, magBtnProgress);

            if (m_wasMagReleaseHeldDown != IsMagReleaseButtonHeld)
            {
                m_wasMagReleaseHeldDown = IsMagReleaseButtonHeld;
                SetAnimatedComponent(MagazineReleaseButton, magTargetPos, MagReleaseInterp);
            }
        }

        if (HasBoltReleaseVisual && BoltCatch != null && Bolt != null)
        {
            // The catch animation follows Bolt.IsBoltLocked and is updated only when that value
            // changes.
            bool isBoltCaught = Bolt.IsBoltLocked();
            if (m_wasBoltCaught != isBoltCaught)
            {
                m_wasBoltCaught = isBoltCaught;
                if (isBoltCaught)
                {
                    SetAnimatedComponent(BoltCatch, BoltCatch_Caught, BoltCatchInterp);
                }
                else
                {
                    SetAnimatedComponent(BoltCatch, BoltCatch_Released, BoltCatchInterp);
                }
            }
        }
    }

    private void UpdateDisplayRoundPositions()
    {
        if (Bolt == null || Chamber == null)
        {
            return;
        }

        // boltLerp is used as the interpolation factor: at 1 both displayed rounds sit at the
        // chamber, at 0 at their ejecting or magazine marker, at 0.5 halfway.
        float boltLerp = Bolt.GetBoltLerpBetweenLockAndFore();

        if (Chamber.IsFull && RoundPos_Ejecting != null)
        {
            // The chambered round slides between the ejecting marker and the chamber.
            Chamber.ProxyRound.position = Vector3.Lerp(RoundPos_Ejecting.position, Chamber.transform.position, boltLerp);
            Chamber.ProxyRound.rotation = Quaternion.Slerp(RoundPos_Ejecting.rotation, Chamber.transform.rotation, boltLerp);
        }

        if (m_proxy != null && m_proxy.IsFull && RoundPos_MagazinePos != null)
        {
            // The stripped round slides between the magazine marker and the chamber.
            m_proxy.ProxyRound.position = Vector3.Lerp(RoundPos_MagazinePos.position, Chamber.transform.position, boltLerp);
            m_proxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_MagazinePos.rotation, Chamber.transform.rotation, boltLerp);
        }
    }

    public void ReleaseMag()
    {
        if (Magazine != null)
        {
            EjectMag(false);
        }
    }

    // ---- SERIALIZATION INTERFACE ----

    public override List<FireArmRoundClass> GetChamberRoundList()
    {
        // Only a live chambered round is reported; an empty or spent chamber gives null.
        if (Chamber != null && Chamber.IsFull && !Chamber.IsSpent)
        {
            List<FireArmRoundClass> list = new List<FireArmRoundClass>();
            list.Add(Chamber.GetRound().RoundClass);
            return list;
        }
        return null;
    }

    public override void SetLoadedChambers(List<FireArmRoundClass> rounds)
    {
        if (Chamber != null && rounds != null && rounds.Count > 0)
        {
            // Only the first entry is used, since the weapon has one chamber.
            Chamber.Autochamber(rounds[0]);
        }
    }

    public override void ConfigureFromFlagDic(Dictionary<string, string> f)
    {
        string key = "HammerState";
        if (f.ContainsKey(key))
        {
            // Only the exact value "Cocked" cocks the hammer; any other value leaves the current
            // state.
            if (f[key] == "Cocked")
            {
                m_isHammerCocked = true;
            }
        }

        // Selector state is restored only with more than one mode, matching what GetFlagDic
        // writes.
        if (FireSelector_Modes != null && FireSelector_Modes.Length > 1)
        {
            key = "FireSelectorState";
            if (f.ContainsKey(key))
            {
                // A value that fails to parse becomes 0, and the clamp keeps the index in range.
                // Example: "7" with 3 modes becomes 2.
                int.TryParse(f[key], out m_fireSelectorMode);
                m_fireSelectorMode = Mathf.Clamp(m_fireSelectorMode, 0, FireSelector_Modes.Length - 1);
            }

            if (FireSelectorSwitch != null)
            {
                FireSelectorMode mode = FireSelector_Modes[m_fireSelectorMode];
                SetAnimatedComponent(FireSelectorSwitch, mode.SelectorPosition, FireSelector_InterpStyle, FireSelector_Axis);
            }

            if (FireSelectorSwitch2 != null && FireSelector_Modes2 != null && m_fireSelectorMode < FireSelector_Modes2.Length)
            {
                FireSelectorMode secondaryMode = FireSelector_Modes2[m_fireSelectorMode];
                SetAnimatedComponent(FireSelectorSwitch2, secondaryMode.SelectorPosition, FireSelector_InterpStyle2, FireSelector_Axis2);
            }

            // The sear state is rebuilt from the restored mode with no pending switch; the sear
            // starts engaged only for an open bolt.
            m_activeSearMode = FireSelector_Modes[m_fireSelectorMode].BoltMode;
            m_pendingSearModeSwitch = false;
            m_isOpenBoltSearEngaged = (m_activeSearMode == BoltOperationMode.OpenBolt);
        }

        // The base class applies its own flags after this class's state is set.
        base.ConfigureFromFlagDic(f);
    }

    public override Dictionary<string, string> GetFlagDic()
    {
        Dictionary<string, string> flags = base.GetFlagDic();
        // Always written, so a saved weapon restores its hammer state even with one selector mode.
        flags.Add("HammerState", m_isHammerCocked ? "Cocked" : "Uncocked");

        // Written only with more than one mode, which is the same condition ConfigureFromFlagDic
        // reads.
        if (FireSelector_Modes != null && FireSelector_Modes.Length > 1)
        {
            flags.Add("FireSelectorState", m_fireSelectorMode.ToString());
        }

        return flags;
    }
}
