/*
 * A serializable entry that pairs a grenade round's asset name with its explosion prefabs; the
 * list starts empty, not null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FistVR;
using HarmonyLib;
using UnityEngine;

[Serializable]
public class GrenadeExplosionMapping
{
    [Tooltip("The ScriptableObject asset name of the rifle grenade round (e.g., RifleGrenade_HEAT or M9_Frag).")]
    public string RoundNameID;

    [Tooltip("The custom explosion prefabs to trigger if this specific grenade is loaded and shot with a live round.")]
    public List<GameObject> ExplosionPrefabs = new List<GameObject>();
}
