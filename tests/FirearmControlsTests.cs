using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class WinterTriggerTests : SceneTest
{
	[Fact]
	public void DeployingTurnsThePivotAndTheWinterTriggerFollowsTheWeaponTrigger()
	{
		ClosedBoltWeapon weapon = Build<ClosedBoltWeapon>( "Gun", null );
		weapon.Trigger = Node( "Trigger", weapon.transform, Vector3.zero );
		Transform winter = Node( "WinterTrigger", weapon.transform, new Vector3( 0f, -0.02f, 0f ) );
		Transform pivot = Node( "Pivot", weapon.transform, Vector3.zero );
		WinterTrigger control = Build<WinterTrigger>( "Guard", w =>
		{
			w.Pivot = pivot;
			w.DeployedLocalEuler = new Vector3( 90f, 0f, 0f );
			w.Weapon = weapon;
			w.WinterTriggerTransform = winter;
			w.RotationOffset = new Vector3( 0f, 0f, 10f );
			w.FollowTranslation = true;
		}, weapon.transform );

		control.SimpleInteraction( Hand() );
		weapon.Trigger.localRotation = Quaternion.Euler( 20f, 0f, 0f );
		Engine.Frames( 3 );
		Assert.True( Quaternion.Angle( Quaternion.identity, pivot.localRotation ) > 10f );
		Assert.True( Quaternion.Angle( Quaternion.Euler( 90f, 0f, 0f ), pivot.localRotation ) > 10f );
		Engine.Frames( 10 );
		Near( Quaternion.Euler( 90f, 0f, 0f ), pivot.localRotation );
		Near( Quaternion.Euler( 20f, 0f, 0f ) * Quaternion.Euler( 0f, 0f, 10f ), winter.localRotation );
		Near( Vector3.zero, winter.localPosition );

		control.SimpleInteraction( Hand() );
		Engine.Frames( 13 );
		Near( Quaternion.identity, pivot.localRotation );
		Near( Quaternion.identity, winter.localRotation );
		Near( new Vector3( 0f, -0.02f, 0f ), winter.localPosition );
	}
}

public class PIPScopeControllerLadderTests : SceneTest
{
	[Fact]
	public void LadderFollowsTheZeroDistanceIndexAndIgnoresAnIndexOutsideTheList()
	{
		Transform ladder = new GameObject( "Ladder" ).transform;
		PIPScopeControllerLadder scope = Build<PIPScopeControllerLadder>( "Scope", s =>
		{
			s.Ladder = ladder;
			s.LadderRots = new List<float> { 0f, 10f, 20f };
			s.ZeroDistanceIndex = 1;
		} );
		Engine.Frame();
		Near( 10f, ladder.localEulerAngles.x );

		scope.ZeroDistanceIndex = 2;
		Engine.Frame();
		Near( 20f, ladder.localEulerAngles.x );

		scope.ZeroDistanceIndex = 3;
		Engine.Frame();
		Near( 20f, ladder.localEulerAngles.x );
	}
}

public class AdvanceFireSelectorTests : SceneTest
{
	private readonly FVRViveHand m_hand;

	public AdvanceFireSelectorTests()
	{
		m_hand = Hand();
	}

