using FistVR;
using UnityEngine;

public class FVRCappedGrenadeCapExtended : FVRCappedGrenadeCap
{
	[Header("Extra Behaviours")]
	public GameObject EnableOnRemove;
	public GameObject ExplosionPrefab;
	public LayerMask TriggerLayers;   // only detonate on these
	public float ImpactVelocity = 2f;

	private bool _isRemoved = false;

	/// <summary>
	/// Called when the cap is grabbed; the first grab marks it removed and enables EnableOnRemove.
	/// </summary>
	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);

		if (!_isRemoved)
		{
			// The flag is never cleared, so later grabs do not enable EnableOnRemove again.
			_isRemoved = true;  // only enable / bloop once

			if (EnableOnRemove != null)
				EnableOnRemove.SetActive(true);
		}

	}

	/// <summary>
	/// Collisions are ignored until the first grab. After that, a hit faster than ImpactVelocity
	/// from a TriggerLayers layer spawns ExplosionPrefab and destroys this cap.
	/// </summary>
	private void OnCollisionEnter(Collision col)
	{
		if (!_isRemoved) return;   // cap still on → nothing happens

		// require a “meaningful” hit
		if (col.relativeVelocity.magnitude > ImpactVelocity &&
			(1 << col.gameObject.layer & TriggerLayers.value) != 0)
		{
			// KABOOM (or whatever FX)
			if (ExplosionPrefab != null)
				Instantiate(ExplosionPrefab, transform.position, Quaternion.identity);

			Destroy(gameObject);    // remove the cap itself
		}
	}
}
