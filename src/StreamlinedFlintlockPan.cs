/*
 * Models a flintlock flashpan: it tracks a fractional powder grain count, the frizzen's open or
 * closed state and whether the priming is burning. Grains enter through trigger contacts while the
 * frizzen is open and the gun is upright, and they can spill out one at a time when it is tilted.
 * A hammer spark on a closed frizzen, heat or projectile damage on an open pan, or a direct Ignite
 * call starts the burn. Update then consumes powder each frame and calls Ignite on every linked
 * barrel once it is gone. SetWeapon should run before use so audio, animation and the hammer-state
 * check go through the weapon.
 */
using UnityEngine;
using System.Collections.Generic;
using FistVR;

public class StreamlinedFlintlockPan : MonoBehaviour, IFVRDamageable
{
    public enum FState
    {
        Down,
        Up
    }

    [Tooltip("Transform of the rotating frizzen mesh.")]
    public Transform Frizen;

    [Header("Visuals & VFX (All Optional)")]
    [Tooltip("Simple GameObject enabled when the pan is primed (optional).")]
    public GameObject PrimedVisual;
    
    [Tooltip("Optional prefab spawned when pan powder spills out.")]
    public GameObject GrainPrefab;
    
    [Tooltip("Optional transform where spilled pan grains spawn.")]
    public Transform GrainSpawnPoint;
    
    [Tooltip("Optional particle system emitted while the flashpan burns.")]
    public ParticleSystem Flash_Fire;
    
    [Tooltip("Optional smoke particle system emitted while the flashpan burns.")]
    public ParticleSystem Flash_Smoke;
    
    [Tooltip("Optional fire burst emitted from the pan when the main barrel fires.")]
    public ParticleSystem Shot_Fire;
    
    [Tooltip("Optional smoke burst emitted from the pan when the main barrel fires.")]
    public ParticleSystem Shot_Smoke;

    [Header("Audio")]
    [Tooltip("Sound played when the frizzen flips open.")]
    public AudioEvent AudEvent_FrizenUp;
    
    [Tooltip("Sound played when the frizzen closes.")]
    public AudioEvent AudEvent_FrizenDown;
    
    [Tooltip("Sound played when the flashpan ignites.")]
    public AudioEvent AudEvent_FlashpanIgnite;
    
    [Tooltip("Sound played when powder lands in the flashpan.")]
    public AudioEvent AudEvent_PowderLandOnFlashpan;

    [Tooltip("Sound played if closing the frizzen is blocked because the hammer is uncocked.")]
    public AudioEvent AudEvent_FrizenBlocked;

    /// <summary>
    /// Null until SetWeapon; several methods fall back to standalone behaviour while it is unset.
    /// </summary>
    private StreamlinedFlintlockWeapon m_weapon;
    /// <summary>
    /// Kept as a float because burning removes fractional amounts each frame, while adding and
    /// spilling move whole grains.
    /// </summary>
    private float m_numGrainsPowderOn;
    /// <summary>
    /// True from ignition until the powder has burned to zero; it blocks re-ignition in the
    /// meantime.
    /// </summary>
    private bool m_isIgnited;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Frizzen")]
    [Tooltip("If false, the frizzen is omitted and the hammer sparks directly into the pan.")]
    public bool UseFrizzen = true;

