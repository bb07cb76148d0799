/*
 * Lets the player flip a flintlock frizzen open or shut with a single press. It only forwards the
 * toggle to the linked pan and buzzes the controller. The pan owns the frizzen state, animation,
 * sound and any blocking rule.
 */
using UnityEngine;
using FistVR;

public class StreamlinedFlintlockFrizzen : FVRInteractiveObject
{
    [Tooltip("Reference to the StreamlinedFlintlockPan component controlled by this frizzen.")]
    public StreamlinedFlintlockPan Pan;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If true, vibrates the VR controller briefly when toggling the frizzen.")]
    public bool BuzzOnInteract = true;

    public override void Awake()
    {
        base.Awake();
        // Simple interaction makes a press call SimpleInteraction instead of grabbing the object.
        IsSimpleInteract = true;
        if (Pan == null)
        {
            UnityEngine.Debug.LogError("[StreamlinedFlintlockFrizzen] Pan reference is missing on " + gameObject.name);
        }
    }

    public override bool IsInteractable()
    {
        // Without a pan, or with a pan configured to have no frizzen, the part cannot be touched
        // at all.
        return Pan != null && Pan.UseFrizzen && base.IsInteractable();
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        if (Pan == null) return;

        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockFrizzen] SimpleInteraction triggered on " + gameObject.name);
        }

        Pan.ToggleFrizenState();

        if (BuzzOnInteract && hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }
}
