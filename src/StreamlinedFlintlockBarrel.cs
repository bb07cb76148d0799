/*
 * Models a muzzle-loaded barrel as counters and flags: powder grains, projectile loads, wadding
 * and tamp state. OnTriggerEnter fills these when tagged or component-bearing objects enter the
 * muzzle, and Update drains them when loose powder spills out. The owning weapon connects itself
 * through SetWeapon and SetPan. Ignite arms a short random delay, Update counts it down and calls
 * Fire, and Fire either ends in a squib or derives velocity, spread and recoil from the charge,
 * spawns effects and projectiles, and then calls ClearBarrel to reset every counter. Each inserted
 * object is destroyed and also recorded in a list, so it is counted once while Unity's deferred
 * Destroy is still pending.
 */
using System;
using UnityEngine;
using FistVR;

/// <summary>
/// Muzzleloading barrel.
/// Accepts whole / torn paper cartridges, FVRFireArmRound prefabs, loose powder/shot/wadding/ramrod.
/// Includes tamping, pan-spill, overfire, squib & overpressure mechanics.
/// </summary>
public class StreamlinedFlintlockBarrel : MonoBehaviour
{
    /// <summary>
    /// Fire applies its untamped penalties (half velocity, double spread, optional squib) only
    /// under TouchToTamp, and IsTamped reports true under None whatever the flag holds.
    /// </summary>
    public enum TampingMode
    {
        None,          // no tamping required; loads seat automatically
        TouchToTamp    // touch muzzle with held ramrod to tamp
    }

    [Header("Barrel Config")]
    [Tooltip("Muzzle transform where projectiles and smoke spawn. Falls back to Weapon.MuzzlePos if left empty.")]
    public Transform Muzzle;
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;
    /// <summary>
    /// Compared with the angle between the muzzle's forward axis and world up: 0 is straight up and
    /// 90 is horizontal, so the default 110 still allows loading with the muzzle 20 degrees below
    /// horizontal.
    /// </summary>
    [Tooltip("Maximum angle (degrees) from straight up that allows loading through the muzzle.")]
    public float MaxLoadAngleFromUp = 110.0f;
    /// <summary>
    /// Also the denominator for the powder ratio in Fire that scales recoil and overfire effects;
    /// single grains are refused at this cap, and paper or round charges are clamped to it.
    /// </summary>
    [Tooltip("Maximum powder grains the barrel can hold.")]
    public int MaxPowder = 60;
    /// <summary>
    /// Checked in both Ignite and Fire; below it, Ignite does nothing and Fire only clears the
    /// ignited flag, so the load stays in the barrel.
    /// </summary>
    [Tooltip("Minimum powder grains required to fire the barrel.")]
    public int MinPowderToFire = 1;
    /// <summary>
    /// Also the charge given by an object tagged flintlock_paper that has no
    /// FlintlockPaperCartridge component.
    /// </summary>
    [Tooltip("Powder grains added automatically when a standard FVRFireArmRound supplies powder.")]
    public int DefaultPowderAmount = 10;
    [Tooltip("If true, multiple balls/projectiles can be stacked in the barrel up to MaxProjectiles.")]
    public bool AllowMultipleProjectiles = true;
    [Tooltip("Maximum number of projectile loads allowed in the barrel.")]
    public int MaxProjectiles = 4;
    [Tooltip("If true, wadding must be loaded or firing will squib.")]
    public bool RequireWadding = false;
    [Tooltip("If true, whole paper cartridges can be loaded without tearing them open near your mouth.")]
    public bool AllowUntornPaperCartridge = false;
    [Tooltip("If true, standard H3VR FVRFireArmRound prefabs can be dropped into the muzzle.")]
    public bool AcceptStandardFVRFireArmRounds = true;
    /// <summary>
    /// The code tops up whenever the barrel holds fewer than MinPowderToFire grains, not only when
    /// it holds zero.
    /// </summary>
    [Tooltip("If true, inserting a standard FVRFireArmRound adds DefaultPowderAmount when the barrel is empty of powder.")]
    public bool RoundsSupplyPowder = true;

    [Header("Tamping & Spill")]
    [Tooltip("None = loads seat automatically; TouchToTamp = tap muzzle with a held ramrod to tamp.")]
    public TampingMode TampMode = TampingMode.TouchToTamp;
    /// <summary>
    /// m_tampRefire starts at 0.25 and Update only counts it up to this value, so a cooldown above
    /// 0.25 also delays the very first tamp.
    /// </summary>
    [Tooltip("Cooldown (seconds) between ramrod tamp touches.")]
    public float TampCooldown = 0.25f;
    /// <summary>
    /// When false, an untamped loaded shot still fires, but at half velocity and with double
    /// spread.
    /// </summary>
    [Tooltip("If true, firing without tamping in TouchToTamp mode causes a squib instead of a weaker shot.")]
    public bool RequireTampToFire = false;
    /// <summary>
    /// Spilling happens only while the barrel holds powder alone: no projectile and no tamp.
    /// </summary>
    [Tooltip("If true, loose untamped powder spills out when the muzzle points downward.")]
    public bool CanSpillPowderWhenInverted = false;
    /// <summary>
    /// The angle must be strictly exceeded; at the default 115 the muzzle has to point 25 degrees
    /// below horizontal.
    /// </summary>
    [Tooltip("Angle (degrees) from straight up where untamped powder starts spilling.")]
    public float SpillAngleFromUp = 115.0f;
    /// <summary>
    /// One grain is lost per interval, so at 0.08 s a full 60-grain charge drains in about 4.8 s.
    /// </summary>
    [Tooltip("Time (seconds) between spilling each powder grain.")]
    public float SpillInterval = 0.08f;
    [Tooltip("Optional prefab spawned when barrel powder spills out.")]
    public GameObject SpillPowderPrefab;

