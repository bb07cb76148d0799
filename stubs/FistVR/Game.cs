// Stand-in for the game (FistVR), not the game's code: sounds, the global managers (GM, SM, FXM)
// with their options and scene settings, damage, muzzle-effect data and the flintlock props, as
// plain as the project's scripts allow. Sounds "happen" by writing one log line; missing effect
// art is a blank placeholder.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();

        public override string ToString()
        {
            return Clips.Count > 0 && Clips[0] != null ? Clips[0].name : "AudioEvent";
        }
    }

    public class QuickbeltOptions
    {
        public enum BoltActionMode
        {
            Quickbolting,
            Slidebolting,
            Disabled
        }

        public BoltActionMode BoltActionModeSetting = BoltActionMode.Quickbolting;
    }

    public class ControlOptions
    {
        public bool UseGunRigMode2;
    }

    public class GameOptions
    {
        public QuickbeltOptions QuickbeltOptions = new QuickbeltOptions();
        public ControlOptions ControlOptions = new ControlOptions();
    }

    public class AIEntity
    {
    }

    public class FVRPlayerBody
    {
        public List<AIEntity> PlayerEntities = new List<AIEntity> { new AIEntity() };

        public FVRSoundEnvironment GetCurrentSoundEnvironment() { return FVRSoundEnvironment.None; }

        public int GetPlayerIFF() { return 0; }

        public void VisibleEvent(float intensity) { }
    }

    public class FVRSceneSettings
    {
        public bool IsSceneLowLight;

        public void OnShotFired(FVRFireArm firearm) { }

        public void OnPerceiveableSound(float loudness, float range, Vector3 pos, int iff, AIEntity entity) { }
    }

    public class FVRMovementManager
    {
        public Vector3 GetFilteredVel() { return Vector3.zero; }
    }

    /// <summary>The game manager's statics, usable without setup as in a loaded scene.</summary>
    public static class GM
    {
        public static GameOptions Options = new GameOptions();
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRMovementManager CurrentMovementManager = new FVRMovementManager();
    }

    /// <summary>The sound manager.</summary>
    public static class SM
    {
        public static void PlayGenericSound(AudioEvent ev, Vector3 pos) { Debug.Log("[sound] generic " + ev + " at " + pos); }

        /// <summary>
        /// This stub always returns 1, where the game scales sound travel by the player's
        /// surroundings.
        /// </summary>
        public static float GetSoundTravelDistanceMultByEnvironment(FVRSoundEnvironment env) { return 1f; }
    }

    public enum MuzzleEffectEntry
    {
        None,
        Smoke_Flintlock
    }

    public enum MuzzleEffectSize
    {
        Small,
        Standard,
        Large
    }

    [Serializable]
    public class MuzzleEffect
    {
        public MuzzleEffectEntry Entry;
        public MuzzleEffectSize Size;
        public Transform OverridePoint;
    }

    public class MuzzlePSystem
    {
        public ParticleSystem PSystem;
        public Transform OverridePoint;
        public int NumParticlesPerShot;
    }

    public class MuzzleEffectConfig
    {
        public GameObject[] Prefabs_Highlight;
        public GameObject[] Prefabs_Lowlight;
        public int[] NumParticles_Highlight;
        public int[] NumParticles_Lowlight;
    }

    /// <summary>The effects manager. Its effect art is a blank placeholder: one particle object per size.</summary>
    public static class FXM
    {
        private static readonly Dictionary<MuzzleEffectEntry, MuzzleEffectConfig> s_configs = new Dictionary<MuzzleEffectEntry, MuzzleEffectConfig>();

        public static MuzzleEffectConfig GetMuzzleConfig(MuzzleEffectEntry entry)
        {
            MuzzleEffectConfig config;
            if (!s_configs.TryGetValue(entry, out config))
            {
                int n = Enum.GetValues(typeof(MuzzleEffectSize)).Length;
                config = new MuzzleEffectConfig { Prefabs_Highlight = new GameObject[n], Prefabs_Lowlight = new GameObject[n], NumParticles_Highlight = new int[n], NumParticles_Lowlight = new int[n] };
                for (int i = 0; i < n; i++)
                {
                    GameObject prefab = new GameObject(entry + "_" + (MuzzleEffectSize)i);
                    prefab.SetActive(false);
                    prefab.AddComponent<ParticleSystem>();
                    config.Prefabs_Highlight[i] = prefab;
                    config.Prefabs_Lowlight[i] = prefab;
                    config.NumParticles_Highlight[i] = i + 1;
                    config.NumParticles_Lowlight[i] = i + 1;
                }
                s_configs[entry] = config;
            }
            return config;
        }

        public static void InitiateMuzzleFlash(Vector3 pos, Vector3 dir, float intensity, Color color, float range)
        {
            // This stub only logs, where the game shows a flash at the muzzle with this colour,
            // intensity and range.
            Debug.Log("[particles] muzzle flash at " + pos);
        }
    }

    public class Damage
    {
        public enum DamageClass
        {
            Abstract,
            Projectile,
            Melee
        }

        public DamageClass Class;
        public float Dam_Thermal;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage d);
    }

    public class FlintlockPaperCartridge : FVRPhysicalObject
    {
        public enum CartridgeState
        {
            Whole,
            Torn
        }

        public CartridgeState CState;
        public int numPowderChunksLeft = 20;
    }

    public class FlintlockRamRod : FVRPhysicalObject
    {
    }
}
