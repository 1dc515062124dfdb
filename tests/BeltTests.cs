using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

// An M249-like gun: open bolt, belt display data, charging handle, top cover and feed tray.
public abstract class BeltFedGunTest : SceneTest
{
	protected readonly FVRViveHand m_hand;
	protected readonly OpenBoltReceiver m_gun;
	protected readonly AdvanceTopCoverControl m_cover;
	protected readonly AdvanceFeedTrayControl m_tray;

	protected BeltFedGunTest()
	{
		m_hand = Hand();
		GameObject link = Build<SpawnProbe>( "Link", l => l.gameObject.AddComponent<Rigidbody>() ).gameObject;
		m_gun = Build<OpenBoltReceiver>( "M249", g =>
		{
			g.UsesBelts = g.UsesTopCover = true;
			g.BeltDD = g.gameObject.AddComponent<FVRFirearmBeltDisplayData>();
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<OpenBoltReceiverBolt>();
			g.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Rear;
			Node( "ChargingHandle", g.transform, Vector3.zero ).gameObject.AddComponent<OpenBoltChargingHandle>();
		} );
		m_cover = Build<AdvanceTopCoverControl>( "TopCover", c =>
		{
			c.FireArm = m_gun;
			c.transform.localPosition = new Vector3( 0f, 0.05f, 0f );
			c.MinMaxAngle = new Vector2( 0f, 90f );
			c.SnappingThresholds = new Vector2( 10f, 70f );
			c.MislatchChance = c.StubbornLinkChance = c.SlingshotPopCoverChance = c.SlingshotWasteAmmoChance = 0f;
			c.SpentLinkObject = Node( "SpentLink", c.transform, Vector3.zero ).gameObject;
			c.PhysicalLinkPrefab = link;
		}, m_gun.transform );
		m_tray = Build<AdvanceFeedTrayControl>( "FeedTray", null, m_gun.transform );
		m_tray.transform.localPosition = new Vector3( 0f, 0.04f, 0f );
		Engine.Frame();
	}

	// Holds the part with the hand at that hinge angle (0 = towards the back, 90 = straight up).
	protected void HoldAt( FVRInteractiveObject part, float degrees )
	{
		if (!part.IsHeld) part.BeginInteraction( m_hand );
		m_hand.Input.Pos = part.transform.position + new Vector3( 0f, (float)System.Math.Sin( degrees * Mathf.Deg2Rad ), -(float)System.Math.Cos( degrees * Mathf.Deg2Rad ) );
		Engine.Frame();
	}

	protected void MoveTo( FVRInteractiveObject part, float degrees )
	{
		HoldAt( part, degrees );
		part.EndInteraction( m_hand );
	}

	protected void LoadBelt( int rounds )
	{
		m_gun.HasBelt = true;
		for (int i = 0; i < rounds; i++) m_gun.BeltDD.BeltRounds.Add( new FVRFireArmRound() );
		Engine.Frame();
	}

	protected static FVRViveHand Swipe( Vector3 velocity )
	{
		FVRViveHand hand = Hand();
		hand.Input.VelLinearWorld = velocity;
		return hand;
	}
}

public class AdvanceTopCoverControlTests : BeltFedGunTest
{
	private void EmptyTheBelt()
	{
		LoadBelt( 1 );
		m_gun.BeltDD.RemoveRound( false );
		Engine.Frame();
	}

