/*
 * Watches trigger contacts for a separate bolt object and, when every check passes, hands it to
 * Handle to be fitted. A bolt is accepted only when the socket is cleared, its cooldown has run
 * out, Handle holds no bolt, Rifle agrees, the bolt faces roughly along this socket's forward axis
 * and no free sibling socket lies nearer. Enter and stay contacts run the same check, so a bolt
 * that arrives misaligned can still dock once it is turned. A dock closes the socket until the
 * bolt's dock collider leaves with Handle empty, or until SetArmed reopens it.
 */
using FistVR;
using UnityEngine;

public class TromboncinoBoltSocket : MonoBehaviour
{
    [Tooltip("Reference to the parent TromboncinoRifle to enforce single-bolt ownership.")]
    public TromboncinoRifle Rifle;

    [Tooltip("Reference to the TromboncinoBoltHandle associated with this receiver socket.")]
    public TromboncinoBoltHandle Handle;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Alignment threshold for insertion. 1 is perfectly parallel, 0 is perpendicular.")]
    public float ForwardAlignmentThreshold = 0.4f;

    /// <summary>
    /// False after each dock, so a bolt still inside the trigger cannot dock again on the next stay
    /// event.
    /// </summary>
    private bool m_isCleared = true;
    private float m_dockCooldown = 0f;
    /// <summary>
    /// Only the first other socket found is kept, so arbitration compares against a single sibling.
    /// </summary>
    private TromboncinoBoltSocket m_otherSocket;
    /// <summary>
    /// Starts at -10 so the first throttled message always passes the 0.5 s gap.
    /// </summary>
    private float m_lastRejectLogTime = -10f;
    /// <summary>
    /// Starts at -10 so the first refusal always plays the rejection sound.
    /// </summary>
    private float m_lastRejectSoundTime = -10f;

    private void Awake()
    {
        // Falls back to the hierarchy's topmost transform when Rifle is unassigned.
        Transform rifleRoot = Rifle != null ? Rifle.transform : transform.root;
        if (rifleRoot != null)
        {
            // Passing true includes inactive sockets in the search.
            TromboncinoBoltSocket[] sockets = rifleRoot.GetComponentsInChildren<TromboncinoBoltSocket>(true);
            for (int i = 0; i < sockets.Length; i++)
            {
                if (sockets[i] != null && sockets[i] != this)
                {
                    m_otherSocket = sockets[i];
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Lets outside code open or close docking directly; true allows the next contact to dock.
    /// </summary>
    public void SetArmed(bool armed)
    {
        m_isCleared = armed;
    }

    private void Update()
    {
        if (m_dockCooldown > 0f)
        {
            m_dockCooldown -= Time.deltaTime;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other == null || other.attachedRigidbody == null)
        {
            return;
        }

        TromboncinoStandaloneBolt standaloneBolt = other.attachedRigidbody.GetComponent<TromboncinoStandaloneBolt>();
        if (standaloneBolt == null)
        {
            return;
        }

        // When the bolt names a dock collider, only that collider counts, and other colliders on
        // the same body are ignored.
        if (standaloneBolt.BoltDockCollider != null && other != standaloneBolt.BoltDockCollider)
        {
            return;
        }

        // The socket reopens only while Handle is empty.
        if (Handle != null && !Handle.IsBoltMounted)
        {
            m_isCleared = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        TryDock(other);
    }

    private void OnTriggerStay(Collider other)
    {
        TryDock(other);
    }

    private void TryDock(Collider other)
    {
        if (!m_isCleared || m_dockCooldown > 0f)
        {
            return;
        }

        if (Handle == null || Handle.IsBoltMounted)
        {
            return;
        }

        if (other == null || other.attachedRigidbody == null)
        {
            return;
        }

        TromboncinoStandaloneBolt standaloneBolt = other.attachedRigidbody.GetComponent<TromboncinoStandaloneBolt>();
        if (standaloneBolt == null)
        {
            return;
        }

        if (standaloneBolt.BoltDockCollider != null && other != standaloneBolt.BoltDockCollider)
        {
            return;
        }

        // Refusal by Rifle plays the rejection sound, if one is set, before the contact is
        // dropped. Like the log, it keeps a 0.5 s gap, so stay contacts do not replay it every
        // physics step.
        if (Rifle != null && !Rifle.CanAcceptBolt())
        {
            if (Rifle.AudEvent_BoltRejected != null && Time.time - m_lastRejectSoundTime >= 0.5f)
            {
                m_lastRejectSoundTime = Time.time;
                Rifle.PlayAudioAsHandling(Rifle.AudEvent_BoltRejected, transform.position);
            }
            LogThrottled("Refused dock on " + gameObject.name + ": another bolt is already mounted.");
            return;
        }

        // Alignment check
        float forwardDot = Vector3.Dot(standaloneBolt.transform.forward, transform.forward);
        // Both forward vectors are unit length, so the dot is the cosine of the angle between
        // them; 0.4 accepts up to about 66 degrees.
        if (forwardDot < ForwardAlignmentThreshold)
        {
            LogThrottled("Rejected dock on " + gameObject.name + ": alignmentDot=" + forwardDot.ToString("F2") + " < " + ForwardAlignmentThreshold.ToString("F2"));
            return;
        }

        // Closest socket arbitration
        if (m_otherSocket != null && m_otherSocket.m_isCleared && m_otherSocket.Handle != null && !m_otherSocket.Handle.IsBoltMounted)
        {
            Vector3 boltTipPos = standaloneBolt.BoltDockTip != null ? standaloneBolt.BoltDockTip.position : standaloneBolt.transform.position;
            float myDist = Vector3.Distance(boltTipPos, transform.position);
            float otherDist = Vector3.Distance(boltTipPos, m_otherSocket.transform.position);

            if (otherDist < myDist)
            {
                LogThrottled("Deferred dock on " + gameObject.name + ": " + m_otherSocket.gameObject.name + " is closer (" + otherDist.ToString("F3") + "m vs " + myDist.ToString("F3") + "m).");
                return;
            }
        }

        FVRViveHand hand = null;
        if (standaloneBolt.IsHeld)
        {
            hand = standaloneBolt.m_hand;
        }

        // Half-second cooldown, counted down in Update, set before DockBolt runs.
        m_dockCooldown = 0.5f;
        m_isCleared = false;

        if (EnableDebugLogging)
        {
            Debug.Log("[TromboncinoBoltSocket] " + gameObject.name + " docking bolt into " + Handle.Side + ".");
        }

        Handle.DockBolt(standaloneBolt, hand);
    }

    private void LogThrottled(string message)
    {
        // One shared 0.5 s gap covers all refusal messages, so a bolt held in the trigger does not
        // log every frame.
        if (EnableDebugLogging && Time.time - m_lastRejectLogTime >= 0.5f)
        {
            m_lastRejectLogTime = Time.time;
            Debug.Log("[TromboncinoBoltSocket] " + message);
        }
    }
}
