/*
 * Moves a grabbed lever along the segment between RearPoint and ForwardPoint and, once it reaches
 * the forward end, lets sideways hand motion turn it about one local axis. How far the lever has
 * travelled sets an armed flag, which the AT4 launcher reads through IsArmed before it will fire.
 * On release the lever snaps to the nearer end, and the flag is set or cleared to match.
 */
using UnityEngine;
using FistVR;

public class AT4ArmingLever : FVRInteractiveObject
{
    public AT4 Weapon;

    [Header("Lever Movement")]
    public Transform LeverRoot;
    public Transform ForwardPoint;
    public Transform RearPoint;

    private Vector3 startLocalPos;
    private Vector3 endLocalPos;

    [Header("Arming Settings")]
    public float ArmThreshold = 0.9f;

    [Header("Lever Rotation Settings")]
    [Tooltip("Which local axis to rotate around: 0=X, 1=Y, 2=Z")]
    public int RotationAxis = 1;
    [Tooltip("Starting rotation (degrees) for the selected axis.")]
    public float StartRotation = 0f;
    [Tooltip("Ending rotation (degrees) for the selected axis.")]
    public float EndRotation = 45f;
    [Tooltip("How far right (in local X units) the hand must move for full rotation.")]
    public float MaxRightOffset = 0.10f;

    private bool isArmed = false;
    private float leverProgress = 0f;

    public bool IsArmed => isArmed;

    public override void Awake()
    {
        base.Awake();
        
        if (LeverRoot != null && ForwardPoint != null && RearPoint != null)
        {
            startLocalPos = RearPoint.localPosition;
            endLocalPos   = ForwardPoint.localPosition;
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (LeverRoot == null || ForwardPoint == null || RearPoint == null || Weapon == null)
            return;

        Vector3 rearPos = RearPoint.position;
        Vector3 forwardPos = ForwardPoint.position;
        Vector3 target = GetClosestValidPoint(rearPos, forwardPos, hand.Input.Pos);
    
        // Interpolate lever position
        float dist = Vector3.Distance(rearPos, target);
        // Progress is the distance from the rear point to the projected hand point, divided by the
        // segment length. For example, a segment 0.2 long with a target 0.15 from the rear gives
        // 0.75.
        leverProgress = dist / Vector3.Distance(rearPos, forwardPos);
        leverProgress = Mathf.Clamp01(leverProgress);

        if (leverProgress < 1)
        {
            // Below full travel the lever follows the hand and its rotation is held at
            // StartRotation, so it can only twist at the forward end.
            LeverRoot.position = target;
            SetLeverRotation(StartRotation);
        }
        else
        {
            LeverRoot.position = ForwardPoint.position;
            // The hand's X in ForwardPoint's local frame maps -MaxRightOffset..+MaxRightOffset
            // onto 0..1. With the defaults, x = 0.05 gives t = 0.75 and an angle of 33.75, and a
            // centred hand gives half of the rotation. When MaxRightOffset is not positive, t
            // stays 0.
            Vector3 localHandPos = ForwardPoint.InverseTransformPoint(hand.Input.Pos);
            float clampedX = Mathf.Clamp(localHandPos.x, -MaxRightOffset, MaxRightOffset);
            float t = (MaxRightOffset > 0f) ? (clampedX + MaxRightOffset) / (2f * MaxRightOffset) : 0f;
            float angle = Mathf.Lerp(StartRotation, EndRotation, t);
            SetLeverRotation(angle);
            leverProgress = 1f;
        }

        


        // Arming check
        if (!isArmed && leverProgress >= ArmThreshold)
        {
            // The flag arms only at ArmThreshold (0.9) and clears only below 0.2, so small changes
            // around either value do not toggle it. HandleUp plays once per arming.
            isArmed = true;
            if (Weapon != null)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp);
            }
        }
        else if (isArmed && leverProgress < 0.2f)
        {
            isArmed = false;
        }
    }

    private void SetLeverRotation(float angle)
    {
        // The whole local rotation is replaced. Any RotationAxis other than 0 or 1 selects Z.
        Vector3 newRot = Vector3.zero;
        if (RotationAxis == 0) newRot.x = angle;
        else if (RotationAxis == 1) newRot.y = angle;
        else newRot.z = angle;
        LeverRoot.localRotation = Quaternion.Euler(newRot);
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Snap lever to the nearer end position
        Vector3 rearPos = RearPoint.position;
        Vector3 forwardPos = ForwardPoint.position;

        float distRear    = Vector3.Distance(LeverRoot.position, rearPos);
        float distForward = Vector3.Distance(LeverRoot.position, forwardPos);

        // Equal distances go to the rear. A lever released at 0.6 of its travel snaps forward and
        // arms, even though 0.6 is below ArmThreshold.
        if (distForward < distRear)
        {
            LeverRoot.position = forwardPos;
            SetLeverRotation(EndRotation);
            if (!isArmed && Weapon != null)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp);
            }
            isArmed = true;
        }
        else
        {
            LeverRoot.position = rearPos;
            SetLeverRotation(StartRotation);
            isArmed = false;
        }
    }
}
