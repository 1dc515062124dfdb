/*
 * Releases a locked bolt on the parent ClosedBoltWeapon in one of two ways. A poking hand counts
 * as a slap if it moves fast enough and, optionally, along a chosen axis of SlapNormalTransform.
 * Otherwise the hand can grab this object and press a release input. Both paths go through
 * ReleaseBoltAction, which checks the lock again and buzzes the hand. A cooldown, counted down in
 * FVRUpdate and cleared on disable, keeps one slap from releasing twice.
 */
using UnityEngine;
using FistVR;

public class AdvanceCloseBoltRelease : FVRInteractiveObject
{
	[Header("Firearm References")]
	[Tooltip("Parent closed bolt weapon component.")]
	public ClosedBoltWeapon Weapon;
	[Tooltip("Transform used as reference for directional slap normal calculation.")]
	public Transform SlapNormalTransform;
	[Tooltip("Require hand movement to align with a specific surface normal vector.")]
	public bool CheckSlapDirection;
	private float m_slapCooldownTimer;

	[Header("Slap Detection Config")]
	[Tooltip("Enable velocity and optional angle thresholds for physical controller slaps.")]
	public bool EnableSlapDetection = true;
	[Tooltip("Minimum hand velocity required to register as a slap.")]
	public float MinSlapSpeed = 0.5f;
	[Tooltip("Axis direction representing the inward slap normal.")]
	public SlapDirectionAxis SlapAxis = SlapDirectionAxis.NegativeForward;
	[Tooltip("Minimum dot product alignment required if directional check is enabled.")]
	public float SlapAngleThreshold = 0.2f;
	[Tooltip("Cooldown period after a slap to prevent double-triggering.")]
	public float SlapCooldownDuration = 0.2f;

	[Header("Grab And Click Config")]
	[Tooltip("Allow grabbing the button directly and pressing a button to release the bolt.")]
	public bool EnableGrabAndClick = true;

	/// <summary>
	/// Unset references fall back to the nearest ClosedBoltWeapon among the parents and to this
	/// object's own transform.
	/// </summary>
	public override void Awake()
	{
		base.Awake();
		if (this.Weapon == null)
		{
			this.Weapon = base.GetComponentInParent<ClosedBoltWeapon>();
		}
		if (this.SlapNormalTransform == null)
		{
			this.SlapNormalTransform = base.transform;
		}
	}

	private void OnDisable()
	{
		this.m_slapCooldownTimer = 0f;
	}

	public override void Poke(FVRViveHand hand)
	{
		if (hand == null)
		{
			return;
		}
		if (this.Weapon != null && this.Weapon.Bolt != null && this.Weapon.Bolt.IsBoltLocked())
		{
			// The hand that is holding the weapon cannot slap its own bolt release.
			if (this.Weapon.m_hand != null && hand == this.Weapon.m_hand)
			{
				return;
			}
			if (this.m_slapCooldownTimer > 0f)
			{
				return;
			}
			if (this.EnableSlapDetection)
			{
				Vector3 handVelocity = hand.Input.VelLinearWorld;
				if (handVelocity.magnitude < this.MinSlapSpeed)
				{
					return;
				}
				if (this.CheckSlapDirection && this.SlapNormalTransform != null)
				{
					Vector3 inwardNormal = this.GetInwardNormal();
					// The dot of the unit velocity with the unit axis is the cosine of the angle
					// between them. The default 0.2 accepts movement within about 78 degrees of
					// the axis.
					float alignment = Vector3.Dot(handVelocity.normalized, inwardNormal);
					if (alignment < this.SlapAngleThreshold)
					{
						return;
					}
				}
			}
			this.ReleaseBoltAction(hand);
			// The cooldown starts only after a release has actually been attempted on a locked
			// bolt.
			this.m_slapCooldownTimer = this.SlapCooldownDuration;
		}
	}

	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);
		if (!this.EnableGrabAndClick || this.Weapon == null || this.Weapon.Bolt == null || !this.Weapon.Bolt.IsBoltLocked())
		{
			return;
		}
		if (hand == null)
		{
			return;
		}
		if (this.IsReleaseInputPressed(hand))
		{
			this.ReleaseBoltAction(hand);
			// The interaction ends right after the release, so one grab releases only once.
			this.EndInteraction(hand);
		}
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();
		if (this.m_slapCooldownTimer > 0f)
		{
			this.m_slapCooldownTimer -= Time.deltaTime;
			if (this.m_slapCooldownTimer < 0f)
			{
				this.m_slapCooldownTimer = 0f;
			}
		}
	}

	private bool IsReleaseInputPressed(FVRViveHand hand)
	{
		if (hand == null)
		{
			return false;
		}
		// In streamlined mode the face buttons or the trigger count as the release input.
		// Otherwise the touchpad or the trigger does.
		if (hand.IsInStreamlinedMode)
		{
			return hand.Input.AXButtonDown || hand.Input.BYButtonDown || hand.Input.TriggerDown;
		}
		return hand.Input.TouchpadDown || hand.Input.TriggerDown;
	}

	private void ReleaseBoltAction(FVRViveHand hand)
	{
		// The lock is checked again here because both callers lead to this method. The buzz plays
		// only when a release happens.
		if (this.Weapon != null && this.Weapon.Bolt != null && this.Weapon.Bolt.IsBoltLocked())
		{
			this.Weapon.Bolt.ReleaseBolt();
			if (hand != null && hand.Buzzer != null)
			{
				hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
			}
		}
	}

	private Vector3 GetInwardNormal()
	{
		if (this.SlapNormalTransform == null)
		{
			return Vector3.forward;
		}
		switch (this.SlapAxis)
		{
		case SlapDirectionAxis.Forward:
			return this.SlapNormalTransform.forward;
		case SlapDirectionAxis.NegativeForward:
			return -this.SlapNormalTransform.forward;
		case SlapDirectionAxis.Right:
			return this.SlapNormalTransform.right;
		case SlapDirectionAxis.NegativeRight:
			return -this.SlapNormalTransform.right;
		case SlapDirectionAxis.Up:
			return this.SlapNormalTransform.up;
		case SlapDirectionAxis.NegativeUp:
			return -this.SlapNormalTransform.up;
		// Unknown enum values fall back to the same axis as NegativeForward, which is the field's
		// default.
		default:
			return -this.SlapNormalTransform.forward;
		}
	}

	public enum SlapDirectionAxis
	{
		Forward,
		NegativeForward,
		Right,
		NegativeRight,
		Up,
		NegativeUp
	}
}
