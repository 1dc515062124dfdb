/*
 * Tests belt feeding across the top cover, feed tray, belt display helper and belt box physics, by
 * building small scenes, advancing frames and checking angles, round counts and spawned links. The
 * top cover and feed tray tests share one base fixture that builds a gun with its bolt at the
 * rear, a hinged cover and a tray, then lets one frame pass so the parts settle before any test
 * acts. Each helper in that fixture moves a hand or changes the belt and then advances a frame, so
 * a test can assert on the next line. The belt box tests build their own gun and box, because
 * feeding depends on magazine type, cover state and how close the box is held.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

// An M249-like gun: open bolt, belt display data, charging handle, top cover and feed tray.
public abstract class BeltFedGunTest : SceneTest
{
	/// <summary>
	/// Shared by every test in the derived classes; the hand is reused by HoldAt and MoveTo, so a
	/// test that grabs one part and then another does so with the same hand.
	/// </summary>
	protected readonly FVRViveHand m_hand;
	protected readonly OpenBoltReceiver m_gun;
	protected readonly AdvanceTopCoverControl m_cover;
	protected readonly AdvanceFeedTrayControl m_tray;

	/// <summary>
	/// Build order matters: the link object and the gun must exist before the cover is built,
	/// because the cover receives both the gun and the link as its firearm and its physical link
	/// prefab.
	/// </summary>
	protected BeltFedGunTest()
	{
		m_hand = Hand();
		// The Rigidbody lets tests read the velocity of a cleared link's clone to check which side
		// it was thrown to.
		GameObject link = Build<SpawnProbe>( "Link", l => l.gameObject.AddComponent<Rigidbody>() ).gameObject;
		m_gun = Build<OpenBoltReceiver>( "M249", g =>
		{
			g.UsesBelts = g.UsesTopCover = true;
			g.BeltDD = g.gameObject.AddComponent<FVRFirearmBeltDisplayData>();
			g.Bolt = Node( "Bolt", g.transform, Vector3.zero ).gameObject.AddComponent<OpenBoltReceiverBolt>();
			// The bolt starts at the rear because a forward bolt keeps the cover from opening (see
			// BoltForwardOrAClosedLatchOnlyLetsTheCoverJiggle).
			g.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Rear;
			Node( "ChargingHandle", g.transform, Vector3.zero ).gameObject.AddComponent<OpenBoltChargingHandle>();
		} );
		m_cover = Build<AdvanceTopCoverControl>( "TopCover", c =>
		{
			c.FireArm = m_gun;
			c.transform.localPosition = new Vector3( 0f, 0.05f, 0f );
			c.MinMaxAngle = new Vector2( 0f, 90f );
			// Releasing below 10 degrees snaps the cover shut and above 70 snaps it fully open;
			// between the two it stays where it was let go.
			c.SnappingThresholds = new Vector2( 10f, 70f );
			// All random outcomes are set to zero so each test stays deterministic; a test that
			// needs a mislatch or stubborn link raises that one chance to 1.
			c.MislatchChance = c.StubbornLinkChance = c.SlingshotPopCoverChance = c.SlingshotWasteAmmoChance = 0f;
			c.SpentLinkObject = Node( "SpentLink", c.transform, Vector3.zero ).gameObject;
			c.PhysicalLinkPrefab = link;
		}, m_gun.transform );
		m_tray = Build<AdvanceFeedTrayControl>( "FeedTray", null, m_gun.transform );
		// The tray sits 1 cm below the cover's hinge so the cover can hold it down when lowered.
		m_tray.transform.localPosition = new Vector3( 0f, 0.04f, 0f );
		Engine.Frame();
	}

	// Holds the part with the hand at that hinge angle (0 = towards the back, 90 = straight up).
	protected void HoldAt( FVRInteractiveObject part, float degrees )
	{
		if (!part.IsHeld) part.BeginInteraction( m_hand );
		// Places the hand one unit from the part on a circle in the Y–Z plane: at 45 degrees it is
		// at (0, 0.707, -0.707) from the part, at 0 straight behind and at 90 straight above.
		m_hand.Input.Pos = part.transform.position + new Vector3( 0f, (float)System.Math.Sin( degrees * Mathf.Deg2Rad ), -(float)System.Math.Cos( degrees * Mathf.Deg2Rad ) );
		Engine.Frame();
	}

	/// <summary>
	/// Same as HoldAt but lets go afterwards, so the snapping and latching rules that act on
	/// release run in a later frame, not in this call.
	/// </summary>
	protected void MoveTo( FVRInteractiveObject part, float degrees )
	{
		HoldAt( part, degrees );
		part.EndInteraction( m_hand );
	}

	/// <summary>
	/// Sets HasBelt before adding the rounds, so the gun counts as belted in the frame that
	/// follows.
	/// </summary>
	protected void LoadBelt( int rounds )
	{
		m_gun.HasBelt = true;
		// Rounds are appended to the list behind the rounds already there; tests that empty the
		// belt twice clear the list first so the count starts from zero.
		for (int i = 0; i < rounds; i++) m_gun.BeltDD.BeltRounds.Add( new FVRFireArmRound() );
		Engine.Frame();
	}

	// The last round leaves the belt: the cover keeps its spent link.
	protected void EmptyTheBelt()
	{
		// With one round loaded, a single removal leaves the belt empty, which is the case the
		// cover answers by keeping a spent link.
		LoadBelt( 1 );
		m_gun.BeltDD.RemoveRound( false );
		Engine.Frame();
	}

	/// <summary>
	/// A fresh hand per swipe, so a poke never comes from a hand that is holding a part.
	/// </summary>
	protected static FVRViveHand Swipe( Vector3 velocity )
	{
		FVRViveHand hand = Hand();
		hand.Input.VelLinearWorld = velocity;
		return hand;
	}
}

public class AdvanceTopCoverControlTests : BeltFedGunTest
{
	[Fact]
	public void HeldCoverFollowsTheHandAndSnapsOpenOrShutOnRelease()
	{
		// The charging handle's forward speed is zero straight after setup, before the cover has
		// been touched.
		Assert.Equal( 0f, m_gun.GetComponentInChildren<OpenBoltChargingHandle>().ForwardSpeed );
		HoldAt( m_cover, 45f );
		Near( 45f, m_cover.GetAngle() );
		Near( Quaternion.Euler( 45f, 0f, 0f ), m_cover.transform.localRotation );
		// 120 degrees is past the 90-degree end of the hinge range, so the held cover is expected
		// to stop at 90.
		HoldAt( m_cover, 120f );
		Near( 90f, m_cover.GetAngle() );
		// 75 is above the 70-degree open threshold, so on release the cover snaps to 90 and the
		// gun reports the cover up.
		MoveTo( m_cover, 75f );
		Near( 90f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );

		MoveTo( m_cover, 40f );
		Near( 40f, m_cover.GetAngle() );
		// 8 is below the 10-degree close threshold, so the cover snaps shut and the gun reports
		// the cover down.
		MoveTo( m_cover, 8f );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );
	}

	[Fact]
	public void BoltForwardOrAClosedLatchOnlyLetsTheCoverJiggle()
	{
		// With the bolt forward, the held cover stays at 0 even with the hand at 45.
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
		HoldAt( m_cover, 45f );
		Near( 0f, m_cover.GetAngle() );
		m_cover.EndInteraction( m_hand );

		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.LockedToRear;
		// Once a latch button is required, grabbing alone is not enough; the touchpad must be down
		// as well before the cover follows the hand.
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
		m_cover.MislatchChance = 1f;
		// A downward hand speed of 3 counts as a slam; it stays set for the first two releases
		// below.
		m_hand.Input.VelLinearWorld = Vector3.down * 3f;
		// A mislatch on a slam release leaves the cover where it was let go and still up, and no
		// round is lost.
		MoveTo( m_cover, 45f );
		Near( 45f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );
		Assert.Equal( 3, m_gun.BeltDD.BeltRounds.Count );

		m_cover.MislatchChance = 0f;
		MoveTo( m_cover, 90f );
		// With the mislatch chance back at 0 the slam shuts the cover and strips one round, taking
		// the belt from 3 to 2.
		MoveTo( m_cover, 5f );
		Assert.Equal( 2, m_gun.BeltDD.BeltRounds.Count );

		// A gentle close that mislatches stops the cover at 8 degrees, still up, with the round
		// count unchanged.
		m_hand.Input.VelLinearWorld = Vector3.zero;
		m_cover.MislatchChance = 1f;
		MoveTo( m_cover, 90f );
		MoveTo( m_cover, 5f );
		Near( 8f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );
		Assert.Equal( 2, m_gun.BeltDD.BeltRounds.Count );

		m_cover.MislatchChance = 0f;
		// A 0.2 downward bump leaves the ajar cover at 8 degrees; 0.5 closes it.
		m_cover.Poke( Swipe( Vector3.down * 0.2f ) );
		Near( 8f, m_cover.GetAngle() );
		m_cover.Poke( Swipe( Vector3.down * 0.5f ) );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );
	}

	[Fact]
	public void EmptiedBeltLeavesASpentLinkThatAFastEnoughSwipeClears()
	{
		// Emptying the belt leaves a spent link in the cover and shows its link object.
		EmptyTheBelt();
		Assert.True( m_cover.HasRetainedSpentLink() );
		Assert.True( m_cover.SpentLinkObject.activeSelf );
		// A hard swipe does not clear the link while the cover is still shut at 0.
		m_cover.Poke( Swipe( Vector3.left * 2f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );

		MoveTo( m_cover, 90f );
		// The cover is opened and 13 frames pass before the swipes; in the test, 0.5 is too slow
		// to clear the link and 0.6 clears it.
		Engine.Frames( 13 );
		m_cover.Poke( Swipe( Vector3.left * 0.5f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_cover.Poke( Swipe( Vector3.left * 0.6f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );
		Assert.False( m_cover.SpentLinkObject.activeSelf );
		// The cleared link is spawned as a clone of the link prefab, thrown in the direction of
		// the swipe, which is to the left here.
		Assert.Equal( "Link(Clone)", SpawnProbe.Spawned[1].name );
		Assert.True( SpawnProbe.Spawned[1].GetComponent<Rigidbody>().velocity.x < 0f );
	}

	[Fact]
	public void StubbornLinkNeedsAHarderSwipeAndFallsOutWhenTheGunIsTilted()
	{
		// A stubborn link needs a faster swipe: 1.0 fails and 1.2 clears it.
		m_cover.StubbornLinkChance = 1f;
		EmptyTheBelt();
		MoveTo( m_cover, 90f );
		Engine.Frames( 13 );
		m_cover.Poke( Swipe( Vector3.left * 1f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_cover.Poke( Swipe( Vector3.left * 1.2f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );

		// The earlier round is still in the list, so it is cleared before the belt is emptied
		// again; otherwise LoadBelt would add to it.
		m_gun.BeltDD.BeltRounds.Clear();
		EmptyTheBelt();
		Assert.True( m_cover.HasRetainedSpentLink() );
		// Rolling the gun 60 degrees drops the retained link within a frame, with no swipe.
		m_gun.transform.rotation = Quaternion.Euler( 0f, 0f, 60f );
		Engine.Frame();
		Assert.False( m_cover.HasRetainedSpentLink() );

		// Rolled to the left the link falls out on the left, rolled to the right on the right.
		Assert.True( SpawnProbe.Spawned[2].GetComponent<Rigidbody>().velocity.x < 0f );
		// The roll is set before the belt empties, so the link falls out at once on the right.
		m_gun.transform.rotation = Quaternion.Euler( 0f, 0f, -60f );
		m_gun.BeltDD.BeltRounds.Clear();
		EmptyTheBelt();
		Assert.True( SpawnProbe.Spawned[3].GetComponent<Rigidbody>().velocity.x > 0f );
	}

	[Fact]
	public void RetainedLinkBlocksLatchingOrRejectsANewBelt()
	{
		EmptyTheBelt();
		MoveTo( m_cover, 90f );
		// A retained link keeps the cover from latching: closing at 5 degrees leaves it at 8 and
		// still up.
		MoveTo( m_cover, 5f );
		Near( 8f, m_cover.GetAngle() );
		Assert.True( m_gun.IsTopCoverUp );

		// In hard lockout, loading a belt while a link is retained removes the box that had just
		// been set as the magazine.
		m_cover.LinkReloadEnforcement = AdvanceTopCoverControl.LinkReloadEnforcementMode.HardBeltLockout;
		m_gun.Magazine = new GameObject( "Box" ).AddComponent<FVRFireArmMagazine>();
		LoadBelt( 5 );
		Assert.Null( m_gun.Magazine );
	}

	[Fact]
	public void FreeCoverSettlesUnderGravity()
	{
		// With gravity on and the mass offset below the hinge, a released cover falls shut.
		m_cover.UseGravityPhysics = true;
		m_cover.LocalMassOffsetAtClosed = Vector3.down;
		MoveTo( m_cover, 45f );
		Engine.Frame();
		// The first frame after release moves the cover by 60 × 0.02 = 1.2 degrees, so from 45 to
		// 43.8; after 40 more frames it is shut.
		Near( 45f - 60f * 0.02f, m_cover.GetAngle() );
		Engine.Frames( 40 );
		Near( 0f, m_cover.GetAngle() );
		Assert.False( m_gun.IsTopCoverUp );

		// A forward mass offset pulls the cover the other way, so the released cover swings fully
		// open and the gun reports it up.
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
		// When the bolt runs forward while the handle stays back, the handle is given a forward
		// speed of 3.5; once the handle is forward, the speed goes back to 0.
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
		Engine.Frame();
		Assert.Equal( 3.5f, handle.ForwardSpeed );
		handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Forward;
		Engine.Frame();
		Assert.Equal( 0f, handle.ForwardSpeed );

		// Without the manual handle, the handle gets its own forward speed back after the slingshot.
		m_cover.EnableManualChargingHandle = false;
		// Runs the same sequence with the manual handle disabled; at the end the handle's forward
		// speed is expected to be 1 instead of 0.
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Rear;
		handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Rear;
		Engine.Frame();
		m_gun.Bolt.CurPos = OpenBoltReceiverBolt.BoltPos.Forward;
		Engine.Frame();
		handle.CurPos = OpenBoltChargingHandle.BoltHandlePos.Forward;
		Engine.Frame();
		Assert.Equal( 1f, handle.ForwardSpeed );
	}

	[Fact]
	public void FeedTrayNeverStandsAboveTheCoverAndALiftedTrayEjectsTheBelt()
	{
		MoveTo( m_cover, 90f );
		// The tray is raised to 40 while the cover is open; lowering the cover to 30 presses the
		// tray down to 30.
		m_tray.SetAngle( 40f );
		MoveTo( m_cover, 30f );
		Engine.Frame();
		Near( 30f, m_tray.GetAngle() );

		// A box set as the magazine while the tray is raised is cleared within a frame.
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
		// The tray only moves once the cover is up; in AdvanceFeedTrayControlTests every tray test
		// opens the cover first.
		MoveTo( m_cover, 90f );
		Assert.True( m_tray.IsInteractable() );
		HoldAt( m_tray, 30f );
		Near( 30f, m_tray.GetAngle() );
		// A release at 60 stops at the tray's 45-degree limit; one at 25 stays there.
		MoveTo( m_tray, 60f );
		Near( 45f, m_tray.GetAngle() );
		MoveTo( m_tray, 25f );
		Near( 25f, m_tray.GetAngle() );
		// Released at 10 the tray drops back to 0.
		MoveTo( m_tray, 10f );
		Near( 0f, m_tray.GetAngle() );

		// With the cover lowered to 30, the tray cannot rise above it, even with the hand at 60.
		MoveTo( m_cover, 30f );
		MoveTo( m_tray, 60f );
		Near( 30f, m_tray.GetAngle() );
	}

	[Fact]
	public void TraySoundsOpenOnceWhenGrabbedShutAndCloseOnlyOnceItIsLoweredAgain()
	{
		m_tray.TrayOpenSound = new AudioEvent();
		m_tray.TrayCloseSound = new AudioEvent();
		MoveTo( m_cover, 90f );
		// Grabbing at 0 and lifting to 30 plays the open sound once and no close sound; the close
		// sound only plays once the tray is lowered to 0.
		HoldAt( m_tray, 0f );
		HoldAt( m_tray, 30f );
		Assert.Single( SM.Played, m_tray.TrayOpenSound );
		Assert.DoesNotContain( m_tray.TrayCloseSound, SM.Played );
		MoveTo( m_tray, 0f );
		Assert.Single( SM.Played, m_tray.TrayCloseSound );
	}

	[Fact]
	public void TrayIsOnlyInteractableWithTheCoverUpAndNoBeltOrMagazine()
	{
		// 24 degrees is below the 70-degree snap threshold, so the cover does not open far enough
		// and the tray stays locked.
		MoveTo( m_cover, 24f );
		Assert.False( m_tray.IsInteractable() );
		MoveTo( m_cover, 90f );
		// Each of the following blocks the tray on its own: the gun flagged as belted, a round on
		// the belt with the flag off, or a box set as the magazine.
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
		EmptyTheBelt();
		m_gun.HasBelt = false;
		MoveTo( m_cover, 90f );
		// Holding the tray at 10 degrees does not clear the retained link, but releasing it at 20
		// does.
		HoldAt( m_tray, 10f );
		Assert.True( m_cover.HasRetainedSpentLink() );
		MoveTo( m_tray, 20f );
		Assert.False( m_cover.HasRetainedSpentLink() );

		// Resets the tray before the second case, so the flick below starts from a lowered tray.
		m_tray.SetAngle( 0f );
		EmptyTheBelt();
		// After 13 frames an upward flick of 0.5 leaves the link and 0.7 clears it.
		Engine.Frames( 13 );
		m_tray.Poke( Swipe( Vector3.up * 0.5f ) );
		Assert.True( m_cover.HasRetainedSpentLink() );
		m_tray.Poke( Swipe( Vector3.up * 0.7f ) );
		Assert.False( m_cover.HasRetainedSpentLink() );
	}
}

public class BeltDDHelperTests : SceneTest
{
	/// <summary>
	/// Builds a gun whose belt holds 8 rounds spaced 5 cm apart, and whose four curve points lie on
	/// the gun's Y axis at 0, 0.1, 0.2 and 0.3, so the baked chain is a straight line easy to check
	/// by hand.
	/// </summary>
	private static BeltDDHelper Helper( Vector3 position )
	{
		return Build<OpenBoltReceiver>( "M249", g =>
		{
			g.transform.position = position;
			g.BeltDD = g.gameObject.AddComponent<FVRFirearmBeltDisplayData>();
			g.BeltDD.BeltCapacity = 8;
			g.BeltDD.DistanceBetweenRounds = 0.05f;
			BeltDDHelper h = g.gameObject.AddComponent<BeltDDHelper>();
			h.PreviewMesh = new Mesh();
			h.Point_BoxStart = Node( "BoxStart", g.transform, Vector3.zero );
			h.Point_BoxControl = Node( "BoxControl", g.transform, new Vector3( 0f, 0.1f, 0f ) );
			h.Point_GunControl = Node( "GunControl", g.transform, new Vector3( 0f, 0.2f, 0f ) );
			h.Point_GunEnd = Node( "GunEnd", g.transform, new Vector3( 0f, 0.3f, 0f ) );
		} ).GetComponent<BeltDDHelper>();
	}

	[Fact]
	public void BakingSamplesTheCurveAtRoundSpacingAndLinesUpTheProxies()
	{
		BeltDDHelper helper = Helper( new Vector3( 1f, 0f, 0f ) );
		helper.GenerateAndBakeBeltChains();
		FVRFirearmBeltDisplayData dd = helper.BeltDD;
		// Both chains get one node per belt slot, 8 each.
		Assert.Equal( 8, dd.TempBeltChainIn.Count );
		Assert.Equal( 8, dd.TempBeltChainOut.Count );
		Assert.Same( helper.transform.Find( "TempChain_In" ), dd.TempBeltChainIn[3].parent );
		Assert.Equal( "Node_In_03", dd.TempBeltChainIn[3].name );
		// Node 3 sits 3 × 0.05 = 0.15 along the curve, and the helper was placed at x = 1, so its
		// world position is (1, 0.15, 0).
		Near( new Vector3( 1f, 0.15f, 0f ), dd.TempBeltChainIn[3].position );
		// The last of the 8 slots, 7 × 0.05 = 0.35, lies past the 0.3 end point, so sampling runs
		// past the end of the curve at the same spacing.
		Near( new Vector3( 0f, 0.35f, 0f ), dd.Chain_In.localPosList[7] );
		// Along an upward line each node is turned 90 degrees about Z.
		Near( Quaternion.Euler( 0f, 0f, 90f ), dd.Chain_Out.localRotList[2] );

		Assert.Equal( 8, dd.ProxyRounds.Count );
		Assert.Same( helper.ProxyContainer, dd.ProxyRounds[5].parent );
		// Proxy 5 lands at 5 × 0.05 = 0.25 on the line, with the same rotation as the chain nodes
		// and the helper's preview mesh.
		Near( new Vector3( 1f, 0.25f, 0f ), dd.ProxyRounds[5].position );
		Near( Quaternion.Euler( 0f, 0f, 90f ), dd.ProxyRounds[5].rotation );
		Assert.Same( helper.PreviewMesh, dd.ProxyRounds[5].GetComponent<MeshFilter>().sharedMesh );
		Assert.NotNull( dd.ProxyRounds[5].GetComponent<MeshRenderer>() );
	}

	[Fact]
	public void EachBakeRunsAloneAndClearingRemovesTheGeneratedNodes()
	{
		BeltDDHelper helper = Helper( Vector3.zero );
		// The extra out-control point pushes the out chain sideways, so its node 3 ends up with x
		// above 0.01, while the in chain stays empty until baked.
		helper.Point_BoxControl_Out = Node( "BoxControlOut", helper.transform, new Vector3( 0.3f, 0f, 0f ) );
		helper.BakeChainOut();
		Assert.Empty( helper.BeltDD.TempBeltChainIn );
		Assert.True( helper.BeltDD.TempBeltChainOut[3].position.x > 0.01f );
		// Baking only the in chain still gives node 3 at 0.15, but does not yet save Chain_In into
		// the display data.
		helper.BakeChainIn();
		Near( new Vector3( 0f, 0.15f, 0f ), helper.BeltDD.TempBeltChainIn[3].position );
		Assert.Null( helper.BeltDD.Chain_In );

		// Clearing empties both node lists and deletes the two generated child containers.
		helper.ClearGeneratedData();
		Assert.Empty( helper.BeltDD.TempBeltChainIn );
		Assert.Empty( helper.BeltDD.TempBeltChainOut );
		Assert.Null( helper.transform.Find( "TempChain_In" ) );
		Assert.Null( helper.transform.Find( "TempChain_Out" ) );

		// With the normal inverted, the saved rotation flips from +90 to −90 about Z.
		helper.InvertBeltNormal = true;
		helper.BakeChainIn();
		helper.BeltDD.SaveChainsToDisplayData();
		Near( Quaternion.Euler( 0f, 0f, -90f ), helper.BeltDD.Chain_In.localRotList[0] );
	}

	[Fact]
	public void ProxiesSwayWithTheGunPinnedAtBothEndsAndKickWhenItFires()
	{
		// The fired gun is placed 5 m away so the two belts cannot affect each other.
		BeltDDHelper still = Helper( Vector3.zero ), fired = Helper( new Vector3( 0f, 0f, 5f ) );
		still.GenerateAndBakeBeltChains();
		fired.GenerateAndBakeBeltChains();
		// A long time since the last shot keeps the fired gun's belt calm for the first frames.
		fired.GetComponent<OpenBoltReceiver>().m_timeSinceFiredShot = 1f;
		Engine.Frames( 3 );
		Transform middle = still.BeltDD.ProxyRounds[4];
		// The middle proxy sags below its baked height of 0.2, while proxies 1 and 6 stay pinned
		// at 0.05 and 0.3.
		Assert.True( middle.localPosition.y < 0.2f - 1e-5f );
		Near( new Vector3( 0f, 0.05f, 0f ), still.BeltDD.ProxyRounds[1].localPosition, 1e-6f );
		Near( new Vector3( 0f, 0.3f, 0f ), still.BeltDD.ProxyRounds[6].localPosition, 1e-6f );

		Vector3 before = middle.localPosition;
		// Moving the gun 5 cm forward makes the middle of the belt trail behind, so its local Z
		// goes down.
		still.transform.position = new Vector3( 0f, 0f, 0.05f );
		Engine.Frame();
		Assert.True( middle.localPosition.z < before.z - 1e-4f );

		still.transform.position = Vector3.zero;
		// Setting the time since the last shot to 0 makes the fired belt's middle drop more than 1
		// cm below the still belt's, while the pinned end is unchanged.
		fired.GetComponent<OpenBoltReceiver>().m_timeSinceFiredShot = 0f;
		Engine.Frame();
		Assert.True( fired.BeltDD.ProxyRounds[4].localPosition.y < still.BeltDD.ProxyRounds[4].localPosition.y - 1e-2f );
		Near( still.BeltDD.ProxyRounds[1].localPosition, fired.BeltDD.ProxyRounds[1].localPosition, 1e-6f );
	}
}

public class BeltMagazinePhysicsTests : SceneTest
{
	private readonly FVRViveHand m_hand;

	public BeltMagazinePhysicsTests()
	{
		m_hand = Hand();
		// A 10 × 1 × 10 floor centred 0.5 below the origin, so its top surface is at y = 0.
		Box<BoxCollider>( "Floor", new Vector3( 0f, -0.5f, 0f ), new Vector3( 10f, 1f, 10f ), 0 );
	}

	/// <summary>
	/// Builds a box whose bullet template carries a child link, then generates the rounds from that
	/// template, so each test starts with a filled belt.
	/// </summary>
	private BeltMagazinePhysics BeltBox( int rounds, Vector3 position, FireArmMagazineType type = FireArmMagazineType.mBeltBoxA )
	{
		BeltMagazinePhysics box = Build<FVRFireArmMagazine>( "AmmoBox", m =>
		{
			m.transform.position = position;
			m.MagazineType = type;
			BeltMagazinePhysics p = m.gameObject.AddComponent<BeltMagazinePhysics>();
			p.GeneratorRoundCount = rounds;
			p.VisualBeltContainer = Node( "Belt", m.transform, Vector3.zero );
			p.BeltExitPoint = Node( "Exit", m.transform, Vector3.zero );
			p.BulletTemplate = Node( "Bullet", p.VisualBeltContainer, Vector3.zero ).gameObject;
			Node( "Link", p.BulletTemplate.transform, new Vector3( 0f, 0.01f, 0f ) );
		} ).GetComponent<BeltMagazinePhysics>();
		box.GenerateBeltRounds();
		return box;
	}

	private FVRFireArm BeltFedGun()
	{
		return Build<FVRFireArm>( "M249", g =>
		{
			g.UsesBelts = g.UsesTopCover = g.IsTopCoverUp = true;
			g.MagazineType = FireArmMagazineType.mBeltBoxA;
			g.BeltDD = g.gameObject.AddComponent<FVRFirearmBeltDisplayData>();
			g.BeltDD.BeltCapacity = 4;
			for (int i = 0; i < 4; i++) g.BeltDD.ProxyRounds.Add( Node( "Proxy" + i, g.transform, new Vector3( 0f, 0f, 0.05f * i ) ) );
			foreach (Transform proxy in g.BeltDD.ProxyRounds) proxy.gameObject.AddComponent<MeshRenderer>();
			Node( "Receiver", g.transform, Vector3.zero ).gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
		} );
	}

	/// <summary>
	/// Reads the world position of one shown bullet, the value most of the physics tests compare.
	/// </summary>
	private static Vector3 Bullet( BeltMagazinePhysics box, int i )
	{
		return box.GetComponent<FVRFireArmMagazine>().DisplayBullets[i].transform.position;
	}

	[Fact]
	public void GeneratingClonesTheTemplateIntoALineAndClearingUndoesIt()
	{
		// Five clones of the template fill the display list, and round count and capacity both
		// become 5.
		BeltMagazinePhysics box = BeltBox( 5, new Vector3( 0f, 1f, 0f ) );
		FVRFireArmMagazine mag = box.GetComponent<FVRFireArmMagazine>();
		Assert.Equal( 5, mag.DisplayBullets.Length );
		Assert.Equal( 5, mag.m_numRounds );
		Assert.Equal( 5, mag.m_capacity );
		Assert.Equal( "Bullet_00", mag.DisplayBullets[0].name );
		Assert.Equal( "Bullet_04", mag.DisplayBullets[4].name );
		// Bullets are laid out 2 cm apart downwards from the box at y = 1, so bullet 4 sits at 1 −
		// 4 × 0.02 = 0.92.
		Near( new Vector3( 0f, 0.92f, 0f ), Bullet( box, 4 ) );
		Assert.NotNull( mag.DisplayBullets[4].transform.Find( "Link" ) );

		// Clearing leaves only the template under the container, as the single display bullet and
		// a round count of 1.
		box.ClearBeltRounds();
		Engine.Frame();
		Assert.Equal( 1, box.VisualBeltContainer.childCount );
		Assert.Same( box.BulletTemplate, mag.DisplayBullets[0] );
		Assert.Single( mag.DisplayBullets );
		Assert.Equal( 1, mag.m_numRounds );
	}

	[Fact]
	public void NativeReloadTriggersAndShownBulletsStayOverriddenAfterTheBoxIsSwitchedOffAndOn()
	{
		BeltMagazinePhysics box = Build<FVRFireArmMagazine>( "AmmoBox", m =>
		{
			m.HidesAllDisplayBulletsWhenGrabbed = true;
			Node( "ReloadTrigger", m.transform, Vector3.zero ).gameObject.AddComponent<BoxCollider>().gameObject.AddComponent<FVRFireArmReloadTriggerMag>();
			// The native trigger is only switched off when the box is enabled: while the box is
			// inactive, both the trigger and the hide-on-grab flag keep their original values.
			m.gameObject.AddComponent<BeltMagazinePhysics>().DisableNativeReloadTriggers = true;
		} ).GetComponent<BeltMagazinePhysics>();
		FVRFireArmMagazine mag = box.GetComponent<FVRFireArmMagazine>();
		FVRFireArmReloadTriggerMag trigger = box.GetComponentInChildren<FVRFireArmReloadTriggerMag>( true );
		Engine.Frame();
		box.gameObject.SetActive( false );
		Assert.True( trigger.enabled );
		Assert.True( mag.HidesAllDisplayBulletsWhenGrabbed );

		box.gameObject.SetActive( true );
		Assert.False( trigger.enabled );
		Assert.False( trigger.GetComponent<Collider>().enabled );
		Assert.False( mag.HidesAllDisplayBulletsWhenGrabbed );
	}

	[Fact]
	public void BeltHangsUnderGravityRestsOnTheFloorAndAPalmPushesItAside()
	{
		// After a chain reset the belt leaves the exit point along the unloaded exit direction, so
		// bullet 10 starts 10 × 0.02 = 0.2 to the right.
		BeltMagazinePhysics box = BeltBox( 20, new Vector3( 0f, 0.3f, 0f ) );
		box.UnloadedExitDirection = Vector3.right;
		box.ResetChain();
		Engine.Frame();
		Near( new Vector3( 0.2f, 0.3f, 0f ), Bullet( box, 10 ), 0.01f );

		// After 300 frames the first bullet stays at the exit point, bullet 8 hangs between the
		// box and the floor, and the last bullet rests about 1.5 cm above the floor top.
		Engine.Frames( 300 );
		Near( new Vector3( 0f, 0.3f, 0f ), Bullet( box, 0 ) );
		Assert.InRange( Bullet( box, 8 ).x, 0f, 0.1f );
		Assert.InRange( Bullet( box, 8 ).y, 0.1f, 0.22f );
		Near( 0.015f, Bullet( box, 19 ).y, 0.002f );

		FVRViveHand palm = Hand();
		palm.PalmTransform = palm.transform;
		// The palm is put 3 cm to the right of bullet 5; the test expects the bullet to end at
		// least 5 cm left of the palm.
		palm.Input.PalmPos = Bullet( box, 5 ) + new Vector3( 0.03f, 0f, 0f );
		GM.CurrentMovementManager = new FVRMovementManager { Hands = new[] { palm } };
		Engine.Frame();
		Assert.True( Bullet( box, 5 ).x < palm.Input.PalmPos.x - 0.05f );
	}

	[Fact]
	public void HeldBoxNearAnOpenGunLoadsAndPullsTheBeltThenTearsOutWhenPulledAway()
	{
		FVRFireArm gun = BeltFedGun();
		// The box is 5 cm behind the gun's receiver collider, close enough to load while held.
		BeltMagazinePhysics box = BeltBox( 6, new Vector3( 0f, 0f, -0.05f ) );
		FVRFireArmMagazine mag = box.GetComponent<FVRFireArmMagazine>();
		mag.BeginInteraction( m_hand );
		// The held box feeds on its own: it becomes the magazine, the hand lets go, 4 rounds go
		// onto the belt to fill its capacity, and 2 stay in the box.
		Engine.Frames( 5 );
		Assert.Same( mag, gun.Magazine );
		Assert.False( mag.IsHeld );
		Assert.True( gun.HasBelt && gun.ConnectedToBox );
		Assert.Equal( 4, gun.BeltDD.m_roundsOnBelt );
		Assert.Equal( 2, mag.m_numRounds );
		Assert.False( gun.BeltDD.ProxyRounds[0].GetComponent<Renderer>().enabled );
		// The loaded part of the belt lines up with the gun's proxy slots, and the proxy renderers
		// are hidden.
		Near( gun.BeltDD.ProxyRounds[3].position, Bullet( box, 3 ) );

		// While the cover is shut, grabbing the box is refused and it stays attached.
		gun.IsTopCoverUp = false;
		Engine.Frame();
		mag.BeginInteraction( m_hand );
		Engine.Frame();
		Assert.False( mag.IsHeld );
		Assert.Same( mag, gun.Magazine );

		gun.IsTopCoverUp = true;
		Engine.Frame();
		// With the cover up, grabbing tears the belt out: all 6 rounds go back to the box, the
		// belt is empty and the proxies show again.
		mag.BeginInteraction( m_hand );
		Engine.Frame();
		Assert.Null( gun.Magazine );
		Assert.True( mag.IsHeld );
		Assert.Equal( 6, mag.m_numRounds );
		Assert.Equal( 0, gun.BeltDD.m_roundsOnBelt );
		Assert.True( gun.BeltDD.ProxyRounds[0].GetComponent<Renderer>().enabled );
		// The box stays unloaded for at least 20 frames while held near the gun, and is fed again
		// by 60.
		Engine.Frames( 20 );
		Assert.Null( gun.Magazine );
		Engine.Frames( 40 );
		Assert.Same( mag, gun.Magazine );
	}

	[Fact]
	public void WrongTypeOrAShutCoverRefusesTheBoxUnlessTheTypeIsListedCompatible()
	{
		FVRFireArm gun = BeltFedGun();
		// A box of the wrong type is refused; a box of the right type is refused while the cover
		// is shut; listing the gun's type as compatible lets the wrong type feed.
		BeltMagazinePhysics box = BeltBox( 6, new Vector3( 0f, 0f, -0.05f ), FireArmMagazineType.mBeltBoxB );
		box.GetComponent<FVRFireArmMagazine>().BeginInteraction( m_hand );
		Engine.Frames( 10 );
		Assert.Null( gun.Magazine );

		box.GetComponent<FVRFireArmMagazine>().MagazineType = FireArmMagazineType.mBeltBoxA;
		gun.IsTopCoverUp = false;
		Engine.Frames( 10 );
		Assert.Null( gun.Magazine );

		gun.IsTopCoverUp = true;
		box.GetComponent<FVRFireArmMagazine>().MagazineType = FireArmMagazineType.mBeltBoxB;
		box.CompatibleMagazineTypes = new[] { FireArmMagazineType.mBeltBoxA };
		Engine.Frames( 10 );
		Assert.NotNull( gun.Magazine );
	}

	[Fact]
	public void BoxIsEjectedAndDestroyedWhenTheLastRoundIsGone()
	{
		FVRFireArm gun = BeltFedGun();
		BeltMagazinePhysics box = BeltBox( 6, new Vector3( 0f, 0f, -0.05f ) );
		box.GetComponent<FVRFireArmMagazine>().BeginInteraction( m_hand );
		Engine.Frames( 5 );
		// 4 rounds are on the belt and 2 in the box, so five removals leave one round and the box
		// still exists.
		for (int i = 0; i < 5; i++) gun.BeltDD.RemoveRound( false );
		Engine.Frame();
		Assert.True( box != null );
		gun.BeltDD.RemoveRound( false );
		Engine.Frame();
		// Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
		// see, so the check uses == null.
		Assert.True( box == null );
		Assert.Null( gun.Magazine );
		Assert.False( gun.HasBelt );
		Assert.True( gun.BeltDD.ProxyRounds[0].GetComponent<Renderer>().enabled );
	}
}
