// Stand-in for the game (FistVR), not the game's code: the firearm base, chambers, rounds,
// magazines and clips, kept to the state that the project's scripts read back. The game's own
// firing is not re-created: a shot, a sound or recoil "happens" by writing one log line.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
        a762x54mmR,
        a11mmMauser
    }

    public enum FireArmRoundClass
    {
        FMJ,
        AP,
        Tracer,
        Grenade
    }

    public enum FVRTailSoundClass
    {
        Pistol,
        Rifle,
        Shotgun,
        Explosion
    }

    public enum FVRSoundEnvironment
    {
        None
    }

    public enum FirearmAudioEventType
    {
        BoltRelease,
        BoltSlideBack,
        BoltSlideBackHeld,
        BoltSlideBackLocked,
        BoltSlideForward,
        BoltSlideForwardHeld,
        CatchOnSear,
        FireSelector,
        HammerHit,
        HandleBack,
        HandleBackEmpty,
        HandleDown,
        HandleForward,
        HandleForwardEmpty,
        HandleGrab,
        HandleUp,
        Prefire,
        Safety,
        TriggerReset
    }

    public class FVRFireArmMechanicalAccuracyClass
    {
    }

    public class FVRFireArmRecoilProfile : ScriptableObject
    {
    }

    public class FVRForceTubeProfile
    {
        public float Kick_Shot = 1f;
        public float Rumble_Shot_Intensity = 1f;
        public float Rumble_Shot_Duration = 0.1f;
    }

    public class FVRFireArmAudioSet : ScriptableObject
    {
        public AudioEvent BoltSlideBackHeld = new AudioEvent();
        public FVRForceTubeProfile FTP = new FVRForceTubeProfile();
        public float Loudness_Primary = 60f;
    }

    public class AudioSourcePool
    {
        public void PlayClip(AudioEvent ev, Vector3 pos, Object mixer)
        {
            // This stub only writes a log line, where the game plays the clip from a pooled audio
            // source.
            Debug.Log("[sound] shot " + ev + " at " + pos);
        }
    }

    public class FVRFirearmBeltDisplayData : MonoBehaviour
    {
        public bool HasARound() { return false; }
        public GameObject RemoveRound(bool b) { return null; }
        public void PopEjectFlaps() { }
        public void AddJitter() { }
    }

    public class SecondaryMagazineSlot
    {
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFireArmMagazine Magazine;
        public FVRFireArmClip Clip;
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public Transform MuzzlePos;
        public Transform MagazineEjectPos;
        public FVRFireArmAudioSet AudioClipSet;
        public AudioSourcePool m_pool_shot;
        public bool IsBreachOpenForGasOut;
        public FVRFireArmMechanicalAccuracyClass AccuracyClass;
        public bool HasBelt;
        public FVRFirearmBeltDisplayData BeltDD;
        public bool UsesClips;
        public GameObject ClipTrigger;
        public SecondaryMagazineSlot[] SecondaryMagazineSlots;

        public override void Awake()
        {
            base.Awake();
            m_pool_shot = new AudioSourcePool();
        }

        public Transform GetMuzzle() { return MuzzlePos != null ? MuzzlePos : transform; }

        public virtual Transform GetMagMountingTransform() { return transform; }

        public bool IsTwoHandStabilized() { return IsHeld && IsForegripStabilized(); }

        public bool IsForegripStabilized() { return AltGrip != null && AltGrip.IsHeld; }

        /// <summary>
        /// This stub always returns false, where the game works this out from where the gun sits
        /// against the player's body.
        /// </summary>
        public bool IsShoulderStabilized() { return false; }

        /// <summary>
        /// This stub always returns false, where the game returns true when a suppressor is among
        /// the gun's muzzle devices.
        /// </summary>
        public bool IsSuppressed() { return false; }

        /// <summary>
        /// This stub gives zero accuracy, drop and drift, so no caller sees added spread or offset
        /// from muzzle devices or the accuracy class.
        /// </summary>
        public float GetCombinedMuzzleDeviceAccuracy() { return 0f; }

        public float GetCombinedFixedDrop(FVRFireArmMechanicalAccuracyClass c) { return 0f; }

        public Vector2 GetCombinedFixedDrift(FVRFireArmMechanicalAccuracyClass c) { return Vector2.zero; }

        public void PlayAudioAsHandling(AudioEvent ev, Vector3 pos) { Debug.Log("[sound] handling " + ev + " at " + pos); }

        public void PlayAudioEvent(FirearmAudioEventType type, float pitch = 1f) { Debug.Log("[sound] " + type); }

        public void PlayAudioGunShot(FVRFireArmRound round, FVRSoundEnvironment env, float pitch = 1f)
        {
            Debug.Log("[sound] gunshot " + (round != null ? round.RoundType.ToString() : "none"));
        }

        public void PlayAudioGunShot(bool isHighPressure, FVRTailSoundClass tail, FVRTailSoundClass tailSuppressed, FVRSoundEnvironment env)
        {
            Debug.Log("[sound] gunshot tail " + tail);
        }

        public void PlayShotTail(FVRTailSoundClass tail, FVRSoundEnvironment env, float volume = 1f) { Debug.Log("[sound] tail " + tail); }

        /// <summary>
        /// This stub only logs, where the game's Recoil moves the held gun.
        /// </summary>
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, FVRFireArmRecoilProfile profile = null, float verticalMult = 1f)
        {
            Debug.Log("[recoil] " + name + " profile " + (profile != null ? profile.name : "default") + " x" + verticalMult);
        }

        // The projectile itself is the game's; a run reads the log line and the chamber.
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult = 1f, float rangeOverride = -1f)
        {
            Debug.Log("[shot] " + name + " fires " + (chamber != null && chamber.GetRound() != null ? chamber.GetRound().RoundType.ToString() : "round") + " from " + muzzle.position);
            if (doBuzz && IsHeld && m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);
        }

        public void FireMuzzleSmoke() { Debug.Log("[particles] " + name + " muzzle smoke"); }

        /// <summary>
        /// This stub only links the two references, where the game's LoadMag also seats the
        /// magazine on the gun.
        /// </summary>
        public virtual void LoadMag(FVRFireArmMagazine mag)
        {
            Magazine = mag;
            if (mag != null) mag.FireArm = this;
        }

        /// <summary>
        /// This stub only unlinks and logs, and it ignores PhysicalRelease: the magazine is never
        /// released as a loose physical object.
        /// </summary>
        public virtual void EjectMag(bool PhysicalRelease = false)
        {
            if (Magazine == null) return;
            FVRFireArmMagazine mag = Magazine;
            Magazine = null;
            mag.FireArm = null;
            Debug.Log("[magazine] " + mag.name + " ejected from " + name);
        }

        public void EjectClip()
        {
            if (Clip == null) return;
            FVRFireArmClip clip = Clip;
            Clip = null;
            clip.FireArm = null;
            Debug.Log("[clip] " + clip.name + " ejected from " + name);
        }

        public virtual Dictionary<string, string> GetFlagDic() { return new Dictionary<string, string>(); }

        public virtual void ConfigureFromFlagDic(Dictionary<string, string> f) { }

        public virtual List<FireArmRoundClass> GetChamberRoundList() { return null; }

        public virtual void SetLoadedChambers(List<FireArmRoundClass> rounds) { }

        public virtual int GetTutorialState() { return 0; }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public FVRTailSoundClass TailClass = FVRTailSoundClass.Rifle;
        public FVRTailSoundClass TailClassSuppressed = FVRTailSoundClass.Pistol;
        public GameObject BallisticProjectilePrefab;
        public int NumProjectiles = 1;
        public float ProjectileSpread;
        public FVRFireArmChamber HoveredOverChamber;

        // Not the game's: a round object of a type and class, standing in for its round prefabs.
        internal static FVRFireArmRound StandInCreate(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            GameObject go = new GameObject("Round_" + type + "_" + roundClass);
            go.SetActive(false);
            FVRFireArmRound round = go.AddComponent<FVRFireArmRound>();
            round.RoundType = type;
            round.RoundClass = roundClass;
            return round;
        }
    }

    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public FVRFireArm Firearm;
        public FireArmRoundType RoundType;
        public bool IsFull;
        public bool IsSpent;
        public bool IsAccessible = true;
        public bool IsManuallyChamberable;
        public bool IsManuallyExtractable;
        public float ChamberVelocityMultiplier = 1f;
        public Transform ProxyRound;
        public MeshRenderer ProxyRenderer;
        private FVRFireArmRound m_round;

        public FVRFireArmRound GetRound() { return m_round; }

        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            m_round = round;
            IsFull = round != null;
            IsSpent = round != null && round.IsSpent;
        }

        // A stand-in for the game's round lookup by class: a new round object of this chamber's type.
        public void Autochamber(FireArmRoundClass roundClass)
        {
            SetRound(FVRFireArmRound.StandInCreate(RoundType, roundClass));
        }

        public bool Fire()
        {
            if (!IsFull || IsSpent) return false;
            IsSpent = true;
            return true;
        }

        // The round leaves as a copy carrying the chamber's spent state, and the chamber empties.
        public FVRFireArmRound EjectRound(Vector3 pos, Vector3 vel, Vector3 angVel, Vector3 proxyPos, Quaternion rot, bool forceCaselessEject)
        {
            if (!IsFull || m_round == null) return null;
            FVRFireArmRound round = Object.Instantiate(m_round, pos, rot);
            round.IsSpent = IsSpent;
            if (round.RootRigidbody != null)
            {
                round.RootRigidbody.velocity = vel;
                round.RootRigidbody.angularVelocity = angVel;
            }
            Debug.Log("[chamber] " + name + " ejects " + (IsSpent ? "spent " : "live ") + m_round.RoundType + " at " + pos);
            Unload();
            return round;
        }

        public void Unload()
        {
            m_round = null;
            IsFull = false;
            IsSpent = false;
        }

        /// <summary>
        /// This stub leaves the body empty, where the game shows or hides the chamber's proxy round
        /// to match its contents.
        /// </summary>
        public void UpdateProxyDisplay() { }
    }

    public class FVRLoadedRound
    {
        public FireArmRoundClass LR_Class;
        public Mesh LR_Mesh;
        public Material LR_Material;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
        public FireArmRoundType RoundType;
        public int m_numRounds;
        public int m_capacity = 5;
        public bool IsExtractable = true;
        public bool HideAllProxies = true;
        public bool IsDropInLoadable;
        public bool IsBeltBox;
        public FVRLoadedRound[] LoadedRounds;
        public GameObject[] DisplayBullets;

        public bool HasARound() { return m_numRounds > 0; }

        public bool IsFull() { return m_numRounds >= m_capacity; }

        public void UpdateBulletDisplay()
        {
            if (DisplayBullets == null) return;
            for (int i = 0; i < DisplayBullets.Length; i++)
            {
                if (DisplayBullets[i] != null) DisplayBullets[i].SetActive(i < m_numRounds);
            }
        }

        public void RemoveRound()
        {
            if (m_numRounds > 0) m_numRounds--;
            UpdateBulletDisplay();
        }

        // The top round leaves as a new round object of the magazine's type and its class.
        public GameObject RemoveRound(bool b)
        {
            if (m_numRounds <= 0) return null;
            FireArmRoundClass rc = LoadedRounds != null && m_numRounds - 1 < LoadedRounds.Length && LoadedRounds[m_numRounds - 1] != null ? LoadedRounds[m_numRounds - 1].LR_Class : FireArmRoundClass.FMJ;
            RemoveRound();
            return FVRFireArmRound.StandInCreate(RoundType, rc).gameObject;
        }
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
        public int m_numRounds;
        public int m_capacity = 5;

        public bool HasARound() { return m_numRounds > 0; }
    }

    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArmReloadTriggerWell : MonoBehaviour
    {
        public bool UsesSecondaryMagSlots;
        public int SecondaryMagSlotIndex;
    }

    /// <summary>Holds a round stripped from the feed on its way to the chamber.</summary>
    public class FVRFirearmMovingProxyRound : MonoBehaviour
    {
        public bool IsFull;
        public FVRFireArmRound Round;
        public Transform ProxyRound;

        public void Init(Transform t)
        {
            transform.SetParent(t);
            ProxyRound = new GameObject("Proxy").transform;
            ProxyRound.SetParent(transform);
        }

        public void SetFromPrefabReference(GameObject go)
        {
            Round = go.GetComponent<FVRFireArmRound>();
            IsFull = Round != null;
        }

        public void ClearProxy()
        {
            Round = null;
            IsFull = false;
        }

        public void NukeShadowCasting() { }
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public float MuzzleVelocityBase = 300f;

        public void Fire(float muzzleVelocity, Vector3 direction, FVRFireArm firearm, bool doHit)
        {
            // This stub only logs the launch, where the game's projectile then flies and can hit
            // things.
            Debug.Log("[projectile] " + name + " fired at " + muzzleVelocity + " m/s along " + direction + " from " + transform.position);
        }
    }
}
