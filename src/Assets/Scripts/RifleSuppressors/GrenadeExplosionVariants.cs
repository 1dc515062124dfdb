/*
 * A serializable pair that links a rifle grenade round, by its asset name, to the explosion
 * prefabs used for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GrenadeExplosionMapping
{
	[Tooltip("The ScriptableObject asset name of the rifle grenade round (e.g., 'RifleGrenade_HEAT' or 'M9_Frag').")]
	public string RoundNameID;
	[Tooltip("The custom explosion prefabs to trigger if this specific grenade is loaded and shot with a live round.")]
	public List<GameObject> ExplosionPrefabs = new List<GameObject>();
}
