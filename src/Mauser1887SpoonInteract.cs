/*
 * Lets a hand grab the lifter's spoon and push it. While the spoon is held, each update projects
 * the hand position onto the lifter's spoon path and passes the distance along that path to the
 * lifter as a manual push. The lifter's CanManuallyInteractWithSpoon decides whether the spoon can
 * be grabbed, and it is checked again on every interaction update and every frame; once it fails,
 * the grab is forced to end. Every way out of the grab (release, forced break, disable) sends
 * false, 0 and no hand to the lifter, so the lifter is never left under a hand that has gone.
 */
using System.Reflection;
using FistVR;
using UnityEngine;

public class Mauser1887SpoonInteract : FVRInteractiveObject
{
    [Header("Lifter Reference")]
    [Tooltip("Reference to the Mauser1887Lifter on the rifle root. Auto-populated from parent if left empty.")]
    public Mauser1887Lifter Lifter;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// True from the grab until release or disable, so FVRUpdate and OnDisable know a push is still
    /// active.
    /// </summary>
    private bool m_isPushing;

    public override void Awake()
    {
        base.Awake();

        // A lifter set in the inspector is kept, and only an empty field searches this object and
        // its parents.
        if (Lifter == null)
        {
            Lifter = GetComponentInParent<Mauser1887Lifter>();
        }

        if (Lifter == null)
        {
            Debug.LogError($"[Mauser1887SpoonInteract] Missing Mauser1887Lifter reference on {gameObject.name}.");
        }
    }

    public override bool IsInteractable()
    {
        if (Lifter == null || !Lifter.CanManuallyInteractWithSpoon())
        {
            return false;
        }

        return base.IsInteractable();
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        m_isPushing = true;
        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[Mauser1887SpoonInteract] Player grabbed spoon to push down.");
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (Lifter == null || hand == null)
        {
            return;
        }

        // Checked again during the grab, so the hand lets go as soon as the lifter stops allowing
        // pushes.
        if (!Lifter.CanManuallyInteractWithSpoon())
        {
            ForceBreakInteraction();
            return;
        }

        float distanceAlongTrack;
        float distanceToTrack;
        // When the projection fails, no distance is sent to the lifter for this update.
        if (Lifter.ProjectPointOntoSpoonPath(hand.Input.Pos, out distanceAlongTrack, out distanceToTrack))
        {
            Lifter.SetManualHandPush(true, distanceAlongTrack, hand);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        m_isPushing = false;

        if (Lifter != null)
        {
            Lifter.SetManualHandPush(false, 0f, null);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[Mauser1887SpoonInteract] Released spoon.");
        }

        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (m_isPushing)
        {
            if (Lifter == null || !Lifter.CanManuallyInteractWithSpoon())
            {
                ForceBreakInteraction();
            }
        }
    }

    private void OnDisable()
    {
        if (m_isPushing)
        {
            m_isPushing = false;
            if (Lifter != null)
            {
                Lifter.SetManualHandPush(false, 0f, null);
            }
        }
    }
}
