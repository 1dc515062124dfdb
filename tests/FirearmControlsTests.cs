/*
 * Tests firearm controls (winter trigger, ladder scope, fire selectors, external safety, bolt
 * release, clip removal and bipod controls) by driving simulated hands, advancing frames and
 * checking poses and weapon state. Most fixtures build a weapon and parent the control under it,
 * since these controls act on their parent weapon or one set on them. Selector and safety tests
 * turn a hand around the piece on a 5 cm circle and check both the chosen mode index and the
 * piece's local rotation or position. The bolt-action blocking rules are written once and run
 * against both selector scripts, so a change to those rules shows up in both test classes.
 */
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
		// The winter trigger starts 2 cm below the trigger; once deployed it takes the trigger's
		// pose, and once folded it goes back to this offset.
		weapon.Trigger = Node( "Trigger", weapon.transform, Vector3.zero );
		Transform winter = Node( "WinterTrigger", weapon.transform, new Vector3( 0f, -0.02f, 0f ) );
		Transform pivot = Node( "Pivot", weapon.transform, Vector3.zero );
		WinterTrigger control = Build<WinterTrigger>( "Guard", w =>
		{
			w.Pivot = pivot;
			w.DeployedLocalEuler = new Vector3( 90f, 0f, 0f );
			w.Weapon = weapon;
			w.WinterTriggerTransform = winter;
			// The offset is applied after the trigger's rotation, so with the trigger at 20
			// degrees about X the expected rotation is Euler(20,0,0) × Euler(0,0,10).
			w.RotationOffset = new Vector3( 0f, 0f, 10f );
			w.FollowTranslation = true;
		}, weapon.transform );

		control.SimpleInteraction( Hand() );
		weapon.Trigger.localRotation = Quaternion.Euler( 20f, 0f, 0f );
		// After 3 frames the pivot is more than 10 degrees from both ends, so deployment is
		// animated; by 13 frames it has reached 90.
		Engine.Frames( 3 );
		Assert.True( Quaternion.Angle( Quaternion.identity, pivot.localRotation ) > 10f );
		Assert.True( Quaternion.Angle( Quaternion.Euler( 90f, 0f, 0f ), pivot.localRotation ) > 10f );
		Engine.Frames( 10 );
		Near( Quaternion.Euler( 90f, 0f, 0f ), pivot.localRotation );
		Near( Quaternion.Euler( 20f, 0f, 0f ) * Quaternion.Euler( 0f, 0f, 10f ), winter.localRotation );
		Near( Vector3.zero, winter.localPosition );

		// The second interaction folds it back, and after 13 frames the winter trigger is back in
		// its starting rotation and position.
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
			// Index 1 picks 10 degrees and index 2 picks 20; index 3 is past the end of the list,
			// so the ladder keeps 20.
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

	/// <summary>
	/// Three modes at 0, 45 and 90: safe with the bolt locked, single, and a two-round burst.
	/// </summary>
	private static AdvanceFireSelector.SelectorModeDefinition[] Modes()
	{
		return new[]
		{
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 0f, ModeType = AdvanceFireSelector.FireModeType.Safe, IsBoltLocked = true },
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 45f, ModeType = AdvanceFireSelector.FireModeType.Single },
			new AdvanceFireSelector.SelectorModeDefinition { SelectorPosition = 90f, ModeType = AdvanceFireSelector.FireModeType.Burst, BurstAmount = 2 },
		};
	}

	// The piece sits off the weapon's origin, as on a receiver.
	private AdvanceFireSelector Selector( FVRFireArm gun, AdvanceFireSelector.InteractionMode mode, bool constrain = false )
	{
		return Build<AdvanceFireSelector>( "Selector", s =>
		{
			s.Modes = Modes();
			s.Mode = mode;
			s.ConstrainBoltOnSafe = constrain;
			// The offset keeps the piece away from the weapon's origin, so a hand angle measured
			// around the piece differs from one measured around the gun.
			s.transform.localPosition = new Vector3( 0.03f, 0.02f, 0f );
		}, gun.transform );
	}

	/// <summary>
	/// A closed-bolt gun with one fire selector mode slot for the selector to write into, a bolt
	/// that runs from 0 back to −0.1, and a safety lock point at −0.01.
	/// </summary>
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

	private void Turn( AdvanceFireSelector selector, float degrees )
	{
		// Hand angles about the selector's Z axis, counted from up towards the left, 5 cm from the piece.
		m_hand.Input.Pos = selector.transform.position + 0.05f * new Vector3( -(float)System.Math.Sin( degrees * Mathf.Deg2Rad ), (float)System.Math.Cos( degrees * Mathf.Deg2Rad ), 0f );
		Engine.Frame();
	}

	/// <summary>
	/// Counts fire mode change notifications, so a test can check how many times the selector
	/// reported a change.
	/// </summary>
	public class RecordingWrap : ClosedBoltCarrierWrap
	{
		public int Changes;

		public override void OnFireModeChanged() { Changes++; }
	}

	[Fact]
	public void ClickCycleGrabOnAClosedBoltGunMovesToTheNextModeAndWraps()
	{
		// The gun starts in safe, written by the selector from mode 0 at setup.
		RecordingWrap wrap = new GameObject( "Wrap" ).AddComponent<RecordingWrap>();
		ClosedBoltWeapon gun = ClosedBoltGun( wrap );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.ClickCycle );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Safe, gun.FireSelector_Modes[0].ModeType );

		// In click-cycle mode a grab only moves on one mode and does not keep the piece held.
		selector.BeginInteraction( m_hand );
		Assert.False( selector.IsHeld );
		selector.BeginInteraction( m_hand );
		// After two grabs the selector is at burst, the gun's single mode slot reads burst with a
		// burst count of 2, and the wrap has seen 3 change notifications.
		Assert.Equal( 2, selector.CurModeIndex );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Burst, gun.FireSelector_Modes[0].ModeType );
		Assert.Equal( 2, gun.m_CamBurst );
		Assert.Equal( 3, wrap.Changes );
		Near( Quaternion.Euler( 0f, 0f, 90f ), selector.transform.localRotation );

		// A simple interaction from the last mode wraps back to 0.
		selector.SimpleInteraction( m_hand );
		Assert.Equal( 0, selector.CurModeIndex );
		Assert.Equal( ClosedBoltWeapon.FireSelectorModeType.Safe, gun.FireSelector_Modes[0].ModeType );
	}

	[Fact]
	public void HybridDragFollowsTheTurnSinceTheGrabSnapsToTheNearestModeAndTheReleasedPieceReturnsToIt()
	{
		OpenBoltReceiver gun = Build<OpenBoltReceiver>( "SMG", g => g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() } );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.Hybrid );
		// The hand is placed at 0 before the grab, so the grab point is the zero of the drag.
		Turn( selector, 0f );
		selector.BeginInteraction( m_hand );
		// Fifteen 3-degree steps reach 45, the single mode, with the piece at 45.
		for (int step = 1; step <= 15; step++) Turn( selector, 3f * step );
		Assert.Equal( 1, selector.CurModeIndex );
		Near( Quaternion.Euler( 0f, 0f, 45f ), selector.transform.localRotation );
		// Between modes the held piece follows the hand freely, here to 60.
		Turn( selector, 60f );
		Near( Quaternion.Euler( 0f, 0f, 60f ), selector.transform.localRotation );
		// 110 is past the last mode, so the nearest mode is burst at 90, which is written to the
		// gun.
		Turn( selector, 110f );
		Assert.Equal( 2, selector.CurModeIndex );
		Assert.Equal( OpenBoltReceiver.FireSelectorModeType.Burst, gun.FireSelector_Modes[0].ModeType );
		Assert.Equal( 2, gun.FireSelector_Modes[0].BurstAmount );
		Assert.Equal( 2, gun.m_CamBurst );
		Turn( selector, 80f );
		Near( Quaternion.Euler( 0f, 0f, 80f ), selector.transform.localRotation );
		// At 60 the nearest mode is 45 again, so the index goes back to 1.
		Turn( selector, 60f );
		Assert.Equal( 1, selector.CurModeIndex );

		selector.EndInteraction( m_hand );
		Assert.Equal( 1, selector.CurModeIndex );
		// Letting go keeps mode 1, and the piece swings back to 45 within 20 frames.
		Engine.Frames( 20 );
		Near( Quaternion.Euler( 0f, 0f, 45f ), selector.transform.localRotation );
	}

	[Fact]
	public void HybridTapWithASmallWobbleOrATriggerClickWhileHeldMovesOneMode()
	{
		OpenBoltReceiver gun = Build<OpenBoltReceiver>( "SMG", g => g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() } );
		AdvanceFireSelector selector = Selector( gun, AdvanceFireSelector.InteractionMode.Hybrid );
		Turn( selector, 0f );
		selector.BeginInteraction( m_hand );
		// A 2-degree wobble between grab and release counts as a tap and steps one mode, 0 to 1.
		Turn( selector, 2f );
		selector.EndInteraction( m_hand );
		Assert.Equal( 1, selector.CurModeIndex );

		selector.BeginInteraction( m_hand );
		// A trigger press while held also steps one mode, here to burst.
		m_hand.Input.TriggerDown = true;
		Turn( selector, 2f );
		Assert.Equal( 2, selector.CurModeIndex );
		m_hand.Input.TriggerDown = false;
		// A 5-degree move and release leave the mode at 2 with the piece at 90.
		Turn( selector, 5f );
		selector.EndInteraction( m_hand );
		Assert.Equal( 2, selector.CurModeIndex );
		Near( Quaternion.Euler( 0f, 0f, 90f ), selector.transform.localRotation );

		// A click after a drag moves on from where the hand is now.
		selector.BeginInteraction( m_hand );
		// Grabbed with the hand at 5 and the piece at 90, moving the hand to −40 is a 45-degree
		// turn back, so the piece lands on 45 and mode 1.
		Turn( selector, -40f );
		Assert.Equal( 1, selector.CurModeIndex );
		m_hand.Input.TriggerDown = true;
		// The trigger click steps on from mode 1 to 2, not from the mode held before the drag.
		Turn( selector, -40f );
		m_hand.Input.TriggerDown = false;
		Turn( selector, -40f );
		Assert.Equal( 2, selector.CurModeIndex );
	}

	[Fact]
	public void HybridSlideCountsTheHandsTravelSinceTheGrab()
	{
		OpenBoltReceiver gun = Build<OpenBoltReceiver>( "SMG", g => g.FireSelector_Modes = new[] { new OpenBoltReceiver.FireSelectorMode() } );
		AdvanceFireSelector slide = Build<AdvanceFireSelector>( "Slide", s =>
		{
			s.Modes = Modes();
			// Modes on the slide are placed 2 cm apart: 0, 0.02 and 0.04 along the travel axis.
			s.Modes[1].SelectorPosition = 0.02f;
			s.Modes[2].SelectorPosition = 0.04f;
			s.InterpStyle = FVRPhysicalObject.InterpStyle.Translate;
			// A slide position within 4 mm of a mode snaps to that mode.
			s.MagneticSnapThreshold = 0.004f;
			s.transform.localPosition = new Vector3( 0.03f, 0.02f, 0f );
		}, gun.transform );
		m_hand.Input.Pos = Vector3.zero;
		slide.BeginInteraction( m_hand );
		// After a 1 cm hand move and one frame, the slide is still at its starting position.
		m_hand.Input.Pos = new Vector3( 0f, 0f, 0.01f );
		Engine.Frame();
		Near( new Vector3( 0.03f, 0.02f, 0f ), slide.transform.localPosition );

		// 2.3 cm of hand travel since the grab is within 4 mm of the 0.02 mode, so the slide snaps
		// there and reports mode 1.
		m_hand.Input.Pos = new Vector3( 0f, 0f, 0.023f );
		Engine.Frames( 2 );
		Assert.Equal( 1, slide.CurModeIndex );
		Near( new Vector3( 0.03f, 0.02f, 0.02f ), slide.transform.localPosition );
	}

	[Fact]
	public void BoltActionSelectorWritesSafetyAndBoltLockAndIsBlockedByTheBoltOrACockedHammer()
	{
		BoltActionRifle rifle = Build<BoltActionRifle>( "Rifle", r =>
		{
			r.FireSelector_Modes = new[] { new BoltActionRifle.FireSelectorMode(), new BoltActionRifle.FireSelectorMode() };
			// The rifle's current selector slot is 1, so the selector writes its mode into
			// FireSelector_Modes[1] and leaves slot 0 alone.
			r.m_fireSelectorMode = 1;
			r.BoltHandle = Node( "Handle", r.transform, Vector3.zero ).gameObject.AddComponent<BoltActionRifle_Handle>();
		} );
		// The last argument constrains the bolt on safe, so safe also marks the rifle's mode as
		// bolt-locked.
		AdvanceFireSelector selector = Selector( rifle, AdvanceFireSelector.InteractionMode.ClickCycle, true );
		Assert.Equal( BoltActionRifle.FireSelectorModeType.Safe, rifle.FireSelector_Modes[1].ModeType );
		Assert.True( rifle.FireSelector_Modes[1].IsBoltLocked );
		Engine.Frame();
		// In safe the bolt handle's maximum rotation becomes 12; after a click to single it
		// becomes 60.
		Near( 12f, rifle.BoltHandle.MaxRot );
		Assert.True( selector.IsInteractable() );

		selector.BeginInteraction( m_hand );
		Assert.Equal( BoltActionRifle.FireSelectorModeType.Single, rifle.FireSelector_Modes[1].ModeType );
		Assert.False( rifle.FireSelector_Modes[1].IsBoltLocked );
		Engine.Frame();
		Near( 60f, rifle.BoltHandle.MaxRot );

		AssertBlockedByTheBoltOrACockedHammer( rifle, selector );
	}

	// The bolt-action rifle's own selector rules, shared by both selector scripts.
	internal static void AssertBlockedByTheBoltOrACockedHammer( BoltActionRifle rifle, FVRInteractiveObject selector )
	{
		// Each of these blocks the selector: the bolt handle up, the bolt drawn rear, or the bolt
		// handle held by a hand.
		rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Up;
		Assert.False( selector.IsInteractable() );
		rifle.BoltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
		rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
		Assert.False( selector.IsInteractable() );
		rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
		rifle.BoltHandle.BeginInteraction( Hand() );
		Assert.False( selector.IsInteractable() );
		rifle.BoltHandle.ForceBreakInteraction();
		// A cocked hammer only blocks the selector once the rifle requires an uncocked hammer to
		// change modes.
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

		// In safe, a bolt pushed back to −0.08 is pulled forward to −0.02 within one frame on both
		// guns.
		smg.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		rifle.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.08f );
		Engine.Frame();
		Near( -0.02f, smg.Bolt.transform.localPosition.z );
		Near( -0.02f, rifle.Bolt.transform.localPosition.z );

		// After one click both selectors leave safe, and the bolt stays at −0.08.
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
		// With the AK-style lock on, a bolt moved to −0.05 is behind the −0.01 safety lock point
		// and blocks the selector.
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

	/// <summary>
	/// The safety turns 0 to 90 degrees and writes its choice into the rifle's selector index; the
	/// two rifle modes sit at 0 and 90.
	/// </summary>
	private BoltActionExternalSafety Safety( BoltActionExternalSafety.InteractionMode mode, FVRPhysicalObject.InterpStyle style = FVRPhysicalObject.InterpStyle.Rotation )
	{
		return Build<BoltActionExternalSafety>( "Safety", s =>
		{
			s.Mode = mode;
			s.InterpStyle = style;
			s.MinLimit = 0f;
			s.MaxLimit = 90f;
			s.transform.localPosition = new Vector3( 0.03f, 0.02f, 0f );
		}, m_rifle.transform );
	}

	private void MoveHand( Vector3 pos )
	{
		m_hand.Input.Pos = pos;
		Engine.Frame();
	}

	// The hand 5 cm from the piece, at that angle about its Z axis from its right.
	private static Vector3 At( BoltActionExternalSafety safety, float degrees )
	{
		// At 0 degrees the hand is 5 cm to the right of the piece; positive angles go
		// anticlockwise, towards up.
		return safety.transform.position + 0.05f * new Vector3( (float)System.Math.Cos( degrees * Mathf.Deg2Rad ), (float)System.Math.Sin( degrees * Mathf.Deg2Rad ), 0f );
	}

	[Fact]
	public void HybridTapCyclesAndADragTurnsThePieceToTheNearestModeAndStopsAtTheEnds()
	{
		BoltActionExternalSafety safety = Safety( BoltActionExternalSafety.InteractionMode.Hybrid );
		m_hand.Input.Pos = At( safety, 0f );
		safety.BeginInteraction( m_hand );
		// A 10-degree move before release counts as a tap and toggles to mode 1, and the piece
		// turns to 90 over the next 10 frames.
		MoveHand( At( safety, 10f ) );
		safety.EndInteraction( m_hand );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Engine.Frames( 10 );
		Near( Quaternion.Euler( 0f, 0f, 90f ), safety.transform.localRotation );

		safety.BeginInteraction( m_hand );
		// On the second grab the piece ends at 50 with the hand at 50; mode 1 at 90 stays nearest.
		MoveHand( At( safety, 50f ) );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Near( Quaternion.Euler( 0f, 0f, 50f ), safety.transform.localRotation );
		// At 5 degrees mode 0 is nearest; the piece snaps to 0 and the rifle's mode becomes 0.
		MoveHand( At( safety, 5f ) );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );
		Near( Quaternion.identity, safety.transform.localRotation );
		// The hand at −8 is past MinLimit, so the piece stays at 0.
		MoveHand( At( safety, -8f ) );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );
		Near( Quaternion.identity, safety.transform.localRotation );
		safety.EndInteraction( m_hand );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );
	}

	[Fact]
	public void ClickCycleGrabTogglesAndASlideMovesAlongTheAxis()
	{
		// Click-cycle grabs toggle the mode without keeping the piece held; a second grab toggles
		// back.
		BoltActionExternalSafety click = Safety( BoltActionExternalSafety.InteractionMode.ClickCycle );
		click.BeginInteraction( m_hand );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Assert.False( click.IsHeld );
		click.BeginInteraction( m_hand );
		Assert.Equal( 0, m_rifle.m_fireSelectorMode );

		BoltActionExternalSafety slide = Safety( BoltActionExternalSafety.InteractionMode.DragAndSnap, FVRPhysicalObject.InterpStyle.Translate );
		// The slide travels 1 cm, with mode 1 at that end and a 2 mm snap distance.
		slide.MaxLimit = 0.01f;
		m_rifle.FireSelector_Modes[1].SelectorPosition = 0.01f;
		slide.MagneticSnapThreshold = 0.002f;
		m_hand.Input.Pos = Vector3.zero;
		slide.BeginInteraction( m_hand );
		// 9 mm of travel is within 2 mm of the 1 cm mode, so the slide snaps there.
		MoveHand( new Vector3( 0f, 0f, 0.009f ) );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Near( new Vector3( 0.03f, 0.02f, 0.01f ), slide.transform.localPosition );
		slide.EndInteraction( m_hand );

		slide.BeginInteraction( m_hand );
		// The hand is still at 9 mm when grabbed; moving to 5 mm is 4 mm back, so the slide sits
		// at 10 − 4 = 6 mm, still nearer mode 1.
		MoveHand( new Vector3( 0f, 0f, 0.005f ) );
		Assert.Equal( 1, m_rifle.m_fireSelectorMode );
		Near( new Vector3( 0.03f, 0.02f, 0.006f ), slide.transform.localPosition );
	}

	[Fact]
	public void SafetyFollowsTheRifleSelectorRules()
	{
		BoltActionExternalSafety safety = Safety( BoltActionExternalSafety.InteractionMode.Hybrid );
		Assert.True( safety.IsInteractable() );
		AdvanceFireSelectorTests.AssertBlockedByTheBoltOrACockedHammer( m_rifle, safety );
	}
}

