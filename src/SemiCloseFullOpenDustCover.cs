/*
 * Animates one or two hinged dust-cover doors between open and closed angles, and enables a reload
 * trigger well only while the cover is open. A simple interaction toggles the cover. Each frame,
 * FVRUpdate can force it open when a magazine is present, when the bolt leaves Forward, or on a
 * fresh press of the magazine release. It can also close the cover after a magazine is ejected.
 * Open and Close only set the target angles and the speed; FVRUpdate then turns the doors toward
 * those targets.
 */
using UnityEngine;
using FistVR;

public class SemiCloseFullOpenDustCover : FVRInteractiveObject
{
    [Header("Weapon & Reload Well References")]
    [Tooltip("Reference to the parent SemiCloseFullOpenWeapon.")]
    public SemiCloseFullOpenWeapon Weapon;
    [Tooltip("Optional reference to the FVRFireArmReloadTriggerWell that will be disabled when this dust cover is closed (assign for magwell doors, leave empty for ejection-port covers).")]
    public FVRFireArmReloadTriggerWell ReloadTriggerWell;

    [Header("Primary Door Config")]
    [Tooltip("Transform of the primary (or upper) dust cover door.")]
    public Transform Door1Geo;
    [Tooltip("Local rotation angle of Door1Geo when fully open.")]
    public float Door1OpenRot;
    [Tooltip("Local rotation angle of Door1Geo when closed.")]
    public float Door1ClosedRot;

    [Tooltip("Transform of the secondary (lower) dust cover door.")]
    public Transform Door2Geo;
    [Tooltip("Local rotation angle of Door2Geo when fully open.")]
    public float Door2OpenRot;
    [Tooltip("Local rotation angle of Door2Geo when closed.")]
    public float Door2ClosedRot;

    [Header("Audio Events")]
    [Tooltip("AudioEvent played when the dust cover snaps open.")]
    public AudioEvent AudEvent_CoverOpen;
    [Tooltip("AudioEvent played when the dust cover latches closed.")]
    public AudioEvent AudEvent_CoverClose;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Behavior Config")]
    [Tooltip("If true, the dust cover starts open on spawn.")]
    public bool StartOpen = false;
    [Tooltip("If true, the dust cover pops open automatically whenever the bolt moves away from Forward (like ClosedBoltReceiverDustCoverTrigger). Leave false for FG-42 magwell doors.")]
    public bool PopOpenOnBoltMove = false;
    [Tooltip("If true, having a magazine inserted forces the dust cover open and prevents closing it. Leave true for magwell doors; uncheck for ejection-port covers without a ReloadTriggerWell.")]
    public bool KeepOpenWhileMagazineInserted = true;
    [Tooltip("FG-42 Type G style: Pressing the weapon's magazine release button while closed unlatches and snaps the dust cover open.")]
    public bool OpenOnMagReleaseButton = true;
    [Tooltip("If true, the dust cover automatically closes when a magazine is ejected. Leave false for authentic FG-42 coil-spring doors that stay open until pushed shut.")]
    public bool AutoCloseOnMagEject = false;
    [Tooltip("Rotation speed in degrees per second when coil springs snap the doors open.")]
    public float OpenRotSpeed = 1900f;
    [Tooltip("Rotation speed in degrees per second when pushing the doors closed.")]
    public float CloseRotSpeed = 800f;

    [Tooltip("Local Euler axis around which Door1Geo rotates.")]
    public FVRPhysicalObject.Axis Door1Axis = FVRPhysicalObject.Axis.Z;
    [Header("Secondary Door Config (Twin Doors)")]
    [Tooltip("Enable if using two hinged doors (upper and lower, FG-42 Type G magwell style).")]
    public bool HasSecondDoor = true;
    [Tooltip("Local Euler axis around which Door2Geo rotates.")]
    public FVRPhysicalObject.Axis Door2Axis = FVRPhysicalObject.Axis.Z;

    /// <summary>
    /// Logical state. It switches at once in Open or Close, while the door angles catch up over the
    /// following frames.
    /// </summary>
    private bool m_isOpen;
    private float m_door1CurRot;
    private float m_door1TarRot;
    private float m_door2CurRot;
    private float m_door2TarRot;
    /// <summary>
    /// Degrees per second, set by the most recent Open or Close, so both doors always share one
    /// speed.
    /// </summary>
    private float m_curRotSpeed;
    /// <summary>
    /// Edge-detection memory, so only a fresh press of the magazine release opens the cover.
    /// </summary>
    private bool m_wasMagReleaseHeld;
    private bool m_hadMagazineLastFrame;

    public bool IsOpen
    {
        get
        {
            return m_isOpen;
        }
    }

