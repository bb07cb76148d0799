/*
 * Each frame, this watches a closed-bolt gun held in one hand while a different hand holds its
 * alternate grip, and on a button or touchpad gesture it moves the gun hand onto the bolt. Once
 * the bolt has left its forward position and returned, the same hand is moved back onto the gun
 * and a cooldown timer starts. Update runs this two-state cycle through _isQuickboltingActive and
 * _hasBoltBeenOpened. LateUpdate reads the same timer to ease the gun's rotation toward its
 * current pose, tracking faster as the timer runs out.
 */
using UnityEngine;
using FistVR;

public class ClosedBoltQBFixed : MonoBehaviour
{
    [Tooltip("The closed-bolt firearm component to apply quickbolting to.")]
    public ClosedBoltWeapon ClosedBoltWeapon;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Straight Pull Settings")]
    [Tooltip("If enabled, quickbolting is restricted strictly to non-reciprocating manual actions.")]
    public bool QuickboltOnlyOnStraightPull = false;

    [Header("Stabilization Settings")]
    [Tooltip("Smooths out the sudden downward rotation jerk for a short window after the bolt closes.")]
    public bool StabilizeGunWhileQuickbolting = true;

    [Tooltip("Duration in seconds of the post-closure rotational smoothing window.")]
    public float PostQuickboltStabilizeTime = 0.5f;

    [Header("Quickbolt Hold Settings")]
    [Tooltip("Optional downward local velocity threshold used when holding the quickbolt button and pulling back.")]
    public float PullBackThreshold = -0.15f;

    private bool _isQuickboltingActive = false;
    private bool _hasBoltBeenOpened = false;
    /// <summary>
    /// Seeded with the gun's rotation at the moment the grip is handed back; LateUpdate then walks
    /// it toward the live rotation.
    /// </summary>
    private Quaternion _smoothedRotation = Quaternion.identity;
    /// <summary>
    /// Counted down in Update; while above zero it blocks a new quickbolt and drives the smoothing
    /// in LateUpdate.
    /// </summary>
    private float _cooldownTimer = 0f;

    public void Update()
    {
        if (ClosedBoltWeapon == null || ClosedBoltWeapon.Bolt == null)
        {
            return;
        }

        if (QuickboltOnlyOnStraightPull && ClosedBoltWeapon.ReciprocatesOnShot)
        {
            return;
        }

        FVRViveHand gunHand = ClosedBoltWeapon.m_hand;
        FVRViveHand boltHand = ClosedBoltWeapon.Bolt.m_hand;

        bool isStockHeld = ClosedBoltWeapon.AltGrip != null && ClosedBoltWeapon.AltGrip.IsHeld && ClosedBoltWeapon.AltGrip.m_hand != null;

        // The timer ticks down before the start check, so a quickbolt can begin on the same frame
        // the timer reaches zero; the clamp keeps the timer from going negative.
        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.deltaTime;
            if (_cooldownTimer <= 0f)
            {
                _cooldownTimer = 0f;
            }
        }