public class AdvanceCloseBoltReleaseTests : SceneTest
{
	private readonly ClosedBoltWeapon m_gun;
	private readonly AdvanceCloseBoltRelease m_release;

	public AdvanceCloseBoltReleaseTests()
	{
		// The bolt starts locked so each test can check whether a slap or click unlocks it.
		m_gun = Build<ClosedBoltWeapon>( "Rifle", g =>
		{
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<ClosedBolt>();
			g.Bolt.m_isBoltLocked = true;
		} );
		// Built under the gun, and the first test expects its Weapon field to point at that gun.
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
		// A slap backwards at speed 1 unlocks the bolt.
		m_release.Poke( Slap( Vector3.back ) );
		Assert.False( m_gun.Bolt.IsBoltLocked() );

		m_gun.Bolt.m_isBoltLocked = true;
		m_release.Poke( Slap( Vector3.back ) );
		Assert.True( m_gun.Bolt.IsBoltLocked() );
		// A second slap straight after is ignored; after 11 frames a slap works again.
		Engine.Frames( 11 );
		m_release.Poke( Slap( Vector3.back ) );
		Assert.False( m_gun.Bolt.IsBoltLocked() );
	}

	[Fact]
	public void SoftWrongWayOrOwnHandSlapsDoNotReleaseTheBolt()
	{
		// A slap at 0.4, a forward slap and a slap from the hand holding the gun all leave the
		// bolt locked.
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

		// In streamlined mode the touchpad does nothing; the B/Y button releases the bolt and lets
		// go of the control.
		hand.IsInStreamlinedMode = true;
		hand.Input.TouchpadDown = true;
		Engine.Frame();
		Assert.True( m_gun.Bolt.IsBoltLocked() );
		hand.Input.BYButtonDown = true;
		Engine.Frame();
		Assert.False( m_gun.Bolt.IsBoltLocked() );
		Assert.False( m_release.IsHeld );

		// Grabbing again once the bolt is free keeps the control held.
		m_release.BeginInteraction( hand );
		Engine.Frame();
		Assert.False( m_gun.Bolt.IsBoltLocked() );
		Assert.True( m_release.IsHeld );
	}
}

