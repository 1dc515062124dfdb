/*
 * A hinged part that swings between a stowed and a deployed local rotation, flipping its target
 * each time it gets a simple interaction and easing toward it at DeploySpeed per second. While
 * deployed it copies the weapon trigger's local rotation, and optionally its position, onto its
 * own trigger every update with fixed offsets. While stowed it puts that trigger back to the local
 * pose recorded in Awake. An empty WeaponTrigger is filled from Weapon.Trigger, and this is
 * retried each update.
 */
using FistVR;
using UnityEngine;

public class WinterTrigger : FVRInteractiveObject
{
	[Header( "Deploy" )]
	public Transform Pivot;
	public Vector3 StowedLocalEuler;
	public Vector3 DeployedLocalEuler;
	/// <summary>
	/// Units of blend per second; at 6, a full swing from 0 to 1 takes about a sixth of a second.
	/// </summary>
	public float DeploySpeed = 6f;

	[Header( "Trigger Follow" )]
	public ClosedBoltWeapon Weapon;
	public Transform WeaponTrigger;
	public Transform WinterTriggerTransform;
	public bool FollowRotation = true;
	public Vector3 RotationOffset;
	public bool FollowTranslation;
	public Vector3 PositionOffset;

	private bool m_isDeployed;
	/// <summary>
	/// Blend between stowed (0) and deployed (1); it only moves through MoveTowards, so it stays
	/// within 0..1.
	/// </summary>
	private float m_deployLerp;

	private Quaternion m_stowedTriggerRotation;
	private Vector3 m_stowedTriggerPosition;
	/// <summary>
	/// Keeps RestoreStowedTriggerPose from writing default values when WinterTriggerTransform was
	/// unset at Awake.
	/// </summary>
	private bool m_hasStowedTriggerPose;

	public override void Awake()
	{
		base.Awake();
		CacheWeaponTrigger();
		// Records whatever local pose the trigger has at Awake as its stowed pose, so this must
		// run before any update moves it.
		CacheStowedTriggerPose();
		// Starts fully stowed, whatever rotation the pivot was authored with.
		SetPivotPose( 0f );
	}

	public override void SimpleInteraction( FVRViveHand hand )
	{
		base.SimpleInteraction( hand );

		// Only flips the target; the visible swing happens over later updates.
		m_isDeployed = !m_isDeployed;
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// Retried each frame so a Weapon assigned after Awake still supplies its trigger.
		CacheWeaponTrigger();

		float targetLerp = m_isDeployed ? 1f : 0f;
		// Example: DeploySpeed 6 at 90 fps steps about 0.067 per frame and reaches 1 after 15
		// frames.
		m_deployLerp = Mathf.MoveTowards( m_deployLerp, targetLerp, DeploySpeed * Time.deltaTime );
		SetPivotPose( m_deployLerp );

		// The follow starts as soon as the toggle flips, before the pivot has finished swinging.
		if ( m_isDeployed )
		{
			ApplyTriggerFollow();
		}
		else
		{
			RestoreStowedTriggerPose();
		}
	}

	private void CacheWeaponTrigger()
	{
		// An explicitly assigned WeaponTrigger is never replaced.
		if ( WeaponTrigger == null && Weapon != null )
		{
			WeaponTrigger = Weapon.Trigger;
		}
	}

	private void CacheStowedTriggerPose()
	{
		if ( WinterTriggerTransform == null )
		{
			return;
		}

		m_stowedTriggerRotation = WinterTriggerTransform.localRotation;
		m_stowedTriggerPosition = WinterTriggerTransform.localPosition;
		m_hasStowedTriggerPose = true;
	}

	private void SetPivotPose( float t )
	{
		if ( Pivot == null )
		{
			return;
		}

		Quaternion stowed = Quaternion.Euler( StowedLocalEuler );
		Quaternion deployed = Quaternion.Euler( DeployedLocalEuler );
		Pivot.localRotation = Quaternion.Slerp( stowed, deployed, t );
	}

	private void ApplyTriggerFollow()
	{
		if ( WinterTriggerTransform == null || WeaponTrigger == null )
		{
			return;
		}

		if ( FollowRotation )
		{
			// Copies the weapon trigger's local bend onto the winter trigger, plus a fixed offset.
			WinterTriggerTransform.localRotation = WeaponTrigger.localRotation * Quaternion.Euler( RotationOffset );
		}

		if ( FollowTranslation )
		{
			// Copied as a local position, so PositionOffset is in the winter trigger's parent
			// space.
			WinterTriggerTransform.localPosition = WeaponTrigger.localPosition + PositionOffset;
		}
	}

	private void RestoreStowedTriggerPose()
	{
		if ( !m_hasStowedTriggerPose || WinterTriggerTransform == null )
		{
			return;
		}

		// Applied every frame while stowed, so it overrides any other change to this transform.
		WinterTriggerTransform.localRotation = m_stowedTriggerRotation;
		WinterTriggerTransform.localPosition = m_stowedTriggerPosition;
	}
}