	private static AdvanceFireSelector.SelectorModeDefinition[] Modes()
	{
		return new[]
		{
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 0f, ModeType = AdvanceFireSelector.FireModeType.Safe, IsBoltLocked = true },
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 45f, ModeType = AdvanceFireSelector.FireModeType.Single },
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 90f, ModeType = AdvanceFireSelector.FireModeType.Burst, BurstAmount = 2 },
		};
	}

	private AdvanceFireSelector Selector( FVRFireArm gun, AdvanceFireSelector.InteractionMode mode, bool constrain = false )
	{
		return Build<AdvanceFireSelector>( "Selector", s =>
		{
			s.Modes = Modes();
			s.Mode = mode;
			s.ConstrainBoltOnSafe = constrain;
		}, gun.transform );
	}

	private ClosedBoltWeapon ClosedBoltGun( RecordingWrap wrap = null )
	{
		return Build<ClosedBoltWeapon>( "Rifle", g =>
		{
			g.FireSelector_Modes = new[] { new ClosedBoltWeapon.FireSelectorMode() };
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<ClosedBolt>();
			g.Bolt.Point_Bolt_Forward = Node( "BoltForward", g.transform, Vector3.zero );
			g.Bolt.Point_Bolt_Rear = Node( "BoltRear", g.transform, new Vector3( 0f, 0f, -0.1f ) );
			g.Bolt.Point_Bolt_SafetyLock = Node( "SafetyLock", g.transform, new Vector3( 0f, 0f, -0.01f ) );
			g.HasWrap = wrap != null;
			g.CarrierWrap = wrap;
		} );
	}

	private void Turn( float degrees )
	{
		// Hand angles about the selector's Z axis, counted from up towards the left.
		m_hand.Input.Pos = new Vector3( -(float)System.Math.Sin( degrees * Mathf.Deg2Rad ), (float)System.Math.Cos( degrees * Mathf.Deg2Rad ), 0f );
		Engine.Frame();
	}

	public class RecordingWrap : ClosedBoltCarrierWrap
	{
		public int Changes;

		public override void OnFireModeChanged() { Changes++; }
	}

	[Fact]
	public void ClickCycleGrabOnAClosedBoltGunMovesToTheNextModeAndWraps()
	{
		RecordingWrap wrap = new GameObject( "Wrap" ).AddComponent<RecordingWrap>();
		ClosedBoltWeapon gun = ClosedBoltGun( wrap );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.ClickCycle );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Safe, gun.FireSelector_Modes[0].ModeType );

		selector.BeginInteraction( m_hand );
		Assert.False( selector.IsHeld );
		selector.BeginInteraction( m_hand );
		Assert.Equal( 2, selector.CurModeIndex );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Burst, gun.FireSelector_Modes[0].ModeType );
		Assert.Equal( 2, gun.m_CamBurst );
		Assert.Equal( 3, wrap.Changes );
		Near( Quaternion.Euler( 0f, 0f, 90f ), selector.transform.localRotation );

		selector.SimpleInteraction( m_hand );
		Assert.Equal( 0, selector.CurModeIndex );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Safe, gun.FireSelector_Modes[0].ModeType );
	}

	[Fact]
	public void HybridDragSnapsToTheNearestModeAndTheReleasedPieceReturnsToIt()
	{
		OpenBoltReceiver gun = Build<OpenBoltReceiver>( "SMG", g => g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() } );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.Hybrid );
		Turn( 0f );
		selector.BeginInteraction( m_hand );
		Turn( 0f );
		Turn( 50f );
		Assert.Equal( 1, selector.CurModeIndex );
		Near( Quaternion.Euler( 0f, 0f, 45f ), selector.transform.localRotation );
		Turn( 110f );
		Assert.Equal( 2, selector.CurModeIndex );
		Assert.Equal( OpenBoltReceiver.FireSelectorModeType.Burst, gun.FireSelector_Modes[0].ModeType );
		Assert.Equal( 2, gun.FireSelector_Modes[0].BurstAmount );
		Assert.Equal( 2, gun.m_CamBurst );
		Turn( 80f );
		Assert.Equal( 1, selector.CurModeIndex );
		Near( Quaternion.Euler( 0f, 0f, 60f ), selector.transform.localRotation );

		selector.EndInteraction( m_hand );
		Assert.Equal( 1, selector.CurModeIndex );
		Engine.Frames( 20 );
		Near( Quaternion.Euler( 0f, 0f, 45f ), selector.transform.localRotation );
	}

	[Fact]
	public void HybridTapOrTriggerClickWhileHeldCycles()
	{
		OpenBoltReceiver gun = Build<OpenBoltReceiver>( "SMG", g => g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() } );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.Hybrid );
		Turn( 0f );
		selector.BeginInteraction( m_hand );
		m_hand.Input.TriggerDown = true;
		Turn( 0f );
		Assert.Equal( 1, selector.CurModeIndex );
		m_hand.Input.TriggerDown = false;
		selector.EndInteraction( m_hand );
		Assert.Equal( 2, selector.CurModeIndex );
	}

	[Fact]
	public void BoltActionSelectorWritesSafetyAndBoltLockAndIsBlockedByTheBoltOrACockedHammer()
	{
		BoltActionRifle rifle = Build<BoltActionRifle>( "Rifle", r =>
		{
			r.FireSelector_Modes = new[] { new BoltActionRifle.FireSelectorMode(), new BoltActionRifle.FireSelectorMode() };
			r.m_fireSelectorMode = 1;
			r.BoltHandle = Node( "Handle", r.transform, Vector3.zero ).gameObject.AddComponent<BoltActionRifle_Handle>();
		} );
		AdvanceFireSelector selector = Selector( rifle, AdvanceFireSelector.InteractionMode.ClickCycle, true );
		Assert.Equal( BoltActionRifle.FireSelectorModeType.Safe, rifle.FireSelector_Modes[1].ModeType );
		Assert.True( rifle.FireSelector_Modes[1].IsBoltLocked );
		Engine.Frame();
		Near( 12f, rifle.BoltHandle.MaxRot );
		Assert.True( selector.IsInteractable() );

		selector.BeginInteraction( m_hand );
		Assert.Equal( BoltActionRifle.FireSelectorModeType.Single, rifle.FireSelector_Modes[1].ModeType );
		Assert.False( rifle.FireSelector_Modes[1].IsBoltLocked );
		Engine.Frame();
		Near( 60f, rifle.BoltHandle.MaxRot );

		rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Up;
		Assert.False( selector.IsInteractable() );
		rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
		rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
		Assert.False( selector.IsInteractable() );
		rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
		rifle.BoltHandle.BeginInteraction( Hand() );
		Assert.False( selector.IsInteractable() );
		rifle.BoltHandle.ForceBreakInteraction();
		rifle.IsHammerCocked = true;
		Assert.True( selector.IsInteractable() );
		rifle.RequiresHammerUncockedToToggleFireSelector = true;
		Assert.False( selector.IsInteractable() );
	}

	[Fact]
	public void SafeLimitsTheBoltTravelOfOpenAndClosedBoltGuns()
	{
		OpenBoltReceiver smg = Build<OpenBoltReceiver>( "SMG", g =>
		{
			g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() };
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<OpenBoltReceiverBolt>();
			g.Bolt.Point_Bolt_Forward = Node( "BoltForward", g.transform, Vector3.zero );
			g.Bolt.Point_Bolt_Rear = Node( "BoltRear", g.transform, new Vector3( 0f, 0f, -0.1f ) );
		} );
		AdvanceFireSelector smgSelector = Selector( smg, AdvanceFireSelector.InteractionMode.ClickCycle, true );
		ClosedBoltWeapon rifle = ClosedBoltGun();
		AdvanceFireSelector rifleSelector = Selector( rifle, AdvanceFireSelector.InteractionMode.ClickCycle, true );

		smg.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		rifle.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		Engine.Frame();
		Near( -0.02f, smg.Bolt.transform.localPosition.z );
		Near( -0.02f, rifle.Bolt.transform.localPosition.z );

		smgSelector.SimpleInteraction( m_hand );
		rifleSelector.SimpleInteraction( m_hand );
		smg.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		rifle.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		Engine.Frame();
		Near( -0.08f, smg.Bolt.transform.localPosition.z );
		Near( -0.08f, rifle.Bolt.transform.localPosition.z );
	}

	[Fact]
	public void AkSafetyLockBlocksTheSelectorUnlessTheBoltIsForwardOfIt()
	{
		ClosedBoltWeapon rifle = ClosedBoltGun();
		rifle.Bolt.UsesAKSafetyLock = true;
		AdvanceFireSelector selector = Selector( rifle, AdvanceFireSelector.InteractionMode.ClickCycle );
		Assert.True( selector.IsInteractable() );
		rifle.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.05f );
		Assert.False( selector.IsInteractable() );
	}
}