public class ClosedBoltClipRemovalTests : SceneTest
{
	private readonly FVRViveHand m_hand;
	private readonly ClosedBoltWeapon m_gun;

	public ClosedBoltClipRemovalTests()
	{
		m_hand = Hand();
		m_gun = Build<ClosedBoltWeapon>( "SKS", g =>
		{
			// The bolt starts at −0.03, 1 cm behind the lock point at −0.02 where a clip can hold
			// it.
			g.Bolt = Node( "Bolt", g.transform, new Vector3( 0f, 0f, -0.03f ) ).gameObject.AddComponent<ClosedBolt>();
			g.Bolt.Point_Bolt_Forward = Node( "BoltForward", g.transform, Vector3.zero );
			g.Bolt.Point_Bolt_LockPoint = Node( "LockPoint", g.transform, new Vector3( 0f, 0f, -0.02f ) );
		} );
	}

	private ClosedBoltClipRemoval Removal( bool block = false )
	{
		return Build<ClosedBoltClipRemoval>( "ClipRemoval", r =>
		{
			r.Weapon = m_gun;
			r.EnableDebugLogging = false;
			r.BlockWhenClipHasRounds = block;
		} );
	}

	private FVRFireArmClip LoadClip( int rounds, int capacity )
	{
		m_gun.Clip = new GameObject( "Clip" ).AddComponent<FVRFireArmClip>();
		m_gun.Clip.m_numRounds = rounds;
		m_gun.Clip.m_capacity = capacity;
		return m_gun.Clip;
	}

