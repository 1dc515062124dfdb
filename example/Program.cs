// The host's part for one weapon: builds an AT4 with its arming lever and a loaded chamber on the
// stand-in, moves a hand along the lever, pulls the trigger, lets go, runs frames past DestroyDelay
// and prints what the scripts did.
using System;
using FistVR;
using UnityEngine;

public static class Program
{
	public static void Main()
	{
		Engine.Reset();

		GameObject launcher = new GameObject( "AT4" );
		launcher.SetActive( false );
		AT4 at4 = launcher.AddComponent<AT4>();
		at4.DestroyDelay = 2f;
		at4.Chamber = new GameObject( "Chamber" ).AddComponent<FVRFireArmChamber>();
		at4.Chamber.transform.SetParent( launcher.transform, false );
		at4.Chamber.Autochamber( FireArmRoundClass.HE );

		GameObject leverObject = new GameObject( "ArmingLever" );
		leverObject.SetActive( false );
		leverObject.transform.SetParent( launcher.transform, false );
		AT4ArmingLever lever = leverObject.AddComponent<AT4ArmingLever>();
		lever.Weapon = at4;
		lever.LeverRoot = new GameObject( "LeverRoot" ).transform;
		lever.LeverRoot.SetParent( launcher.transform, false );
		lever.RearPoint = new GameObject( "Rear" ).transform;
		lever.RearPoint.SetParent( launcher.transform, false );
		lever.ForwardPoint = new GameObject( "Forward" ).transform;
		lever.ForwardPoint.SetParent( launcher.transform, false );
		lever.ForwardPoint.localPosition = new Vector3( 0f, 0f, 0.2f );
		at4.ArmingLever = lever;
		launcher.SetActive( true );
		leverObject.SetActive( true );

		FVRViveHand hand = new GameObject( "Hand" ).AddComponent<FVRViveHand>();
		lever.BeginInteraction( hand );
		for (int i = 0; i <= 10; i++)
		{
			hand.Input.Pos = new Vector3( i < 10 ? 0f : 0.1f, 0f, 0.025f * i );
			Engine.Frame();
		}
		lever.EndInteraction( hand );
		Console.WriteLine( "Lever armed: " + lever.IsArmed );

		at4.BeginInteraction( hand );
		hand.Input.TriggerFloat = 1f;
		hand.Input.TriggerDown = true;
		Engine.Frame();
		at4.EndInteraction( hand );
		Console.WriteLine( "AT4 fired: " + at4.hasFired + " (chamber spent: " + at4.Chamber.IsSpent + ")" );

		int frames = 0;
		while (at4 != null && frames < 1000)
		{
			Engine.Frame();
			frames++;
		}
		Console.WriteLine( "AT4 destroyed itself: " + (at4 == null) + " after " + (frames * 0.02f).ToString( "F2" ) + " s not held" );
	}
}