    public override void Awake()
    {
        base.Awake();
        if (Weapon == null)
        {
            Debug.LogError("[SemiCloseFullOpenDustCover] Weapon reference is missing on " + gameObject.name);
        }
        if (ReloadTriggerWell == null && EnableDebugLogging)
        {
            Debug.Log("[SemiCloseFullOpenDustCover] ReloadTriggerWell is unassigned; magazine insertion will not be gated.");
        }
        if (Door1Geo == null)
        {
            Debug.LogError("[SemiCloseFullOpenDustCover] Door1Geo reference is missing on " + gameObject.name);
        }
        if (HasSecondDoor && Door2Geo == null)
        {
            Debug.LogError("[SemiCloseFullOpenDustCover] HasSecondDoor is enabled but Door2Geo reference is missing on " + gameObject.name);
        }

        bool hasMag = IsMagazineInserted();
        // Assigning a ReloadTriggerWell makes an inserted magazine keep the cover open even when
        // KeepOpenWhileMagazineInserted is false.
        bool startOpen = StartOpen || ((KeepOpenWhileMagazineInserted || ReloadTriggerWell != null) && hasMag);

        m_isOpen = startOpen;
        // On spawn, the doors are placed directly at their end angles with no animation, because
        // current and target are equal.
        m_door1CurRot = startOpen ? Door1OpenRot : Door1ClosedRot;
        m_door1TarRot = m_door1CurRot;
        m_door2CurRot = startOpen ? Door2OpenRot : Door2ClosedRot;
        m_door2TarRot = m_door2CurRot;
        m_curRotSpeed = startOpen ? OpenRotSpeed : CloseRotSpeed;
        m_hadMagazineLastFrame = hasMag;

        ApplyRotations();
        SyncReloadTriggerWell();
    }

    private bool IsMagazineInserted()
    {
        if (Weapon == null)
        {
            return false;
        }

        // A well that uses secondary slots checks only its own slot, and an index outside the
        // array counts as empty. The primary Magazine is checked only when no secondary slot is
        // used.
        if (ReloadTriggerWell != null && ReloadTriggerWell.UsesSecondaryMagSlots)
        {
            if (Weapon.SecondaryMagazineSlots != null && ReloadTriggerWell.SecondaryMagSlotIndex >= 0 && ReloadTriggerWell.SecondaryMagSlotIndex < Weapon.SecondaryMagazineSlots.Length)
            {
                return Weapon.SecondaryMagazineSlots[ReloadTriggerWell.SecondaryMagSlotIndex].Magazine != null;
            }
            return false;
        }

        return Weapon.Magazine != null;
    }

    private bool ShouldBlockCloseForMagazine()
    {
        return (KeepOpenWhileMagazineInserted || ReloadTriggerWell != null) && IsMagazineInserted();
    }

    public override bool IsInteractable()
    {
        // An open cover that Close would refuse to shut is made non-interactable, so pressing it
        // does nothing rather than silently failing.
        if (m_isOpen && ShouldBlockCloseForMagazine())
        {
            return false;
        }
        if (m_isOpen && PopOpenOnBoltMove && Weapon != null && Weapon.Bolt != null && Weapon.Bolt.CurPos != SemiCloseFullOpenBolt.BoltPos.Forward)
        {
            return false;
        }
        return base.IsInteractable();
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        ToggleDustCoverState();
    }