	/// <summary>
	/// Resets the bolt to −0.03 each time, so every push starts from the same place and only the
	/// hand's forward speed differs.
	/// </summary>
	private void PushBolt( float speed )
	{
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.03f );
		m_hand.Input.VelLinearWorld = Vector3.forward * speed;
		Engine.Frame();
	}

	[Fact]
	public void PushingTheBoltHomeFastEnoughForAFullClipKnocksItOutAndSlowerHoldsTheBolt()
	{
		Removal();
		LoadClip( 5, 5 );
		m_gun.Bolt.BeginInteraction( m_hand );
		// With a full 5/5 clip, 2.9 is too slow: the clip stays and the bolt is held at the lock
		// point, in both its transform and its tracked Z.
		PushBolt( 2.9f );
		Assert.NotNull( m_gun.Clip );
		Near( -0.02f, m_gun.Bolt.transform.localPosition.z );
		Near( -0.02f, m_gun.Bolt.m_boltZ_current );
		PushBolt( 3f );
		Assert.Null( m_gun.Clip );
	}

	[Fact]
	public void ThresholdFollowsTheClipFill()
	{
		Removal();
		m_gun.Bolt.BeginInteraction( m_hand );
		// The speeds bracket a threshold that grows with the fill: 1/4 needs between 1.45 and 1.55
		// and 3/4 between 2.45 and 2.55, which fits 1 + 2 × rounds/capacity together with 3 for a
		// full clip.
		LoadClip( 1, 4 );
		PushBolt( 1.45f );
		Assert.NotNull( m_gun.Clip );
		PushBolt( 1.55f );
		Assert.Null( m_gun.Clip );

		LoadClip( 3, 4 );
		PushBolt( 2.45f );
		Assert.NotNull( m_gun.Clip );
		PushBolt( 2.55f );
		Assert.Null( m_gun.Clip );

		// With an empty clip and no hand, a bolt placed further back, at −0.05, does not remove
		// the clip.
		LoadClip( 0, 4 );
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.05f );
		Engine.Frame();
		Assert.NotNull( m_gun.Clip );
	}

	[Fact]
	public void BlockingHoldsTheBoltWhileRoundsRemain()
	{
		Removal( true );
		LoadClip( 1, 5 );
		// With blocking on and a round left, a bolt placed at −0.005 is pulled back to the −0.02
		// lock point.
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.005f );
		Engine.Frame();
		Near( -0.02f, m_gun.Bolt.transform.localPosition.z );
		m_gun.Bolt.BeginInteraction( m_hand );
		// Even a push at 10 is held while a round remains; once the clip is empty, a push at 1
		// removes it.
		PushBolt( 10f );
		Assert.NotNull( m_gun.Clip );
		Near( -0.02f, m_gun.Bolt.transform.localPosition.z );
		m_gun.Clip.m_numRounds = 0;
		PushBolt( 1f );
		Assert.Null( m_gun.Clip );
	}

	[Fact]
	public void WithoutAHandTheBoltsOwnForwardSpeedCounts()
	{
		Removal();
		LoadClip( 0, 5 );
		// Without a hand the bolt's own forward motion counts: a step to −0.041 keeps the clip and
		// a step to −0.01 removes it.
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.06f );
		Engine.Frame();
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.041f );
		Engine.Frame();
		Assert.NotNull( m_gun.Clip );
		m_gun.Bolt.transform.localPosition = new Vector3( 0f, 0f, -0.01f );
		Engine.Frame();
		Assert.Null( m_gun.Clip );

		LoadClip( 0, 5 );
		Engine.Frame();
		// A bolt speed of 1.2 also removes an empty clip.
		m_gun.Bolt.m_curBoltSpeed = 1.2f;
		Engine.Frame();
		Assert.Null( m_gun.Clip );
	}
}

