/*
 * A fuse item that records which Landmine it sits in; grabbing a seated fuse first has that mine
 * release it, then runs the base grab.
 */
using FistVR;
using UnityEngine;

public class LandmineFuse : FVRPhysicalObject
{
	[HideInInspector]
	public Landmine TargetMine;

	[HideInInspector]
	public bool IsInserted;

	[Header("Fuse Identity")]
	public string FuseID = "TM62";

	public override bool IsInteractable()
	{
		// Stays interactable while seated, so it can be grabbed back out of the socket.
		return true;
	}

	public void OnInserted( Landmine mine )
	{
		TargetMine = mine;
		IsInserted = true;
	}

	public void OnRemoved()
	{
		TargetMine = null;
		IsInserted = false;
	}

	public override void BeginInteraction( FVRViveHand hand )
	{
		if (IsInserted && TargetMine != null)
		{
			TargetMine.ReleaseFuse();
		}
		base.BeginInteraction( hand );
	}
}
