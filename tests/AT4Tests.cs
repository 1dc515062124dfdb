/*
 * Builds a launcher whose arming lever travels 0.2 along z, then drives a held hand frame by frame
 * to check how the lever slides, turns and snaps, when the launcher fires and how long it lingers
 * once not held. The last case builds only a sight cover. xUnit makes a new instance per test, so
 * each case gets its own hand from the constructor.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class AT4Tests : SceneTest
{
	private readonly FVRViveHand m_hand;

	public AT4Tests()
	{
		m_hand = Hand();
	}

	/// <summary>
	/// loaded decides whether the chamber starts with an HE round. The lever's line runs from the
	/// origin to z 0.2, so one fifth of the travel is z 0.04.
	/// </summary>
	private AT4 BuildLauncher( bool loaded )
	{
		AT4 at4 = Build<AT4>( "AT4", a =>
		{
			a.DestroyDelay = 1f;
			a.Chamber = Node( "Chamber", a.transform, Vector3.zero ).gameObject.AddComponent<FVRFireArmChamber>();
			a.Trigger = Node( "Trigger", a.transform, Vector3.zero );
			if (loaded) a.Chamber.Autochamber( FireArmRoundClass.HE );
		} );
		at4.ArmingLever = Build<AT4ArmingLever>( "Lever", l =>
		{
			l.Weapon = at4;
			l.LeverRoot = Node( "LeverRoot", at4.transform, Vector3.zero );
			l.RearPoint = Node( "Rear", at4.transform, Vector3.zero );
			l.ForwardPoint = Node( "Forward", at4.transform, new Vector3( 0f, 0f, 0.2f ) );
		}, at4.transform );
		return at4;
	}

	/// <summary>
	/// Writes the hand position and runs one frame so the held lever follows; x puts the hand off
	/// the lever's line.
	/// </summary>
	private void MoveLever( AT4ArmingLever lever, float z, float x = 0f )
	{
		m_hand.Input.Pos = new Vector3( x, 0f, z );
		Engine.Frame();
	}

	[Fact]
	public void LeverSlidesAlongItsLineTurnsAtTheForwardEndArmsAndSnapsOnRelease()
	{
		AT4ArmingLever lever = BuildLauncher( true ).ArmingLever;
		lever.BeginInteraction( m_hand );
		// Only the hand's projection onto the line counts: from 0.03 off the line at z 0.1, the
		// root lands at z 0.1, half the travel, still unarmed.
		MoveLever( lever, 0.1f, 0.03f );
		Near( new Vector3( 0f, 0f, 0.1f ), lever.LeverRoot.position );
		Assert.False( lever.IsArmed );

		// Past the forward end the slide clamps at 0.2 and the sideways 0.1 turns the lever 45
		// degrees; back on the line it reads 22.5 and is armed.
		MoveLever( lever, 0.3f, 0.1f );
		Near( new Vector3( 0f, 0f, 0.2f ), lever.LeverRoot.position );
		Near( Quaternion.Euler( 0f, 45f, 0f ), lever.LeverRoot.localRotation );
		MoveLever( lever, 0.3f, 0f );
		Near( Quaternion.Euler( 0f, 22.5f, 0f ), lever.LeverRoot.localRotation );
		Assert.True( lever.IsArmed );

		// Released at three quarters of the travel, the lever snaps to the forward end at the full
		// 45 degrees and stays armed.
		MoveLever( lever, 0.15f );
		lever.EndInteraction( m_hand );
		Near( new Vector3( 0f, 0f, 0.2f ), lever.LeverRoot.position );
		Near( Quaternion.Euler( 0f, 45f, 0f ), lever.LeverRoot.localRotation );
		Assert.True( lever.IsArmed );
	}

	[Fact]
	public void LeverDisarmsOnlyBackUnderOneFifthAndIsArmedOnlyWhereItSnapsForward()
	{
		AT4ArmingLever lever = BuildLauncher( true ).ArmingLever;
		lever.BeginInteraction( m_hand );
		// At 0.05, above the 0.04 mark, the lever stays armed; at 0.03 it disarms.
		MoveLever( lever, 0.2f );
		MoveLever( lever, 0.05f );
		Assert.True( lever.IsArmed );
		MoveLever( lever, 0.03f );
		Assert.False( lever.IsArmed );

		// Released at 30 percent it snaps to the rear, unarmed; released at 70 percent it snaps
		// forward and arms only then.
		MoveLever( lever, 0.2f );
		MoveLever( lever, 0.06f );
		lever.EndInteraction( m_hand );
		Near( Vector3.zero, lever.LeverRoot.position );
		Near( Quaternion.identity, lever.LeverRoot.localRotation );
		Assert.False( lever.IsArmed );

		lever.BeginInteraction( m_hand );
		MoveLever( lever, 0.14f );
		Assert.False( lever.IsArmed );
		lever.EndInteraction( m_hand );
		Near( new Vector3( 0f, 0f, 0.2f ), lever.LeverRoot.position );
		Assert.True( lever.IsArmed );
	}

	[Fact]
	public void ArmedLauncherFiresOnceThenDestroysItselfAfterTheDelayOfNotHeldTime()
	{
		AT4 at4 = BuildLauncher( true );
		at4.ArmingLever.BeginInteraction( m_hand );
		MoveLever( at4.ArmingLever, 0.2f );
		at4.ArmingLever.EndInteraction( m_hand );

		at4.BeginInteraction( m_hand );
		// A half pull moves the trigger to x 5 without firing.
		m_hand.Input.TriggerFloat = 0.5f;
		Engine.Frame();
		Near( 5f, at4.Trigger.localPosition.x );
		Assert.False( at4.Chamber.IsSpent );

		m_hand.Input.TriggerFloat = 1f;
		m_hand.Input.TriggerDown = true;
		Engine.Frame();
		Assert.True( at4.hasFired );
		Assert.True( at4.Chamber.IsSpent );

		// The timer runs only while the launcher is not held.
		Engine.Frames( 10 );
		// 40 unheld frames, 100 held, then 9 unheld: 49 unheld keep it and 52 remove it, so with
		// DestroyDelay 1 the limit falls between those counts and held frames add nothing.
		at4.EndInteraction( m_hand );
		Engine.Frames( 40 );
		at4.BeginInteraction( m_hand );
		Engine.Frames( 100 );
		Assert.True( at4 != null );
		at4.EndInteraction( m_hand );
		Engine.Frames( 9 );
		Assert.True( at4 != null );
		Engine.Frames( 3 );
		Assert.True( at4 == null );
	}

	[Fact]
	public void UnarmedLauncherMovesItsTriggerButNeverFires()
	{
		// The lever never moved, so a full pull moves the trigger to x 10 while the HE round stays
		// live.
		AT4 at4 = BuildLauncher( true );
		at4.BeginInteraction( m_hand );
		m_hand.Input.TriggerFloat = 1f;
		m_hand.Input.TriggerDown = true;
		Engine.Frames( 5 );
		Near( 10f, at4.Trigger.localPosition.x );
		Assert.False( at4.hasFired );
		Assert.False( at4.Chamber.IsSpent );
	}

	[Fact]
	public void EmptyLauncherLetGoOfDestroysItself()
	{
		// An empty launcher needs no shot; after 100 held frames it meets the same 49-to-52 limit
		// once let go.
		AT4 at4 = BuildLauncher( false );
		at4.BeginInteraction( m_hand );
		Engine.Frames( 100 );
		at4.EndInteraction( m_hand );
		Engine.Frames( 48 );
		Assert.True( at4 != null );
		Engine.Frames( 4 );
		Assert.True( at4 == null );
	}

	[Fact]
	public void EmptyLauncherHandledByItsForegripOnlyDestroysItself()
	{
		AT4 at4 = BuildLauncher( false );
		at4.ArmingLever.BeginInteraction( m_hand );
		MoveLever( at4.ArmingLever, 0.2f );
		at4.ArmingLever.EndInteraction( m_hand );

		// The game drives the launcher while only its foregrip is held: IsAltHeld, not IsHeld.
		at4.IsAltHeld = true;
		// One UpdateInteraction call under IsAltHeld, with the lever armed and the chamber empty,
		// then the same frame counts as above.
		at4.UpdateInteraction( m_hand );
		Engine.Frames( 48 );
		Assert.True( at4 != null );
		Engine.Frames( 4 );
		Assert.True( at4 == null );
	}

	[Fact]
	public void SightCoverDragsTheCoverAndRaisesTheSightByTheSameProgress()
	{
		Transform sight = new GameObject( "Sight" ).transform;
		Transform cover = new GameObject( "Cover" ).transform;
		// Progress is the hand's projection onto the cover's line: z 0.025 of 0.1 gives 0.25, so
		// the sight rises 0.25 × 0.04 = 0.01 and turns 0.25 × -80 = -20 degrees.
		AT4SightCover sightCover = Build<AT4SightCover>( "SightCover", s =>
		{
			s.Sight = sight;
			s.Cover = cover;
			s.CoverRearPos = Node( "CoverRear", null, new Vector3( 0f, 0.1f, 0f ) );
			s.CoverForwardPos = Node( "CoverForward", null, new Vector3( 0f, 0.1f, 0.1f ) );
			s.SightUpLocalPos = new Vector3( 0f, 0.04f, 0f );
			s.SightUpRot = new Vector3( -80f, 0f, 0f );
		} );
		sightCover.BeginInteraction( m_hand );
		m_hand.Input.Pos = new Vector3( 0.05f, 0.2f, 0.025f );
		Engine.Frame();
		Near( new Vector3( 0f, 0.1f, 0.025f ), cover.position );
		Near( new Vector3( 0f, 0.01f, 0f ), sight.localPosition );
		Near( Quaternion.Euler( -20f, 0f, 0f ), sight.localRotation );

		// Far past the forward point, progress clamps at 1: cover forward, sight at 0.04 and -80
		// degrees.
		m_hand.Input.Pos = new Vector3( 0f, 0.1f, 0.5f );
		Engine.Frame();
		Near( new Vector3( 0f, 0.1f, 0.1f ), cover.position );
		Near( new Vector3( 0f, 0.04f, 0f ), sight.localPosition );
		Near( Quaternion.Euler( -80f, 0f, 0f ), sight.localRotation );
	}
}