public class AdvanceBipodControlsTests : SceneTest
{
	private readonly FVRFireArm m_gun;
	private readonly FVRViveHand m_hand;

	public AdvanceBipodControlsTests()
	{
		m_hand = Hand();
		m_gun = Build<FVRFireArm>( "MG", g =>
		{
			g.RecoilingPoseHolder = Node( "PoseHolder", g.transform, Vector3.zero );
			g.StockPos = Node( "Stock", g.transform, new Vector3( 0f, 0f, -0.5f ) );
		} );
	}

	/// <summary>
	/// A bipod that unfolds 90 degrees about X, with legs spreading to ±20 degrees in yaw and
	/// separate pose lists for each style, so one setup serves every style.
	/// </summary>
	private FVRFireArmBipod Bipod( FVRFireArmBipod.BipodStyle style )
	{
		return Build<FVRFireArmBipod>( "Bipod", b =>
		{
			b.FireArm = m_gun;
			b.Style = style;
			b.UnFoldedXRot = 90f;
			b.BaseClip = Node( "BaseClip", b.transform, Vector3.zero );
			b.BipodLegs = new[] { Node( "LegL", b.transform, Vector3.zero ), Node( "LegR", b.transform, Vector3.zero ) };
			b.BipodFeet = new[] { Node( "FootL", b.BipodLegs[0], Vector3.down ), Node( "FootR", b.BipodLegs[1], Vector3.down ) };
			b.ExpandedLegYAngle = new[] { -20f, 20f };
			b.FoldedRPK = new List<Vector3> { new Vector3( 0f, 0f, 10f ), new Vector3( 0f, 0f, -10f ) };
			b.UnFoldedRPK = new List<Vector3> { new Vector3( 80f, 0f, 10f ), new Vector3( 80f, 0f, -10f ) };
			b.FoldedPosStroner = new List<Vector3> { Vector3.zero, Vector3.zero };
			b.UnFoldedPosStroner = new List<Vector3> { new Vector3( -0.02f, 0f, 0f ), new Vector3( 0.02f, 0f, 0f ) };
			b.SupportBits = new[] { Node( "Support", b.transform, Vector3.zero ) };
			b.SupportBitsClosedRot = new[] { Vector3.zero };
			b.SupportBitsOpenRot = new[] { new Vector3( 0f, 30f, 0f ) };
			b.UsesExtendyBits = true;
			b.Bit1 = Node( "Bit1", b.transform, Vector3.zero );
			b.LocalPosExpanded1 = new Vector3( 0f, -0.1f, 0f );
			b.UsesExtraRotateBits = true;
			b.ExtraRotateBits = new List<Transform> { Node( "Latch", b.transform, Vector3.zero ) };
			b.ExtraRotateBits_Closed = new List<Vector3> { Vector3.zero };
			b.ExtraRotateBits_Open = new List<Vector3> { new Vector3( 0f, 0f, 45f ) };
			b.MLDistances = new List<float> { 0.1f, 0.2f, 0.3f };
			// Layer 9 as a bit mask, the layer the bench in the recoil test uses.
			b.LM_BipodTouch = 1 << 9;
		}, m_gun.transform );
	}

