/*
 * Lets a hand toggle the adapter's gas cutoff: the valve is grabbable only when an adapter is
 * assigned and reports manual cutoff support, and a simple interaction buzzes the hand before
 * calling the adapter's toggle.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Interactive component that lets players toggle the rifle grenade gas cutoff valve by hand.
/// </summary>
public class RifleGrenadeGasValve : FVRInteractiveObject
{
    [Tooltip("Reference to the parent RifleGrenadeAdapterFixed component.")]
    public RifleGrenadeAdapterFixed Adapter;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    public override bool IsInteractable()
    {
        // Refusing interaction keeps the valve inert without an adapter or when manual cutoff is
        // unsupported, before base interactability rules apply.
        if (Adapter == null || !Adapter.SupportsManualGasCutoff)
        {
            return false;
        }
        return base.IsInteractable();
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        if (hand != null && hand.Buzzer != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        if (Adapter != null)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[RifleGrenadeGasValve] Valve toggled by hand.");
            }
            Adapter.ToggleGasCutoff();
        }
    }
}