public class BoltActionExternalSafetyTests : SceneTest
{
	private readonly FVRViveHand m_hand;
	private readonly BoltActionRifle m_rifle;

	public BoltActionExternalSafetyTests()
	{
		m_hand = Hand();
		m_rifle = Build<BoltActionRifle>( "Rifle", r =>
		{
			r.FireSelector_Modes = new[]
			{
				new BoltActionRifle.FireSelectorMode { SelectorPosition = 0f },
				new BoltActionRifle.FireSelectorMode { SelectorPosition = 90f, ModeType = BoltActionRifle.FireSelectorModeType.Single },
			};
			r.BoltHandle = Node( "Handle", r.transform, Vector3.zero ).gameObject.AddComponent<BoltActionRifle_Handle>();
		} );
	}

	private BoltActionExternalSafety Safety( BoltActionExternalSafety.InteractionMode mode, FVRPhysicalObject.InterpStyle style = FVRPhysicalObject.InterpStyle.Rotation )
	{
		return Build<BoltActionExternalSafety>( "Safety", s =>
		{
			s.Mode = mode;
			s.InterpStyle = style;
			s.MinLimit = 0f;
			s.MaxLimit = 90f;
		}, m_rifle.transform );
	}

	private void MoveHand( Vector3 pos )
	{
		m_hand.Input.Pos = pos;
		Engine.Frame();
	}