	/// <summary>
	/// Adds a folded foregrip and one extra rotating and one extra sliding part, which deployment
	/// is expected to move as well.
	/// </summary>
	private AdvanceBipodControls Controls( FVRFireArmBipod bipod )
	{
		return Build<AdvanceBipodControls>( "BipodControls", c =>
		{
			c.Bipod = bipod;
			c.FoldedForegrip = Node( "FoldedGrip", bipod.transform, Vector3.zero ).gameObject.AddComponent<FVRAlternateGrip>();
			c.ExtraRotatingParts.Add( new AdvanceBipodControls.RotatingPart { TargetTransform = Node( "Collar", bipod.transform, Vector3.zero ), OpenEuler = new Vector3( 0f, 90f, 0f ) } );
			c.ExtraSlidingParts.Add( new AdvanceBipodControls.SlidingPart { TargetTransform = Node( "Sleeve", bipod.transform, Vector3.zero ), OpenLocalPos = new Vector3( 0f, 0f, 0.05f ) } );
		}, m_gun.transform );
	}

	[Fact]
	public void DeployingAnimatesLegsFeetAndEveryExtraPartAndFoldingHidesTheFeetAgain()
	{
		FVRFireArmBipod bipod = Bipod( FVRFireArmBipod.BipodStyle.Vanilla );
		AdvanceBipodControls controls = Controls( bipod );
		Assert.False( bipod.BipodFeet[0].gameObject.activeSelf );
		Assert.True( controls.FoldedForegrip.gameObject.activeSelf );
		// The grip is held when the bipod opens, to check that deploying also releases it.
		controls.FoldedForegrip.BeginInteraction( m_hand );

		bipod.Toggle();
		Engine.Frame();
		Assert.False( controls.FoldedForegrip.gameObject.activeSelf );
		Assert.False( controls.FoldedForegrip.IsHeld );
		// After one frame the legs are 12% of the way, 0.12 × 90 = 10.8 degrees, and the feet are
		// already shown; nine more frames reach full deployment.
		Near( Quaternion.Euler( 90f * 0.12f, 0f, 0f ), bipod.BipodLegs[0].localRotation );
		Assert.True( bipod.BipodFeet[1].gameObject.activeSelf );

		Engine.Frames( 9 );
		Near( Quaternion.Euler( 90f, 0f, 0f ), bipod.BipodLegs[1].localRotation );
		Near( Quaternion.Euler( 0f, 30f, 0f ), bipod.SupportBits[0].localRotation );
		Near( new Vector3( 0f, -0.1f, 0f ), bipod.Bit1.localPosition );
		Near( Quaternion.Euler( 0f, 0f, 45f ), bipod.ExtraRotateBits[0].localRotation );
		Near( Quaternion.Euler( 0f, 90f, 0f ), controls.ExtraRotatingParts[0].TargetTransform.localRotation );
		Near( new Vector3( 0f, 0f, 0.05f ), controls.ExtraSlidingParts[0].TargetTransform.localPosition );

		// Folding takes the legs back, hides the feet and shows the grip again within 10 frames.
		bipod.Toggle();
		Engine.Frames( 10 );
		Near( Quaternion.identity, bipod.BipodLegs[0].localRotation );
		Assert.False( bipod.BipodFeet[0].gameObject.activeSelf );
		Assert.True( controls.FoldedForegrip.gameObject.activeSelf );

		// Without smooth deployment each toggle reaches its end pose in a single frame.
		controls.EnableSmoothDeployment = false;
		bipod.Toggle();
		Engine.Frame();
		Near( Quaternion.Euler( 90f, 0f, 0f ), bipod.BipodLegs[0].localRotation );
		bipod.Toggle();
		Engine.Frame();
		Near( Quaternion.identity, bipod.BipodLegs[0].localRotation );
	}