    [Header("Ballistics")]
    [Tooltip("Base MOA/spread applied to fired projectiles.")]
    public float BaseSpread = 0.6f;
    /// <summary>
    /// With three loads the default adds 0.2 × 2 = 0.4.
    /// </summary>
    [Tooltip("Additional spread added per extra stacked projectile.")]
    public float ExtraSpreadPerProjectile = 0.2f;
    [Tooltip("Global velocity multiplier applied on top of powder scaling.")]
    public float VelocityMult = 1.0f;
    /// <summary>
    /// Powder is divided by this value (at least 1) and clamped to 1 before lerping up from
    /// MinVelocityMult. For example, 5 grains with the default 10 gives lerp(0.4, 1, 0.5) = 0.7.
    /// </summary>
    [Tooltip("Powder amount required to reach 100% muzzle velocity.")]
    public int MinPowderForFullVelocity = 10;
    [Tooltip("Minimum velocity multiplier when firing with very low powder.")]
    public float MinVelocityMult = 0.4f;
    [Tooltip("BallisticProjectile prefab spawned when firing loose shot or paper cartridges.")]
    public GameObject DefaultProjectilePrefab;
    /// <summary>
    /// The two endpoints may be given in either order, because Ignite sorts them.
    /// </summary>
    [Tooltip("Random lock-time delay (seconds) between ignition and firing.")]
    public Vector2 IgniteDelayRange = new Vector2(0.01f, 0.03f);
    /// <summary>
    /// Passed to the weapon's PlayAudioGunShot; Fire swaps it for other classes on overloaded and
    /// projectile-free shots.
    /// </summary>
    [Tooltip("Gunshot tail sound class when unsuppressed.")]
    public FVRTailSoundClass ShotTailClass = (FVRTailSoundClass)4;
    /// <summary>
    /// Always passed as the suppressed class, including on overloaded and blank shots.
    /// </summary>
    [Tooltip("Gunshot tail sound class when suppressed.")]
    public FVRTailSoundClass SuppressedTailClass = (FVRTailSoundClass)7;

    [Header("Visuals & VFX (All Optional)")]
    [Tooltip("Optional GameObject enabled when powder is loaded in the barrel.")]
    public GameObject LoadedPowderVisual;
    [Tooltip("Optional GameObject enabled when a projectile is loaded in the barrel.")]
    public GameObject LoadedProjectileVisual;
    /// <summary>
    /// Shown only while the tamp flag is set and something is loaded.
    /// </summary>
    [Tooltip("Optional GameObject enabled when the load is tamped.")]
    public GameObject TampedVisual;
    [Tooltip("Optional native H3VR muzzle smoke/flash effect configurations.")]
    public MuzzleEffect[] MuzzleEffects;
    [Tooltip("Default muzzle effect scale if MuzzleEffects do not override it.")]
    public MuzzleEffectSize DefaultMuzzleEffectSize = (MuzzleEffectSize)1;
    [Tooltip("Optional overfire spark/ember particle system at the muzzle.")]
    public ParticleSystem MuzzleOverFireSystem;
    [Tooltip("Min/max scale range for MuzzleOverFireSystem based on powder charge.")]
    public Vector2 MuzzleOverFireScaleRange = new Vector2(0.3f, 2.0f);
    /// <summary>
    /// Lerped by the powder fill ratio. The rounded count also sets the number of fire-jet
    /// projectiles, and twice that count is the pan blast. With 30 of 60 grains: lerp(3, 20, 0.5) =
    /// 11.5, rounded to 12.
    /// </summary>
    [Tooltip("Min/max particle count range for MuzzleOverFireSystem based on powder charge.")]
    public Vector2 MuzzleOverFireEmitRange = new Vector2(3.0f, 20.0f);
    /// <summary>
    /// Chosen only when no projectile is loaded.
    /// </summary>
    [Tooltip("Optional cosmetic fire-jet projectile spawned on blank/powder-only shots.")]
    public GameObject IgniteProjectile_Visible;
    /// <summary>
    /// Chosen whenever at least one load is in the barrel.
    /// </summary>
    [Tooltip("Optional invisible fire-jet projectile spawned on loaded shots.")]
    public GameObject IgniteProjectile_NotVisible;

