/*
 * A pinned grenade that sticks without being reparented: on a hit against a layer in stickyMask it
 * snaps to the first contact point, faces along the surface normal, records that pose in the hit
 * object's local space and turns kinematic. Each physics step then rebuilds its world pose from
 * that object, so it rides along as the object moves. Grabbing it clears the link.
 */
using FistVR;
using UnityEngine;

public class Semtex_Updated : PinnedGrenade
{
	[Header("Semtex Values")]
	public bool isSticky;
	public LayerMask stickyMask;

	[Header("Semtex Extras (Leave Empty If Not Needed)")]
	[Tooltip("If not null, will play audio clip placed inside of source. Used for a stick sound if you want.")]
	public AudioSource StickSource;

	Transform fakeParent;
	/// <summary>
	/// Position, forward and up in fakeParent's local space, captured at the moment of sticking.
	/// </summary>
	Vector3 pos, fw, up;
	void FixedUpdate()
	{
		if (fakeParent != null)
		{
			Vector3 wpos = fakeParent.transform.TransformPoint(pos);
			Vector3 wfw = fakeParent.transform.TransformDirection(fw);
			Vector3 wup = fakeParent.transform.TransformDirection(up);
			Quaternion wr = Quaternion.LookRotation(wfw, wup); //pos,rot is global propr
			transform.position = wpos;
			transform.rotation = wr;
		}
	}
	public override void OnCollisionEnter(Collision collision)
	{
		if (isSticky && ((1 << collision.gameObject.layer) & stickyMask) != 0 && !IsHeld)
		{
			// Uses only the first contact; the grenade's forward ends up pointing along that
			// contact's normal.
			transform.position = collision.contacts[0].point;
			transform.rotation = Quaternion.LookRotation(collision.contacts[0].normal);
			fakeParent = collision.transform;
			pos = fakeParent.transform.InverseTransformPoint(transform.position);
			fw = fakeParent.transform.InverseTransformDirection(transform.forward);
			up = fakeParent.transform.InverseTransformDirection(transform.up);
			GetComponent<Rigidbody>().isKinematic = true;

			if (StickSource != null)
			{
				StickSource.Play();
			}
		}

		base.OnCollisionEnter(collision);
	}

	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);
		// Cleared after the base grab so FixedUpdate stops pinning it to the old surface.
		fakeParent = null;
	}
}