	[Fact]
	public void EachStyleDeploysItsOwnJointsAndTheTestToggleWorksInEditAndPlayMode()
	{
		// In edit mode the test toggle sets the final pose at once; it is set back to play mode
		// near the end of the test.
		Application.isPlaying = false;
		FVRFireArmBipod slide = Bipod( FVRFireArmBipod.BipodStyle.SimpleSlide );
		Controls( slide ).TestToggleDeploy();
		Assert.True( slide.m_isBipodExpanded );
		Near( Quaternion.Euler( 90f, 0f, 0f ), slide.BaseClip.localRotation );
		Near( Quaternion.Euler( 0f, 20f, 0f ), slide.BipodLegs[1].localRotation );

		// This style starts from its folded list, so its feet are shown and leg 0 is at 10 degrees
		// about Z before deployment.
		FVRFireArmBipod rpk = Bipod( FVRFireArmBipod.BipodStyle.RPK );
		AdvanceBipodControls rpkControls = Controls( rpk );
		Assert.True( rpk.BipodFeet[0].gameObject.activeSelf );
		Near( Quaternion.Euler( 0f, 0f, 10f ), rpk.BipodLegs[0].localRotation );
		rpkControls.TestToggleDeploy();
		Near( Quaternion.Euler( 80f, 0f, 10f ), rpk.BipodLegs[0].localRotation );
		Assert.Equal( Vector3.zero, rpk.BipodLegs[0].localPosition );

		// This style takes both the rotation list and the position list, so leg 1 ends at
		// (80,0,−10) and 2 cm to the side.
		FVRFireArmBipod quad = Bipod( FVRFireArmBipod.BipodStyle.Quad );
		Controls( quad ).TestToggleDeploy();
		Near( Quaternion.Euler( 80f, 0f, -10f ), quad.BipodLegs[1].localRotation );
		Near( new Vector3( 0.02f, 0f, 0f ), quad.BipodLegs[1].localPosition );

		Application.isPlaying = true;
		GM.CurrentPlayerBody = new FVRPlayerBody();
		// In play mode the test toggle folds the bipod but leaves the pose to animate, reaching
		// the folded pose by 10 frames.
		rpkControls.TestToggleDeploy();
		Assert.False( rpk.m_isBipodExpanded );
		Near( Quaternion.Euler( 80f, 0f, 10f ), rpk.BipodLegs[0].localRotation );
		Engine.Frames( 10 );
		Near( Quaternion.Euler( 0f, 0f, 10f ), rpk.BipodLegs[0].localRotation );
	}

	[Fact]
	public void TouchpadNearTheBipodCyclesLegLengthAndFoldingRetractsIt()
	{
		FVRFireArmBipod bipod = Bipod( FVRFireArmBipod.BipodStyle.Vanilla );
		bipod.UsesMultiLength = true;
		AdvanceBipodControls controls = Controls( bipod );
		// Folding resets the leg-length index to 1; CyclePrevLength then steps it to 0.
		controls.DefaultRetractIndex = 1;
		bipod.Toggle();
		FVRViveHand other = Hand();
		m_hand.OtherHand = other;
		m_gun.BeginInteraction( m_hand );
		// The other hand is 20 cm from the bipod, near enough for its touchpad to change leg
		// length.
		other.Input.Pos = bipod.transform.position + Vector3.left * 0.2f;

		// Right on the touchpad gives index 1; left held over two frames gives 2.
		other.Input.TouchpadDown = true;
		other.Input.TouchpadAxes = Vector2.right;
		Engine.Frame();
		Assert.Equal( 1, bipod.m_mlIndex );
		other.Input.TouchpadAxes = Vector2.left;
		Engine.Frame();
		Engine.Frame();
		Assert.Equal( 2, bipod.m_mlIndex );
		other.Input.TouchpadDown = false;

		// With the other hand moved away, the B/Y button on the hand holding the gun sets the
		// index to 0.
		other.Input.Pos = Vector3.right;
		m_hand.IsInStreamlinedMode = true;
		m_hand.Input.BYButtonDown = true;
		Engine.Frame();
		Assert.Equal( 0, bipod.m_mlIndex );
		m_hand.Input.BYButtonDown = false;

		bipod.Toggle();
		Engine.Frame();
		Assert.Equal( 1, bipod.m_mlIndex );
		controls.CyclePrevLength();
		Assert.Equal( 0, bipod.m_mlIndex );
	}

