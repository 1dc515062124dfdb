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