    [Header("Overpressure & Squibs (Optional)")]
    [Tooltip("If true, insufficient powder for the loaded projectile count causes a squib.")]
    public bool EnableSquibCheck = false;
    [Tooltip("Powder grains required per projectile to avoid a squib when EnableSquibCheck is true.")]
    public int PowderPerProjectileForNoSquib = 3;
    [Tooltip("If true, overloading powder/projectiles destroys the weapon via Weapon.Blowup().")]
    public bool EnableOverpressureBlowup = false;
    /// <summary>
    /// The comparison is strict. Since powder never exceeds MaxPowder, this threshold can only be
    /// reached if MaxPowder is at least this value plus one.
    /// </summary>
    [Tooltip("Powder threshold that triggers blowup when EnableOverpressureBlowup is true.")]
    public int OverpressurePowderThreshold = 100;
    /// <summary>
    /// The 15-grain floor is fixed in Fire; at the default 3, a fourth load with 16 or more grains
    /// overloads.
    /// </summary>
    [Tooltip("Projectile threshold (with >15 powder) that triggers blowup when EnableOverpressureBlowup is true.")]
    public int OverpressureProjectileThreshold = 3;
    /// <summary>
    /// In Fire, recoilMult peaks at 2.5 (a full MaxPowder charge with a projectile), so the default
    /// 3.0 is never exceeded.
    /// </summary>
    [Tooltip("Recoil multiplier above which the weapon is knocked out of the player's hand (set <= 0 to disable).")]
    public float HeavyRecoilDropThreshold = 3.0f;

    [Header("Audio")]
    [Tooltip("Sound played when powder enters the muzzle.")]
    public AudioEvent AudEvent_InsertPowder;
    [Tooltip("Sound played when loose shot enters the muzzle.")]
    public AudioEvent AudEvent_InsertShot;
    [Tooltip("Sound played when a paper cartridge enters the muzzle.")]
    public AudioEvent AudEvent_InsertPaper;
    [Tooltip("Sound played when wadding enters the muzzle.")]
    public AudioEvent AudEvent_InsertWadding;
    [Tooltip("Sound played when tamping with a ramrod.")]
    public AudioEvent AudEvent_Tamp;
    [Tooltip("Sound played on a squib/misfire.")]
    public AudioEvent AudEvent_Squib;

    // internal refs
    private StreamlinedFlintlockWeapon m_weapon;
    /// <summary>
    /// Optional; it receives FlashBlast on every fired shot, and its position is where the squib
    /// sound plays.
    /// </summary>
    private StreamlinedFlintlockPan m_pan;
    /// <summary>
    /// Powder grains, held between 0 and MaxPowder by the insert paths. Spilling lowers it, and
    /// TriggerSquib and ClearBarrel zero it.
    /// </summary>
    private int m_powderAmount = 0;
    /// <summary>
    /// Counts loads, not spawned projectiles; Fire multiplies it by m_subProjectilesPerLoad.
    /// </summary>
    private int m_loadedProjectiles = 0;
    private bool m_hasWadding = false;
    /// <summary>
    /// This is the raw flag; IsTamped gives the mode-aware answer. Each projectile insert sets it
    /// false under TouchToTamp, and so does powder poured onto a loaded projectile.
    /// </summary>
    private bool m_isTamped = false;
    /// <summary>
    /// A negative value means no override. The last standard round inserted sets it, and
    /// ClearBarrel resets it to -1.
    /// </summary>
    private float m_overrideSpread = -1.0f;
    /// <summary>
    /// Comes from the most recent standard round and applies to every load. A 9-pellet round plus
    /// one loose ball therefore fires 18 projectiles.
    /// </summary>
    private int m_subProjectilesPerLoad = 1;
    private GameObject m_overrideProjectilePrefab = null;
    /// <summary>
    /// Set by Ignite; while it is set, Update counts m_igniteTick down and calls Fire at zero. Fire
    /// and TriggerSquib clear it.
    /// </summary>
    private bool m_isIgnited = false;
    private float m_igniteTick = 0.0f;
    /// <summary>
    /// Grows only while the spill conditions hold and is not reset when they stop, so a partial
    /// interval carries over.
    /// </summary>
    private float m_spillTimer = 0.0f;
    /// <summary>
    /// Starts at its 0.2 ceiling so the first insert plays its sound; powder grains then need 0.15
    /// s since the last grain sound.
    /// </summary>
    private float m_insertSoundRefire = 0.2f;
    private float m_tampRefire = 0.25f;
    /// <summary>
    /// Particle systems built by RegenerateMuzzleEffects and emitted by FireMuzzleSmoke.
    /// </summary>
    private System.Collections.Generic.List<MuzzlePSystem> m_muzzleSystems = new System.Collections.Generic.List<MuzzlePSystem>();
    /// <summary>
    /// Objects already consumed. Entries compare equal to null once Unity destroys them, and Update
    /// prunes them then.
    /// </summary>
    private System.Collections.Generic.List<GameObject> m_consumedObjects = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// RegenerateMuzzleEffects parents the systems to whatever GetMuzzleTransform returns at this
    /// point, so with no Muzzle and no weapon they attach to this object's own transform.
    /// </summary>
    public void Start()
    {
        if (Muzzle == null && m_weapon != null)
        {
            Muzzle = m_weapon.MuzzlePos;
        }
        RegenerateMuzzleEffects();
        UpdateBarrelVisuals();
    }

    public StreamlinedFlintlockWeapon GetWeapon()
    {
        return m_weapon;
    }

    /// <summary>
    /// Muzzle is filled only when still empty, so a muzzle assigned in the inspector wins. Muzzle
    /// effects are not rebuilt here.
    /// </summary>
    public void SetWeapon(StreamlinedFlintlockWeapon w)
    {
        m_weapon = w;
        if (Muzzle == null && w != null) Muzzle = w.MuzzlePos;
    }
    public void SetPan(StreamlinedFlintlockPan p) { m_pan = p; }
    public int GetPowderAmount() { return m_powderAmount; }
    public int GetLoadedProjectiles() { return m_loadedProjectiles; }
    /// <summary>
    /// Under None this is true even when the raw flag is false.
    /// </summary>
    public bool IsTamped() { return TampMode == TampingMode.None || m_isTamped; }

