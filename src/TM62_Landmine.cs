/*
 * A placeable mine that goes through fuse insertion, planting, arming and detonation. A held
 * LandmineFuse with a matching FuseID entering its trigger is locked into FuseSocket, and grabbing
 * that fuse calls ReleaseFuse to pop it back out. Once ready, the mine plants itself kinematic
 * when released over a flat enough surface or when it hits one, and a fitted fuse starts an
 * ArmingDelay timer. An armed, planted mine polls a sphere for rigidbodies and detonates on the
 * first it finds; damage can also set it off.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class Landmine : FVRPhysicalObject, IFVRDamageable
{
	[Header("Fuse Socket")]
	public Transform FuseSocket;
	public Collider FuseSocketTrigger;

	[Header("Fuse Settings")]
	public bool RequiresFuse = true;
	/// <summary>
	/// An empty FuseID accepts any fuse; otherwise the IDs must match exactly.
	/// </summary>
	public string FuseID = "TM62";

	[Header("Placement")]
	public Transform PlacementRayPoint;
	/// <summary>
	/// Used by both the release raycast and impact planting; LM_Trigger is used only by the
	/// proximity check.
	/// </summary>
	public LayerMask LM_Placement;
	public LayerMask LM_Trigger;

	[Header("Arming")]
	[Tooltip("Seconds after being placed/dropped before the mine arms.")]
	public float ArmingDelay = 1.5f;
	[Tooltip("Minimum damage required to cook off the mine when armed.")]
	public float CookOffDamageThreshold = 1f;
	/// <summary>
	/// The mine is pushed this far into the surface along its normal when planted.
	/// </summary>
	public float SinkDepth = 0.02f;
	public float PlacementCheckDist = 0.15f;

	[Header("Proximity Detection")]
	public float ProximityRange = 1.5f;
	/// <summary>
	/// Example: 0.1 gives about ten sphere checks per second.
	/// </summary>
	public float ProxCheckInterval = 0.1f;

	[Header("Explosion")]
	public List<GameObject> SpawnOnDetonate;

	[Header("Behavior")]
	public bool AutoPlantOnImpact = true;

	[Header("Audio")]
	public AudioEvent AudEvent_FuseInserted;
	public AudioEvent AudEvent_FuseRemoved;
	public AudioEvent AudEvent_Armed;
	public AudioEvent AudEvent_Planted;
	public AudioEvent AudEvent_Triggered;

	[Header("Visuals")]
	public GameObject FuseVisual;

	private bool m_isFuseInserted;
	private bool m_isArmed;
	private bool m_isPlanted;
	private bool m_isDetonated;

	// Arming timer after reset
	private bool m_isArmingPending;
	private float m_armingTimer;

	// Detection
	private float m_proxTimer;
	/// <summary>
	/// Set to 0.5 s on release so the fuse, which is still in the hand pulling it out, isn't taken
	/// straight back into the socket.
	/// </summary>
	private float m_insertCooldown;
	private LandmineFuse m_insertedFuse;
	private RaycastHit m_hit;

	/// <summary>
	/// Mines that need no fuse are always ready; others need one seated.
	/// </summary>
	private bool IsReadyToPlant => !RequiresFuse || m_isFuseInserted;

	public override void Awake()
	{
		base.Awake();
		if (FuseVisual != null)
		{
			FuseVisual.SetActive( false );
		}

		// Non-fuse mines are always ready
		if (!RequiresFuse)
		{
			// A mine without a fuse counts as inserted, so the arming logic runs without a
			// LandmineFuse.
			m_isFuseInserted = true;
			if (FuseVisual != null)
			{
				FuseVisual.SetActive( true );
			}
		}
	}

	void OnTriggerEnter( Collider other )
	{
		if (!RequiresFuse || m_isFuseInserted || m_isDetonated || FuseSocket == null) 
		{ 
			return; 
		}
		if (m_insertedFuse != null) 
		{ 
			return; 
		}
		if (m_insertCooldown > 0) 
		{ 
			return; 
		}

		LandmineFuse fuse = other.GetComponentInParent<LandmineFuse>();
		// Only a fuse in a hand, not already seated in a mine, can be inserted.
		if (fuse == null || !fuse.IsHeld || fuse.IsInserted) 
		{ 
			return; 
		}
		if (!string.IsNullOrEmpty( FuseID ) && fuse.FuseID != FuseID) 
		{ 
			return; 
		}

		InsertFuse( fuse );
	}

	void InsertFuse( LandmineFuse fuse )
	{
		m_insertedFuse = fuse;
		m_isFuseInserted = true;

		// Reset arming so ordering (mount fuse vs. plant first) both work.
		m_armingTimer = 0f;
		// If the mine is already planted, arming starts now; otherwise release or planting sets
		// the flag later.
		m_isArmingPending = m_isPlanted;

		// The hand lets go and the rigidbody is stored before parenting, so neither keeps driving
		// the fuse once it is zeroed into the socket.
		fuse.ForceBreakInteraction();
		fuse.StoreAndDestroyRigidbody();
		fuse.SetParentage( FuseSocket );
		fuse.transform.localPosition = Vector3.zero;
		fuse.transform.localRotation = Quaternion.identity;
		// Its colliders stay on NoCol while seated; ReleaseFuse puts them back on Default.
		fuse.SetAllCollidersToLayer( false, "NoCol" );

		SM.PlayGenericSound( AudEvent_FuseInserted, FuseSocket.position );
		if (FuseVisual != null)
		{
			FuseVisual.SetActive( true );
		}

		fuse.OnInserted( this );
	}

	public void ReleaseFuse()
	{
		if (m_insertedFuse == null) 
		{ 
			return; 
		}

		LandmineFuse fuse = m_insertedFuse;
		m_insertedFuse = null;
		m_isFuseInserted = false;
		// Pulling the fuse disarms the mine at once and cancels pending arming, but the mine stays
		// planted.
		m_isArmed = false;
		m_isArmingPending = false;
		m_armingTimer = 0f;
		m_insertCooldown = 0.5f;

		fuse.SetParentage( null );
		fuse.RecoverRigidbody();
		fuse.SetAllCollidersToLayer( false, "Default" );

		// Eject the fuse on the socket's up axis so it pops out along the mine's top.
		if (FuseSocket != null)
		{
			// Placed 0.1 units along the socket's up, facing the socket's way.
			fuse.transform.position = FuseSocket.position + FuseSocket.up * 0.1f;
			fuse.transform.rotation = FuseSocket.rotation;
		}

		if (FuseVisual != null)
		{
			FuseVisual.SetActive( false );
		}

		SM.PlayGenericSound( AudEvent_FuseRemoved, FuseSocket.position );
		fuse.OnRemoved();
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		if (m_isDetonated) 
		{ 
			return; 
		}

		if (m_insertCooldown > 0)
		{
			m_insertCooldown -= Time.deltaTime;
		}

		// Arming timer (begins after reset).
		if (m_isFuseInserted && m_isArmingPending && !m_isArmed)
		{
			m_armingTimer += Time.deltaTime;
			if (m_armingTimer >= ArmingDelay)
			{
				m_isArmed = true;
				SM.PlayGenericSound( AudEvent_Armed, transform.position );
			}
		}

		// Proximity detection when armed + planted.
		if (m_isArmed && m_isPlanted)
		{
			m_proxTimer += Time.deltaTime;
			if (m_proxTimer >= ProxCheckInterval)
			{
				// Reset to zero rather than reduced, so any time past the interval is dropped.
				m_proxTimer = 0f;
				CheckProximity();
			}
		}
	}

	void IFVRDamageable.Damage( Damage d )
	{
		if (m_isDetonated) 
		{ 
			return; 
		}

		// Armed mines cook off from any hit above the threshold.
		if (m_isArmed && d.Dam_TotalKinetic + d.Dam_TotalEnergetic >= CookOffDamageThreshold)
		{
			Detonate();
		}
		// Fuse inserted but not armed -> only a heavy hit cooks it off.
		else if (m_isFuseInserted && d.Dam_TotalKinetic + d.Dam_TotalEnergetic >= CookOffDamageThreshold * 5f)
		{
			Detonate();
		}
	}

	public override void BeginInteraction( FVRViveHand hand )
	{
		base.BeginInteraction( hand );
		// Picking up a planted or arming mine unplants and disarms it and hands it back to
		// physics.
		if (m_isPlanted || m_isArmingPending)
		{
			m_isPlanted = false;
			m_isArmed = false;
			m_isArmingPending = false;
			m_armingTimer = 0f;
			RootRigidbody.isKinematic = false;
		}
	}

	public override void EndInteraction( FVRViveHand hand )
	{
		base.EndInteraction( hand );
		// A mine still needing a fuse drops like an ordinary object.
		if (!IsReadyToPlant || m_isDetonated)
		{
			return;
		}

		// Arm timer begins as soon as we're released into the world,
		// whether we're already planted or about to be.
		if (m_isFuseInserted && !m_isArmed)
		{
			m_isArmingPending = true;
			m_armingTimer = 0f;
		}

		// If this raycast finds nothing, impact planting can still catch the mine when it lands.
		TryPlant();
	}

	public override void EndInteractionIntoInventorySlot( FVRViveHand hand, FVRQuickBeltSlot slot )
	{
		// Reset on pickup (player is carrying it to a new spot).
		m_isPlanted = false;
		m_isArmed = false;
		m_isArmingPending = false;
		m_armingTimer = 0f;
		base.EndInteractionIntoInventorySlot( hand, slot );
	}

	public override bool IsDistantGrabbable()
	{
		// Planted mines can't be pulled from a distance.
		return !m_isPlanted && base.IsDistantGrabbable();
	}

	void OnCollisionEnter( Collision col )
	{
		if (!AutoPlantOnImpact || IsHeld || !IsReadyToPlant || m_isPlanted || m_isDetonated)
		{
			return;
		}

		// With no contacts, the default ContactPoint has no collider and the next check returns.
		ContactPoint contact = col.contacts.Length > 0 ? col.contacts[0] : default( ContactPoint );
		if (contact.otherCollider == null) 
		{ 
			return; 
		}

		int layer = contact.otherCollider.gameObject.layer;
		if ((LM_Placement.value & (1 << layer)) == 0) 
		{ 
			return; 
		}

		// Surfaces tilted more than 60° from world up are rejected; a 45° slope plants, a wall
		// doesn't.
		float angle = Vector3.Angle( Vector3.up, contact.normal );
		if (angle > 60f) 
		{ 
			return; 
		}

		transform.position = contact.point - contact.normal * SinkDepth;
		// Keeps the mine's heading by projecting its forward onto the surface, falling back to its
		// right when forward lies almost along the normal.
		Vector3 fwd = Vector3.ProjectOnPlane( transform.forward, contact.normal );
		if (fwd.sqrMagnitude < 0.001f) 
		{ 
			fwd = Vector3.ProjectOnPlane( transform.right, contact.normal ); 
		}
		transform.rotation = Quaternion.LookRotation( fwd, contact.normal );

		m_isPlanted = true;
		RootRigidbody.isKinematic = true;
		SM.PlayGenericSound( AudEvent_Planted, transform.position );

		// Impact-plant counts as "release" — begin arming timer.
		if (m_isFuseInserted && !m_isArmed)
		{
			m_isArmingPending = true;
			m_armingTimer = 0f;
		}
	}

	void TryPlant()
	{
		if (PlacementRayPoint == null) 
		{ 
			return; 
		}

		// Shoot a ray downward (along -transform.up) from our placement point.
		if (!Physics.Raycast( PlacementRayPoint.position, -transform.up, out m_hit, PlacementCheckDist, LM_Placement, QueryTriggerInteraction.Ignore ))
		{
			return;
		}

		// Only colliders with no attached rigidbody count as ground.
		if (m_hit.collider.attachedRigidbody != null) 
		{ 
			return; 
		}

		float angle = Vector3.Angle( Vector3.up, m_hit.normal );
		if (angle > 60f) 
		{ 
			return; 
		}

		transform.position = m_hit.point - m_hit.normal * SinkDepth;
		Vector3 fwd = Vector3.ProjectOnPlane( transform.forward, m_hit.normal );
		if (fwd.sqrMagnitude < 0.001f) 
		{ 
			fwd = Vector3.ProjectOnPlane( transform.right, m_hit.normal ); 
		}
		transform.rotation = Quaternion.LookRotation( fwd, m_hit.normal );

		m_isPlanted = true;
		RootRigidbody.isKinematic = true;
		SM.PlayGenericSound( AudEvent_Planted, transform.position );

		// Release event — fuse arming timer starts now.
		if (m_isFuseInserted && !m_isArmed)
		{
			m_isArmingPending = true;
			m_armingTimer = 0f;
		}
	}

	void CheckProximity()
	{
		// Trigger colliders on LM_Trigger layers count too.
		Collider[] hits = Physics.OverlapSphere( transform.position, ProximityRange, LM_Trigger, QueryTriggerInteraction.Collide );
		for (int i = 0; i < hits.Length; i++)
		{
			// Skips the mine's own colliders and those of its children.
			if (hits[i].gameObject == gameObject || hits[i].transform.IsChildOf( transform )) 
			{ 
				continue; 
			}

			Rigidbody rb = hits[i].attachedRigidbody;
			// Colliders without a rigidbody don't set it off, so ground inside the range is
			// ignored.
			if (rb == null) 
			{ 
				continue; 
			}

			Detonate();
			break;
		}
	}

	void Detonate()
	{
		if (m_isDetonated) 
		{ 
			// Stops a second detonation, e.g. damage arriving in the same frame as a proximity
			// hit.
			return; 
		}
		m_isDetonated = true;

		SM.PlayGenericSound( AudEvent_Triggered, transform.position );

		if (SpawnOnDetonate != null)
		{
			for (int i = 0; i < SpawnOnDetonate.Count; i++)
			{
				// Each prefab spawns at the mine's pose before the mine is destroyed.
				Instantiate( SpawnOnDetonate[i], transform.position, transform.rotation );
			}
		}

		Destroy( gameObject );
	}

	void OnDrawGizmosSelected()
	{
		// Editor view: yellow marks the fuse socket, red the proximity range.
		Gizmos.color = Color.yellow;
		if (FuseSocket != null)
		{
			Gizmos.DrawWireSphere( FuseSocket.position, 0.04f );
		}
		Gizmos.color = Color.red;
		Gizmos.DrawWireSphere( transform.position, ProximityRange );
	}
}