    [Tooltip("Local rotation axis used to animate the frizzen.")]
    public FVRPhysicalObject.Axis FrizenAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("Local angle (degrees) when the frizzen is closed over the pan.")]
    public float FrizenClosedAngle = 0f;

    [Tooltip("Local angle (degrees) when the frizzen is flipped open.")]
    public float FrizenOpenAngle = 45f;

    [Tooltip("Starting state of the frizzen.")]
    public FState FrizenState = FState.Up;

    [Tooltip("If true, allows closing the frizzen even while the hammer is uncocked.")]
    public bool AllowClosingUncocked = true;

    [Header("Priming")]
    [Tooltip("If false, the pan does not require powder to ignite linked barrels.")]
    public bool RequirePanPriming = true;

    [Tooltip("Minimum number of powder grains required in the pan to consider it primed.")]
    public int GrainsRequiredToPrime = 1;

    [Tooltip("Maximum number of powder grains the pan can hold.")]
    public int MaxPanGrains = 5;

    [Tooltip("Maximum angle (degrees) from straight up that allows pouring powder into the pan.")]
    public float MaxPrimeTiltAngle = 95.0f;

    [Tooltip("If true, tilting the weapon past SpillTiltAngle with the frizzen open spills priming powder.")]
    public bool AllowPanSpill = false;

    [Tooltip("Angle (degrees) from straight up at which pan powder starts spilling if AllowPanSpill is true.")]
    public float SpillTiltAngle = 120.0f;

    [Tooltip("Delay (seconds) between spilling individual grains when tilted.")]
    public float SpillInterval = 0.08f;

    [Tooltip("Speed at which priming powder burns off after ignition.")]
    public float BurnRatePerSecond = 25.0f;

    [Tooltip("Optional progressive grain pile renderers indexed by grain count.")]
    public List<Renderer> GrainPileGeo = new List<Renderer>();

    [Header("Barrels")]
    [Tooltip("Barrels ignited by this flashpan.")]
    public List<StreamlinedFlintlockBarrel> Barrels = new List<StreamlinedFlintlockBarrel>();

    /// <summary>
    /// Starts at 1 so the first spill can happen immediately; afterwards it is reset to 0 on each
    /// spilled grain and counts up toward SpillInterval.
    /// </summary>
    private float m_timeSinceLastSpill = 1f;
    /// <summary>
    /// Grain objects already counted; Destroy is deferred until the end of the frame, so a grain
    /// with several colliders could otherwise enter the trigger more than once.
    /// </summary>
    private List<GameObject> m_consumedObjects = new List<GameObject>();

    public void Awake()
    {
        // No weapon is linked yet, so this sets the frizzen's local angle directly from the
        // starting FrizenState.
        ApplyFrizenRotation();
        UpdatePrimedVisuals();
    }

    public StreamlinedFlintlockWeapon GetWeapon()
    {
        return m_weapon;
    }

    /// <summary>
    /// Links the weapon and pushes it, along with this pan, into every non-null barrel so barrels
    /// can call back into both.
    /// </summary>
    public void SetWeapon(StreamlinedFlintlockWeapon w)
    {
        m_weapon = w;
        for (int i = 0; i < Barrels.Count; i++)
        {
            if (Barrels[i] != null)
            {
                Barrels[i].SetWeapon(w);
                Barrels[i].SetPan(this);
            }
        }
    }

    public void FlashBlast(int fireCount, int smokeCount)
    {
        if (Shot_Fire != null) Shot_Fire.Emit(fireCount);
        if (Shot_Smoke != null) Shot_Smoke.Emit(smokeCount);
    }

    public void Update()
    {
        // Destroyed objects compare equal to null in Unity, so this drops grains once their
        // deferred Destroy has happened.
        for (int i = m_consumedObjects.Count - 1; i >= 0; i--)
        {
            if (m_consumedObjects[i] == null)
            {
                m_consumedObjects.RemoveAt(i);
            }
        }

        if (m_isIgnited)
        {
            // Example: 5 grains at 25 per second burn out in about 0.2 s, after which the barrels
            // are fired exactly once because m_isIgnited is cleared first.
            m_numGrainsPowderOn -= Time.deltaTime * BurnRatePerSecond;
            m_numGrainsPowderOn = Mathf.Clamp(m_numGrainsPowderOn, 0f, m_numGrainsPowderOn);
            UpdatePrimedVisuals();

            if (Flash_Fire != null) Flash_Fire.Emit(1);
            if (Flash_Smoke != null) Flash_Smoke.Emit(2);

            if (m_numGrainsPowderOn <= 0f)
            {
                m_isIgnited = false;
                UpdatePrimedVisuals();
                FireBarrels();
            }
        }

        if (m_timeSinceLastSpill < 1f)
        {
            m_timeSinceLastSpill += Time.deltaTime;
        }

        if (AllowPanSpill)
        {
            // Spilling is only possible when the pan is exposed: no frizzen, or a frizzen flipped
            // up.
            if (!UseFrizzen || FrizenState == FState.Up)
            {
                if (m_numGrainsPowderOn > 0f && m_weapon != null)
                {
                    // Tilt is measured on the weapon's up axis, not the pan's; over SpillTiltAngle
                    // (120° by default) means roughly upside down.
                    float angle = Vector3.Angle(m_weapon.transform.up, Vector3.up);
                    if (angle > SpillTiltAngle && m_timeSinceLastSpill >= SpillInterval)
                    {
                        // Removes one whole grain per SpillInterval, so 3 grains at 0.08 s take
                        // about 0.24 s of inverted holding to empty.
                        m_numGrainsPowderOn = Mathf.Clamp(m_numGrainsPowderOn - 1f, 0f, MaxPanGrains);
                        UpdatePrimedVisuals();
                        m_timeSinceLastSpill = 0f;

                        if (GrainPrefab != null)
                        {
                            Vector3 pos = GrainSpawnPoint != null ? GrainSpawnPoint.position : transform.position;
                            GameObject.Instantiate(GrainPrefab, pos, UnityEngine.Random.rotation);
                        }

                        if (EnableDebugLogging)
                        {
                            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Spilled 1 grain. Remaining: " + m_numGrainsPowderOn);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called both when a primed pan burns out and immediately on a spark when priming is not
    /// required.
    /// </summary>
    public void FireBarrels()
    {
        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Igniting " + Barrels.Count + " linked barrel(s).");
        }

        for (int i = 0; i < Barrels.Count; i++)
        {
            if (Barrels[i] != null)
            {
                Barrels[i].Ignite();
            }
        }
    }

    /// <summary>
    /// The hammer only reaches the pan through a closed frizzen (or directly when there is none).
    /// Without priming, a spark fires the barrels at once with a larger flash; with priming, it
    /// starts the timed burn only if enough grains are present.
    /// </summary>
    public void HammerHit(bool hasSpark)
    {
        bool canStrikePan = !UseFrizzen || FrizenState == FState.Down;

        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] HammerHit. hasSpark=" + hasSpark + ", canStrikePan=" + canStrikePan + ", primed=" + IsPanPrimed());
        }

        if (canStrikePan)
        {
            if (hasSpark)
            {
                if (!RequirePanPriming)
                {
                    if (Flash_Fire != null) Flash_Fire.Emit(3);
                    if (Flash_Smoke != null) Flash_Smoke.Emit(4);
                    PlayPanAudio(AudEvent_FlashpanIgnite, GetFrizzenAudioPos());
                    FireBarrels();
                }
                else if (IsPanPrimed())
                {
                    Ignite();
                }
            }
        }

        // The strike always knocks the frizzen open afterward, spark or not, so the pan is exposed
        // again after every hammer fall.
        if (UseFrizzen)
        {
            SetFrizenUp();
        }
    }

    public void Ignite()
    {
        // Prevents a second spark or a damage hit from restarting the sound or the burn while
        // powder is already burning.
        if (m_isIgnited) return;

        if (!RequirePanPriming)
        {
            PlayPanAudio(AudEvent_FlashpanIgnite, GetFrizzenAudioPos());
            FireBarrels();
            return;
        }

        // An unprimed pan ignores the ignition silently; the burn itself and the barrel firing
        // happen in Update.
        if (IsPanPrimed())
        {
            m_isIgnited = true;
            PlayPanAudio(AudEvent_FlashpanIgnite, GetFrizzenAudioPos());
            if (EnableDebugLogging)
            {
                UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Pan ignited!");
            }
        }
    }

    public void ToggleFrizenState()
    {
        if (!UseFrizzen) return;

        if (FrizenState == FState.Down)
        {
            SetFrizenUp();
        }
        else
        {
            SetFrizenDown();
        }
    }

    public void SetFrizenUp()
    {
        // Both setters return early on an unchanged state, so sounds and animation only trigger on
        // a real change.
        if (!UseFrizzen || FrizenState == FState.Up) return;

        FrizenState = FState.Up;
        ApplyFrizenRotation();
        PlayPanAudio(AudEvent_FrizenUp, GetFrizzenAudioPos());

        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Frizzen opened.");
        }
    }

    public void SetFrizenDown()
    {
        if (!UseFrizzen || FrizenState == FState.Down) return;

        // Blocking only applies when a weapon is linked, since the hammer state comes from it.
        if (!AllowClosingUncocked && m_weapon != null && m_weapon.HammerState == StreamlinedFlintlockWeapon.HState.Uncocked)
        {
            PlayPanAudio(AudEvent_FrizenBlocked, GetFrizzenAudioPos());
            if (EnableDebugLogging)
            {
                UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Blocked closing frizzen while hammer is uncocked.");
            }
            return;
        }

        FrizenState = FState.Down;
        ApplyFrizenRotation();
        PlayPanAudio(AudEvent_FrizenDown, GetFrizzenAudioPos());

        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Frizzen closed.");
        }
    }

    public bool IsPanPrimed()
    {
        if (!RequirePanPriming) return true;
        // Mathf.Max forces at least one grain, so a GrainsRequiredToPrime of 0 still needs powder;
        // fractional leftovers from burning can fall below the threshold.
        return m_numGrainsPowderOn >= Mathf.Max(1, GrainsRequiredToPrime);
    }

    public bool IsPanFull()
    {
        return m_numGrainsPowderOn >= Mathf.Max(1, MaxPanGrains);
    }

    public float GetPanContents()
    {
        return m_numGrainsPowderOn;
    }

    public void ClearPan()
    {
        m_numGrainsPowderOn = 0f;
        m_isIgnited = false;
        UpdatePrimedVisuals();
    }

    public void AddGrain()
    {
        // Caps at MaxPanGrains (minimum 1): with a cap of 5, adding to 4.6 gives 5, not 5.6.
        m_numGrainsPowderOn = Mathf.Clamp(m_numGrainsPowderOn + 1f, 0f, Mathf.Max(1, MaxPanGrains));
        UpdatePrimedVisuals();
        PlayPanAudio(AudEvent_PowderLandOnFlashpan, GetFrizzenAudioPos());

        if (EnableDebugLogging)
        {
            UnityEngine.Debug.Log("[StreamlinedFlintlockPan] Grain added. Pan grains: " + m_numGrainsPowderOn);
        }
    }

    /// <summary>
    /// Grains are accepted only while priming matters, the pan is open and not full, and the pan is
    /// tilted no more than MaxPrimeTiltAngle from upright; this check uses the pan's own up axis.
    /// </summary>
    public void OnTriggerEnter(Collider other)
    {
        if (!RequirePanPriming) return;
        if (UseFrizzen && FrizenState == FState.Down) return;
        if (IsPanFull()) return;
        if (other.attachedRigidbody == null) return;

        float angle = Vector3.Angle(transform.up, Vector3.up);
        if (angle > MaxPrimeTiltAngle) return;

        GameObject obj = other.attachedRigidbody.gameObject;
        // The object with the rigidbody is what gets tracked and destroyed, so child colliders of
        // one grain count once.
        if (m_consumedObjects.Contains(obj)) return;

        if (obj.CompareTag("flintlock_powdergrain"))
        {
            m_consumedObjects.Add(obj);
            FVRInteractiveObject io = obj.GetComponent<FVRInteractiveObject>();
            // A grain held in a hand is released before destruction so the hand does not keep a
            // reference to a destroyed object.
            if (io != null && io.IsHeld)
            {
                io.ForceBreakInteraction();
            }

            AddGrain();
            GameObject.Destroy(obj);
        }
    }

    public void Damage(Damage d)
    {
        // Damage can only reach the powder when the pan is exposed; either heat or any projectile
        // hit is enough, and Ignite still applies the priming rules.
        if (!UseFrizzen || FrizenState == FState.Up)
        {
            if (d.Dam_Thermal > 0f || d.Class == FistVR.Damage.DamageClass.Projectile)
            {
                Ignite();
            }
        }
    }

    private void ApplyFrizenRotation()
    {
        if (Frizen == null) return;

        // The angle is absolute on the chosen axis, so FrizenClosedAngle and FrizenOpenAngle
        // define the two end poses.
        float angle = (FrizenState == FState.Up) ? FrizenOpenAngle : FrizenClosedAngle;

        if (m_weapon != null)
        {
            m_weapon.SetAnimatedComponent(Frizen, angle, FVRPhysicalObject.InterpStyle.Rotation, FrizenAxis);
        }
        else
        {
            // The fallback writes only the chosen axis and zeroes the other two, discarding any
            // authored rotation on those axes.
            Vector3 euler = Vector3.zero;
            if (FrizenAxis == FVRPhysicalObject.Axis.X) euler.x = angle;
            else if (FrizenAxis == FVRPhysicalObject.Axis.Y) euler.y = angle;
            else euler.z = angle;

            Frizen.localEulerAngles = euler;
        }
    }

    private void UpdatePrimedVisuals()
    {
        if (PrimedVisual != null)
        {
            PrimedVisual.SetActive(m_numGrainsPowderOn > 0f);
        }

        if (GrainPileGeo != null && GrainPileGeo.Count > 0)
        {
            // Exactly one renderer is shown, chosen by the grain count rounded up and clamped to
            // the list. Example: 2.3 grains with 6 entries enables index 3, while an empty pan
            // hides them all.
            int activeIndex = (m_numGrainsPowderOn > 0f) 
                ? Mathf.Clamp(Mathf.CeilToInt(m_numGrainsPowderOn), 0, GrainPileGeo.Count - 1) 
                : -1;

            for (int i = 0; i < GrainPileGeo.Count; i++)
            {
                if (GrainPileGeo[i] != null)
                {
                    GrainPileGeo[i].enabled = (i == activeIndex);
                }
            }
        }
    }

    private Vector3 GetFrizzenAudioPos()
    {
        if (Frizen != null) return Frizen.position;
        return transform.position;
    }

    /// <summary>
    /// Routes sound through the weapon when linked, otherwise plays it as a generic world sound at
    /// the given position.
    /// </summary>
    private void PlayPanAudio(AudioEvent ev, Vector3 pos)
    {
        if (ev == null) return;
        if (m_weapon != null)
        {
            m_weapon.PlayAudioAsHandling(ev, pos);
        }
        else
        {
            SM.PlayGenericSound(ev, pos);
        }
    }
}
