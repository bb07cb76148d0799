/*
 * Knocks the loaded stripper clip out of a closed-bolt rifle when the bolt comes forward onto it
 * hard enough. Each Update reads the bolt's local z against the lock and forward points. It
 * estimates forward speed from the holding hand or, with no hand, from frame-to-frame bolt motion,
 * and compares it with a threshold that rises with the rounds left on the clip. A handless spring
 * slam ejects regardless of speed, while a hand push that is too slow pins the bolt at the lock
 * point instead. The last bolt z and lock state are stored on every path past the null checks, so
 * the next frame's delta stays valid.
 */
using System;
using UnityEngine;
using BepInEx;
using FistVR;

/// <summary>
/// ClosedBoltClipRemoval:
/// Attach this to any ClosedBoltWeapon.
/// It monitors the weapon's bolt speed and direction, knocking a loaded stripper clip
/// out of the weapon when the bolt closes onto it fast enough.
/// Threshold is dynamic based on remaining ammo (100/50/0 thresholds).
/// </summary>
public class ClosedBoltClipRemoval : MonoBehaviour
{
    [Header("Component Connections")]
    [Tooltip("Reference to the ClosedBoltWeapon. If unassigned, will be retrieved from this GameObject.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("Reference to the ClosedBolt component. If unassigned, will be retrieved automatically.")]
    public ClosedBolt Bolt;

    [Tooltip("Optional reference to the ClosedBoltHandle component.")]
    public ClosedBoltHandle Handle;

    [Header("Spring Slam Behavior")]
    [Tooltip("If true, releasing the bolt under spring tension will always knock out the stripper clip.")]
    public bool EjectOnSpringSlam = true;

    [Header("3-Tier Velocity Thresholds (Manual Manipulation)")]
    [Tooltip("Minimum forward velocity in m/s required to eject an empty stripper clip (0% ammo) when hand-driven.")]
    public float EmptyClipThreshold = 1.0f;

    [Tooltip("Minimum forward velocity in m/s required to eject a half-full stripper clip (50% ammo) when hand-driven.")]
    public float HalfClipThreshold = 2.0f;

    [Tooltip("Minimum forward velocity in m/s required to eject a full stripper clip (100% ammo) when hand-driven.")]
    public float FullClipThreshold = 3.0f;

    [Header("Hard Lockout Option")]
    [Tooltip("If true, completely prevents bolt forward movement past the lock point while rounds remain on the clip.")]
    public bool BlockWhenClipHasRounds = false;

    [Header("Haptics")]
    [Tooltip("If true, delivers haptic feedback to the controlling hand or weapon holding hand when the clip is knocked out.")]
    public bool UseHaptics = true;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Resolved references: inspector values win, otherwise they come from the weapon on this
    /// GameObject. Any of them may stay null.
    /// </summary>
    private ClosedBoltWeapon m_weapon;
    private ClosedBolt m_bolt;
    private ClosedBoltHandle m_handle;
    /// <summary>
    /// Bolt z and lock state from the previous frame, used for the handless speed and the spring
    /// slam checks.
    /// </summary>
    private float m_lastBoltZ;
    private bool m_lastBoltLocked;
    private float m_debugTimer;

    void Awake()
    {
        if (Weapon != null)
        {
            m_weapon = Weapon;
        }
        else
        {
            m_weapon = GetComponent<ClosedBoltWeapon>();
        }

        if (Bolt != null)
        {
            m_bolt = Bolt;
        }
        else if (m_weapon != null)
        {
            m_bolt = m_weapon.Bolt;
        }

        if (Handle != null)
        {
            m_handle = Handle;
        }
        else if (m_weapon != null)
        {
            m_handle = m_weapon.Handle;
        }

        if (m_bolt != null)
        {
            m_lastBoltZ = m_bolt.transform.localPosition.z;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
        }
    }

    void Update()
    {
        // Without a weapon or bolt the component does nothing, and references are never
        // re-resolved after Awake.
        if (m_weapon == null || m_bolt == null)
        {
            return;
        }

        // If clip is null, update history
        if (m_weapon.Clip == null)
        {
            // Keeping history fresh while no clip is loaded stops the first frame after insertion
            // from seeing a large stale delta.
            m_lastBoltZ = m_bolt.transform.localPosition.z;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
            return;
        }

        float currentBoltZ = m_bolt.transform.localPosition.z;

        // Missing reference points fall back to z = 0.
        float lockZ = 0f;
        if (m_bolt.Point_Bolt_LockPoint != null)
        {
            lockZ = m_bolt.Point_Bolt_LockPoint.localPosition.z;
        }

        float forwardZ = 0f;
        if (m_bolt.Point_Bolt_Forward != null)
        {
            forwardZ = m_bolt.Point_Bolt_Forward.localPosition.z;
        }

        // Calculate required threshold based on current remaining ammo
        float requiredThreshold = CalculateRequiredThreshold(m_weapon.Clip);

        // Determine hand currently manipulating the bolt or handle
        FVRViveHand controllingHand = null;
        if (m_bolt.IsHeld && m_bolt.m_hand != null)
        {
            controllingHand = m_bolt.m_hand;
        }
        else if (m_handle != null && m_handle.IsHeld && m_handle.m_hand != null)
        {
            controllingHand = m_handle.m_hand;
        }

        float bestVelocity = 0f;
        bool isMovingForward = false;

        float bzDelta = currentBoltZ - m_lastBoltZ;

        if (controllingHand != null)
        {
            Vector3 handVel = controllingHand.Input.VelLinearWorld;
            // Projects hand velocity onto the weapon's forward axis. Only a positive component
            // counts as moving forward, so pulling back never ejects.
            float handVelocityForward = Vector3.Dot(m_weapon.transform.forward, handVel);
            if (handVelocityForward > 0f)
            {
                bestVelocity = handVelocityForward;
                isMovingForward = true;
            }
        }
        else
        {
            // Handless speed comes from bolt travel this frame, with Time.deltaTime floored at
            // 0.0001 so a zero frame time cannot divide by zero. Example: 0.01 of travel in a
            // 0.011 s frame gives about 0.91 per second. The bolt's own m_curBoltSpeed is the
            // fallback when this is 0.05 or less.
            float dynamicVelocity = bzDelta / Mathf.Max(0.0001f, Time.deltaTime);
            if (dynamicVelocity > 0.05f)
            {
                bestVelocity = dynamicVelocity;
                isMovingForward = true;
            }
            else if (m_bolt.m_curBoltSpeed > 0.5f)
            {
                bestVelocity = m_bolt.m_curBoltSpeed;
                isMovingForward = true;
            }
        }

        // Bolt rear position near the chamber / stripper clip contact point
        bool nearClip = (currentBoltZ >= lockZ - 0.015f && currentBoltZ <= forwardZ);

        if (EnableDebugLogging)
        {
            m_debugTimer += Time.deltaTime;
            if (m_debugTimer > 0.25f)
            {
                m_debugTimer = 0f;
                Debug.Log($"[ClosedBoltClipRemoval] Clip: {m_weapon.Clip.m_numRounds}/{m_weapon.Clip.m_capacity} | Speed: {bestVelocity:F2} m/s | Threshold: {requiredThreshold:F2} | HandHeld: {(controllingHand != null)} | NearClip: {nearClip}");
            }
        }

        // Hard lockout logic
        if (BlockWhenClipHasRounds && m_weapon.Clip.HasARound())
        {
            // nearClip spans from 0.015 behind the lock point up to the forward point and is never
            // true if lockZ - 0.015 exceeds forwardZ. The early return skips every ejection path,
            // so with this option a clip still holding rounds is never knocked out. An empty clip
            // falls through to the normal checks.
            if (nearClip)
            {
                ClampBoltAtLock(lockZ);
            }
            m_lastBoltZ = currentBoltZ;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
            return;
        }

        // 3-tier velocity threshold Ejection logic
        bool eject = false;
        
        // 1. Spring Slam (Only if handless)
        if (controllingHand == null && EjectOnSpringSlam)
        {
            // crossedLockPoint means the bolt was more than 0.002 behind the lock point last frame
            // and is now within 0.015 of it or beyond. releasedLockSlam means the bolt just went from
            // locked to unlocked, and activeSlam means it is inside the window and still
            // advancing. Any one ejects with no speed test, and only when no hand holds the bolt
            // or handle.
            bool crossedLockPoint = (m_lastBoltZ < lockZ - 0.002f && currentBoltZ >= lockZ - 0.015f);
            bool releasedLockSlam = (m_lastBoltLocked && !m_bolt.IsBoltLocked());
            bool activeSlam = (nearClip && (bzDelta > 0.001f || m_bolt.m_curBoltSpeed > 0.1f));

            if (crossedLockPoint || releasedLockSlam || activeSlam)
            {
                eject = true;
            }
        }

        if (eject)
        {
            // Speed_Forward, or 5 when it is not positive, only feeds the debug log, where the
            // threshold shows as 0.
            float ejectVelocity = m_bolt.Speed_Forward;
            if (ejectVelocity <= 0f)
            {
                ejectVelocity = 5f;
            }

            EjectClipWithFeedback(null, ejectVelocity, 0f);
        }
        // 2. Manual handheld manipulation (100/50/0 thresholds)
        else if (isMovingForward)
        {
            if (nearClip)
            {
                // A hand push below the threshold pins the bolt at the lock point every frame, so
                // the bolt cannot close until it is pushed faster. A handless bolt below the
                // threshold is left alone.
                if (bestVelocity >= requiredThreshold)
                {
                    EjectClipWithFeedback(controllingHand, bestVelocity, requiredThreshold);
                }
                else if (controllingHand != null)
                {
                    // Prevent full bolt forward lock but do not eject
                    ClampBoltAtLock(lockZ);
                }
            }
        }

        // Stored on every path that reaches here, including a frame that ejected.
        m_lastBoltZ = currentBoltZ;
        m_lastBoltLocked = m_bolt.IsBoltLocked();
    }

    /// <summary>
    /// Determines the required strike velocity threshold based on remaining ammo capacity.
    /// Linearly interpolates between Empty, Half, and Full clip thresholds.
    /// </summary>
    private float CalculateRequiredThreshold(FVRFireArmClip clip)
    {
        if (clip == null)
        {
            return EmptyClipThreshold;
        }

        // Fill is clamped to 0..1, and the capacity floored at 1 avoids division by zero. Example
        // with the defaults 1, 2 and 3: 2 of 5 rounds is 0.4, so t = 0.8 and the threshold is 1.8.
        // 4 of 5 is 0.8, so t = 0.6 and the threshold is 2.6.
        float fillPercentage = Mathf.Clamp01((float)clip.m_numRounds / Mathf.Max(1, clip.m_capacity));

        if (fillPercentage <= 0.5f)
        {
            float t = fillPercentage / 0.5f; 
            return Mathf.Lerp(EmptyClipThreshold, HalfClipThreshold, t);
        }
        else
        {
            float t = (fillPercentage - 0.5f) / 0.5f; 
            return Mathf.Lerp(HalfClipThreshold, FullClipThreshold, t);
        }
    }

    /// <summary>
    /// Moves the bolt transform and also writes the bolt's tracked z, so both agree on the pinned
    /// position.
    /// </summary>
    private void ClampBoltAtLock(float lockZ)
    {
        m_bolt.transform.localPosition = new Vector3(
            m_bolt.transform.localPosition.x,
            m_bolt.transform.localPosition.y,
            lockZ
        );
        m_bolt.m_boltZ_current = lockZ;
    }

    /// <summary>
    /// Engages haptics and ejects the clip object by interfacing with ClosedBoltWeapon.EjectClip.
    /// </summary>
    private void EjectClipWithFeedback(FVRViveHand hand, float velocity, float threshold)
    {
        // Returns if the clip is already gone. The threshold argument is used only in the log.
        if (m_weapon.Clip == null)
        {
            return;
        }

        // Haptics
        if (UseHaptics)
        {
            if (hand != null)
            {
                // Buzzes the pushing hand, otherwise whichever hand holds the weapon, so a
                // handless slam still gives feedback when the gun is held.
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
            else if (m_weapon.m_hand != null)
            {
                m_weapon.m_hand.Buzz(m_weapon.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Eject the clip via the weapon
        m_weapon.EjectClip();

        if (EnableDebugLogging)
        {
            Debug.Log($"[ClosedBoltClipRemoval] SUCCESS: Clip knocked out on {m_weapon.gameObject.name} at speed: {velocity:F2} m/s (Threshold: {threshold:F2} m/s)");
        }
    }
}
