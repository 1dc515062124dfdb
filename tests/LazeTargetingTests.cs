using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LazeTargetingTests : SceneTest
{
	/// <summary>
	/// Layer numbers for the colliders; the designator's laze and sky masks are built from them by
	/// bit shift.
	/// </summary>
	private const int Ground = 9, Roof = 8;
	private readonly FVRViveHand m_hand;
	private readonly LazeTargeting m_laze;

	public LazeTargetingTests()
	{
		m_hand = Hand();
		// The wall is one unit deep and centred at z 20.5, so its front face is at z 20, which is
		// where the laser hit is expected.
		Box<BoxCollider>( "Wall", new Vector3( 0f, 1f, 20.5f ), new Vector3( 10f, 10f, 1f ), Ground );
		// Building each prefab wakes it, so Spawned already holds 2 entries before any strike,
		// which is why the counts below start at 2.
		GameObject mortar = Build<SpawnProbe>( "Mortar", null ).gameObject;
		GameObject artillery = Build<SpawnProbe>( "Artillery", null ).gameObject;
		m_laze = Build<LazeTargeting>( "Designator", l =>
		{
			l.transform.position = new Vector3( 0f, 1f, 0f );
			l.LaserOrigin = Node( "Origin", l.transform, new Vector3( 0f, 0f, 0.1f ) );
			l.LazeLayerMask = 1 << Ground;
			l.SkyObstructionMask = 1 << Roof;
			l.HoldTimeToConfirm = 0.19f;
			l.CooldownTime = 1f;
			l.StrikeCount = 3;
			l.StrikeInterval = 0.1f;
			l.ArrowIndicator = new GameObject( "Arrow" );
			l.FillBar = l.gameObject.AddComponent<Image>();
			l.StatusText = l.gameObject.AddComponent<Text>();
			l.StrikePrefabs = new List<GameObject> { mortar, artillery };
			l.laserLight = new GameObject( "Laser" ).AddComponent<LaserLight>();
			l.laserLight.LaserAperture = new GameObject( "Aperture" ).transform;
			l.TextRoot = new GameObject( "TextRoot" );
			l.TextField = l.TextRoot.AddComponent<Text>();
			l.StrikeTypeUI = new GameObject( "StrikeUI" );
			l.StrikeTypeUI.SetActive( false );
			l.StrikeKnobMesh = Node( "Knob", l.transform, Vector3.zero );
			// Index 0 (Mortar) rotates the knob and index 1 (Artillery) moves it, as the knob
			// checks in the third test show.
			l.UseTranslationForStrike = new[] { false, true };
		} );
		m_laze.BeginInteraction( m_hand );
	}

	/// <summary>
	/// Presses down for one frame, keeps the pad held for heldFrames frames, then gives one release
	/// frame.
	/// </summary>
	private void Touchpad( Vector2 axes, int heldFrames = 0 )
	{
		m_hand.Input.TouchpadAxes = axes;
		m_hand.Input.TouchpadDown = true;
		Engine.Frame();
		m_hand.Input.TouchpadDown = false;
		Engine.Frames( heldFrames );
		m_hand.Input.TouchpadUp = true;
		Engine.Frame();
		m_hand.Input.TouchpadUp = false;
	}

	/// <summary>
	/// Releases without running a frame, so the release only takes effect on the next frame that
	/// runs.
	/// </summary>
	private void HoldTrigger( int frames )
	{
		m_hand.Input.TriggerPressed = true;
		Engine.Frames( frames );
		m_hand.Input.TriggerPressed = false;
	}

	[Fact]
	public void LaserOnAndTriggerHeldOnATargetCallsInTheStrikeBarrage()
	{
		Touchpad( Vector2.left );
		Assert.True( m_laze.laserLight.IsActive );
		Near( m_laze.LaserOrigin.position, m_laze.laserLight.LaserAperture.position );
		Near( new Vector3( 0f, 1f, 20f ), m_laze.ArrowIndicator.transform.position );
		Assert.Equal( "Mortar", m_laze.StrikePrefabs[0].name );

		// Nine held frames fall short of HoldTimeToConfirm and the tenth confirms it.
		HoldTrigger( 9 );
		Assert.Equal( "Lazing...", m_laze.StatusText.text );
		Assert.Equal( 2, SpawnProbe.Spawned.Count );
		HoldTrigger( 1 );
		Assert.Equal( 3, SpawnProbe.Spawned.Count );
		Assert.Equal( "Mortar(Clone)", SpawnProbe.Spawned[2].name );
		// Strikes spawn 100 units straight above the hit point at (0, 1, 20).
		Near( new Vector3( 0f, 101f, 20f ), SpawnProbe.Spawned[2].transform.position );
		Assert.Equal( "Cooldown...", m_laze.StatusText.text );
		// Each further strike of the three comes 5 frames later, which brings the count to 5.
		Engine.Frames( 5 );
		Assert.Equal( 4, SpawnProbe.Spawned.Count );
		Engine.Frames( 5 );
		Assert.Equal( 5, SpawnProbe.Spawned.Count );

		// A hold during cooldown spawns nothing. After 30 more frames, a new hold starts a barrage
		// and its first strike makes 6.
		HoldTrigger( 20 );
		Assert.Equal( 5, SpawnProbe.Spawned.Count );
		Assert.Equal( "Cooldown...", m_laze.StatusText.text );
		Engine.Frames( 30 );
		HoldTrigger( 10 );
		Assert.Equal( 6, SpawnProbe.Spawned.Count );
	}

	[Fact]
	public void TooFarBlockedSkyNoTargetAndLettingGoEarlyAreRefused()
	{
		Touchpad( Vector2.left );
		m_laze.MaxLazeDistance = 10f;
		HoldTrigger( 10 );
		Assert.Equal( "Target too far!", m_laze.StatusText.text );
		Assert.Equal( Color.red, m_laze.FillBar.color );

		m_laze.MaxLazeDistance = 500f;
		// A Roof-layer box above the target is caught by SkyObstructionMask.
		GameObject roof = Box<BoxCollider>( "Roof", new Vector3( 0f, 50f, 20f ), new Vector3( 5f, 1f, 5f ), Roof ).gameObject;
		HoldTrigger( 10 );
		Assert.Equal( "No sky sight!", m_laze.StatusText.text );
		Object.DestroyImmediate( roof );

		HoldTrigger( 5 );
		// This frame runs the release from the 5-frame hold, which is too short to confirm.
		Engine.Frame();
		Assert.Equal( "Cancelled", m_laze.StatusText.text );
		Assert.Equal( 0f, m_laze.FillBar.fillAmount );

		// Turned 90 degrees, the laser misses the wall.
		m_laze.transform.rotation = Quaternion.Euler( 0f, 90f, 0f );
		HoldTrigger( 1 );
		Assert.Equal( "No Target", m_laze.StatusText.text );
		Assert.Equal( 2, SpawnProbe.Spawned.Count );

		// A second left press, the same one that switched the laser on, leaves the later hold
		// spawning nothing.
		Touchpad( Vector2.left );
		m_laze.transform.rotation = Quaternion.identity;
		HoldTrigger( 10 );
		Assert.Equal( 2, SpawnProbe.Spawned.Count );
	}

	[Fact]
	public void ShortUpPressCyclesTheStrikeTypeAndALongOneOpensTheMenu()
	{
		Touchpad( Vector2.left );
		Assert.Equal( "", m_laze.TextField.text );
		Touchpad( Vector2.up );
		Assert.Equal( "Strike: Artillery", m_laze.TextField.text );
		Assert.Equal( "Strike: Artillery", m_laze.StatusText.text );
		Near( new Vector3( 0f, 0.02f, 0f ), m_laze.StrikeKnobMesh.localPosition );
		Assert.True( m_laze.TextRoot.activeSelf );
		Engine.Frames( 51 );
		Assert.False( m_laze.TextRoot.activeSelf );

		// A press held 30 frames and then released neither cycles the strike type nor opens the
		// menu.
		Touchpad( Vector2.up, 30 );
		Assert.True( m_laze.StrikeTypeUI.activeSelf == false );
		Assert.Equal( "Strike: Artillery", m_laze.TextField.text );
		m_hand.Input.TouchpadAxes = Vector2.up;
		m_hand.Input.TouchpadDown = true;
		Engine.Frame();
		m_hand.Input.TouchpadDown = false;
		Engine.Frames( 30 );
		Assert.True( m_laze.StrikeTypeUI.activeSelf );
		// While the menu is open, holding the trigger spawns nothing.
		HoldTrigger( 20 );
		Assert.Equal( 2, SpawnProbe.Spawned.Count );

		m_hand.IsInStreamlinedMode = true;
		m_hand.Input.BYButtonUp = true;
		Engine.Frame();
		m_hand.Input.BYButtonUp = false;
		Assert.False( m_laze.StrikeTypeUI.activeSelf );
		Assert.Equal( "Strike: Artillery", m_laze.TextField.text );
		m_hand.Input.BYButtonDown = true;
		Engine.Frame();
		m_hand.Input.BYButtonDown = false;
		m_hand.Input.BYButtonUp = true;
		Engine.Frame();
		Assert.Equal( "Strike: Mortar", m_laze.TextField.text );
		Near( Quaternion.identity, m_laze.StrikeKnobMesh.localRotation );

		m_hand.Input.AXButtonDown = true;
		Engine.Frame();
		Assert.False( m_laze.laserLight.IsActive );

		// The out-of-range index 7 ends up on index 1 of the two prefabs.
		m_laze.SetStrikeIndex( 7 );
		Assert.Equal( "Strike: Artillery", m_laze.TextField.text );
	}
}
