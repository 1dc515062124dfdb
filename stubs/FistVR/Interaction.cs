// Stand-in for the game H3VR (namespace FistVR), not the game's code: interactive and physical
// objects and the player's hands, written from what the scripts in src/ call. Grabbing marks an
// object held by a hand; the stand-in's player loop (UnityEngine.Engine) then has that hand call
// UpdateInteraction on it each frame, and calls FVRUpdate and FVRFixedUpdate on every live object.
using UnityEngine;

namespace FistVR
{
	public class FVRInteractiveObject : MonoBehaviour
	{
		public bool IsSimpleInteract;
		public bool IsHeld;
		public FVRViveHand m_hand;

		public virtual void Awake() { }
		public virtual void Start() { }
		public virtual void OnDestroy() { }
		public virtual void FVRUpdate() { }
		public virtual void FVRFixedUpdate() { }
		public virtual bool IsInteractable() { return true; }
		public virtual void SimpleInteraction( FVRViveHand hand ) { }
		public virtual void Poke( FVRViveHand hand ) { }
		public virtual void UpdateInteraction( FVRViveHand hand ) { }

		public virtual void BeginInteraction( FVRViveHand hand )
		{
			IsHeld = true;
			m_hand = hand;
			hand.CurrentInteractable = this;
		}

		public virtual void EndInteraction( FVRViveHand hand )
		{
			IsHeld = false;
			m_hand = null;
			if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
		}

		public virtual void ForceBreakInteraction()
		{
			if (IsHeld) EndInteraction( m_hand );
		}

		// The point on the segment from a to b that is closest to p.
		public Vector3 GetClosestValidPoint( Vector3 a, Vector3 b, Vector3 p )
		{
			Vector3 ab = b - a;
			float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01( Vector3.Dot( p - a, ab ) / ab.sqrMagnitude ) : 0f;
			return a + ab * t;
		}
	}

	public class FVRPhysicalObject : FVRInteractiveObject
	{
		public enum Axis { X, Y, Z }

		public enum InterpStyle { Translate, Rotation }

		public Rigidbody RootRigidbody;
		public FVRAlternateGrip AltGrip;
		public bool IsAltHeld;
		public FVRQuickBeltSlot QuickbeltSlot;

		private bool m_storedIsKinematic;

		public override void Awake()
		{
			base.Awake();
			if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
		}

		public void StoreAndDestroyRigidbody()
		{
			if (RootRigidbody == null) return;
			m_storedIsKinematic = RootRigidbody.isKinematic;
			DestroyImmediate( RootRigidbody );
			RootRigidbody = null;
		}

		public void RecoverRigidbody()
		{
			if (RootRigidbody != null) return;
			RootRigidbody = gameObject.AddComponent<Rigidbody>();
			RootRigidbody.isKinematic = m_storedIsKinematic;
		}

		public void SetParentage( Transform t ) { transform.SetParent( t ); }

		public void SetAllCollidersToLayer( bool triggersToo, string layerName )
		{
			foreach (Collider c in GetComponentsInChildren<Collider>( true ))
			{
				if (triggersToo || !c.isTrigger) c.gameObject.layer = LayerMask.NameToLayer( layerName );
			}
		}

		public virtual bool IsDistantGrabbable() { return true; }

		public virtual void EndInteractionIntoInventorySlot( FVRViveHand hand, FVRQuickBeltSlot slot )
		{
			base.EndInteraction( hand );
			QuickbeltSlot = slot;
		}

		public void ClearQuickbeltState() { QuickbeltSlot = null; }
	}

	public class FVRAlternateGrip : FVRInteractiveObject { }

	public class FVRQuickBeltSlot : MonoBehaviour { }

	public class FVRHapticBuzzProfile { }

	public class FVRHapticBuzzer
	{
		public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
		public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
	}

	// What the controller reports; the host writes it each frame.
	public class HandInput
	{
		public Vector3 Pos, FilteredPos, PalmPos, VelLinearWorld;
		public float TriggerFloat;
		public bool TriggerDown, TriggerPressed;
		public Vector2 TouchpadAxes;
		public bool TouchpadDown, TouchpadUp, TouchpadPressed;
		public bool AXButtonDown, AXButtonPressed;
		public bool BYButtonDown, BYButtonUp, BYButtonPressed;
		public bool Secondary2AxisNorthDown, Secondary2AxisCenterDown;
	}

	public class FVRViveHand : MonoBehaviour
	{
		public HandInput Input = new HandInput();
		public bool IsInStreamlinedMode;
		public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();
		public FVRViveHand OtherHand;
		public Transform PalmTransform;
		public FVRInteractiveObject CurrentInteractable;

		// Haptics: nothing to feel here.
		public void Buzz( FVRHapticBuzzProfile profile ) { }

		public void ForceSetInteractable( FVRInteractiveObject o ) { CurrentInteractable = o; }
	}
}