    /// <summary>Regenerates static muzzle smoke/flash particle systems based on current config.</summary>
    public void RegenerateMuzzleEffects()
    {
        // Previously spawned systems are destroyed first, so repeated calls do not stack
        // duplicates.
        for (int i = 0; i < m_muzzleSystems.Count; i++)
        {
            if (m_muzzleSystems[i].PSystem != null)
            {
                Destroy(m_muzzleSystems[i].PSystem.gameObject);
            }
        }
        m_muzzleSystems.Clear();

        Transform muzzle = GetMuzzleTransform();
        // When no effects are configured the list stays empty, and FireMuzzleSmoke then emits only
        // the optional low-light flash.
        if (muzzle == null || MuzzleEffects == null || MuzzleEffects.Length == 0) return;

        for (int i = 0; i < MuzzleEffects.Length; i++)
        {
            if (MuzzleEffects[i].Entry == MuzzleEffectEntry.None) continue;
            MuzzleEffectConfig config = FXM.GetMuzzleConfig(MuzzleEffects[i].Entry);
            MuzzleEffectSize size = MuzzleEffects[i].Size;
            // GM.CurrentSceneSettings.IsSceneLowLight is read here, so the prefab variant and
            // particle count stay fixed until this method runs again. The size enum indexes the
            // config's per-size arrays.
            GameObject prefab = GM.CurrentSceneSettings.IsSceneLowLight ? config.Prefabs_Lowlight[(int)size] : config.Prefabs_Highlight[(int)size];
            if (prefab == null) continue;
            GameObject obj = UnityEngine.Object.Instantiate(prefab, muzzle.position, muzzle.rotation);
            // Systems without an override point follow the muzzle, and FireMuzzleSmoke also snaps
            // them to the muzzle position on each shot.
            if (MuzzleEffects[i].OverridePoint == null)
            {
                obj.transform.SetParent(muzzle);
            }
            else
            {
                // With an override point, the system is zeroed onto that point in local space.
                obj.transform.SetParent(MuzzleEffects[i].OverridePoint);
                obj.transform.localPosition = Vector3.zero;
                obj.transform.localEulerAngles = Vector3.zero;
            }
            MuzzlePSystem sys = new MuzzlePSystem();
            sys.PSystem = obj.GetComponent<ParticleSystem>();
            sys.OverridePoint = MuzzleEffects[i].OverridePoint;
            sys.NumParticlesPerShot = GM.CurrentSceneSettings.IsSceneLowLight ? config.NumParticles_Lowlight[(int)size] : config.NumParticles_Highlight[(int)size];
            m_muzzleSystems.Add(sys);
        }
    }

    /// <summary>Emits all regular muzzle smoke/flash systems and optional low-light flash at the muzzle.</summary>
    public void FireMuzzleSmoke()
    {
        Transform muzzle = GetMuzzleTransform();
        if (muzzle == null) return;
        // The extra flash is added only in low-light scenes, with a fixed warm color.
        if (GM.CurrentSceneSettings.IsSceneLowLight)
        {
            FXM.InitiateMuzzleFlash(muzzle.position, muzzle.forward, 1.0f, new Color(1.0f, 0.9f, 0.77f), 1.0f);
        }
        for (int i = 0; i < m_muzzleSystems.Count; i++)
        {
            if (m_muzzleSystems[i].PSystem == null) continue;
            if (m_muzzleSystems[i].OverridePoint == null) m_muzzleSystems[i].PSystem.transform.position = muzzle.position;
            m_muzzleSystems[i].PSystem.Emit(m_muzzleSystems[i].NumParticlesPerShot);
        }
    }

    public void Update()
    {
        // Cleanup destroyed consumed objects
        for (int i = m_consumedObjects.Count - 1; i >= 0; i--)
        {
            if (m_consumedObjects[i] == null)
            {
                m_consumedObjects.RemoveAt(i);
            }
        }

        // Timer increments
        if (m_insertSoundRefire < 0.2f) m_insertSoundRefire += Time.deltaTime;
        // Both refire timers stop at their ceilings instead of growing without limit.
        if (m_tampRefire < TampCooldown) m_tampRefire += Time.deltaTime;

        // Handle ignite delay
        if (m_isIgnited)
        {
            // Spilling is suspended while ignited. Fire clears m_isIgnited on every path, so each
            // Ignite produces a single Fire call.
            m_igniteTick -= Time.deltaTime;
            if (m_igniteTick <= 0)
            {
                Fire();
            }
        }
        else
        {
            // Handle powder spill if inverted
            if (CanSpillPowderWhenInverted && m_powderAmount > 0 && !m_isTamped && m_loadedProjectiles == 0)
            {
                Transform muzzle = GetMuzzleTransform();
                if (muzzle != null && Vector3.Angle(muzzle.forward, Vector3.up) > SpillAngleFromUp)
                {
                    m_spillTimer += Time.deltaTime;
                    if (m_spillTimer >= SpillInterval)
                    {
                        m_spillTimer = 0.0f;
                        // One grain is lost per tick. The optional spill object spawns 0.005 units
                        // from the muzzle in a random direction.
                        m_powderAmount--;
                        if (SpillPowderPrefab != null)
                        {
                            Vector3 spillPos = muzzle.position + UnityEngine.Random.onUnitSphere * 0.005f;
                            UnityEngine.Object.Instantiate(SpillPowderPrefab, spillPos, muzzle.rotation);
                        }
                        UpdateBarrelVisuals();
                    }
                }
            }
        }
    }