        if (!_isQuickboltingActive)
        {
            bool canInitiateQuickbolt = gunHand != null && !ClosedBoltWeapon.IsAltHeld;

            // isStockHeld is checked first, which guarantees AltGrip is not null before its hand
            // is compared; both hands must be different.
            bool inputReady = canInitiateQuickbolt && isStockHeld && gunHand != ClosedBoltWeapon.AltGrip.m_hand;

            // A bolt at 97% or more of the way forward counts as closed, so a bolt that stops just
            // short of Forward still allows a start.
            bool boltInRestingPosition = ClosedBoltWeapon.Bolt.CurPos == ClosedBolt.BoltPos.Forward || ClosedBoltWeapon.Bolt.GetBoltLerpBetweenRearAndFore() >= 0.97f;

            if (inputReady && boltInRestingPosition && _cooldownTimer <= 0f)
            {
                bool triggerQBStart = false;

                if (gunHand.IsInStreamlinedMode)
                {
                    if (ClosedBoltWeapon.AltGrip.m_hand.Input.BYButtonDown)
                    {
                        triggerQBStart = true;
                    }
                    else if (ClosedBoltWeapon.AltGrip.m_hand.Input.BYButtonPressed && gunHand.Input.VelLinearLocal.z < PullBackThreshold)
                    {
                        triggerQBStart = true;
                    }
                }
                else
                {
                    // Outside streamlined mode, the touchpad path only works when one of these
                    // options is on; otherwise nothing starts a quickbolt.
                    bool usePhysicalTrigger = GM.Options.QuickbeltOptions.BoltActionModeSetting == QuickbeltOptions.BoltActionMode.Quickbolting
                                              || GM.Options.ControlOptions.UseGunRigMode2;

                    if (usePhysicalTrigger)
                    {
                        Vector2 steeringAxes = gunHand.Input.TouchpadAxes;
                        // For example, axes (0.5, 0.3) have a magnitude of about 0.58 and an angle
                        // of about 31° from +x, so they count as forward.
                        bool isPushingForward = steeringAxes.magnitude > 0.1f && Vector2.Angle(steeringAxes, Vector2.right) <= 45f;

                        if (gunHand.Input.TouchpadDown && isPushingForward)
                        {
                            triggerQBStart = true;
                        }
                        else if (gunHand.Input.TouchpadPressed)
                        {
                            if (isPushingForward && gunHand.Input.VelLinearLocal.z < PullBackThreshold)
                            {
                                triggerQBStart = true;
                            }
                        }
                    }
                }

                if (triggerQBStart)
                {
                    gunHand.Buzz(gunHand.Buzzer.Buzz_BeginInteraction);
                    gunHand.HandMadeGrabReleaseSound();

                    // The hand is released from the gun before it grabs the bolt, so it ends up
                    // holding only the bolt.
                    gunHand.EndInteractionIfHeld(ClosedBoltWeapon);
                    ClosedBoltWeapon.EndInteraction(gunHand);

                    ClosedBoltWeapon.Bolt.BeginInteraction(gunHand);
                    gunHand.ForceSetInteractable(ClosedBoltWeapon.Bolt);

                    _isQuickboltingActive = true;
                    _hasBoltBeenOpened = false;
                    _cooldownTimer = 0f;

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[ClosedBoltQBFixed] Quickbolting initiated.");
                    }
                }
            }
        }
        else
        {
            // A released bolt ends the cycle with no cooldown, so no smoothing runs and a new
            // quickbolt may start at once.
            if (boltHand == null)
            {
                _isQuickboltingActive = false;
                _hasBoltBeenOpened = false;
                _cooldownTimer = 0f;

                if (EnableDebugLogging)
                {
                    Debug.Log("[ClosedBoltQBFixed] Bolt released early; quickbolting ended.");
                }
                return;
            }

            bool boltInRestingPosition = ClosedBoltWeapon.Bolt.CurPos == ClosedBolt.BoltPos.Forward || ClosedBoltWeapon.Bolt.GetBoltLerpBetweenRearAndFore() >= 0.97f;

            // This flag stops an immediate handback on the first frame, when the bolt is still
            // resting where the grab began.
            if (!boltInRestingPosition)
            {
                _hasBoltBeenOpened = true;
            }

            if (_hasBoltBeenOpened && boltInRestingPosition)
            {
                // Captured before the regrip so that LateUpdate starts from the orientation the
                // gun had before the hand snapped back onto it.
                _smoothedRotation = ClosedBoltWeapon.transform.rotation;

                boltHand.Buzz(boltHand.Buzzer.Buzz_BeginInteraction);
                boltHand.HandMadeGrabReleaseSound();

                ClosedBoltWeapon.Bolt.EndInteraction(boltHand);

                ClosedBoltWeapon.BeginInteraction(boltHand);
                boltHand.ForceSetInteractable(ClosedBoltWeapon);

                // If the trigger is already up, the gun is marked as having seen it released since
                // this grab, so the next pull can register.
                if (!boltHand.Input.TriggerPressed)
                {
                    ClosedBoltWeapon.m_hasTriggeredUpSinceBegin = true;
                }

                _isQuickboltingActive = false;
                _hasBoltBeenOpened = false;
                _cooldownTimer = PostQuickboltStabilizeTime;

                if (EnableDebugLogging)
                {
                    Debug.Log("[ClosedBoltQBFixed] Bolt returned forward; re-engaged main grip.");
                }
            }
        }
    }

    public void LateUpdate()
    {
        if (!StabilizeGunWhileQuickbolting || ClosedBoltWeapon == null)
        {
            return;
        }

        // Smoothing runs only during the cooldown after a successful handback; the zero check also
        // keeps the later division valid.
        if (_isQuickboltingActive || _cooldownTimer <= 0f || PostQuickboltStabilizeTime <= 0f)
        {
            return;
        }

        if (ClosedBoltWeapon.m_hand == null)
        {
            return;
        }

        // Timer 0.5 of 0.5 gives a speed of 1.5, timer 0.25 gives 0.5² = 0.25 and a speed of
        // 9.875, and a timer near 0 gives nearly 35.
        float remainingFactor = 1f - Mathf.Clamp01(_cooldownTimer / PostQuickboltStabilizeTime);
        float smoothingSpeed = Mathf.Lerp(1.5f, 35f, remainingFactor * remainingFactor);

        _smoothedRotation = Quaternion.Slerp(_smoothedRotation, ClosedBoltWeapon.transform.rotation, Time.deltaTime * smoothingSpeed);
        // This runs after Update each frame and overwrites the rotation the hand set, so the gun
        // lags its held pose.
        ClosedBoltWeapon.transform.rotation = _smoothedRotation;
    }
}
