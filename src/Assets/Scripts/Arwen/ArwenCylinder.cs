/*
 * Spins a revolver-style cylinder about its local Z axis. While it is held, the hand's vertical
 * motion in the Arwen's frame turns it, and after release it keeps coasting at a decaying speed.
 * Grabbing it tells the Arwen to stop its own rotation, and letting go asks it to sync the
 * chamber. Two helpers convert between the Z angle and a chamber index.
 */
using UnityEngine;
using FistVR;

public class ArwenCylinder : FVRInteractiveObject
{
	[Header("Arwen Cylinder Config")]
	public Arwen Arwen;

	private float m_fakeAngularVel;

	public int numChambers = 5;

	public override void Awake()
	{
		base.Awake();
	}

	public override bool IsInteractable()
	{
		return true;
	}

	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);
		if (Arwen != null)
		{
			Arwen.StopCylinderRotation();
		}
	}

	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);
		if (Arwen == null)
		{
			return;
		}
		// The hand's velocity is taken in the Arwen's local space, and its Y part is scaled by
		// -120 into degrees added this frame, so 0.5 units/s upward gives -60.
		float z = -Arwen.transform.InverseTransformDirection(hand.Input.VelLinearWorld).y * 120f;
		transform.localEulerAngles = new Vector3(0f, 0f, transform.localEulerAngles.z + z);
		m_fakeAngularVel = Mathf.Clamp(z, -360f, 360f);
	}

	public override void EndInteraction(FVRViveHand hand)
	{
		if (Arwen != null)
		{
			m_fakeAngularVel = Mathf.Clamp(-Arwen.transform.InverseTransformDirection(hand.Input.VelLinearWorld).y * 120f, -360f, 360f);
			Arwen.SyncChamberFromCylinder();
		}
		base.EndInteraction(hand);
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();
		if (!IsHeld && Mathf.Abs(m_fakeAngularVel) > 0.01f)
		{
			transform.localEulerAngles = new Vector3(0f, 0f, transform.localEulerAngles.z + m_fakeAngularVel * Time.deltaTime);
			m_fakeAngularVel = Mathf.Lerp(m_fakeAngularVel, 0f, Time.deltaTime * 0.8f);
		}
		else if (!IsHeld)
		{
			m_fakeAngularVel = 0f;
		}
	}

	public int GetClosestChamberIndex()
	{
		float angle = -transform.localEulerAngles.z;
		// Half a chamber width is added so the result picks the nearest chamber. With 5 chambers
		// of 72 degrees and z read as 310: -310+36 wraps to 86, and ceil(86/72)-1 = 1.
		angle += 360f / numChambers * 0.5f;
		angle = Mathf.Repeat(angle, 360f);
		return Mathf.Clamp(Mathf.CeilToInt(angle / (360f / numChambers)) - 1, 0, numChambers - 1);
	}

	public Quaternion GetLocalRotationFromCylinder(int chamberIndex)
	{
		float z = Mathf.Repeat(chamberIndex * (360f / numChambers) * -1f, 360f);
		return Quaternion.Euler(0f, 0f, z);
	}
}