    private void ToggleDustCoverState()
    {
        if (m_isOpen)
        {
            Close(true);
        }
        else
        {
            Open(true);
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (Weapon != null)
        {
            bool hasMag = IsMagazineInserted();

            // A magazine forces the cover open without sound, which covers one placed while the
            // cover was closed.
            if ((KeepOpenWhileMagazineInserted || ReloadTriggerWell != null) && hasMag && !m_isOpen)
            {
                Open(false);
            }

            // Bolt movement pops the cover open with sound. Because of the block in Close, the
            // cover then stays open until the bolt returns to Forward.
            if (PopOpenOnBoltMove && !m_isOpen && Weapon.Bolt != null && Weapon.Bolt.CurPos != SemiCloseFullOpenBolt.BoltPos.Forward)
            {
                Open(true);
            }

            bool isMagReleaseHeld = Weapon.IsHeld && Weapon.IsMagReleaseButtonHeld;
            if (OpenOnMagReleaseButton && !m_isOpen)
            {
                if (isMagReleaseHeld && !m_wasMagReleaseHeld)
                {
                    Open(true);
                }
            }
            // Updated every frame, even while open, so a release button still held after closing
            // does not reopen the cover until it is pressed again.
            m_wasMagReleaseHeld = isMagReleaseHeld;

            // The cover closes only on the frame the magazine disappears. Close may still refuse
            // if the bolt is not Forward.
            if (AutoCloseOnMagEject && m_hadMagazineLastFrame && !hasMag && m_isOpen)
            {
                Close(true);
            }
            m_hadMagazineLastFrame = hasMag;
        }

        // Runs every frame so the well's active state keeps following m_isOpen even if something
        // else toggles it.
        SyncReloadTriggerWell();

        bool needsUpdate = false;
        if (Mathf.Abs(m_door1TarRot - m_door1CurRot) > 0.01f)
        {
            // For example, at 1900 degrees per second and a 0.011 s frame, a door turns about 21
            // degrees, so a 90-degree swing takes about 5 frames. The 0.01 threshold stops updates
            // once it arrives.
            m_door1CurRot = Mathf.MoveTowards(m_door1CurRot, m_door1TarRot, Time.deltaTime * m_curRotSpeed);
            needsUpdate = true;
        }

        // When HasSecondDoor is false, the second door's angles are tracked but never animated or
        // applied.
        if (HasSecondDoor && Mathf.Abs(m_door2TarRot - m_door2CurRot) > 0.01f)
        {
            m_door2CurRot = Mathf.MoveTowards(m_door2CurRot, m_door2TarRot, Time.deltaTime * m_curRotSpeed);
            needsUpdate = true;
        }

        if (needsUpdate)
        {
            ApplyRotations();
        }
    }

    private void SyncReloadTriggerWell()
    {
        if (ReloadTriggerWell != null && ReloadTriggerWell.gameObject.activeSelf != m_isOpen)
        {
            ReloadTriggerWell.gameObject.SetActive(m_isOpen);
        }
    }

    private void ApplyRotations()
    {
        if (Door1Geo != null)
        {
            SetAxisRotation(Door1Geo, Door1Axis, m_door1CurRot);
        }

        if (HasSecondDoor && Door2Geo != null)
        {
            SetAxisRotation(Door2Geo, Door2Axis, m_door2CurRot);
        }
    }

    /// <summary>
    /// Writes one local Euler axis and zeroes the other two, so any other rotation on the door
    /// transform is overwritten.
    /// </summary>
    private void SetAxisRotation(Transform target, FVRPhysicalObject.Axis axis, float angle)
    {
        if (axis == FVRPhysicalObject.Axis.X)
        {
            target.localEulerAngles = new Vector3(angle, 0f, 0f);
        }
        else if (axis == FVRPhysicalObject.Axis.Y)
        {
            target.localEulerAngles = new Vector3(0f, angle, 0f);
        }
        else
        {
            target.localEulerAngles = new Vector3(0f, 0f, angle);
        }
    }

    /// <summary>
    /// Does nothing when already open, so repeated calls from FVRUpdate do not replay the sound or
    /// reset the speed.
    /// </summary>
    private void Open(bool playAudio)
    {
        if (!m_isOpen)
        {
            m_isOpen = true;
            m_door1TarRot = Door1OpenRot;
            m_door2TarRot = Door2OpenRot;
            m_curRotSpeed = OpenRotSpeed;
            SyncReloadTriggerWell();

            if (playAudio && AudEvent_CoverOpen != null && Weapon != null)
            {
                Weapon.PlayAudioAsHandling(AudEvent_CoverOpen, transform.position);
            }
            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenDustCover] Dust cover opened.");
            }
        }
    }

    private void Close(bool playAudio)
    {
        // Both refusal checks run before the open-state check, so a refused Close leaves the state
        // unchanged.
        if (ShouldBlockCloseForMagazine())
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenDustCover] Cannot close dust cover while a magazine is inserted.");
            }
            return;
        }

        if (PopOpenOnBoltMove && Weapon != null && Weapon.Bolt != null && Weapon.Bolt.CurPos != SemiCloseFullOpenBolt.BoltPos.Forward)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenDustCover] Cannot close dust cover while bolt is not Forward.");
            }
            return;
        }

        if (m_isOpen)
        {
            m_isOpen = false;
            m_door1TarRot = Door1ClosedRot;
            m_door2TarRot = Door2ClosedRot;
            m_curRotSpeed = CloseRotSpeed;
            SyncReloadTriggerWell();

            if (playAudio && AudEvent_CoverClose != null && Weapon != null)
            {
                Weapon.PlayAudioAsHandling(AudEvent_CoverClose, transform.position);
            }
            if (EnableDebugLogging)
            {
                Debug.Log("[SemiCloseFullOpenDustCover] Dust cover closed.");
            }
        }
    }
}
