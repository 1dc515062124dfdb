/*
 * Exercises the grenade and mine behaviours in a scripted scene. Each test class builds its
 * objects through the SceneTest helpers, then drives them with synthetic collisions, triggers,
 * hand grabs and frame steps, and asserts on the resulting state. Velocities, frame counts and
 * layers are picked to sit just either side of each threshold, so a passing case and a failing
 * case bracket it. Explosions are read from SpawnProbe.Spawned: the built probe serves as the
 * prefab at index 0, and the first clone is at index 1. Destroyed objects are detected with
 * Unity's overloaded == null.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class LungeMineTests : SceneTest
{
	/// <summary>
	/// Layer of the wall. TriggerLayers is built from this layer, so the crate on layer 0 falls
	/// outside the mask.
	/// </summary>
	private const int Environment = 9;
	private readonly GameObject m_wall, m_crate;

	public LungeMineTests()
	{
		m_wall = Box<BoxCollider>( "Wall", new Vector3( 0f, 0f, 5f ), Vector3.one, Environment ).gameObject;
		m_crate = Box<BoxCollider>( "Crate", new Vector3( 5f, 0f, 0f ), Vector3.one, 0 ).gameObject;
	}

	/// <summary>
	/// The defaults give an impact fuse with a speed threshold of 3 and no arming delay. The two
	/// parameters let a single test change the timing or drop the speed check.
	/// </summary>
	private LungeMine BuildMine( float minArmedDelay = 0f, bool anyContact = false )
	{
		return Build<LungeMine>( "LungeMine", m =>
		{
			m.TriggerLayers = 1 << Environment;
			m.ImpactFuseVelThreshold = 3f;
			m.UsesSecondaryCap = true;
			m.MinArmedDelay = minArmedDelay;
			m.ExplodeOnAnyContactWhenArmed = anyContact;
		} );
	}

	/// <summary>
	/// Feeds one collision at relative speed along +z, with contact at the target's own position
	/// and normal Vector3.back, then steps one frame before the caller asserts.
	/// </summary>
	private void Hit( Component target, GameObject other, float speed )
	{
		Engine.Collide( target.gameObject, other, new Vector3( 0f, 0f, speed ), target.transform.position, Vector3.back );
		Engine.Frame();
	}

	[Fact]
	public void RemovingThePrimaryCapArmsItAndAHardHitExplodesIt()
	{
		LungeMine mine = BuildMine();
		Engine.Frame();
		// After the first frame the fuse reads Impact and UsesSecondaryCap reads false, even
		// though BuildMine set it to true.
		Assert.Equal( FVRCappedGrenade.CappedGrenadeFuseType.Impact, mine.FuseType );
		Assert.False( mine.UsesSecondaryCap );

		mine.IsPrimaryCapRemoved = true;
		Engine.Frame();
		// A speed of exactly 3 equals ImpactFuseVelThreshold and still explodes, so the threshold
		// is inclusive.
		Hit( mine, m_wall, 3f );
		Assert.True( mine == null );
	}

	[Fact]
	public void UnarmedSoftAndWrongLayerHitsDoNotExplodeIt()
	{
		LungeMine mine = BuildMine();
		Engine.Frame();
		// With the cap still on, even a hit well over the threshold is ignored.
		Hit( mine, m_wall, 10f );
		Assert.True( mine != null );

		mine.IsPrimaryCapRemoved = true;
		Engine.Frame();
		// 2.9 is just under the threshold of 3. The crate hit is fast but comes from layer 0,
		// outside TriggerLayers.
		Hit( mine, m_wall, 2.9f );
		Hit( mine, m_crate, 10f );
		Assert.True( mine != null );

		// Putting the primary cap back makes a hard hit harmless again.
		mine.IsPrimaryCapRemoved = false;
		Engine.Frame();
		Hit( mine, m_wall, 10f );
		Assert.True( mine != null );

		mine.IsPrimaryCapRemoved = true;
		Engine.Frame();
		// Disarm blocks impacts even with the cap off, yet ForceDetonate below still destroys the
		// mine.
		mine.Disarm();
		Hit( mine, m_wall, 10f );
		Assert.True( mine != null );

		mine.ForceDetonate();
		Engine.Frame();
		Assert.True( mine == null );
	}

	[Fact]
	public void HitsInsideTheArmingDelayAreIgnored()
	{
		// The cap comes off in the same frame, so the first hit falls inside the 0.5 delay. The
		// second hit comes 25 frames later and explodes it.
		LungeMine mine = BuildMine( 0.5f );
		mine.IsPrimaryCapRemoved = true;
		Engine.Frame();
		Hit( mine, m_wall, 10f );
		Assert.True( mine != null );
		Engine.Frames( 25 );
		Hit( mine, m_wall, 10f );
		Assert.True( mine == null );
	}

	[Fact]
	public void AnyContactModeSkipsTheSpeedCheck()
	{
		LungeMine mine = BuildMine( 0f, true );
		mine.IsPrimaryCapRemoved = true;
		Engine.Frame();
		// 0.1 is far below the threshold of 3, yet any-contact mode explodes on it.
		Hit( mine, m_wall, 0.1f );
		Assert.True( mine == null );
	}

	[Fact]
	public void ProngExplodesItsArmedGrenadeOnAHardHitOnItsLayers()
	{
		FVRCappedGrenade grenade = Build<FVRCappedGrenade>( "Grenade", null );
		// The grenade's transform is passed to Build here, and after one frame the prong reports
		// that grenade as its Grenade.
		LungeMineProng prong = Build<LungeMineProng>( "Prong", p =>
		{
			p.TriggerLayers = 1 << Environment;
			p.MinVelocity = 1f;
		}, grenade.transform );
		Engine.Frame();
		Assert.Same( grenade, prong.Grenade );

		// With the cap on, a hit at 5 does nothing. Once the cap is off, 0.5 is under MinVelocity
		// and the crate is off-layer, so neither explodes it.
		Hit( prong, m_wall, 5f );
		grenade.IsPrimaryCapRemoved = true;
		Hit( prong, m_wall, 0.5f );
		Hit( prong, m_crate, 5f );
		Assert.True( grenade != null );

		// Exactly MinVelocity (1) explodes, so this check is inclusive too, and it is the grenade,
		// not only the prong, that is destroyed.
		Hit( prong, m_wall, 1f );
		Assert.True( grenade == null );
	}
}

public class CappedGrenadeCapTests : SceneTest
{
	[Fact]
	public void FirstGrabEnablesTheRemoveObjectAndAHardHitThenBlowsTheCapUp()
	{
		// The object starts inactive so the test can see the grab switching it on.
		GameObject onRemove = new GameObject( "OnRemove" );
		onRemove.SetActive( false );
		// This probe is Spawned[0]; the clone the explosion makes is read at index 1.
		GameObject explosion = Build<SpawnProbe>( "Boom", null ).gameObject;
		GameObject wall = Box<BoxCollider>( "Wall", new Vector3( 0f, 0f, 5f ), Vector3.one, 9 ).gameObject;
		FVRCappedGrenadeCapExtended cap = Build<FVRCappedGrenadeCapExtended>( "Cap", c =>
		{
			c.EnableOnRemove = onRemove;
			c.ExplosionPrefab = explosion;
			c.TriggerLayers = 1 << 9;
			c.transform.position = new Vector3( 1f, 2f, 3f );
		} );

		// A hit at 10 before the cap has ever been grabbed leaves it intact.
		Engine.Collide( cap.gameObject, wall, Vector3.forward * 10f, cap.transform.position, Vector3.back );
		Engine.Frame();
		Assert.True( cap != null );

		FVRViveHand hand = Hand();
		// Grabbing counts as removing the cap, so the EnableOnRemove object becomes active.
		cap.BeginInteraction( hand );
		Assert.True( onRemove.activeSelf );
		cap.EndInteraction( hand );

		// After release, a hit at 2 does not explode it but 2.5 does, so the threshold lies in (2,
		// 2.5].
		Engine.Collide( cap.gameObject, wall, Vector3.forward * 2f, cap.transform.position, Vector3.back );
		Engine.Frame();
		Assert.True( cap != null );

		Engine.Collide( cap.gameObject, wall, Vector3.forward * 2.5f, cap.transform.position, Vector3.back );
		Engine.Frame();
		Assert.True( cap == null );
		Assert.Equal( "Boom(Clone)", SpawnProbe.Spawned[1].name );
		// The explosion clone appears at the cap's position, (1, 2, 3).
		Near( new Vector3( 1f, 2f, 3f ), SpawnProbe.Spawned[1].transform.position );
	}
}

public class SemtexTests : SceneTest
{
	private const int Sticky = 9;

	[Fact]
	public void StickySemtexSticksToWhatItHitsUnlessHeld()
	{
		// The wall is on the layer in stickyMask. The crate is on layer 0 and never matches.
		GameObject wall = Box<BoxCollider>( "Wall", new Vector3( 0f, 0f, 1f ), Vector3.one, Sticky ).gameObject;
		GameObject crate = Box<BoxCollider>( "Crate", new Vector3( 0f, 0f, -1f ), Vector3.one, 0 ).gameObject;
		Semtex semtex = Build<Semtex>( "Semtex", s =>
		{
			s.gameObject.AddComponent<Rigidbody>();
			s.isSticky = true;
			s.stickyMask = 1 << Sticky;
			s.StickSource = s.gameObject.AddComponent<AudioSource>();
		} );
		FVRViveHand hand = Hand();
		// While the semtex is held, a hit on the wall does not parent it.
		semtex.BeginInteraction( hand );
		Engine.Collide( semtex.gameObject, wall, Vector3.forward, Vector3.zero, Vector3.back );
		Assert.Null( semtex.transform.parent );
		semtex.EndInteraction( hand );

		Engine.Collide( semtex.gameObject, crate, Vector3.forward, Vector3.zero, Vector3.back );
		Assert.Null( semtex.transform.parent );
		Assert.False( semtex.StickSource.isPlaying );

		// With isSticky off, even the wall is ignored and no stick sound plays.
		semtex.isSticky = false;
		Engine.Collide( semtex.gameObject, wall, Vector3.forward, Vector3.zero, Vector3.back );
		Assert.Null( semtex.transform.parent );
		Assert.False( semtex.StickSource.isPlaying );
		semtex.isSticky = true;

		// Released, sticky and hitting the masked layer: it parents to the wall, turns kinematic
		// and plays StickSource.
		Engine.Collide( semtex.gameObject, wall, Vector3.forward, Vector3.zero, Vector3.back );
		Assert.Same( wall.transform, semtex.transform.parent );
		Assert.True( semtex.GetComponent<Rigidbody>().isKinematic );
		Assert.True( semtex.StickSource.isPlaying );
	}

	[Fact]
	public void UpdatedStickySemtexFollowsTheObjectItHitUntilGrabbed()
	{
		GameObject car = Box<BoxCollider>( "Car", new Vector3( 0f, 0f, 1f ), Vector3.one, Sticky ).gameObject;
		Semtex_Updated semtex = Build<Semtex_Updated>( "Semtex", s =>
		{
			s.gameObject.AddComponent<Rigidbody>();
			s.stickyMask = 1 << Sticky;
		} );
		// isSticky is not set yet, so this first hit leaves it at the origin. The next hit is made
		// while it is held and is ignored as well.
		Engine.Collide( semtex.gameObject, car, Vector3.forward, new Vector3( 0f, 0f, 0.5f ), Vector3.back );
		Near( Vector3.zero, semtex.transform.position );
		semtex.isSticky = true;
		FVRViveHand hand = Hand();
		semtex.BeginInteraction( hand );
		Engine.Collide( semtex.gameObject, car, Vector3.forward, new Vector3( 0f, 0f, 0.5f ), Vector3.back );
		Near( Vector3.zero, semtex.transform.position );
		semtex.EndInteraction( hand );

		// Once released, it moves to the contact point (0, 0, 0.5) and its forward matches the
		// given normal, Vector3.back.
		Engine.Collide( semtex.gameObject, car, Vector3.forward, new Vector3( 0f, 0f, 0.5f ), Vector3.back );
		Near( new Vector3( 0f, 0f, 0.5f ), semtex.transform.position );
		Near( Vector3.back, semtex.transform.forward );
		Assert.True( semtex.GetComponent<Rigidbody>().isKinematic );

		// Worked example: relative to the car at (0, 0, 1), the semtex sits at (0, 0, -0.5).
		// Turning the car 90° about y maps that offset to (-0.5, 0, 0), so with the car at (2, 0,
		// 1) the semtex lands at (1.5, 0, 1) and its forward turns from back to left.
		car.transform.position = new Vector3( 2f, 0f, 1f );
		car.transform.rotation = Quaternion.Euler( 0f, 90f, 0f );
		Engine.Frame();
		Near( new Vector3( 1.5f, 0f, 1f ), semtex.transform.position );
		Near( Vector3.left, semtex.transform.forward );

		// Once grabbed, it stops following: the car moves to (5, 0, 1) while the semtex stays at
		// (1.5, 0, 1).
		semtex.BeginInteraction( hand );
		car.transform.position = new Vector3( 5f, 0f, 1f );
		Engine.Frame();
		Near( new Vector3( 1.5f, 0f, 1f ), semtex.transform.position );
	}
}

public class BouncingBettyTests : SceneTest
{
	private const int Intruder = 8;
	private readonly FVRViveHand m_hand;
	private readonly GameObject m_ground;
	private readonly GameObject m_explosion;

	public BouncingBettyTests()
	{
		m_hand = Hand();
		// Box centred at y -0.5 with height 1, so its top face is at y 0. It is on layer 0.
		m_ground = Box<BoxCollider>( "Ground", new Vector3( 0f, -0.5f, 0f ), new Vector3( 20f, 1f, 20f ), 0 ).gameObject;
		// The prefab carries the three components whose IFF the betty is expected to set.
		m_explosion = Build<SpawnProbe>( "Explosion", e =>
		{
			e.gameObject.AddComponent<Explosion>();
			e.gameObject.AddComponent<ExplosionSound>();
			e.gameObject.AddComponent<GrenadeExplosion>();
		} ).gameObject;
	}

	/// <summary>
	/// Starts 0.3 above the ground top. RaycastDir is pitched 90° about x, so its forward points
	/// straight down.
	/// </summary>
	private BouncingBetty BuildBetty()
	{
		return Build<BouncingBetty>( "Betty", b =>
		{
			b.gameObject.AddComponent<Rigidbody>();
			b.transform.position = new Vector3( 0f, 0.3f, 0f );
			b.FakeHandle = Node( "FakeHandle", b.transform, Vector3.zero ).gameObject;
			b.RealHandle = Node( "RealHandle", b.transform, Vector3.zero ).gameObject;
			b.BottomPartToDisable = Node( "Bottom", b.transform, Vector3.zero ).gameObject;
			Node( "Ring", b.transform, Vector3.zero ).gameObject.AddComponent<PinnedGrenadeRing>();
			b.RaycastDir = Node( "RaycastDir", b.transform, Vector3.zero );
			b.RaycastDir.localRotation = Quaternion.Euler( 90f, 0f, 0f );
			b.LM_Prox = 1 << Intruder;
			b.SpawnOnSplode.Add( m_explosion );
			b.IFF = 3;
		} );
	}

	/// <summary>
	/// Grabbing and releasing the ring, then stepping a frame, pulls the pin.
	/// </summary>
	private void PullPin( BouncingBetty betty )
	{
		PinnedGrenadeRing ring = betty.GetComponentInChildren<PinnedGrenadeRing>();
		ring.BeginInteraction( m_hand );
		ring.EndInteraction( m_hand );
		Engine.Frame();
	}

	[Fact]
	public void PulledBettySticksWhereItLandsArmsJumpsAtAnIntruderAndExplodes()
	{
		BouncingBetty betty = BuildBetty();
		// Straight after building, both handles are inactive and the lever already reads released
		// but not fused.
		Assert.False( betty.FakeHandle.activeSelf );
		Assert.False( betty.RealHandle.activeSelf );
		Assert.True( betty.m_isLeverReleased );
		Assert.False( betty.m_isFused );

		PullPin( betty );
		// With the pin pulled, a downward hit on the ground at 3 plants it: it turns kinematic,
		// hides its bottom part and snaps to the ground top at y 0.
		betty.GetComponent<Rigidbody>().velocity = Vector3.down * 3f;
		Engine.Collide( betty.gameObject, m_ground, Vector3.down * 3f, new Vector3( 0f, 0f, 0f ), Vector3.up );
		Assert.True( betty.GetComponent<Rigidbody>().isKinematic );
		Assert.False( betty.BottomPartToDisable.activeSelf );
		Near( Vector3.zero, betty.transform.position );

		// An intruder-layer body 2 to the side.
		Box<Rigidbody>( "Walker", new Vector3( 2f, 0.5f, 0f ), Vector3.one, Intruder );
		// Nothing moves for 19 frames. On the 20th it launches upward at sqrt(2·9.81·2) ≈ 6.26,
		// the speed that rises 2 under a gravity of 9.81.
		Engine.Frames( 19 );
		Assert.Equal( Vector3.zero, betty.GetComponent<Rigidbody>().velocity );
		Engine.Frame();
		Near( Mathf.Sqrt( 2f * 9.81f * 2f ), betty.GetComponent<Rigidbody>().velocity.y );
		Assert.False( betty.GetComponent<Rigidbody>().isKinematic );
		// It then survives 24 frames and is gone on the 25th.
		Engine.Frames( 24 );
		Assert.True( betty != null );
		Engine.Frame();
		Assert.True( betty == null );
		// Two entries, the prefab and one clone, and all three components of the clone carry the
		// betty's IFF of 3.
		Assert.Equal( 2, SpawnProbe.Spawned.Count );
		Assert.Equal( 3, SpawnProbe.Spawned[1].GetComponent<Explosion>().IFF );
		Assert.Equal( 3, SpawnProbe.Spawned[1].GetComponent<ExplosionSound>().IFF );
		Assert.Equal( 3, SpawnProbe.Spawned[1].GetComponent<GrenadeExplosion>().IFF );
	}

	[Fact]
	public void BettyWithItsPinInOrHitOnAnotherLayerDoesNotStick()
	{
		BouncingBetty betty = BuildBetty();
		// With the pin still in, the ground hit does not plant it.
		Engine.Collide( betty.gameObject, m_ground, Vector3.down, Vector3.zero, Vector3.up );
		Assert.False( betty.GetComponent<Rigidbody>().isKinematic );

		PullPin( betty );
		// With the pin pulled, a hit from a body on the intruder layer still does not plant it.
		GameObject crate = Box<BoxCollider>( "Crate", new Vector3( 3f, 0f, 0f ), Vector3.one, Intruder ).gameObject;
		Engine.Collide( betty.gameObject, crate, Vector3.down, Vector3.zero, Vector3.up );
		Assert.False( betty.GetComponent<Rigidbody>().isKinematic );
	}

	[Fact]
	public void BettyComingToRestOverTheStickLayerLocksThere()
	{
		BouncingBetty betty = BuildBetty();
		betty.StickLayer = 1;
		PullPin( betty );
		// While it is still moving down, it does not lock.
		betty.GetComponent<Rigidbody>().velocity = Vector3.down;
		Engine.Frame();
		Assert.False( betty.GetComponent<Rigidbody>().isKinematic );

		// At rest, one frame is enough to lock it, dropped from y 0.3 onto the ground top at y 0.
		betty.GetComponent<Rigidbody>().velocity = Vector3.zero;
		Engine.Frame();
		Assert.True( betty.GetComponent<Rigidbody>().isKinematic );
		Near( Vector3.zero, betty.transform.position );
		Assert.False( betty.BottomPartToDisable.activeSelf );
	}
}

public class LandmineTests : SceneTest
{
	private const int Ground = 9, Walkers = 8;
	private readonly FVRViveHand m_hand;
	private readonly GameObject m_ground;

	public LandmineTests()
	{
		m_hand = Hand();
		// Ground top at y 0, on the layer used for LM_Placement.
		m_ground = Box<BoxCollider>( "Ground", new Vector3( 0f, -0.5f, 0f ), new Vector3( 20f, 1f, 20f ), Ground ).gameObject;
		// This probe is Spawned[0] and serves as SpawnOnDetonate for every mine built here.
		Build<SpawnProbe>( "Blast", null );
	}

	/// <summary>
	/// The mine sits 0.05 above the ground, with the fuse socket a further 0.05 up.
	/// </summary>
	private Landmine BuildMine()
	{
		return Build<Landmine>( "TM62", m =>
		{
			m.gameObject.AddComponent<Rigidbody>();
			m.transform.position = new Vector3( 0f, 0.05f, 0f );
			m.FuseSocket = Node( "Socket", m.transform, new Vector3( 0f, 0.05f, 0f ) );
			m.FuseVisual = Node( "FuseVisual", m.transform, Vector3.zero ).gameObject;
			m.PlacementRayPoint = Node( "RayPoint", m.transform, Vector3.zero );
			m.LM_Placement = 1 << Ground;
			m.LM_Trigger = 1 << Walkers;
			m.SpawnOnDetonate = new List<GameObject> { SpawnProbe.Spawned[0].gameObject };
		} );
	}

	private LandmineFuse BuildFuse( string id )
	{
		// The fuse starts away from the mine with a small sphere collider.
		return Build<LandmineFuse>( "Fuse", f =>
		{
			f.gameObject.AddComponent<Rigidbody>();
			f.gameObject.AddComponent<SphereCollider>().radius = 0.02f;
			f.transform.position = new Vector3( 3f, 1f, 0f );
			f.FuseID = id;
		} );
	}

	/// <summary>
	/// The fuse is held when it meets the mine's trigger. A fuse the mine accepts leaves the hand.
	/// </summary>
	private LandmineFuse InsertFuse( Landmine mine, string id )
	{
		LandmineFuse fuse = BuildFuse( id );
		fuse.BeginInteraction( m_hand );
		Engine.Trigger( mine.gameObject, fuse.GetComponent<Collider>() );
		return fuse;
	}

	/// <summary>
	/// A grab and release, after which the tests check whether the mine planted.
	/// </summary>
	private void Drop( Landmine mine )
	{
		mine.BeginInteraction( m_hand );
		mine.EndInteraction( m_hand );
	}

	[Fact]
	public void FusedMinePlantsArmsAndBlowsUpUnderAWalkerAlsoWhenItsFuseIsPutBack()
	{
		Landmine mine = BuildMine();
		LandmineFuse fuse = InsertFuse( mine, "TM62" );
		// Inserted: parented to the socket, moved to the NoCol layer, and the mine's fuse visual
		// shown.
		Assert.True( fuse.IsInserted );
		Assert.False( fuse.IsHeld );
		Assert.Same( mine.FuseSocket, fuse.transform.parent );
		Assert.Equal( LayerMask.NameToLayer( "NoCol" ), fuse.gameObject.layer );
		Assert.True( mine.FuseVisual.activeSelf );

		// Let go tilted: the ray down the mine finds the ground, and it sinks along the ground's normal.
		mine.transform.rotation = Quaternion.Euler( 0f, 0f, 30f );
		Drop( mine );
		// Worked example: tilted 30° about z, the mine's down ray from (0, 0.05, 0) runs along
		// (0.5, -0.866, 0) and meets y 0 at x = 0.05·tan30° ≈ 0.029. The mine then sits 0.02 below
		// that point.
		Near( new Vector3( 0.05f * (float)System.Math.Tan( 30f * Mathf.Deg2Rad ), -0.02f, 0f ), mine.transform.position );
		Near( Vector3.up, mine.transform.up );
		// Planted: kinematic and no longer distant-grabbable.
		Assert.True( mine.RootRigidbody.isKinematic );
		Assert.False( mine.IsDistantGrabbable() );

		// After 80 frames a second hand takes the fuse out. A walker then stands nearby for 30
		// frames without setting the mine off.
		Engine.Frames( 80 );
		fuse.BeginInteraction( Hand() );
		Box<Rigidbody>( "Walker", new Vector3( 1f, 0.5f, 0f ), Vector3.one, Walkers );
		Engine.Frames( 30 );
		Assert.True( mine != null );
		// The fuse goes back in. The mine survives 70 more frames and is gone 15 frames after
		// that.
		Engine.Trigger( mine.gameObject, fuse.GetComponent<Collider>() );
		Assert.True( fuse.IsInserted );
		Engine.Frames( 70 );
		Assert.True( mine != null );
		Engine.Frames( 15 );
		Assert.True( mine == null );
		Assert.Equal( "Blast(Clone)", SpawnProbe.Spawned[1].name );
	}

	[Fact]
	public void AnotherFuseIdIsRefusedAndAnUnfusedMineDoesNotPlant()
	{
		Landmine mine = BuildMine();
		// A fuse with another FuseID stays in the hand. An unfused mine that is dropped stays
		// physical and grabbable.
		LandmineFuse fuse = InsertFuse( mine, "UZRGM" );
		Assert.False( fuse.IsInserted );
		Assert.True( fuse.IsHeld );

		Drop( mine );
		Assert.False( mine.RootRigidbody.isKinematic );
		Assert.True( mine.IsDistantGrabbable() );
	}

	[Fact]
	public void MineDoesNotPlantOnASteepSlopeOrOutOfReachOfTheGround()
	{
		Landmine mine = BuildMine();
		InsertFuse( mine, "TM62" );
		// At 0.5 above the ground it is out of reach and does not plant.
		mine.transform.position = new Vector3( 0f, 0.5f, 0f );
		Drop( mine );
		Assert.False( mine.RootRigidbody.isKinematic );

		mine.transform.position = new Vector3( 0f, 0.05f, 0f );
		// On ground tilted 61°, neither the drop nor a collision plants it. At 59°, the collision
		// does, so the slope limit lies between the two.
		m_ground.transform.rotation = Quaternion.Euler( 0f, 0f, 61f );
		Drop( mine );
		Assert.False( mine.RootRigidbody.isKinematic );
		Engine.Collide( mine.gameObject, m_ground, Vector3.down, Vector3.zero, m_ground.transform.up );
		Assert.False( mine.RootRigidbody.isKinematic );

		m_ground.transform.rotation = Quaternion.Euler( 0f, 0f, 59f );
		Engine.Collide( mine.gameObject, m_ground, Vector3.down, Vector3.zero, m_ground.transform.up );
		Assert.True( mine.RootRigidbody.isKinematic );
		Near( m_ground.transform.up, mine.transform.up );
		// It sits 0.02 below the contact at the origin, along the tilted normal.
		Near( m_ground.transform.up * -0.02f, mine.transform.position );
	}

	[Fact]
	public void PickingTheMineUpUnplantsAndDisarmsItAndGrabbingTheFusePullsItOut()
	{
		Landmine mine = BuildMine();
		LandmineFuse fuse = InsertFuse( mine, "TM62" );
		Drop( mine );
		Engine.Frames( 80 );
		// Picking up a planted mine that has had 80 frames to arm unplants it.
		mine.BeginInteraction( m_hand );
		Assert.False( mine.RootRigidbody.isKinematic );
		Assert.True( mine.IsDistantGrabbable() );
		// After it is stowed with a null slot, a walker nearby for 5 frames does not set it off.
		mine.EndInteractionIntoInventorySlot( m_hand, null );
		Box<Rigidbody>( "Walker", new Vector3( 1f, 0.5f, 0f ), Vector3.one, Walkers );
		Engine.Frames( 5 );
		Assert.True( mine != null );

		FVRViveHand other = Hand();
		// Grabbing the inserted fuse pulls it out: unparented, with a RootRigidbody, back on layer
		// 0, fuse visual hidden, held by the new hand.
		fuse.BeginInteraction( other );
		Assert.False( fuse.IsInserted );
		Assert.Null( fuse.transform.parent );
		Assert.NotNull( fuse.RootRigidbody );
		Assert.Equal( 0, fuse.gameObject.layer );
		Assert.False( mine.FuseVisual.activeSelf );
		Assert.True( fuse.IsHeld );

		// A mine that armed where it could not plant is disarmed by picking it up too.
		Landmine loose = BuildMine();
		InsertFuse( loose, "TM62" );
		// At y 1 it is out of reach to plant but still gets 80 frames to arm.
		loose.transform.position = new Vector3( 0f, 1f, 0f );
		Drop( loose );
		Engine.Frames( 80 );
		loose.BeginInteraction( m_hand );
		((IFVRDamageable)loose).Damage( new Damage { Dam_TotalKinetic = 1f } );
		Engine.Frame();
		// After the pickup, kinetic damage of 1 leaves it intact.
		Assert.True( loose != null );
	}

	[Fact]
	public void DamageCooksOffAnArmedMineButAFuseOnlyMineNeedsFiveTimesAsMuch()
	{
		Landmine armed = BuildMine();
		InsertFuse( armed, "TM62" );
		// Out of reach of the ground, so it arms without planting. With kinetic 0.5, energetic 0.4
		// leaves it intact and energetic 0.5 destroys it.
		armed.transform.position = new Vector3( 0f, 1f, 0f );
		Drop( armed );
		Engine.Frames( 80 );
		((IFVRDamageable)armed).Damage( new Damage { Dam_TotalKinetic = 0.5f, Dam_TotalEnergetic = 0.4f } );
		Engine.Frame();
		Assert.True( armed != null );
		((IFVRDamageable)armed).Damage( new Damage { Dam_TotalKinetic = 0.5f, Dam_TotalEnergetic = 0.5f } );
		Engine.Frame();
		Assert.True( armed == null );

		// Fused but never dropped: kinetic 4.9 leaves it intact and 5 destroys it.
		Landmine fused = BuildMine();
		InsertFuse( fused, "TM62" );
		((IFVRDamageable)fused).Damage( new Damage { Dam_TotalKinetic = 4.9f } );
		Engine.Frame();
		Assert.True( fused != null );
		((IFVRDamageable)fused).Damage( new Damage { Dam_TotalKinetic = 5f } );
		Engine.Frame();
		Assert.True( fused == null );
	}
}