	[Fact]
	public void HeldCoverFollowsTheHandAndSnapsOpenOrShutOnRelease()
	{
		Assert.Equal( 0f, m_gun.GetComponentInChildren<OpenBoltChargingHandle>().ForwardSpeed );
		HoldAt( m_cover, 45f );
		Near( 45f, m_cover.GetAngle() );
		Near( Quaternion.Euler( 45f, 0f, 0f ), m_cover.transform.localRotation );
		HoldAt( m_cover, 120f );
		Near( 90f, m_cover.GetAngle() );
		MoveTo( m_cover, 75f );
		Near( 90f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );

		MoveTo( m_cover, 40f );
		Near( 40f, m_cover.GetAngle() );
		MoveTo( m_cover, 8f );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );
	}

	[Fact]
	public void BoltForwardOrAClosedLatchOnlyLetsTheCoverJiggle()
	{
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
		HoldAt( m_cover, 45f );
		Near( 0f, m_cover.GetAngle() );
		m_cover.EndInteraction( m_hand );

		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.LockedToRear;
		m_cover.RequireLatchButtonToOpen = true;
		HoldAt( m_cover, 45f );
		Near( 0f, m_cover.GetAngle() );
		m_hand.Input.TouchpadDown = true;
		HoldAt( m_cover, 45f );
		Near( 45f, m_cover.GetAngle() );
	}

	[Fact]
	public void SlammingItShutMisfeedsARoundAndAMislatchLeavesItAjarUntilBumped()
	{
		LoadBelt( 3 );
		MoveTo( m_cover, 90f );
		HoldAt( m_cover, 5f );
		m_hand.Input.VelLinearWorld = Vector3.down * 3f;
		m_cover.EndInteraction( m_hand );
		Assert.Equal( 2, m_gun.BeltDD.BeltRounds.Count );

		m_hand.Input.VelLinearWorld = Vector3.zero;
		m_cover.MislatchChance = 1f;
		MoveTo( m_cover, 90f );
		MoveTo( m_cover, 5f );
		Near( 8f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );
		Assert.Equal( 2, m_gun.BeltDD.BeltRounds.Count );

		m_cover.MislatchChance = 0f;
		m_cover.Poke( Swipe( Vector3.down * 0.2f ) );
		Near( 8f, m_cover.GetAngle() );
		m_cover.Poke( Swipe( Vector3.down * 0.5f ) );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );
	}

	[Fact]
	public void EmptiedBeltLeavesASpentLinkThatAFastEnoughSwipeClears()
	{
		EmptyTheBelt();
		Assert.True( m_cover.HasRetainedSpentLink() );
		Assert.True( m_cover.SpentLinkObject.activeSelf );
		m_cover.Poke( Swipe( Vector3.left * 2f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );

		MoveTo( m_cover, 90f );
		Engine.Frames( 13 );
		m_cover.Poke( Swipe( Vector3.left * 0.5f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_cover.Poke( Swipe( Vector3.left * 0.6f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );
		Assert.False( m_cover.SpentLinkObject.activeSelf );
		Assert.Equal( "Link(Clone)", SpawnProbe.Spawned[1].name );
		Assert.True( SpawnProbe.Spawned[1].GetComponent<Rigidbody>().velocity.x < 0f );
	}

	[Fact]
	public void StubbornLinkNeedsAHarderSwipeAndFallsOutWhenTheGunIsTilted()
	{
		m_cover.StubbornLinkChance = 1f;
		EmptyTheBelt();
		MoveTo( m_cover, 90f );
		Engine.Frames( 13 );
		m_cover.Poke( Swipe( Vector3.left * 1f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_cover.Poke( Swipe( Vector3.left * 1.2f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );

		m_gun.BeltDD.BeltRounds.Clear();
		EmptyTheBelt();
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_gun.transform.rotation = Quaternion.Euler( 0f, 0f, 60f );
		Engine.Frame();
		Assert.False( m_cover.HasRetainedSpentLink() );
	}

	[Fact]
	public void RetainedLinkBlocksLatchingOrRejectsANewBelt()
	{
		EmptyTheBelt();
		MoveTo( m_cover, 90f );
		MoveTo( m_cover, 5f );
		Near( 8f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );

		m_cover.LinkReloadEnforcement = AdvanceTopCoverControl.LinkReloadEnforcementMode.HardBeltLockout;
		m_gun.Magazine = new GameObject( "Box" ).AddComponent<FVRFireArmMagazine>();
		LoadBelt( 5 );
		Assert.Null( m_gun.Magazine );
	}

	[Fact]
	public void FreeCoverSettlesUnderGravity()
	{
		m_cover.UseGravityPhysics = true;
		m_cover.LocalMassOffsetAtClosed = Vector3.down;
		MoveTo( m_cover, 45f );
		Engine.Frame();
		Near( 45f - 60f * 0.02f, m_cover.GetAngle() );
		Engine.Frames( 40 );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );

		m_cover.LocalMassOffsetAtClosed = Vector3.forward;
		MoveTo( m_cover, 45f );
		Engine.Frames( 40 );
		Near( 90f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );
	}

	[Fact]
	public void ChargingHandleStaysBackAndSlingshotsHomeWhenTheBoltRunsForward()
	{
		OpenBoltChargingHandle handle = m_gun.GetComponentInChildren<OpenBoltChargingHandle>();
		handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Rear;
		Engine.Frame();
		Assert.Equal( 0f, handle.ForwardSpeed );
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
		Engine.Frame();
		Assert.Equal( 3.5f, handle.ForwardSpeed );
		handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Forward;
		Engine.Frame();
		Assert.Equal( 0f, handle.ForwardSpeed );
	}

	[Fact]
	public void FeedTrayNeverStandsAboveTheCoverAndALiftedTrayEjectsTheBelt()
	{
		MoveTo( m_cover, 90f );
		m_tray.SetAngle( 40f );
		MoveTo( m_cover, 30f );
		Engine.Frame();
		Near( 30f, m_tray.GetAngle() );

		m_gun.Magazine = new GameObject( "Box" ).AddComponent<FVRFireArmMagazine>();
		Engine.Frame();
		Assert.Null( m_gun.Magazine );
	}
}

public class AdvanceFeedTrayControlTests : BeltFedGunTest
{
	[Fact]
	public void OpenTrayFollowsTheHandUpToItsLimitAndDropsOrLocksOnRelease()
	{
		MoveTo( m_cover, 90f );
		Assert.True( m_tray.IsInteractable() );
		HoldAt( m_tray, 30f );
		Near( 30f, m_tray.GetAngle() );
		MoveTo( m_tray, 60f );
		Near( 45f, m_tray.GetAngle() );
		MoveTo( m_tray, 25f );
		Near( 25f, m_tray.GetAngle() );
		MoveTo( m_tray, 10f );
		Near( 0f, m_tray.GetAngle() );

		MoveTo( m_cover, 30f );
		MoveTo( m_tray, 60f );
		Near( 30f, m_tray.GetAngle() );
	}

	[Fact]
	public void TrayIsOnlyInteractableWithTheCoverUpAndNoBeltOrMagazine()
	{
		MoveTo( m_cover, 24f );
		Assert.False( m_tray.IsInteractable() );
		MoveTo( m_cover, 90f );
		m_gun.HasBelt = true;
		Assert.False( m_tray.IsInteractable() );
		m_gun.HasBelt = false;
		m_gun.BeltDD.BeltRounds.Add( new FVRFireArmRound() );
		Assert.False( m_tray.IsInteractable() );
		m_gun.BeltDD.BeltRounds.Clear();
		m_gun.Magazine = new GameObject( "Box" ).AddComponent<FVRFireArmMagazine>();
		Assert.False( m_tray.IsInteractable() );
	}

	[Fact]
	public void LiftingOrFlickingTheTrayClearsARetainedLink()
	{
		LoadBelt( 1 );
		m_gun.BeltDD.RemoveRound( false );
		Engine.Frame();
		m_gun.HasBelt = false;
		MoveTo( m_cover, 90f );
		HoldAt( m_tray, 10f );
		Assert.True( m_cover.HasRetainedSpentLink() );
		MoveTo( m_tray, 20f );
		Assert.False( m_cover.HasRetainedSpentLink() );

		m_tray.SetAngle( 0f );
		LoadBelt( 1 );
		m_gun.BeltDD.RemoveRound( false );
		Engine.Frames( 14 );
		m_tray.Poke( Swipe( Vector3.up * 0.5f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_tray.Poke( Swipe( Vector3.up * 0.7f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );
	}
}
