/*
 * Builds a five-chamber Arwen with a child cylinder and drives it through trigger pulls, safety
 * input, loading and hand spins, checking chamber states and where the cylinder rests. Load writes
 * a five-entry list in which -1 marks a chamber without a live round; GetChamberRoundList gives
 * back the same form. The cylinder reaches its target over several frames, so the tests run 12
 * frames before checking its rotation.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class ArwenTests : SceneTest
{
	private readonly FVRViveHand m_hand;
	private readonly Arwen m_arwen;

	public ArwenTests()
	{
		m_hand = Hand();
		// Set before building; the infinite-ammo case flips a flag on the scene settings.
		GM.CurrentPlayerBody = new FVRPlayerBody();
		GM.CurrentSceneSettings = new FVRSceneSettings();
		m_arwen = Build<Arwen>( "Arwen", a =>
		{
			a.Chambers = new FVRFireArmChamber[5];
			for (int i = 0; i < 5; i++) a.Chambers[i] = Node( "Chamber" + i, a.transform, Vector3.zero ).gameObject.AddComponent<FVRFireArmChamber>();
			a.Trigger = Node( "Trigger", a.transform, Vector3.zero );
			a.Hammer = Node( "Hammer", a.transform, Vector3.zero );
			a.BoltTransform = Node( "Bolt", a.transform, Vector3.zero );
			a.Point_Bolt_Forward = Node( "BoltForward", a.transform, Vector3.zero );
			// The bolt travels 0.04 back, so a half pull puts it at -0.02.
			a.Point_Bolt_Rear = Node( "BoltRear", a.transform, new Vector3( 0f, 0f, -0.04f ) );
			a.SafetySwitchLeft = Node( "SafetyL", a.transform, Vector3.zero );
			a.SafetyAxis = FVRPhysicalObject.Axis.X;
		} );
		m_arwen.Cylinder = Build<ArwenCylinder>( "Cylinder", c => c.Arwen = m_arwen, m_arwen.transform );
	}

	private void Pull( float trigger )
	{
		m_hand.Input.TriggerFloat = trigger;
		Engine.Frame();
	}

	private void Load( params int[] chambers )
	{
		List<FireArmRoundClass> rounds = new List<FireArmRoundClass>();
		for (int i = 0; i < 5; i++) rounds.Add( System.Array.IndexOf( chambers, i ) >= 0 ? FireArmRoundClass.HE : (FireArmRoundClass)(-1) );
		m_arwen.SetLoadedChambers( rounds );
	}

	private void AssertCylinderAt( int chamber )
	{
		Near( m_arwen.Cylinder.GetLocalRotationFromCylinder( chamber ), m_arwen.Cylinder.transform.localRotation );
	}

	[Fact]
	public void LoadingTurnsTheCylinderBackAndAPullFiresOnceThenEjectsAndAdvances()
	{
		// Autochamber fills chamber 4 directly. The cylinder is still over 1 degree from it after
		// 3 frames and reaches it by frame 13.
		m_arwen.Chambers[4].Autochamber( FireArmRoundClass.HE );
		Engine.Frames( 3 );
		Assert.True( Quaternion.Angle( m_arwen.Cylinder.GetLocalRotationFromCylinder( 4 ), m_arwen.Cylinder.transform.localRotation ) > 1f );
		Engine.Frames( 10 );
		AssertCylinderAt( 4 );

		m_arwen.BeginInteraction( m_hand );
		// Half pull: trigger 15, hammer 22.5 degrees, bolt halfway. A full pull fires; easing to
		// 0.5 keeps the spent shell, 0.3 ejects it, and the cylinder wraps from chamber 4 to 0.
		Pull( 0.5f );
		Near( Quaternion.AngleAxis( 15f, Vector3.right ), m_arwen.Trigger.localRotation );
		Near( Quaternion.AngleAxis( 22.5f, Vector3.right ), m_arwen.Hammer.localRotation );
		Near( new Vector3( 0f, 0f, -0.02f ), m_arwen.BoltTransform.localPosition );
		Assert.False( m_arwen.Chambers[4].IsSpent );

		Pull( 1f );
		Assert.True( m_arwen.Chambers[4].IsSpent );
		Pull( 0.5f );
		Assert.True( m_arwen.Chambers[4].IsFull );
		Pull( 0.3f );
		Assert.False( m_arwen.Chambers[4].IsFull );
		Engine.Frames( 12 );
		AssertCylinderAt( 0 );
	}

	[Fact]
	public void EmptyChamberDryFiresAndAdvancesOnReset()
	{
		// Chamber 0 is empty: easing to 0.2 after a full pull does not advance; only a release to
		// 0 moves to chamber 1, which then fires.
		Load( 1 );
		m_arwen.BeginInteraction( m_hand );
		Pull( 1f );
		Pull( 0.2f );
		Engine.Frames( 12 );
		AssertCylinderAt( 0 );
		Pull( 0f );
		Engine.Frames( 12 );
		AssertCylinderAt( 1 );
		Pull( 1f );
		Assert.True( m_arwen.Chambers[1].IsSpent );
	}

	[Fact]
	public void SafetyBlocksFiringAndMovesTheSwitches()
	{
		Load( 0 );
		m_arwen.BeginInteraction( m_hand );
		// Touchpad left sets the safety, turning the switch 45 degrees about X; a full pull then
		// leaves the hammer exactly at rest. In streamlined mode the B/Y button clears it.
		m_hand.Input.TouchpadDown = true;
		m_hand.Input.TouchpadAxes = Vector2.left;
		Engine.Frame();
		m_hand.Input.TouchpadDown = false;
		Near( Quaternion.Euler( 45f, 0f, 0f ), m_arwen.SafetySwitchLeft.localRotation );
		Pull( 1f );
		Assert.False( m_arwen.Chambers[0].IsSpent );
		Assert.Equal( Quaternion.identity, m_arwen.Hammer.localRotation );

		m_hand.IsInStreamlinedMode = true;
		m_hand.Input.BYButtonDown = true;
		Pull( 0f );
		Pull( 0f );
		m_hand.Input.BYButtonDown = false;
		Pull( 0f );
		Near( Quaternion.identity, m_arwen.SafetySwitchLeft.localRotation );
		Pull( 1f );
		Assert.True( m_arwen.Chambers[0].IsSpent );
	}

	[Fact]
	public void InfiniteAmmoKeepsTheShellLive()
	{
		// With infinite ammo the shot leaves the round live, and the 0.3 release keeps it
		// chambered.
		GM.CurrentSceneSettings.IsAmmoInfinite = true;
		Load( 0 );
		m_arwen.BeginInteraction( m_hand );
		Pull( 1f );
		Assert.False( m_arwen.Chambers[0].IsSpent );
		Pull( 0.3f );
		Assert.True( m_arwen.Chambers[0].IsFull );
		Assert.False( m_arwen.Chambers[0].IsSpent );
	}

	[Fact]
	public void RemovingTheCurrentShellMovesToTheNextLoadedOne()
	{
		Load( 0, 3 );
		// Emptying chamber 0 sends the cylinder past the empty 1 and 2 to the loaded 3.
		m_arwen.Chambers[0].EjectRound( Vector3.zero, Vector3.zero, Vector3.zero, false );
		Engine.Frames( 12 );
		AssertCylinderAt( 3 );
		m_arwen.BeginInteraction( m_hand );
		Pull( 1f );
		Assert.True( m_arwen.Chambers[3].IsSpent );
	}

	[Fact]
	public void ChamberListSavesLiveShellsAndRestoresThemWithoutATurn()
	{
		// Null before any load. Loading by list leaves the cylinder at empty chamber 0, and a
		// spent shell is saved as -1, like an empty chamber.
		Assert.Null( m_arwen.GetChamberRoundList() );
		Load( 1, 2 );
		Engine.Frames( 12 );
		AssertCylinderAt( 0 );
		m_arwen.Chambers[2].Fire();
		Assert.Equal( new[] { (FireArmRoundClass)(-1), FireArmRoundClass.HE, (FireArmRoundClass)(-1), (FireArmRoundClass)(-1), (FireArmRoundClass)(-1) }, m_arwen.GetChamberRoundList() );
	}

	[Fact]
	public void SpinningTheCylinderByHandPicksTheClosestChamberAndAFreeSpinDiesDown()
	{
		Load( 1 );
		m_arwen.Chambers[0].Autochamber( FireArmRoundClass.HE );
		Engine.Frames( 2 );
		// Holding the cylinder keeps its rotation for 12 frames. From identity, a hand speed of
		// 0.55 up turns it to 294 degrees about z in one frame, and the next shot comes from
		// chamber 1, the closest.
		m_arwen.Cylinder.BeginInteraction( m_hand );
		Quaternion stopped = m_arwen.Cylinder.transform.localRotation;
		Engine.Frames( 12 );
		Near( stopped, m_arwen.Cylinder.transform.localRotation );

		m_arwen.Cylinder.transform.localRotation = Quaternion.identity;
		m_hand.Input.VelLinearWorld = Vector3.up * 0.55f;
		Engine.Frame();
		Near( 294f, m_arwen.Cylinder.transform.localEulerAngles.z );
		m_hand.Input.VelLinearWorld = Vector3.zero;
		m_arwen.Cylinder.EndInteraction( m_hand );
		m_arwen.BeginInteraction( m_hand );
		Pull( 1f );
		Assert.True( m_arwen.Chambers[1].IsSpent );

		m_arwen.EndInteraction( m_hand );
		m_arwen.Cylinder.BeginInteraction( m_hand );
		// Let go with 0.1 downward, it turns 12 degrees per second at first, 10 to 50 percent of
		// that 100 frames later, and not at all after 1000 more.
		m_hand.Input.VelLinearWorld = Vector3.down * 0.1f;
		m_arwen.Cylinder.EndInteraction( m_hand );
		float before = m_arwen.Cylinder.transform.localEulerAngles.z;
		Engine.Frame();
		float first = Mathf.DeltaAngle( before, m_arwen.Cylinder.transform.localEulerAngles.z );
		Near( 12f * Time.deltaTime, first, 0.001f );
		Engine.Frames( 100 );
		before = m_arwen.Cylinder.transform.localEulerAngles.z;
		Engine.Frame();
		float later = Mathf.DeltaAngle( before, m_arwen.Cylinder.transform.localEulerAngles.z );
		Assert.InRange( later, first * 0.1f, first * 0.5f );
		Engine.Frames( 1000 );
		before = m_arwen.Cylinder.transform.localEulerAngles.z;
		Engine.Frame();
		Near( before, m_arwen.Cylinder.transform.localEulerAngles.z );
	}
}