	[Fact]
	public void HybridTapCyclesAndADragTurnsThePieceToTheNearestMode()
	{
		BoltActionExternalSafety safety = Safety( BoltActionExternalSafety.InteractionMode.Hybrid );
		m_hand.Input.Pos = Vector3.right;
		safety.BeginInteraction( m_hand );
		MoveHand( new Vector3( 1f, 0.01f, 0f ) );
		safety.EndInteraction( m_hand );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Engine.Frames( 10 );
		Near( Quaternion.Euler( 0f, 0f, 90f ), safety.transform.localRotation );

		m_hand.Input.Pos = Vector3.up;
		safety.BeginInteraction( m_hand );
		MoveHand( new Vector3( (float)System.Math.Cos( 50f * Mathf.Deg2Rad ), (float)System.Math.Sin( 50f * Mathf.Deg2Rad ), 0f ) );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Near( Quaternion.Euler( 0f, 0f, 50f ), safety.transform.localRotation );
		MoveHand( new Vector3( (float)System.Math.Cos( 5f * Mathf.Deg2Rad ), (float)System.Math.Sin( 5f * Mathf.Deg2Rad ), 0f ) );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );
		Near( Quaternion.identity, safety.transform.localRotation );
		safety.EndInteraction( m_hand );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );
	}

	[Fact]
	public void ClickCycleGrabTogglesAndASlideMovesAlongTheAxis()
	{
		BoltActionExternalSafety click = Safety( BoltActionExternalSafety.InteractionMode.ClickCycle );
		click.BeginInteraction( m_hand );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Assert.False( click.IsHeld );
		click.BeginInteraction( m_hand );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );

		BoltActionExternalSafety slide = Safety( BoltActionExternalSafety.InteractionMode.DragAndSnap, FVRPhysicalObject.InterpStyle.Translate );
		slide.MaxLimit = 0.01f;
		m_rifle.FireSelector_Modes[1].SelectorPosition = 0.01f;
		slide.MagneticSnapThreshold = 0.002f;
		m_hand.Input.Pos = Vector3.zero;
		slide.BeginInteraction( m_hand );
		MoveHand( new Vector3( 0f, 0f, 0.009f ) );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Near( new Vector3( 0f, 0f, 0.01f ), slide.transform.localPosition );
	}

	[Fact]
	public void SafetyFollowsTheRifleSelectorRules()
	{
		BoltActionExternalSafety safety = Safety( BoltActionExternalSafety.InteractionMode.Hybrid );
		Assert.True( safety.IsInteractable() );
		m_rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Mid;
		Assert.False( safety.IsInteractable() );
		m_rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
		m_rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Mid;
		Assert.False( safety.IsInteractable() );
		m_rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
		m_rifle.BoltHandle.BeginInteraction( Hand() );
		Assert.False( safety.IsInteractable() );
		m_rifle.BoltHandle.ForceBreakInteraction();
		m_rifle.IsHammerCocked = true;
		m_rifle.RequiresHammerUncockedToToggleFireSelector = true;
		Assert.False( safety.IsInteractable() );
	}
}

public class AdvanceCloseBoltReleaseTests : SceneTest
{
	private readonly ClosedBoltWeapon m_gun;
	private readonly AdvanceCloseBoltRelease m_release;

	public AdvanceCloseBoltReleaseTests()
	{
		m_gun = Build<ClosedBoltWeapon>( "Rifle", g =>
		{
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<ClosedBolt>();
			g.Bolt.m_isBoltLocked = true;
		} );
		m_release = Build<AdvanceCloseBoltRelease>( "BoltRelease", r => r.CheckSlapDirection = true, m_gun.transform );
	}

	private static FVRViveHand Slap( Vector3 velocity )
	{
		FVRViveHand hand = Hand();
		hand.Input.VelLinearWorld = velocity;
		return hand;
	}

	[Fact]
	public void HardSlapInTheSlapDirectionReleasesTheLockedBoltOncePerCooldown()
	{
		Assert.Same( m_gun, m_release.Weapon );
		m_release.Poke( Slap( Vector3.back ) );
		Assert.False( m_gun.Bolt.IsBoltLocked() );

		m_gun.Bolt.m_isBoltLocked = true;
		m_release.Poke( Slap( Vector3.back ) );
		Assert.True( m_gun.Bolt.IsBoltLocked() );
		Engine.Frames( 11 );
		m_release.Poke( Slap( Vector3.back ) );
		Assert.False( m_gun.Bolt.IsBoltLocked() );
	}

	[Fact]
	public void SoftWrongWayOrOwnHandSlapsDoNotReleaseTheBolt()
	{
		m_release.Poke( Slap( Vector3.back * 0.4f ) );
		m_release.Poke( Slap( Vector3.forward ) );
		FVRViveHand own = Slap( Vector3.back );
		m_gun.BeginInteraction( own );
		m_release.Poke( own );
		Assert.True( m_gun.Bolt.IsBoltLocked() );
	}

	[Fact]
	public void GrabAndClickReleasesTheBoltAndLetsGo()
	{
		FVRViveHand hand = Hand();
		m_release.BeginInteraction( hand );
		Engine.Frame();
		Assert.True( m_gun.Bolt.IsBoltLocked() );

		hand.IsInStreamlinedMode = true;
		hand.Input.TouchpadDown = true;
		Engine.Frame();
		Assert.True( m_gun.Bolt.IsBoltLocked() );
		hand.Input.BYButtonDown = true;
		Engine.Frame();
		Assert.False( m_gun.Bolt.IsBoltLocked() );
		Assert.False( m_release.IsHeld );

		m_release.BeginInteraction( hand );
		Engine.Frame();
		Assert.False( m_gun.Bolt.IsBoltLocked() );
		Assert.True( m_release.IsHeld );
	}
}