    public void OnTriggerEnter(Collider other)
    {
        // Only objects with a rigidbody are handled; the rigidbody's GameObject is the one checked
        // for tags and components and later destroyed. The cases below are tried in order, and
        // only the first match acts.
        if (other.attachedRigidbody == null) return;

        Transform muzzle = GetMuzzleTransform();
        if (muzzle == null) return;

        GameObject go = other.attachedRigidbody.gameObject;

        // 1. Tamping interaction (Ramrod)
        FlintlockRamRod ramRod = go.GetComponent<FlintlockRamRod>();
        // The ramrod is checked before the angle and consumed-object tests, so tamping works at
        // any muzzle angle and the ramrod is never consumed.
        if (ramRod != null || go.CompareTag("flintlock_ramrod"))
        {
            FVRPhysicalObject phys = go.GetComponent<FVRPhysicalObject>();
            // A ramrod without an FVRPhysicalObject passes this check.
            if (phys != null && !phys.IsHeld) return; // Must be held by player

            if (TampMode == TampingMode.TouchToTamp && m_tampRefire >= TampCooldown)
            {
                // Touching an empty barrel does nothing and does not restart the cooldown.
                if (m_powderAmount > 0 || m_loadedProjectiles > 0)
                {
                    m_isTamped = true;
                    m_tampRefire = 0.0f;
                    PlayBarrelAudio(AudEvent_Tamp, muzzle.position);
                    if (phys != null && phys.m_hand != null)
                    {
                        phys.m_hand.Buzz(phys.m_hand.Buzzer.Buzz_BeginInteraction);
                    }
                    UpdateBarrelVisuals();
                    if (EnableDebugLogging) Debug.Log("[StreamlinedFlintlockBarrel] Load tamped with ramrod.");
                }
            }
            return;
        }

        // Ensure muzzle is pointing up enough to accept loading
        if (Vector3.Angle(muzzle.forward, Vector3.up) > MaxLoadAngleFromUp) return;

        // Avoid consuming the same GameObject multiple times
        if (m_consumedObjects.Contains(go)) return;

        // 2. Loose black powder grain
        if (go.CompareTag("flintlock_powdergrain"))
        {
            // At MaxPowder the grain is refused and stays in the world.
            if (m_powderAmount >= MaxPowder) return;
            m_powderAmount++;
            // Powder poured onto a seated projectile undoes the tamp; powder on its own keeps its
            // current tamp state.
            if (TampMode == TampingMode.TouchToTamp && m_loadedProjectiles > 0) m_isTamped = false;

            // Throttles the sound for a stream of grains: a 0.15 s gap is needed, although the
            // timer counts up to 0.2.
            if (m_insertSoundRefire >= 0.15f)
            {
                m_insertSoundRefire = 0.0f;
                PlayBarrelAudio(AudEvent_InsertPowder, muzzle.position);
            }
            ConsumeInsertedObject(go);
            UpdateBarrelVisuals();
            if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Powder added. Total: {m_powderAmount}");
            return;
        }

        // 3. Loose lead shot
        if (go.CompareTag("flintlock_shot"))
        {
            // A full barrel rejects the shot and leaves the object untouched.
            if (!CanAcceptProjectile()) return;
            m_loadedProjectiles++;
            // Each new load resets the tamp, so under TouchToTamp every added projectile needs
            // another ramrod touch.
            m_isTamped = (TampMode == TampingMode.None);
            PlayBarrelAudio(AudEvent_InsertShot, muzzle.position);
            ConsumeInsertedObject(go);
            UpdateBarrelVisuals();
            if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Shot loaded. Projectiles: {m_loadedProjectiles}");
            return;
        }

        // 4. Paper cartridge (torn or whole)
        FlintlockPaperCartridge paper = go.GetComponent<FlintlockPaperCartridge>();
        if (paper != null || go.CompareTag("flintlock_paper"))
        {
            if (!CanAcceptProjectile()) return;
            // Whole cartridges are rejected unless allowed. A tagged object without the component
            // has no state to check and is always accepted.
            if (paper != null && !AllowUntornPaperCartridge && paper.CState == FlintlockPaperCartridge.CartridgeState.Whole) return;

            // Adds the cartridge's remaining powder chunks, and nothing when that is zero or less.
            // For example, 8 grains in the barrel plus 20 chunks with MaxPowder 60 gives 28; any
            // excess over the cap is lost.
            int grainsToSupply = (paper != null) ? paper.numPowderChunksLeft : DefaultPowderAmount;
            if (grainsToSupply > 0)
            {
                m_powderAmount = Mathf.Clamp(m_powderAmount + grainsToSupply, 0, MaxPowder);
            }

            m_loadedProjectiles++;
            m_hasWadding = true; // Paper cartridge supplies both wadding and powder
            m_isTamped = (TampMode == TampingMode.None);
            PlayBarrelAudio(AudEvent_InsertPaper, muzzle.position);
            ConsumeInsertedObject(go);
            UpdateBarrelVisuals();
            if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Paper cartridge loaded. Powder: {m_powderAmount}, Projectiles: {m_loadedProjectiles}");
            return;
        }

        // 5. Wadding
        if (go.CompareTag("flintlock_wadding"))
        {
            // Wadding is only a flag, so more wadding adds nothing and is not limited by capacity.
            m_hasWadding = true;
            PlayBarrelAudio(AudEvent_InsertWadding, muzzle.position);
            ConsumeInsertedObject(go);
            UpdateBarrelVisuals();
            if (EnableDebugLogging) Debug.Log("[StreamlinedFlintlockBarrel] Wadding loaded.");
            return;
        }

        // 6. Standard H3VR FVRFireArmRound
        if (AcceptStandardFVRFireArmRounds)
        {
            FVRFireArmRound round = go.GetComponent<FVRFireArmRound>();
            // Spent rounds, or any round while the barrel is full, fall through; since this is the
            // last case, the object is then ignored.
            if (round != null && !round.IsSpent && CanAcceptProjectile())
            {
                // Tops up only below MinPowderToFire. With defaults, 0 grains becomes 10, while 1
                // grain already counts as enough and gets nothing.
                if (RoundsSupplyPowder && m_powderAmount < MinPowderToFire)
                {
                    m_powderAmount = Mathf.Clamp(m_powderAmount + DefaultPowderAmount, 0, MaxPowder);
                }

                if (round.BallisticProjectilePrefab != null)
                {
                    // A round without a projectile prefab keeps any earlier override; with no
                    // override at all, Fire uses DefaultProjectilePrefab.
                    m_overrideProjectilePrefab = round.BallisticProjectilePrefab;
                }
                // A NumProjectiles below 1 counts as one.
                m_subProjectilesPerLoad = Mathf.Max(1, round.NumProjectiles);
                m_overrideSpread = round.ProjectileSpread;

                m_loadedProjectiles++;
                m_hasWadding = true;
                m_isTamped = (TampMode == TampingMode.None);
                PlayBarrelAudio(AudEvent_InsertShot, muzzle.position);
                ConsumeInsertedObject(go);
                UpdateBarrelVisuals();
                if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] FVRFireArmRound loaded. Powder: {m_powderAmount}, Projectiles: {m_loadedProjectiles}");
                return;
            }
        }
    }

    /// <summary>Ignites the barrel lock and sets fire delay.</summary>

    public void Ignite()
    {
        // Calls made during the delay are ignored, so repeated lock hits cannot reset the
        // countdown. With too little powder the call does nothing and the load stays.
        if (m_isIgnited) return;
        if (m_powderAmount < MinPowderToFire)
        {
            if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Ignite called, but insufficient powder ({m_powderAmount}).");
            return;
        }

        m_isIgnited = true;
        float minDelay = Mathf.Min(IgniteDelayRange.x, IgniteDelayRange.y);
        float maxDelay = Mathf.Max(IgniteDelayRange.x, IgniteDelayRange.y);
        // With the defaults this gives a delay of 0.01 to 0.03 s.
        m_igniteTick = UnityEngine.Random.Range(minDelay, maxDelay);
        if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Barrel ignited! Firing in {m_igniteTick}s.");
    }

    /// <summary>Fires the barrel, spawning projectiles, VFX, and applying ballistic spread/velocity scaling.</summary>
    public void Fire()
    {
        Transform muzzle = GetMuzzleTransform();
        // Reached from Update after the delay or by a direct call; failing this check only disarms
        // and keeps the load.
        if (m_powderAmount < MinPowderToFire || muzzle == null)
        {
            m_isIgnited = false;
            return;
        }

        // Check for malfunctions / squibs
        if (RequireWadding && !m_hasWadding && m_loadedProjectiles > 0)
        {
            // A squib zeroes the powder but keeps the projectiles and wadding in the barrel.
            TriggerSquib(muzzle);
            return;
        }

        // Under TouchToTamp without RequireTampToFire, an untamped loaded shot continues with the
        // penalties applied below.
        if (TampMode == TampingMode.TouchToTamp && !m_isTamped && m_loadedProjectiles > 0)
        {
            if (RequireTampToFire)
            {
                TriggerSquib(muzzle);
                return;
            }
        }

        // Runs after the wadding and tamp checks, so the first squib condition met ends the shot.
        if (EnableSquibCheck && m_loadedProjectiles > 0 && m_powderAmount < (PowderPerProjectileForNoSquib * m_loadedProjectiles))
        {
            TriggerSquib(muzzle);
            return;
        }

        // Check for overpressure blowup
        bool overloaded = false;
        if (EnableOverpressureBlowup)
        {
            // The overloaded flag does not stop the shot; it multiplies the spread, changes the
            // tail sound and calls Blowup at the end.
            if (m_loadedProjectiles > OverpressureProjectileThreshold && m_powderAmount > 15) overloaded = true;
            if (m_loadedProjectiles > 0 && m_powderAmount > OverpressurePowderThreshold) overloaded = true;
        }

        // Normalize powder amount from 0.0 to 1.0
        float powderNormalized = Mathf.Clamp01((float)m_powderAmount / Mathf.Max(1, MaxPowder));

        // Calculate velocity multiplier based on powder amount
        float divMax = Mathf.Max(1, MinPowderForFullVelocity);
        // Example with defaults: 4 grains gives lerp(0.4, 1, 0.4) = 0.64. Two loads divide this by
        // √2 to about 0.45, and an untamped load halves it to about 0.23.
        float velMult = Mathf.Lerp(MinVelocityMult, 1.0f, Mathf.Clamp01(m_powderAmount / divMax));

        // Scale velocity down with multiple projectiles (friction)
        if (m_loadedProjectiles > 1)
        {
            velMult *= (1.0f / Mathf.Sqrt(m_loadedProjectiles));
        }

        // Velocity penalty if untamped
        if (TampMode == TampingMode.TouchToTamp && !m_isTamped)
        {
            velMult *= 0.5f;
        }

        // Blank shots recoil at a fixed 0.1. Loaded shots scale from 0.3 with no powder to 2.5 at
        // MaxPowder, so 30 of 60 grains gives 1.4.
        float recoilMult = (m_loadedProjectiles <= 0) ? 0.1f : Mathf.Lerp(0.3f, 2.5f, powderNormalized);
        float spread = (m_overrideSpread >= 0.0f) ? m_overrideSpread : BaseSpread;

        if (m_loadedProjectiles > 1)
        {
            // Example: BaseSpread 0.6 with three untamped loads gives 0.6 + 0.4 = 1.0, doubled to
            // 2.0 degrees.
            spread += ExtraSpreadPerProjectile * (m_loadedProjectiles - 1);
        }
        if (TampMode == TampingMode.TouchToTamp && !m_isTamped)
        {
            spread *= 2.0f;
        }
        if (overloaded) spread *= 5.0f;

        // Overfire VFX scaling
        float emitCount = Mathf.Lerp(MuzzleOverFireEmitRange.x, MuzzleOverFireEmitRange.y, powderNormalized);
        if (MuzzleOverFireSystem != null)
        {
            float visualScale = Mathf.Lerp(MuzzleOverFireScaleRange.x, MuzzleOverFireScaleRange.y, powderNormalized);
            MuzzleOverFireSystem.transform.localScale = new Vector3(visualScale, visualScale, visualScale);
            MuzzleOverFireSystem.Emit(Mathf.RoundToInt(emitCount));
        }
        if (m_pan != null)
        {
            // The pan blast is twice the rounded emit count, even when no overfire system is
            // assigned.
            int panBlastIntensity = Mathf.RoundToInt(emitCount) * 2;
            m_pan.FlashBlast(panBlastIntensity, panBlastIntensity);
        }

        // Muzzle Smoke
        FireMuzzleSmoke();

        // Parent Weapon Recoil / Haptics
        if (m_weapon != null)
        {
            m_weapon.Fire(recoilMult);
        }

        // Spawn ignition flame jet projectile
        GameObject igniteJetPrefab = (m_loadedProjectiles <= 0) ? IgniteProjectile_Visible : IgniteProjectile_NotVisible;
        // Visible jets appear only on powder-only shots; loaded shots use the invisible variant.
        if (igniteJetPrefab != null)
        {
            // Jets fly at the prefab's own base velocity, not scaled by powder, and take twice the
            // shot spread.
            int jetCount = Mathf.RoundToInt(emitCount);
            for (int i = 0; i < jetCount; i++)
            {
                Vector3 jetPos = muzzle.position - (muzzle.forward * 0.005f);
                GameObject jetObj = UnityEngine.Object.Instantiate(igniteJetPrefab, jetPos, muzzle.rotation);
                jetObj.transform.Rotate(new Vector3(UnityEngine.Random.Range(-spread * 2f, spread * 2f), UnityEngine.Random.Range(-spread * 2f, spread * 2f), 0f));
                BallisticProjectile jetProj = jetObj.GetComponent<BallisticProjectile>();
                if (jetProj != null)
                {
                    jetProj.Fire(jetProj.MuzzleVelocityBase, jetObj.transform.forward, m_weapon, true);
                }
            }
        }

        // Trigger Muzzle tail sound
        if (m_weapon != null)
        {
            // Reads the load state before ClearBarrel runs further down.
            FVRTailSoundClass tailClass = ShotTailClass;
            // Overloaded takes precedence over the blank-shot class.
            if (overloaded) tailClass = (FVRTailSoundClass)8;
            else if (m_loadedProjectiles == 0) tailClass = (FVRTailSoundClass)13; // Blank shot tail

            m_weapon.PlayAudioGunShot(true, tailClass, SuppressedTailClass, GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
        }

        // Spawn all loaded projectiles
        GameObject spawnPrefab = (m_overrideProjectilePrefab != null) ? m_overrideProjectilePrefab : DefaultProjectilePrefab;
        // Loads times pellets per load, all spawned from one prefab. For example, two loads of a
        // 9-pellet round fire 18 projectiles.
        int numProjectilesToFire = m_loadedProjectiles * Mathf.Max(1, m_subProjectilesPerLoad);

        if (numProjectilesToFire > 0 && spawnPrefab != null)
        {
            for (int i = 0; i < numProjectilesToFire; i++)
            {
                Vector3 spawnPos = muzzle.position - (muzzle.forward * 0.005f);
                GameObject projObj = UnityEngine.Object.Instantiate(spawnPrefab, spawnPos, muzzle.rotation);
                // Each projectile gets its own random deflection of up to plus or minus spread
                // degrees on x and y.
                projObj.transform.Rotate(new Vector3(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f));
                BallisticProjectile proj = projObj.GetComponent<BallisticProjectile>();
                if (proj != null)
                {
                    // Speed is the prefab's base velocity times the powder, load-count and tamp
                    // multiplier, times VelocityMult.
                    proj.Fire(proj.MuzzleVelocityBase * velMult * VelocityMult, projObj.transform.forward, m_weapon, true);
                }
            }
        }
        else if (numProjectilesToFire > 0 && spawnPrefab == null)
        {
            // The loads still count as fired, and ClearBarrel empties the barrel afterward.
            Debug.LogError("[StreamlinedFlintlockBarrel] Fired with loaded projectiles, but DefaultProjectilePrefab is unassigned on " + gameObject.name);
        }

        if (EnableDebugLogging) Debug.Log($"[StreamlinedFlintlockBarrel] Fired! Powder={m_powderAmount}, Projectiles={numProjectilesToFire}, VelMult={velMult * VelocityMult}");

        // Clear spent barrel load
        ClearBarrel();

        // Heavy recoil dropping handling
        if (m_weapon != null && HeavyRecoilDropThreshold > 0.0f && recoilMult > HeavyRecoilDropThreshold)
        {
            // Uses recoilMult computed before clearing; the weapon is released from the hand and
            // thrown backward and slightly up with a pitching spin.
            m_weapon.ForceBreakInteraction();
            if (m_weapon.RootRigidbody != null)
            {
                m_weapon.RootRigidbody.velocity = m_weapon.transform.forward * -8f + m_weapon.transform.up * 1f;
                m_weapon.RootRigidbody.angularVelocity = m_weapon.transform.right * -5f;
            }
        }

        // Check for catastrophic gun blowup
        if (overloaded && m_weapon != null)
        {
            // Blowup runs last, after projectiles, sound and clearing.
            m_weapon.Blowup();
        }

        // Disarms after the shot so that a new Ignite is accepted.
        m_isIgnited = false;
    }

    /// <summary>Clears loaded powder, projectiles, wadding state and spawned sub-projectile overrides.</summary>

    public void ClearBarrel()
    {
        // Fire calls this after every completed shot; clearing m_isIgnited is left to the caller.
        m_powderAmount = 0;
        m_loadedProjectiles = 0;
        m_hasWadding = false;
        m_isTamped = false;
        m_overrideProjectilePrefab = null;
        m_overrideSpread = -1.0f;
        m_subProjectilesPerLoad = 1;
        UpdateBarrelVisuals();
    }

    /// <summary>
    /// Only powder is lost: projectiles, wadding, tamp state and round overrides stay. The sound
    /// plays at the pan when one is set, otherwise at the muzzle.
    /// </summary>
    private void TriggerSquib(Transform muzzleRef)
    {
        m_powderAmount = 0;
        m_isIgnited = false;
        UpdateBarrelVisuals();
        Vector3 sqPos = (m_pan != null) ? m_pan.transform.position : muzzleRef.position;
        PlayBarrelAudio(AudEvent_Squib, sqPos);
        if (EnableDebugLogging) Debug.Log("[StreamlinedFlintlockBarrel] Squib occurred!");
    }

    /// <summary>
    /// The first load is always accepted, even when AllowMultipleProjectiles is false or
    /// MaxProjectiles is 0. With MaxProjectiles 4, counts 1 to 3 accept another load and 4 refuses.
    /// </summary>
    private bool CanAcceptProjectile()
    {
        if (m_loadedProjectiles == 0) return true;
        if (!AllowMultipleProjectiles) return false;
        return m_loadedProjectiles < Mathf.Max(1, MaxProjectiles);
    }

    /// <summary>
    /// The object is recorded before Destroy because Unity destroys it at the end of the frame, and
    /// it can touch the trigger again before then. A held item is released from the hand first.
    /// </summary>
    private void ConsumeInsertedObject(GameObject rootGo)
    {
        m_consumedObjects.Add(rootGo);

        FVRInteractiveObject fvrItem = rootGo.GetComponent<FVRInteractiveObject>();
        if (fvrItem != null && fvrItem.IsHeld)
        {
            fvrItem.ForceBreakInteraction();
        }

        Destroy(rootGo);
    }

    /// <summary>
    /// Called after every state change; wadding has no visual.
    /// </summary>
    private void UpdateBarrelVisuals()
    {
        if (LoadedPowderVisual != null) LoadedPowderVisual.SetActive(m_powderAmount > 0);
        if (LoadedProjectileVisual != null) LoadedProjectileVisual.SetActive(m_loadedProjectiles > 0);
        if (TampedVisual != null) TampedVisual.SetActive(m_isTamped && (m_powderAmount > 0 || m_loadedProjectiles > 0));
    }

    /// <summary>
    /// Tries Muzzle first, then the weapon's MuzzlePos, and finally this object's own transform.
    /// </summary>
    private Transform GetMuzzleTransform()
    {
        if (Muzzle != null) return Muzzle;
        if (m_weapon != null) return m_weapon.MuzzlePos;
        return transform;
    }

    /// <summary>
    /// Null events are ignored. With a weapon, the sound goes through its PlayAudioAsHandling;
    /// otherwise SM.PlayGenericSound is called at the same position.
    /// </summary>
    private void PlayBarrelAudio(AudioEvent ev, Vector3 pos)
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
