/*
 * Drives a flintlock firearm from hand input to ignition. Controller buttons or the touchpad move
 * the hammer through Uncocked, Half-cock and Full-cock. FVRUpdate eases the hammer mesh toward its
 * target angle and releases it once the trigger passes TriggerPullThreshold at Full-cock. A
 * release asks HitWithFlint whether a spark forms, wearing the flint through its stages when
 * durability is finite. It then strikes one linked pan per shot in rotation or, with no pans,
 * ignites every direct barrel at once. Fire applies recoil behind a 0.1 s lockout, and Blowup
 * switches the gun to its destroyed state, after which cocking and hammer motion stop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using FistVR;

/// <summary>
/// StreamlinedFlintlockWeapon:
/// A simplified flintlock core weapon component supporting:
/// - Half-cock and Full-cock rotating hammer
/// - Rotating trigger mesh
/// - Optional flint wear and breakage (New -> Used -> Worn -> Broken)
/// - Auto-cycling link into one or more StreamlinedFlintlockPan instances
/// - Direct barrel ignition when no flash pan is linked
/// </summary>
public class StreamlinedFlintlockWeapon : FVRFireArm
{
    [Header("Trigger")]
    [Tooltip("Optional transform of the rotating trigger mesh.")]
    public Transform Trigger;

    [Header("Hammer")]
    [Tooltip("Optional transform of the rotating hammer/cock mesh.")]
    public Transform Hammer;

    [Tooltip("Optional MeshFilter for swapping flint wear meshes.")]
    public MeshFilter FlintMesh;

    [Tooltip("Optional MeshRenderer for hiding/showing the flint.")]
    public MeshRenderer FlintRenderer;

    [Tooltip("Optional spark particle system emitted when the hammer strikes.")]
    public ParticleSystem Sparks;

    [Header("Audio")]
    [Tooltip("Sound played when pulling hammer to Full-Cock.")]
    public AudioEvent AudEvent_HammerCock;

    [Tooltip("Sound played when pulling hammer to Half-Cock.")]
    public AudioEvent AudEvent_HammerHalfCock;

    [Tooltip("Sound played when hammer strikes cleanly.")]
    public AudioEvent AudEvent_HammerHit_Clean;

    [Tooltip("Sound played when hammer strikes without a valid flint.")]
    public AudioEvent AudEvent_HammerHit_Dull;

    [Tooltip("Sound played when flint sparks against the frizzen.")]
    public AudioEvent AudEvent_Spark;

    [Tooltip("Sound played when the flint degrades or breaks.")]
    public AudioEvent AudEvent_FlintBreak;

    [Header("Ignition Links")]
    [Tooltip("Flashpan(s) controlled by this weapon. Leave empty to fire DirectBarrels without a flashpan.")]
    public List<StreamlinedFlintlockPan> FlashPans = new List<StreamlinedFlintlockPan>();

    [Tooltip("Optional barrels ignited directly when FlashPans is empty.")]
    public List<StreamlinedFlintlockBarrel> DirectBarrels = new List<StreamlinedFlintlockBarrel>();

    [Header("Controls")]
    [Tooltip("Trigger pull value (0 to 1) required to release the hammer from Full-Cock.")]
    public float TriggerPullThreshold = 0.7f;

    [Tooltip("If true, pressing Full-Cock from Uncocked goes to Half-Cock first; if false, uses standard H3VR direct Half/Full cock.")]
    public bool AllowStepCocking = false;

    [Tooltip("Local rotation axis used to animate the trigger.")]
    public FVRPhysicalObject.Axis TriggerAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("X = resting trigger angle, Y = fully pulled trigger angle.")]
    public Vector2 TriggerAngles = new Vector2(0f, 15f);

    [Tooltip("Local rotation axis used to animate the hammer.")]
    public FVRPhysicalObject.Axis HammerAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("Current cocked state of the hammer.")]
    public HState HammerState = HState.Uncocked;

    [Tooltip("Hammer local angles: X = Uncocked, Y = Half-Cock, Z = Full-Cock.")]
    public Vector3 HammerAngles = new Vector3(0f, 20f, 45f);

    [Tooltip("Rotation speed (degrees/sec) when pulling the hammer back.")]
    public float HammerCockSpeed = 360f;

    [Tooltip("Rotation speed (degrees/sec) when the hammer snaps forward.")]
    public float HammerFallSpeed = 7200f;

    [Header("Flint (Optional)")]
    [Tooltip("If false, the hammer always sparks reliably without requiring a flint.")]
    public bool RequireFlint = false;

    [Tooltip("If true (and RequireFlint is true), the flint degrades with each shot and can break.")]
    public bool FiniteFlintDurability = false;

    [Tooltip("Current flint wear state.")]
    public FlintState FState = FlintState.New;

    [Tooltip("Optional 4-element list of meshes matching New, Used, Worn, Broken flint states.")]
    public List<Mesh> FlintMeshes = new List<Mesh>();

    [Tooltip("Number of spark particles emitted on strike.")]
    public int SparkEmitCount = 15;

    [Header("Destruction (Optional)")]
    [Tooltip("GameObjects disabled if overpressure blowup triggers.")]
    public List<GameObject> DisableOnDestroy = new List<GameObject>();

    [Tooltip("GameObjects enabled if overpressure blowup triggers.")]
    public List<GameObject> EnableOnDestroy = new List<GameObject>();

    [Tooltip("Prefabs spawned if overpressure blowup triggers.")]
    public List<GameObject> SpawnOnDestroy = new List<GameObject>();

    [Tooltip("Transform where SpawnOnDestroy prefabs spawn.")]
    public Transform SpawnOnDestroyPoint;

    /// <summary>
    /// Index of the pan the next hammer strike hits. It advances modulo the pan count after every
    /// release, so with three pans strikes go 0, 1, 2, 0.
    /// </summary>
    private int m_curFlashpan;
    private float m_triggerFloat;
    /// <summary>
    /// Starts at -1, outside the 0 to 1 trigger range, so the first FVRUpdate always poses the
    /// trigger mesh.
    /// </summary>
    private float m_lastTriggerFloat = -1f;

    /// <summary>
    /// Strikes left in each wear stage: x for New, y for Used, z for Worn. Awake and AddFlint
    /// replace it, and RemoveFlint hands it back.
    /// </summary>
    private Vector3 m_flintUses = Vector3.one;
    /// <summary>
    /// Cleared by RemoveFlint. With RequireFlint set, a release while it is false gives no spark.
    /// </summary>
    private bool m_hasFlint = true;

    /// <summary>
    /// Current and target hammer angles in degrees along HammerAxis. FVRUpdate moves the current
    /// one toward the target each frame.
    /// </summary>
    private float m_curHammerRot;
    private float m_tarHammerRot;
    private bool m_isDestroyed;
    /// <summary>
    /// Seconds since the last accepted Fire, counted up to 0.2 by FVRUpdate. Fire needs at least
    /// 0.1, so calls closer together than that are dropped. Starting at 0.2 lets the first Fire
    /// through.
    /// </summary>
    private float m_fireRefire = 0.2f;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    public enum FlintState
    {
        New,
        Used,
        Worn,
        Broken
    }

    public enum HState
    {
        Uncocked,
        Halfcock,
        Fullcock
    }

    /// <summary>
    /// Gives each linked pan and barrel a reference to this weapon and rolls fresh wear counts.
    /// Random.Range with ints excludes the max, so a flint gets 8 to 14 New, 5 to 8 Used and 4 to 7
    /// Worn strikes. It then snaps the hammer to the angle of the serialized HammerState, so a gun
    /// placed cocked starts visibly cocked.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        // Register this weapon with linked FlashPans
        for (int i = 0; i < FlashPans.Count; i++)
        {
            if (FlashPans[i] != null)
            {
                FlashPans[i].SetWeapon(this);
            }
        }

        // Register this weapon with linked DirectBarrels
        for (int i = 0; i < DirectBarrels.Count; i++)
        {
            if (DirectBarrels[i] != null)
            {
                DirectBarrels[i].SetWeapon(this);
            }
        }

        // Randomize flint wear states on awake
        m_flintUses = new Vector3(UnityEngine.Random.Range(8, 15), UnityEngine.Random.Range(5, 9), UnityEngine.Random.Range(4, 8));

        // Apply initial hammer rotation relative to state
        if (HammerState == HState.Halfcock)
        {
            m_curHammerRot = HammerAngles.y;
        }
        else if (HammerState == HState.Fullcock)
        {
            m_curHammerRot = HammerAngles.z;
        }
        else
        {
            m_curHammerRot = HammerAngles.x;
        }

        // With the target equal to the current angle, FVRUpdate has no hammer motion to play at
        // spawn.
        m_tarHammerRot = m_curHammerRot;

        if (Hammer != null)
        {
            SetAnimatedComponent(Hammer, m_curHammerRot, FVRPhysicalObject.InterpStyle.Rotation, HammerAxis);
        }
    }

    /// <summary>
    /// Without RequireFlint this is always true, even after RemoveFlint.
    /// </summary>
    public bool HasFlint()
    {
        return !RequireFlint || m_hasFlint;
    }

    /// <summary>
    /// Installs a flint with the counts given, such as those returned by RemoveFlint. The stage is
    /// the first component still above zero: (0, 3, 2) shows as Used and (0, 0, 0) as Broken.
    /// </summary>
    public void AddFlint(Vector3 uses)
    {
        m_hasFlint = true;
        m_flintUses = uses;

        // Turn on flint renderer
        if (FlintRenderer != null)
        {
            FlintRenderer.enabled = true;
        }

        // Determine flint mesh based on remaining uses
        if (m_flintUses.x > 0f)
        {
            SetFlintState(FlintState.New);
        }
        else if (m_flintUses.y > 0f)
        {
            SetFlintState(FlintState.Used);
        }
        else if (m_flintUses.z > 0f)
        {
            SetFlintState(FlintState.Worn);
        }
        else
        {
            SetFlintState(FlintState.Broken);
        }
    }

    /// <summary>
    /// Only hides the flint and returns its counts. FState keeps its value until the next AddFlint.
    /// </summary>
    public Vector3 RemoveFlint()
    {
        m_hasFlint = false;

        // Turn off flint renderer
        if (FlintRenderer != null)
        {
            FlintRenderer.enabled = false;
        }

        return m_flintUses;
    }

    public void SetFlintState(FlintState state)
    {
        FState = state;
        // The enum order New, Used, Worn, Broken doubles as the FlintMeshes index, so the list
        // must follow that order. A short list or a null entry leaves the current mesh in place
        // while FState still changes.
        int idx = (int)state;

        if (FlintMesh != null && FlintMeshes != null && idx >= 0 && idx < FlintMeshes.Count && FlintMeshes[idx] != null)
        {
            FlintMesh.mesh = FlintMeshes[idx];
        }
    }

    /// <summary>
    /// The trigger reads zero unless m_hasTriggeredUpSinceBegin is set and the alt grip is not
    /// held. The value is only stored here and acted on in FVRUpdate.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        // Calculate target trigger float from hand index trigger
        if (m_hasTriggeredUpSinceBegin && !IsAltHeld)
        {
            m_triggerFloat = hand.Input.TriggerFloat;
        }
        else
        {
            m_triggerFloat = 0f;
        }

        // Cocking inputs using standard VR controllers
        if (m_hasTriggeredUpSinceBegin && !m_isDestroyed)
        {
            if (hand.IsInStreamlinedMode)
            {
                // Oculus / OpenXR Streamlined Input (A/B/X/Y buttons)
                if (hand.Input.BYButtonDown)
                {
                    MoveToHalfCock();
                }

                // With AllowStepCocking, an uncocked hammer needs two presses: the first stops at
                // half-cock, the second reaches full-cock. Without it, one press goes straight to
                // full-cock from either lower state.
                if (hand.Input.AXButtonDown)
                {
                    if (AllowStepCocking && HammerState == HState.Uncocked)
                    {
                        MoveToHalfCock();
                    }
                    else
                    {
                        MoveToFullCock();
                    }
                }
            }
            else
            {
                // SteamVR / Index Controller Input (Touchpad)
                if (hand.Input.TouchpadDown)
                {
                    // West/East pressed -> Half cock
                    if (hand.Input.TouchpadWestPressed || hand.Input.TouchpadEastPressed)
                    {
                        MoveToHalfCock();
                    }
                    // South pressed -> Full cock / step cock
                    else if (hand.Input.TouchpadSouthPressed)
                    {
                        // Same step-cocking rule as the AX button in streamlined mode, driven by
                        // the south touchpad direction.
                        if (AllowStepCocking && HammerState == HState.Uncocked)
                        {
                            MoveToHalfCock();
                        }
                        else
                        {
                            MoveToFullCock();
                        }
                    }
                }
            }
        }

        base.UpdateInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Counting stops at 0.2 because Fire only compares against 0.1.
        if (m_fireRefire < 0.2f)
        {
            m_fireRefire += Time.deltaTime;
        }

        // Update trigger visual if float changed
        if (Trigger != null && m_triggerFloat != m_lastTriggerFloat)
        {
            // Maps the 0 to 1 pull onto the two angles: with the defaults 0 and 15, a pull of 0.6
            // poses the trigger at 9 degrees.
            float triggerRotTarget = Mathf.Lerp(TriggerAngles.x, TriggerAngles.y, m_triggerFloat);
            SetAnimatedComponent(Trigger, triggerRotTarget, FVRPhysicalObject.InterpStyle.Rotation, TriggerAxis);
            m_lastTriggerFloat = m_triggerFloat;
        }

        if (!m_isDestroyed)
        {
            // Interpolate hammer rotation towards target
            if (Hammer != null && m_curHammerRot != m_tarHammerRot)
            {
                // The state is already Uncocked while the hammer falls after a release, so the
                // fall speed applies, and cocking uses the slower speed. With the defaults, a fall
                // from 45 to 0 degrees takes 45/7200 s, about 6 ms, while cocking from 0 to 45
                // takes 0.125 s.
                float speed = (HammerState == HState.Uncocked) ? HammerFallSpeed : HammerCockSpeed;
                m_curHammerRot = Mathf.MoveTowards(m_curHammerRot, m_tarHammerRot, Time.deltaTime * speed);
                SetAnimatedComponent(Hammer, m_curHammerRot, FVRPhysicalObject.InterpStyle.Rotation, HammerAxis);
            }

            // Fire hammer when pulled through threshold
            if (m_triggerFloat > TriggerPullThreshold && HammerState == HState.Fullcock)
            {
                // Releases once per cocking: ReleaseHammer sets Uncocked, so holding the trigger
                // past the threshold does nothing more until the hammer is cocked again. Sound and
                // ignition happen at once, not when the hammer mesh lands.
                ReleaseHammer();
            }
        }
    }

    /// <summary>
    /// Pulls the hammer back to half-cock position.
    /// </summary>
    public void MoveToHalfCock()
    {
        // Half-cock is reachable only from Uncocked, so a full-cocked hammer cannot be lowered to
        // it here.
        if (HammerState != HState.Uncocked)
        {
            return;
        }

        HammerState = HState.Halfcock;
        m_tarHammerRot = HammerAngles.y;

        PlayWeaponAudio(AudEvent_HammerHalfCock, GetHammerAudioPos());

        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[StreamlinedFlintlockWeapon] Moved to Half-Cock.");
        }
    }

    /// <summary>
    /// Pulls the hammer back to full-cock position.
    /// </summary>
    public void MoveToFullCock()
    {
        // Accepts Uncocked or Half-cock. A repeat press at full-cock does nothing, so no second
        // cock sound plays.
        if (HammerState == HState.Fullcock)
        {
            return;
        }

        HammerState = HState.Fullcock;
        m_tarHammerRot = HammerAngles.z;

        PlayWeaponAudio(AudEvent_HammerCock, GetHammerAudioPos());

        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[StreamlinedFlintlockWeapon] Moved to Full-Cock.");
        }
    }

    /// <summary>
    /// Snapping the hammer forward to strike the flint against the frizzen.
    /// </summary>
    public void ReleaseHammer()
    {
        // Ignored unless at full-cock, which keeps the hammer from striking twice per cock.
        if (HammerState != HState.Fullcock)
        {
            return;
        }

        HammerState = HState.Uncocked;
        m_tarHammerRot = HammerAngles.x;

        // Short-circuits: without RequireFlint the flint is not consulted and never wears.
        bool hasSpark = !RequireFlint || HitWithFlint();

        Vector3 pos = GetHammerAudioPos();

        if (hasSpark)
        {
            PlayWeaponAudio(AudEvent_HammerHit_Clean, pos);
        }
        else
        {
            PlayWeaponAudio(AudEvent_HammerHit_Dull, pos);
        }

        // Cycle flashpans if pans are registered
        if (FlashPans != null && FlashPans.Count > 0)
        {
            // Wraps the index back if the pan list shrank since the last strike.
            if (m_curFlashpan >= FlashPans.Count)
            {
                m_curFlashpan = 0;
            }

            StreamlinedFlintlockPan currentPan = FlashPans[m_curFlashpan];
            if (currentPan != null)
            {
                // A pan that does not use a frizzen always counts as ready. The spark effect needs
                // both a spark and a lowered frizzen, but the pan receives HammerHit either way
                // and is told whether a spark formed.
                bool canStrikePan = !currentPan.UseFrizzen || currentPan.FrizenState == StreamlinedFlintlockPan.FState.Down;

                if (hasSpark && canStrikePan)
                {
                    PlayWeaponAudio(AudEvent_Spark, pos);
                    if (Sparks != null)
                    {
                        Sparks.Emit(SparkEmitCount);
                    }
                }

                currentPan.HammerHit(hasSpark);
            }

            // Advance to the next pan for the next strike
            m_curFlashpan = (m_curFlashpan + 1) % FlashPans.Count;
        }
        else if (hasSpark && DirectBarrels != null && DirectBarrels.Count > 0)
        {
            // Fallback: Ignite DirectBarrels directly if no FlashPans are registered
            PlayWeaponAudio(AudEvent_Spark, pos);
            if (Sparks != null)
            {
                Sparks.Emit(SparkEmitCount);
            }

            // One strike ignites every direct barrel, unlike pans, which are struck one per
            // release. A release with no spark reaches neither branch and only plays the dull
            // sound.
            for (int i = 0; i < DirectBarrels.Count; i++)
            {
                if (DirectBarrels[i] != null)
                {
                    DirectBarrels[i].Ignite();
                }
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log($"[StreamlinedFlintlockWeapon] Hammer released. hasSpark={hasSpark}");
        }
    }

    /// <summary>
    /// Calculates whether the flint strikes a spark and degrades its wear state.
    /// </summary>
    public bool HitWithFlint()
    {
        // A missing flint gives no spark even when durability is infinite.
        if (!m_hasFlint)
        {
            return false;
        }

        if (!FiniteFlintDurability)
        {
            // With infinite durability the stage never changes, so only a flint that is already
            // Broken fails.
            return FState != FlintState.Broken;
        }

        Vector3 pos = (FlintRenderer != null) ? FlintRenderer.transform.position : GetHammerAudioPos();

        // Each strike spends one use from the current stage and still sparks. The strike that
        // empties a stage moves the flint to the next stage and plays the break sound. Example:
        // with 1 Worn use left, that strike sparks and leaves the flint Broken, and the next
        // strike fails.
        switch (FState)
        {
            case FlintState.New:
                m_flintUses.x -= 1f;
                if (m_flintUses.x <= 0f)
                {
                    SetFlintState(FlintState.Used);
                    PlayWeaponAudio(AudEvent_FlintBreak, pos);
                }
                return true;

            case FlintState.Used:
                m_flintUses.y -= 1f;
                if (m_flintUses.y <= 0f)
                {
                    SetFlintState(FlintState.Worn);
                    PlayWeaponAudio(AudEvent_FlintBreak, pos);
                }
                return true;

            case FlintState.Worn:
                m_flintUses.z -= 1f;
                if (m_flintUses.z <= 0f)
                {
                    SetFlintState(FlintState.Broken);
                    PlayWeaponAudio(AudEvent_FlintBreak, pos);
                }
                return true;

            case FlintState.Broken:
                return false;
        }

        return false;
    }

    /// <summary>
    /// Triggers the visual recoil and firing actions of this weapon.
    /// </summary>
    public void Fire(float recoilMult = 1f)
    {
        if (m_fireRefire < 0.1f)
        {
            return;
        }

        m_fireRefire = 0f;

        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);

            if (AltGrip != null && AltGrip.m_hand != null)
            {
                AltGrip.m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);
            }
        }

        // Reports the shot to the scene, then raises a player visibility event of 0.1 when
        // suppressed and 2 otherwise.
        GM.CurrentSceneSettings.OnShotFired(this);

        if (IsSuppressed())
        {
            GM.CurrentPlayerBody.VisibleEvent(0.1f);
        }
        else
        {
            GM.CurrentPlayerBody.VisibleEvent(2f);
        }

        // Stabilization flags come from how the gun is held at this moment, and recoilMult scales
        // the result.
        Recoil(IsTwoHandStabilized(), IsForegripStabilized(), IsShoulderStabilized(), null, recoilMult);
    }

    /// <summary>
    /// Detaches attachments, toggles the destruction objects and spawns the destruction prefabs.
    /// </summary>
    public void Blowup()
    {
        // Runs only once. The flag also halts cocking input and hammer animation from then on.
        if (m_isDestroyed)
        {
            return;
        }

        m_isDestroyed = true;

        // Detach active attachments
        if (Attachments != null && Attachments.Count > 0)
        {
            // Walks from the end so indices stay valid if detaching removes the entry from
            // Attachments.
            for (int i = Attachments.Count - 1; i >= 0; i--)
            {
                if (Attachments[i] != null)
                {
                    Attachments[i].DetachFromMount();
                }
            }
        }

        // Disable gameobjects
        for (int i = 0; i < DisableOnDestroy.Count; i++)
        {
            if (DisableOnDestroy[i] != null)
            {
                DisableOnDestroy[i].SetActive(false);
            }
        }

        for (int i = 0; i < EnableOnDestroy.Count; i++)
        {
            if (EnableOnDestroy[i] != null)
            {
                EnableOnDestroy[i].SetActive(true);
            }
        }

        // Spawn prefabs
        Vector3 spawnPos = (SpawnOnDestroyPoint != null) ? SpawnOnDestroyPoint.position : transform.position;
        // Without SpawnOnDestroyPoint, prefabs appear at the weapon's own position and rotation.
        Quaternion spawnRot = (SpawnOnDestroyPoint != null) ? SpawnOnDestroyPoint.rotation : transform.rotation;

        for (int i = 0; i < SpawnOnDestroy.Count; i++)
        {
            if (SpawnOnDestroy[i] != null)
            {
                UnityEngine.Object.Instantiate(SpawnOnDestroy[i], spawnPos, spawnRot);
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[StreamlinedFlintlockWeapon] Weapon blew up from overpressure.");
        }
    }

    /// <summary>
    /// Also used as the spark and hit sound position. Falls back to the weapon position when no
    /// hammer is assigned.
    /// </summary>
    private Vector3 GetHammerAudioPos()
    {
        if (Hammer != null)
        {
            return Hammer.position;
        }
        return transform.position;
    }

    /// <summary>
    /// Unassigned audio events are skipped, so every sound slot may be left empty.
    /// </summary>
    private void PlayWeaponAudio(AudioEvent ev, Vector3 pos)
    {
        if (ev != null)
        {
            PlayAudioAsHandling(ev, pos);
        }
    }
}
