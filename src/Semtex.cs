/*
 * A pinned grenade that, when sticky and not held, parents itself to whatever it hits on a layer
 * in stickyMask, turns kinematic and optionally plays a stick sound; the base collision handling
 * runs afterward either way.
 */
using FistVR;
using UnityEngine;

public class Semtex : PinnedGrenade
{
	[Header("Semtex Values")]
	public bool isSticky;
	public LayerMask stickyMask;

	[Header("Semtex Extras (Leave Empty If Not Needed)")]
	[Tooltip("If not null, will play audio clip placed inside of source. Used for a stick sound if you want.")]
	public AudioSource StickSource;

	public override void OnCollisionEnter(Collision collision)
	{
		if (isSticky && ((1 << collision.gameObject.layer) & stickyMask) != 0 && !IsHeld)
		{
			transform.parent = collision.transform;
			GetComponent<Rigidbody>().isKinematic = true;

			if (StickSource != null)
			{
				StickSource.Play();
			}
		}

		base.OnCollisionEnter(collision);
	}
}
