/*
 * Holds a rifle grenade adapter's gas cut-off state. ToggleGasCutoff flips it and makes it take
 * effect on the rifle the adapter sits on, the ClosedBoltWeapon found from the adapter upward:
 * while the gas is cut off that rifle does not reciprocate on a shot, and opening the gas gives it
 * back its own setting. A cut-off the adapter starts with takes effect in Start, after the rifle's
 * components have set that setting in their Awake. RifleGrenadeGasValve calls the toggle, and only
 * when SupportsManualGasCutoff is set.
 */
using FistVR;
using UnityEngine;

public class RifleGrenadeAdapterFixed : MonoBehaviour
{
    [Tooltip("If true, the gas cutoff valve on this adapter can be toggled by hand.")]
    public bool SupportsManualGasCutoff = true;

    [Tooltip("True while the gas cutoff is engaged and the rifle does not cycle on a shot.")]
    public bool IsGasCutOff = false;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    // The rifle's ReciprocatesOnShot from before the cut-off.
    private bool m_rifleReciprocatesOnShot = true;

    public void Start()
    {
        if (IsGasCutOff)
        {
            IsGasCutOff = false;
            ToggleGasCutoff();
        }
    }

    public void ToggleGasCutoff()
    {
        IsGasCutOff = !IsGasCutOff;

        // Found on each toggle rather than cached, so an adapter moved to another rifle acts on
        // the rifle it now sits on.
        ClosedBoltWeapon weapon = GetComponentInParent<ClosedBoltWeapon>();
        if (weapon != null)
        {
            if (IsGasCutOff)
            {
                m_rifleReciprocatesOnShot = weapon.ReciprocatesOnShot;
            }
            weapon.ReciprocatesOnShot = !IsGasCutOff && m_rifleReciprocatesOnShot;
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[RifleGrenadeAdapterFixed] Gas cutoff set to: " + IsGasCutOff);
        }
    }
}
