// Stand-in for the game H3VR (namespace FistVR), not the game's code: firearms, their bolts,
// chambers, magazines, clips, belts, top cover and bipod, as plain fields that the scripts in src/
// read and write, and small methods with the obvious state change. Firing, recoil, muzzle smoke
// and sounds do nothing.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
	/// <summary>
	/// Keeps firearm, chamber, magazine, clip, belt and bipod state in public fields that callers
	/// read and write, and gives each method only the direct change. A full chamber fires once into
	/// spent, and ejecting empties it. Loading a magazine locks it and links gun and magazine both
	/// ways; ejecting clears those links. A belt returns its rounds to its box before drawing up to
	/// num new ones. After each round is removed, it takes one more from a box that still has a
	/// gun.
	/// </summary>
	public class FVRFireArmRecoilProfile { }

	public class FVRFireArmRound
	{
		public FireArmRoundClass RoundClass;
	}

	public class FVRFireArmChamber : MonoBehaviour
	{
		public bool IsFull, IsSpent, IsAccessible;
		public Transform ProxyRound;
		public FVRFireArmRound m_round;

		public FVRFireArmRound GetRound() { return m_round; }

		// A full chamber that fires becomes spent.
		public bool Fire()
		{
			if (!IsFull || IsSpent) return false;
			IsSpent = true;
			return true;
		}

		// Fills the chamber with a fresh round of that class.
		public void Autochamber( FireArmRoundClass roundClass )
		{
			m_round = new FVRFireArmRound { RoundClass = roundClass };
			IsFull = true;
			IsSpent = false;
		}

		// The round leaves the chamber.
		public FVRFireArmRound EjectRound( Vector3 pos, Vector3 vel, Vector3 angVel, bool forceCaseless )
		{
			FVRFireArmRound round = m_round;
			m_round = null;
			IsFull = false;
			IsSpent = false;
			return round;
		}

		public FVRFireArmRound EjectRound( Vector3 pos, Vector3 vel, Vector3 angVel, Vector3 spawnPos, Quaternion spawnRot, bool forceCaseless )
		{
			return EjectRound( pos, vel, angVel, forceCaseless );
		}

		public void UpdateProxyDisplay() { }
	}

	public class FVRFireArm : FVRPhysicalObject
	{
		public Transform MuzzlePos, RecoilingPoseHolder, StockPos;
		public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
		public FVRFireArmMagazine Magazine, LastEjectedMag;
		public FVRFireArmClip Clip;
		public FireArmMagazineType MagazineType;
		public float EjectDelay;
		public bool UsesBelts, HasBelt, ConnectedToBox, UsesTopCover, IsTopCoverUp;
		public FVRFirearmBeltDisplayData BeltDD;

		public void PlayAudioEvent( FirearmAudioEventType type, float volume = 1f ) { }
		public void FireMuzzleSmoke() { }
		public void Fire( FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult, float rangeOverride ) { }
		public void Recoil( bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, FVRFireArmRecoilProfile overrideProfile, float verticalMult ) { }
		public void PlayAudioGunShot( FVRFireArmRound round, FVRSoundEnvironment environment, float globalLoudnessMult ) { }
		public bool IsTwoHandStabilized() { return false; }
		public bool IsShoulderStabilized() { return false; }

		// Turns (or moves) t to val on the given axis.
		public void SetAnimatedComponent( Transform t, float val, InterpStyle interp, Axis axis )
		{
			Vector3 v = Vector3.zero;
			v[(int)axis] = val;
			if (interp == InterpStyle.Rotation) t.localEulerAngles = v;
			else t.localPosition = v;
		}

		public virtual List<FireArmRoundClass> GetChamberRoundList() { return null; }
		public virtual void SetLoadedChambers( List<FireArmRoundClass> rounds ) { }

		// Takes the magazine out of the gun.
		public void EjectMag( bool physicalRelease )
		{
			if (Magazine == null) return;
			Magazine.FireArm = null;
			Magazine.State = FVRFireArmMagazine.MagazineState.Free;
			LastEjectedMag = Magazine;
			Magazine = null;
		}

		// Takes the clip out of the gun.
		public void EjectClip()
		{
			if (Clip == null) return;
			Clip.FireArm = null;
			Clip = null;
		}
	}

	public class SimpleLauncher : FVRFireArm
	{
		public FVRFireArmChamber Chamber;
	}

	public class FVRFireArmClip : FVRPhysicalObject
	{
		public int m_numRounds, m_capacity;
		public FVRFireArm FireArm;

		public bool HasARound() { return m_numRounds > 0; }
	}

	public class FVRFireArmMagazine : FVRPhysicalObject
	{
		public enum MagazineState { Free, Locked }

		public int m_numRounds, m_capacity;
		public GameObject[] DisplayBullets;
		public bool HidesAllDisplayBulletsWhenGrabbed, IsBeltBox, CanBeTornOut;
		public FVRInteractiveObject BeltGrabTrigger;
		public MagazineState State;
		public FireArmMagazineType MagazineType;
		public FVRFireArm FireArm;

		// Puts the magazine in the gun; the hand lets go of it.
		public void Load( FVRFireArm fireArm )
		{
			ForceBreakInteraction();
			State = MagazineState.Locked;
			FireArm = fireArm;
			fireArm.Magazine = this;
		}
	}

	public class FVRFireArmReloadTriggerMag : MonoBehaviour { }

	public class FVRFireArmReloadTriggerWell : MonoBehaviour
	{
		public bool IsBeltBox, UsesTypeOverride;
		public FireArmMagazineType TypeOverride;
	}

	public class FVRFirearmBeltDisplayData : MonoBehaviour
	{
		public class Chain
		{
			public List<Vector3> localPosList = new List<Vector3>();
			public List<Quaternion> localRotList = new List<Quaternion>();
		}

		public int BeltCapacity;
		public float DistanceBetweenRounds;
		public List<Transform> ProxyRounds = new List<Transform>();
		public List<FVRFireArmRound> BeltRounds = new List<FVRFireArmRound>();
		public int m_roundsOnBelt;
		public Chain Chain_In, Chain_Out, ChainInterpolated01;
		public List<Transform> TempBeltChainIn = new List<Transform>();
		public List<Transform> TempBeltChainOut = new List<Transform>();
		private FVRFireArmMagazine m_box;

		// The baked chain transforms become the lists of local positions and rotations.
		public void SaveChainsToDisplayData()
		{
			Chain_In = Bake( TempBeltChainIn );
			Chain_Out = Bake( TempBeltChainOut );
		}

		private Chain Bake( List<Transform> nodes )
		{
			Chain chain = new Chain();
			foreach (Transform node in nodes)
			{
				chain.localPosList.Add( transform.InverseTransformPoint( node.position ) );
				chain.localRotList.Add( Quaternion.Inverse( transform.rotation ) * node.rotation );
			}
			return chain;
		}

		// The belt's rounds go back into the box, then num rounds come out of it onto the belt.
		public void PullPushBelt( FVRFireArmMagazine mag, int num )
		{
			m_box = mag;
			if (mag != null) mag.m_numRounds += BeltRounds.Count;
			BeltRounds.Clear();
			for (int i = 0; mag != null && i < num && mag.m_numRounds > 0; i++)
			{
				mag.m_numRounds--;
				BeltRounds.Add( new FVRFireArmRound() );
			}
			m_roundsOnBelt = BeltRounds.Count;
		}

		// Firing takes the round off the belt; a loaded box feeds the next one on.
		public void RemoveRound( bool playSound )
		{
			if (BeltRounds.Count > 0)
			{
				BeltRounds.RemoveAt( 0 );
				if (m_box != null && m_box.FireArm != null && m_box.m_numRounds > 0)
				{
					m_box.m_numRounds--;
					BeltRounds.Add( new FVRFireArmRound() );
				}
			}
			m_roundsOnBelt = BeltRounds.Count;
		}
	}

	public class FVRFireArmTopCoverAdvanced : FVRInteractiveObject
	{
		public FVRFireArm FireArm;
		public Transform BaseVector;
		public Vector2 MinMaxAngle;
		public Vector2 SnappingThresholds;
	}

	public class ClosedBoltCarrierWrap : MonoBehaviour
	{
		public virtual void OnFireModeChanged() { }
	}

	public class ClosedBoltWeapon : FVRFireArm
	{
		public enum FireSelectorModeType { Safe, Single, Burst, FullAuto }

		public class FireSelectorMode
		{
			public float SelectorPosition;
			public FireSelectorModeType ModeType;
			public int BurstAmount = 3;
		}

		public ClosedBolt Bolt;
		public ClosedBoltHandle Handle;
		public Transform Trigger;
		public FireSelectorMode[] FireSelector_Modes;
		public int FireSelectorModeIndex;
		public bool HasWrap;
		public ClosedBoltCarrierWrap CarrierWrap;
		public int m_CamBurst;

		public void ResetCamBurst() { m_CamBurst = FireSelector_Modes[FireSelectorModeIndex].BurstAmount; }
	}

	public class ClosedBolt : FVRInteractiveObject
	{
		public Transform Point_Bolt_Forward, Point_Bolt_Rear, Point_Bolt_LockPoint, Point_Bolt_SafetyLock;
		public bool UsesAKSafetyLock;
		public bool m_isBoltLocked;
		public float m_curBoltSpeed, m_boltZ_current;

		public bool IsBoltLocked() { return m_isBoltLocked; }
		public void ReleaseBolt() { m_isBoltLocked = false; }
		public bool IsBoltForwardOfSafetyLock() { return Vector3.Dot( transform.position - Point_Bolt_SafetyLock.position, Point_Bolt_Forward.position - Point_Bolt_Rear.position ) >= 0f; }
	}

	public class ClosedBoltHandle : FVRInteractiveObject { }

	public class OpenBoltReceiver : FVRFireArm
	{
		public enum FireSelectorModeType { Safe, Single, Burst, FullAuto }

		public class FireSelectorMode
		{
			public float SelectorPosition;
			public FireSelectorModeType ModeType;
			public int BurstAmount = 3;
		}

		public OpenBoltReceiverBolt Bolt;
		public FireSelectorMode[] FireSelector_Modes;
		public int m_fireSelectorMode;
		public int m_CamBurst;
		public float m_timeSinceFiredShot;

		public void ResetCamBurst() { m_CamBurst = FireSelector_Modes[m_fireSelectorMode].BurstAmount; }
	}

	public class OpenBoltReceiverBolt : FVRInteractiveObject
	{
		public enum BoltPos { Forward, ForwardToMid, Locked, LockedToRear, Rear }

		public Transform Point_Bolt_Forward, Point_Bolt_Rear;
		public BoltPos CurPos;
	}

	public class OpenBoltChargingHandle : FVRInteractiveObject
	{
		public enum BoltHandlePos { Forward, Middle, Rear }

		public float ForwardSpeed = 1f;
		public BoltHandlePos CurPos;
	}

	public class BoltActionRifle : FVRFireArm
	{
		public enum FireSelectorModeType { Safe, Single }

		public class FireSelectorMode
		{
			public float SelectorPosition;
			public FireSelectorModeType ModeType;
			public bool IsBoltLocked;
		}

		public BoltActionRifle_Handle BoltHandle;
		public BoltActionRifle_Handle.BoltActionHandleState CurBoltHandleState;
		public bool IsHammerCocked, RequiresHammerUncockedToToggleFireSelector;
		public FireSelectorMode[] FireSelector_Modes;
		public int m_fireSelectorMode;

		// Moves to the next mode, wrapping round.
		public void ToggleFireSelector()
		{
			m_fireSelectorMode = (m_fireSelectorMode + 1) % FireSelector_Modes.Length;
		}
	}

	public class BoltActionRifle_Handle : FVRInteractiveObject
	{
		public enum BoltActionHandleState { Forward, Mid, Rear }

		public enum BoltActionHandleRot { Up, Mid, Down }

		public float MaxRot = 60f;
		public BoltActionHandleRot HandleRot = BoltActionHandleRot.Down;
	}

	public class FVRFireArmBipod : MonoBehaviour
	{
		public enum BipodStyle { Vanilla = 0, SimpleSlide = 1, RPK = 3, Quad = 4 }

		public FVRFireArm FireArm;
		public BipodStyle Style;
		public bool m_isBipodExpanded, m_isBipodActive;
		public LayerMask LM_BipodTouch;
		public float FootCastDistance;
		public Vector3 m_savedWorldPoint;

		public bool UsesMultiLength;
		public List<float> MLDistances = new List<float>();
		public int m_mlIndex;

		public Transform BaseClip;
		public float FoldedXRot, UnFoldedXRot;
		public Transform[] BipodLegs, BipodFeet, SupportBits;
		public float[] ExpandedLegYAngle;
		public List<Vector3> FoldedRPK, UnFoldedRPK, FoldedPosStroner, UnFoldedPosStroner;
		public Vector3[] SupportBitsClosedRot, SupportBitsOpenRot;
		public bool UsesExtendyBits, UsesExtraRotateBits;
		public Transform Bit1, Bit2;
		public Vector3 LocalPosContracted1, LocalPosExpanded1, LocalPosContracted2, LocalPosExpanded2;
		public List<Transform> ExtraRotateBits;
		public List<Vector3> ExtraRotateBits_Closed, ExtraRotateBits_Open;

		public void Toggle()
		{
			m_isBipodExpanded = !m_isBipodExpanded;
			if (!m_isBipodExpanded) Deactivate();
		}

		public void Deactivate() { m_isBipodActive = false; }

		public Vector3 GetOffsetSavedWorldPoint() { return m_savedWorldPoint; }

		public void NextML() { m_mlIndex = (m_mlIndex + 1) % MLDistances.Count; UpdateML(); }
		public void PrevML() { m_mlIndex = (m_mlIndex + MLDistances.Count - 1) % MLDistances.Count; UpdateML(); }

		// Applies the leg length of m_mlIndex: the legs are drawn by the game, nothing to move here.
		public void UpdateML() { }
	}
}
