/*
 * Turns a pinned grenade into a bouncing mine. Once every ring's pin is detached and the mine is
 * not held, it sticks to a surface in one of two ways: by colliding with a Default or Environment
 * layer object, or, when nearly still, by a ray along RaycastDir hitting StickLayer. Sticking
 * starts an arm countdown in FVRUpdate. After ArmDelay it polls an overlap sphere of ProxRange on
 * LM_Prox, and the first hit launches it upward and explodes it after ExplosionDelay. Awake and
 * FVRFixedUpdate keep the base grenade's lever, fuse and impact-fuse fields at released, unfused
 * or maximal values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FistVR;

public class BouncingBetty : PinnedGrenade
{
	public LayerMask LM_Prox;
	[Header("Parts")]
	public GameObject BottomPartToDisable;
	public AudioEvent LaunchSound;
	public AudioEvent ArmSound;

	[Header("Stick Settings")]
	[Tooltip("Point Z to direction to check. If an layer object is within 0.05m from the raycastdir, it will lock.")]
	public Transform RaycastDir;
	public LayerMask StickLayer;
	private Vector3 stuckNormal;
	private Transform stuckToSurface;

	[Header("Betty Settings")]
	public float BounceHeight = 2f;
	public float ExplosionDelay = 0.5f;
	public float ArmDelay = 0.4f;

	[Header("Proximity Settings")]
	public float ProxRange = 3f;
	[Tooltip("If velocity is below this, it will allow it to lock.")]
	public float MinStickVelocity = 0.1f;
	private bool isArmed = false;
	private bool isSet = false;
	private bool hasBounced = false;
	private bool beginCountdown = false;
	private float timer = 0f;
	private bool timerReached = false;

	private bool hasExploded = false;
	private bool isPinPulled = false;
	private bool isStuck = false;
	private bool isLocked = false;

	public override void Awake()
	{
		base.Awake();
		this.m_isLeverReleased = true;
		this.m_isFused = false;
		this.m_fuseTime = float.MaxValue;
		this.m_startFuseTime = float.MaxValue;
		this.FuseOnSpawn = false;
		if (this.FakeHandle != null)
		{
			this.FakeHandle.SetActive(false);
		}
		if (this.RealHandle != null)
		{
			this.RealHandle.SetActive(false);
		}
		if (this.LeverJoint != null)
		{
			UnityEngine.Object.Destroy(this.LeverJoint);
		}
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();
		// isPinPulled is recomputed every frame and is true only when every ring reports a
		// detached pin. With no rings it keeps its last value, which starts as false.
		if (m_rings.Count > 0)
		{
			isPinPulled = true;
			foreach (PinnedGrenadeRing ring in m_rings)
			{
				if (!ring.HasPinDetached())
				{
					isPinPulled = false;
				}
			}
		}

		// Arming starts only once: beginCountdown blocks a restart during the countdown and
		// isArmed blocks it afterward.
		if (isStuck && !beginCountdown && !isArmed)
		{
			BeginArming();
		}
		if (beginCountdown && !timerReached)
		{
			timer += Time.deltaTime;
			if (timer >= ArmDelay)
			{
				isSet = true;
				beginCountdown = false;
				timerReached = true;
				isArmed = true;
			}
		}

		if (isSet && isArmed && !hasBounced && !hasExploded)
		{
			Collider[] colliders = Physics.OverlapSphere(transform.position, ProxRange, LM_Prox);
			if (colliders.Length > 0)
			{
				// hasBounced is set before the coroutine starts, so later frames cannot launch the
				// mine again.
				hasBounced = true;
				StartCoroutine(BounceAndExplode());
			}
		}
	}

	public override void OnCollisionEnter(Collision collision)
	{
		if (!isPinPulled)	{ return;}
		if (isStuck)		{ return;}
		if (IsHeld)			{ return;}
		// Shifts 1 by the hit object's layer and masks it against Default and Environment. A zero
		// result means some other layer, so the hit is ignored.
		if (((1 << collision.gameObject.layer) & LayerMask.GetMask("Default", "Environment")) == 0)
		{
			return;
		}
		// The first contact point becomes the anchor: the mine is moved onto it and frozen as
		// kinematic with zero velocities.
		ContactPoint contactPoint = collision.contacts[0];
		transform.position = contactPoint.point;
		stuckNormal = contactPoint.normal;
		stuckToSurface = collision.transform;
		Rigidbody rb = GetComponent<Rigidbody>();
		if (rb != null)
		{
			rb.isKinematic = true;
			rb.velocity = Vector3.zero;
			rb.angularVelocity = Vector3.zero;
		}
		isStuck = true;
		if (BottomPartToDisable != null)
		{
			BottomPartToDisable.SetActive(false);
		}
	}

	private void BeginArming()
	{
		beginCountdown = true;
		timer = 0f;
		if (ArmSound != null)
		{
			SM.PlayCoreSound(FVRPooledAudioType.Generic, ArmSound, base.transform.position);
		}
	}

	private IEnumerator BounceAndExplode()
	{
		Rigidbody rb = GetComponent<Rigidbody>();
		if (rb == null)
		{
			rb = gameObject.AddComponent<Rigidbody>();
		}
		rb.isKinematic = false;

		// Launch speed comes from v = sqrt(2gh). With BounceHeight 2 that is sqrt(2*9.81*2) ≈
		// 6.26, applied as a velocity change so the mass does not matter.
		float jumpVelocity = Mathf.Sqrt(2f * 9.81f * BounceHeight);
		rb.velocity = Vector3.zero;
		rb.AddForce(Vector3.up * jumpVelocity, ForceMode.VelocityChange);

		if (LaunchSound != null)
		{
			SM.PlayCoreSound(FVRPooledAudioType.Generic, LaunchSound, base.transform.position);
		}

		yield return new WaitForSeconds(ExplosionDelay);

		TriggerExplosion();
	}

	private void TriggerExplosion()
	{
		// This guard keeps the spawning and the destroy from running twice.
		if (hasExploded)
		{
			return;
		}

		hasExploded = true;

		for (int i = 0; i < SpawnOnSplode.Count; i++)
		{
			GameObject spawned = UnityEngine.Object.Instantiate(SpawnOnSplode[i], transform.position, Quaternion.identity);
			Explosion explosion = spawned.GetComponent<Explosion>();
			if (explosion != null)
			{
				// Each spawned prefab gets the grenade's IFF on whichever of the three explosion
				// components it carries.
				explosion.IFF = IFF;
			}
			ExplosionSound explosionSound = spawned.GetComponent<ExplosionSound>();
			if (explosionSound != null)
			{
				explosionSound.IFF = IFF;
			}
			GrenadeExplosion grenadeExplosion = spawned.GetComponent<GrenadeExplosion>();
			if (grenadeExplosion != null)
			{
				grenadeExplosion.IFF = IFF;
			}
		}

		if (SmokeEmitter != null)
		{
			SmokeEmitter.Engaged = true;
		}

		UnityEngine.Object.Destroy(gameObject);
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.red;
		Gizmos.DrawWireSphere(transform.position, ProxRange);
	}
	public override void FVRFixedUpdate()
	{
		base.FVRFixedUpdate();
		// These are reset on every physics step, so the base impact fuse stays inactive.
		m_isImpactFuseActive = false;
		m_impactFuseBurnDown = float.MaxValue;

		Rigidbody rb = GetComponent<Rigidbody>();
		if (rb != null && !isStuck && isPinPulled && !IsHeld)
		{
			// The ray stick is tried only at a speed of MinStickVelocity or less, and the ray
			// reaches out to 2 units along RaycastDir's Z axis.
			if (rb.velocity.magnitude <= MinStickVelocity)
			{
				RaycastHit hit;
				if (RaycastDir != null)
				{
					if (Physics.Raycast(RaycastDir.position, RaycastDir.forward, out hit, 2f, StickLayer))
					{

						isStuck = true;
						// isLocked marks a ray-based stick, so that picking the mine up makes its
						// body non-kinematic again.
						isLocked = true;
						rb.isKinematic = true;
						rb.velocity = Vector3.zero;
						rb.angularVelocity = Vector3.zero;

						transform.position = hit.point;
						stuckNormal = hit.normal;
						stuckToSurface = hit.transform;

						if (BottomPartToDisable != null)
						{
							BottomPartToDisable.SetActive(false);
						}
					}
				}
			}
		}

		// isStuck stays true after pickup, so neither stick path runs again and arming still goes
		// ahead.
		if (isLocked && IsHeld)
		{
			isLocked = false;
			if (rb != null)
			{
				rb.isKinematic = false;
			}
		}
	}
}
