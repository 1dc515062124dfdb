/*
 * Slides a sight cover along the segment between two points by following the grabbing hand, and
 * raises the sight in step with it. A single progress value from 0 to 1 moves the cover, or this
 * object when Cover is unset. The same value blends the sight's local position and Euler angles
 * between their down and up settings, and sightUp records whether it is at or above
 * CoverThreshold.
 */
using UnityEngine;
using FistVR;

public class AT4SightCover : FVRInteractiveObject
{
    [Header("Sight References")]
    public Transform Sight;
    public Transform Cover; // Optional, for the visible sight cover
    
    [Header("Sight Local Positions & Rotations")]
    public Vector3 SightDownLocalPos;
    public Vector3 SightUpLocalPos;

    public Vector3 SightDownRot;
    public Vector3 SightUpRot;


    public Transform CoverRearPos;

    public Transform CoverForwardPos;

    [Header("Interaction Settings")]
    [Range(0f,1f)]
    public float CoverThreshold = 0.95f; // Above this, sight pops up
    private bool sightUp = false;

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (Sight == null || CoverRearPos == null || CoverForwardPos == null)
            return;

        Vector3 rearPos = CoverRearPos.position;
        Vector3 forwardPos = CoverForwardPos.position;
        Vector3 target = GetClosestValidPoint(rearPos, forwardPos, hand.Input.Pos);
    
        // Interpolate cover position
        float cProg = Vector3.Distance(rearPos, target) / Vector3.Distance(rearPos, forwardPos);
        // For example, progress 0.5 puts the cover and the sight halfway between their end
        // settings.
        cProg = Mathf.Clamp01(cProg);
        (Cover != null ? Cover : transform).position = Vector3.Lerp(CoverRearPos.position, CoverForwardPos.position, cProg);
        

        // Animate sight
        Sight.localPosition = Vector3.Lerp(SightDownLocalPos, SightUpLocalPos, cProg);
        // The Euler angles are blended component by component, so a pair such as 350 and 10 sweeps
        // through 180 degrees rather than across the short 20.
        Sight.localEulerAngles = Vector3.Lerp(SightDownRot, SightUpRot, cProg);

        // Detect if sight is up
        if (cProg >= CoverThreshold && !sightUp)
        {
            sightUp = true;
        }
        else if (cProg < CoverThreshold && sightUp)
        {
            sightUp = false;
        }
    }
}