	[Fact]
	public void LiftingTheHeldGunBreaksTheBipodOffTheGround()
	{
		FVRFireArmBipod bipod = Bipod( FVRFireArmBipod.BipodStyle.Vanilla );
		Controls( bipod );
		bipod.Toggle();
		bipod.m_isBipodActive = true;
		m_gun.BeginInteraction( m_hand );
		// The deployed, active bipod stays active while the gun is lifted at 0.3 and comes off the
		// ground at 0.4.
		m_hand.Input.VelLinearWorld = Vector3.up * 0.3f;
		Engine.Frame();
		Assert.True( bipod.m_isBipodActive );
		m_hand.Input.VelLinearWorld = Vector3.up * 0.4f;
		Engine.Frame();
		Assert.False( bipod.m_isBipodActive );
	}

	[Fact]
	public void PreloadAndARestingRearMonopodDampTheRecoil()
	{
		FVRFireArmBipod bipod = Bipod( FVRFireArmBipod.BipodStyle.Vanilla );
		AdvanceBipodControls controls = Controls( bipod );
		bipod.Toggle();
		bipod.m_isBipodActive = true;
		m_gun.BeginInteraction( m_hand );
		m_gun.RecoilingPoseHolder.localEulerAngles = new Vector3( -10f, 8f, 0f );
		Engine.Frame();
		Near( Quaternion.Euler( -10f, 8f, 0f ), m_gun.RecoilingPoseHolder.localRotation );

		// With the hand drawn back 3 cm the pitch kick is halved, −10 to −5, and the yaw is
		// unchanged.
		m_hand.Input.FilteredPos = Vector3.back * 0.03f;
		m_gun.RecoilingPoseHolder.localEulerAngles = new Vector3( -10f, 8f, 0f );
		Engine.Frame();
		Near( Quaternion.Euler( -5f, 8f, 0f ), m_gun.RecoilingPoseHolder.localRotation );

		controls.EnableRearMonopod = true;
		// The bench is on layer 9 and under the stock, so the rear monopod rests on it; pitch and
		// yaw are then both a quarter, −1.25 and 2.
		Box<BoxCollider>( "Bench", new Vector3( 0f, -0.6f, -0.5f ), Vector3.one, 9 );
		m_gun.RecoilingPoseHolder.localEulerAngles = new Vector3( -10f, 8f, 0f );
		Engine.Frame();
		Near( Quaternion.Euler( -1.25f, 2f, 0f ), m_gun.RecoilingPoseHolder.localRotation );
	}

	[Fact]
	public void TraversingPastTheYawClampReanchorsTheBase()
	{
		FVRFireArmBipod bipod = Bipod( FVRFireArmBipod.BipodStyle.Vanilla );
		AdvanceBipodControls controls = Controls( bipod );
		bipod.Toggle();
		bipod.m_isBipodActive = true;
		m_gun.BeginInteraction( m_hand );
		Engine.Frame();
		// Turning the gun 20 degrees leaves the base forward unchanged.
		m_gun.transform.rotation = Quaternion.Euler( 0f, 20f, 0f );
		Engine.Frame();
		Near( Vector3.forward, BaseForward( controls ) );
		// At 40 degrees the base is pulled round to 15, 25 degrees behind the gun.
		m_gun.transform.rotation = Quaternion.Euler( 0f, 40f, 0f );
		Engine.Frame();
		Near( Quaternion.Euler( 0f, 15f, 0f ) * Vector3.forward, BaseForward( controls ) );
	}

	/// <summary>
	/// Reads a private field by reflection; GetField returns null if that field is renamed, and the
	/// call then throws.
	/// </summary>
	private static Vector3 BaseForward( AdvanceBipodControls controls )
	{
		return (Vector3)typeof( AdvanceBipodControls ).GetField( "m_gimbalBaseForward", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic ).GetValue( controls );
	}

	[Fact]
	public void AutoConfigureFindsTheBipodItsGunAndTheFoldedForegrip()
	{
		// Bipod and grip are added only after the controls exist, so AutoConfigure has to find
		// them, not take them from setup.
		AdvanceBipodControls controls = Build<AdvanceBipodControls>( "Bipod", null, m_gun.transform );
		FVRAlternateGrip grip = Node( "Grip", controls.transform, Vector3.zero ).gameObject.AddComponent<FVRAlternateGrip>();
		FVRFireArmBipod bipod = controls.gameObject.AddComponent<FVRFireArmBipod>();
		controls.AutoConfigure();
		Assert.Same( bipod, controls.Bipod );
		Assert.Same( grip, controls.FoldedForegrip );
	}
}
