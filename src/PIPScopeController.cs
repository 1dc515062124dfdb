/*
 * Turns a ladder sight to a fixed X angle per zero setting: LadderRots is indexed by the base
 * scope's ZeroDistanceIndex, and the angle is applied in Start and again whenever that index
 * differs from the one last seen.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class PIPScopeControllerLadder : PIPScopeController
{
	[Header("Ladder Sight")]
	public Transform Ladder;
	public List<float> LadderRots;

	private int _lastZeroDistanceIndex = -1;

	public override void Start()
	{
		base.Start();
		
		UpdateLadderSight();
		_lastZeroDistanceIndex = ZeroDistanceIndex;
	}

	private void Update()
	{
		if (ZeroDistanceIndex != _lastZeroDistanceIndex)
		{
			UpdateLadderSight();
			_lastZeroDistanceIndex = ZeroDistanceIndex;
		}
	}

	private void UpdateLadderSight()
	{
		// A missing list or an index outside its range leaves the ladder where it is.
		if (Ladder != null && LadderRots != null && ZeroDistanceIndex >= 0 && ZeroDistanceIndex < LadderRots.Count)
		{
			Ladder.localEulerAngles = new Vector3(LadderRots[ZeroDistanceIndex], 0f, 0f);
		}
	}
}
