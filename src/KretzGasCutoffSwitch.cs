/*
 * Lets the player tap a rifle switch to flip the KretzRifleController's gas cut-off flag, and
 * poses a lever mesh to match. Awake finds the controller, marks the switch ready only if one
 * exists, and poses the lever for the starting state. A grab goes through BeginInteraction into
 * SimpleInteraction, which writes the inverse of IsGasCutOff back to the controller, re-poses the
 * lever, buzzes the hand and plays the optional sound. The lever pose is always read from the
 * controller's flag rather than kept here.
 */
using UnityEngine;
using FistVR;

public class KretzGasCutoffSwitch : FVRInteractiveObject
{
    [Header("Kretz Controller Reference")]
    [Tooltip("Reference to the KretzRifleController on the rifle root. Auto-populated from parent if left empty.")]
    public KretzRifleController Controller;

    [Header("Switch Visual")]
    [Tooltip("Transform of the physical gas cut-off lever or collar mesh.")]
    public Transform LeverVisual;

    [Header("Audio")]
    [Tooltip("Optional handling AudioEvent played when toggling the gas cut-off switch.")]
    public AudioEvent ToggleSound;

    /// <summary>
    /// Set only when Awake finds a controller; until then SimpleInteraction ignores every tap.
    /// </summary>
    private bool m_hasInitialized = false;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If true, applies local position values when toggling the switch.")]
    public bool AnimatePosition = false;

    [Tooltip("Local position of LeverVisual when gas is ON (self-loading).")]
    public Vector3 GasOnLocalPos = Vector3.zero;

    [Tooltip("Local position of LeverVisual when gas is CUT OFF (manual).")]
    public Vector3 GasOffLocalPos = Vector3.zero;

    [Tooltip("If true, applies local rotation Euler values when toggling the switch.")]
    public bool AnimateRotation = true;

    [Tooltip("Local Euler angles of LeverVisual when gas is ON (self-loading).")]
    public Vector3 GasOnLocalEuler = Vector3.zero;

    [Tooltip("Local Euler angles of LeverVisual when gas is CUT OFF (manual).")]
    public Vector3 GasOffLocalEuler = new Vector3(0f, 0f, 90f);

    public override void Awake()
    {
        base.Awake();

        // Set as simple interact to avoid handling detachment physics/simulation issues
        this.IsSimpleInteract = true;

        // Auto-populate reference from parent
        if (Controller == null)
        {
            Controller = GetComponentInParent<KretzRifleController>();
        }

        if (Controller == null)
        {
            Debug.LogError($"[KretzGasCutoffSwitch] Missing KretzRifleController reference on {gameObject.name}.");
            // Leaving m_hasInitialized false here makes every later tap do nothing.
            return;
        }

        m_hasInitialized = true;
        // Poses the lever for the controller's starting state, so a rifle that starts with gas cut
        // off shows the cut-off pose before any tap.
        UpdateSwitchVisual();
    }

    public override void SimpleInteraction(FistVR.FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        if (!m_hasInitialized || Controller == null) return;

        // Toggle gas cut-off state
        bool nextState = !Controller.IsGasCutOff;
        // UpdateSwitchVisual reads IsGasCutOff back after this call, so the lever follows the
        // controller's stored state.
        Controller.SetGasCutOff(nextState);

        // Update switch visual
        UpdateSwitchVisual();

        // Haptic feedback, then handling sound if assigned
        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        // The sound is skipped if either the event or the controller's Weapon is missing.
        if (ToggleSound != null && Controller.Weapon != null)
        {
            Controller.Weapon.PlayAudioAsHandling(ToggleSound, this.transform.position);
        }

        if (EnableDebugLogging)
        {
            Debug.Log($"[KretzGasCutoffSwitch] Toggled gas cut-off to: {nextState}");
        }
    }

    public override void BeginInteraction(FistVR.FVRViveHand hand)
    {
        // Forwarding BeginInteraction to SimpleInteraction prevents the base class
        // from transitioning to normal physical grabbing/handling mode.
        base.BeginInteraction(hand);
        SimpleInteraction(hand);
        // Ends the grab at once, so the hand doesn't stay attached to the switch.
        ForceBreakInteraction();
    }

    private void UpdateSwitchVisual()
    {
        if (LeverVisual == null || Controller == null) return;

        if (AnimatePosition)
        {
            LeverVisual.localPosition = Controller.IsGasCutOff ? GasOffLocalPos : GasOnLocalPos;
        }

        if (AnimateRotation)
        {
            // Position and rotation are applied separately; with both flags off the lever never
            // moves.
            LeverVisual.localEulerAngles = Controller.IsGasCutOff ? GasOffLocalEuler : GasOnLocalEuler;
        }
    }
}
