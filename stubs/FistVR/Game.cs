// Stand-in for the game H3VR (namespace FistVR), not the game's code: the game's globals, sound
// manager, enums and small parts that the scripts in src/ call. Sounds play nothing; the sound
// manager lists the core sounds it was asked to play.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
	public enum FVRPooledAudioType { Generic, GenericClose, UIChirp }

	public enum FVRSoundEnvironment { None }

	public enum FirearmAudioEventType { HandleUp, HandleDown, Safety, FireSelector, MagazineOut, TriggerReset, HammerHit, TopCoverUp, TopCoverDown }

	public enum FireArmRoundClass { FMJ, AP, HE }

	public enum FireArmMagazineType { mNone, mBeltBoxA, mBeltBoxB }

	public class AudioEvent { }

	public static class SM
	{
		public static readonly List<AudioEvent> Played = new List<AudioEvent>();

		public static void PlayCoreSound( FVRPooledAudioType type, AudioEvent audioEvent, Vector3 position ) { Played.Add( audioEvent ); }
		public static void PlayGenericSound( AudioEvent audioEvent, Vector3 position ) { }
	}

	public class FVRPlayerBody
	{
		public bool IsInfiniteAmmo;
		public Transform LeftHand, RightHand;

		public FVRSoundEnvironment GetCurrentSoundEnvironment() { return FVRSoundEnvironment.None; }
	}

	public class FVRSceneSettings
	{
		public bool IsAmmoInfinite;
	}

	public class FVRMovementManager
	{
		public FVRViveHand[] Hands;
	}

	// The game's globals; the host sets them (Engine.Reset clears them).
	public static class GM
	{
		public static FVRPlayerBody CurrentPlayerBody;
		public static FVRSceneSettings CurrentSceneSettings;
		public static FVRMovementManager CurrentMovementManager;
	}

	public class WaggleJoint : MonoBehaviour
	{
		public static float SignedAngle( Vector3 from, Vector3 to, Vector3 axis )
		{
			return Vector3.Angle( from, to ) * Mathf.Sign( Vector3.Dot( axis, Vector3.Cross( from, to ) ) );
		}
	}

	public class LaserLight : MonoBehaviour
	{
		public bool IsActive;
		public Transform LaserAperture;
	}

	public class PIPScopeController : MonoBehaviour
	{
		public int ZeroDistanceIndex;

		public virtual void Start() { }
	}

	public interface IFVRDamageable
	{
		void Damage( Damage d );
	}

	public class Damage
	{
		public float Dam_TotalKinetic;
		public float Dam_TotalEnergetic;
	}

	public class Explosion : MonoBehaviour
	{
		public int IFF;
	}

	public class ExplosionSound : MonoBehaviour
	{
		public int IFF;
	}

	public class GrenadeExplosion : MonoBehaviour
	{
		public int IFF;
	}

	public class GrenadeSmokeEmitter : MonoBehaviour
	{
		public bool Engaged;
	}

	public class PinnedGrenadeRing : FVRInteractiveObject
	{
		private bool m_hasPinDetached;

		public bool HasPinDetached() { return m_hasPinDetached; }

		// Pulling the ring pulls the pin.
		public override void BeginInteraction( FVRViveHand hand )
		{
			base.BeginInteraction( hand );
			m_hasPinDetached = true;
		}
	}

	public class PinnedGrenade : FVRPhysicalObject
	{
		public bool FuseOnSpawn;
		public GameObject FakeHandle, RealHandle;
		public Component LeverJoint;
		public List<GameObject> SpawnOnSplode = new List<GameObject>();
		public int IFF;
		public GrenadeSmokeEmitter SmokeEmitter;

		public bool m_isLeverReleased, m_isFused, m_isImpactFuseActive;
		public float m_fuseTime, m_startFuseTime, m_impactFuseBurnDown;
		public List<PinnedGrenadeRing> m_rings = new List<PinnedGrenadeRing>();

		public override void Awake()
		{
			base.Awake();
			m_rings = new List<PinnedGrenadeRing>( GetComponentsInChildren<PinnedGrenadeRing>( true ) );
		}

		public virtual void OnCollisionEnter( Collision collision ) { }
	}

	public class FVRCappedGrenade : FVRPhysicalObject
	{
		public enum CappedGrenadeFuseType { Timed, Impact }

		public CappedGrenadeFuseType FuseType;
		public bool UsesSecondaryCap;
		public float ImpactFuseVelThreshold = 3f;

		// Set by the game when the player pulls a cap off (or puts it back).
		public bool IsPrimaryCapRemoved { get; set; }
		public bool IsSecondaryCapRemoved { get; set; }

		public virtual void OnCollisionEnter( Collision collision ) { }

		// Blows the grenade up: it is gone afterwards.
		protected void Explode()
		{
			Destroy( gameObject );
		}
	}

	public class FVRCappedGrenadeCap : FVRPhysicalObject { }
}
