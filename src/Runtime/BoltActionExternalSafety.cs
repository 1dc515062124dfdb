/*
 * Drives a bolt-action rifle's fire selector from a grabbable safety lever or tab. It keeps the
 * rifle's m_fireSelectorMode index in step with one float position, which is an angle in degrees
 * for Rotation or a local offset for Translate. While the piece is held, hand motion becomes a
 * clamped, snapped value; that value is mapped to the nearest mode's SelectorPosition and written
 * to the rifle with sound and haptics. A short tap in ClickCycle or Hybrid mode instead calls
 * ToggleFireSelector. When the piece is released, FVRUpdate eases the value back to the current
 * mode's position, so mode changes made elsewhere on the rifle are shown too.
 */
using FistVR;
using UnityEngine;

public class BoltActionExternalSafety : FVRInteractiveObject
{
    /// <summary>
    /// DragAndSnap only follows the hand. ClickCycle toggles once per grab and releases at once.
    /// Hybrid treats a grab as a tap unless the hand moves farther than ClickDragDistanceThreshold.
    /// </summary>
    public enum InteractionMode
    {
        DragAndSnap,
        ClickCycle,
        Hybrid
    }

    [Header("Rifle References")]
    [Tooltip("Parent bolt action rifle component.")]
    public BoltActionRifle Rifle;
    [Tooltip("Reference root transform used for local axis orientation.")]
    public Transform RootTransform;
    [Tooltip("Visual safety piece that rotates or slides.")]
    public Transform DisplayPiece;
    [Tooltip("Optional ambidextrous piece that mirrors movement.")]
    public Transform SecondaryDisplayPiece;

    [Header("Motion Configuration")]
    [Tooltip("Style of interpolation: Rotation for flags/levers, Translate for push tabs.")]
    public FVRPhysicalObject.InterpStyle InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
    [Tooltip("Axis along which the safety rotates or slides.")]
    public FVRPhysicalObject.Axis Axis = FVRPhysicalObject.Axis.Z;
    [Tooltip("Interaction behavior mode.")]
    public InteractionMode Mode = InteractionMode.Hybrid;
    [Tooltip("Minimum allowable rotational angle or linear position.")]
    public float MinLimit = 0f;
    [Tooltip("Maximum allowable rotational angle or linear position.")]
    public float MaxLimit = 180f;
    [Tooltip("Angle or distance threshold within which the safety snaps to detent.")]
    public float MagneticSnapThreshold = 8f;
    [Tooltip("Distance hand must travel to trigger drag instead of tap-cycle.")]
    public float ClickDragDistanceThreshold = 0.02f;
    [Tooltip("Invert input motion direction.")]
    public bool InvertDirection = false;
    [Tooltip("Speed at which safety returns to resting position when not held.")]
    public float ReturnSpeed = 25f;

    // Runtime state tracking
    private float m_currentValue;
    /// <summary>
    /// Position of the rifle's current mode that the piece eases toward while not held.
    /// </summary>
    private float m_targetValue;
    /// <summary>
    /// Last mode index written to or read from the rifle; a change in the nearest mode is detected
    /// against it.
    /// </summary>
    private int m_lastAppliedModeIndex;
    private Vector3 m_grabStartHandPos;
    private float m_grabStartValue;
    private bool m_hasDraggedBeyondClickThreshold = false;
    /// <summary>
    /// Rest positions recorded in Awake. Translation offsets are added to them, so a value of 0
    /// means the authored position.
    /// </summary>
    private Vector3 m_initialDisplayLocalPos;
    private Vector3 m_initialSecondaryLocalPos;

    public override void Awake()
    {
        base.Awake();
        if (Rifle == null)
        {
            Rifle = GetComponentInParent<BoltActionRifle>();
        }

        if (RootTransform == null)
        {
            RootTransform = transform.parent != null ? transform.parent : transform;
        }

        if (DisplayPiece == null)
        {
            DisplayPiece = this.transform;
        }

        // Read after the DisplayPiece fallback, so a base position always exists.
        m_initialDisplayLocalPos = DisplayPiece.localPosition;
        if (SecondaryDisplayPiece != null)
        {
            m_initialSecondaryLocalPos = SecondaryDisplayPiece.localPosition;
        }

        // Starting at the rifle's current mode position keeps the piece from animating when it
        // loads.
        m_lastAppliedModeIndex = Rifle != null ? Rifle.m_fireSelectorMode : 0;
        m_currentValue = GetTargetPositionForMode(m_lastAppliedModeIndex);
        m_targetValue = m_currentValue;
        ApplyTransformValue(m_currentValue);
    }

    public override bool IsInteractable()
    {
        // The safety can only move with the bolt closed: handle not held, state Forward, handle
        // rotated Down, and, if the rifle requires it, hammer uncocked.
        if (Rifle == null)
            return false;
        if (Rifle.BoltHandle != null && Rifle.BoltHandle.IsHeld)
            return false;
        if (Rifle.CurBoltHandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward)
            return false;
        if (Rifle.BoltHandle != null && Rifle.BoltHandle.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Down)
            return false;
        if (Rifle.RequiresHammerUncockedToToggleFireSelector && Rifle.IsHammerCocked)
            return false;

        return base.IsInteractable();
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        // These baselines serve two checks: translation measures hand travel from the grab point,
        // and Hybrid measures drag distance from it.
        m_grabStartHandPos = hand.Input.Pos;
        m_grabStartValue = m_currentValue;
        m_hasDraggedBeyondClickThreshold = false;

        // One toggle per grab. Ending the interaction at once means UpdateInteraction never runs
        // for this mode. EndInteraction does not cycle again here, because its tap check applies
        // only to Hybrid.
        if (Mode == InteractionMode.ClickCycle)
        {
            CycleToNextMode();
            EndInteraction(hand);
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (Mode == InteractionMode.ClickCycle)
            return;

        // In Hybrid, movement within the threshold radius (default 0.02) is ignored. If the hand
        // lets go first, EndInteraction counts the grab as a tap.
        if (Mode == InteractionMode.Hybrid && !m_hasDraggedBeyondClickThreshold)
        {
            if (Vector3.Distance(hand.Input.Pos, m_grabStartHandPos) > ClickDragDistanceThreshold)
            {
                m_hasDraggedBeyondClickThreshold = true;
            }
            else
            {
                return;
            }
        }

        // Perform rotation/translation interaction calculations
        if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
        {
            // Calculate rotational angle by projecting hand direction onto the rotation plane perpendicular to the Axis
            Vector3 axisVec = GetAxisVector(Axis);
            Vector3 planeVec = GetPerpendicularVector(Axis);

            // The signed angle of the hand around axisVec is measured from planeVec. A hand along
            // planeVec gives 0°, and one along Cross(axisVec, planeVec) gives 90°. Atan2 returns
            // -180..180, which is then shifted to 0..360.
            Vector3 handDir = hand.Input.Pos - DisplayPiece.position;
            Vector3 projectedDir = Vector3.ProjectOnPlane(handDir, axisVec).normalized;

            float angle = Mathf.Atan2(Vector3.Dot(axisVec, Vector3.Cross(planeVec, projectedDir)), Vector3.Dot(planeVec, projectedDir)) * Mathf.Rad2Deg;
            if (angle < 0)
                angle += 360f;

            if (InvertDirection)
                angle = 360f - angle;

            // DeltaAngle unwraps the raw angle around the current value. From 10°, a raw 355°
            // becomes -5° and clamps to 0, instead of clamping to 180 and jumping across the
            // range.
            angle = m_currentValue + Mathf.DeltaAngle(m_currentValue, angle);
            angle = Mathf.Clamp(angle, MinLimit, MaxLimit);
            m_currentValue = ApplyMagneticSnap(angle);
        }
        else
        {
            // Calculate linear translation along axis based on hand progress delta from grab start
            Vector3 axisVec = GetAxisVector(Axis);
            // Travel is measured relative to the grab point and added to the value at grab, so the
            // piece does not jump when first grabbed.
            Vector3 progressDelta = hand.Input.Pos - m_grabStartHandPos;
            float distance = Vector3.Dot(progressDelta, axisVec);

            if (InvertDirection)
                distance = -distance;

            distance = Mathf.Clamp(m_grabStartValue + distance, MinLimit, MaxLimit);
            m_currentValue = ApplyMagneticSnap(distance);
        }

        // Map value to closest system selector mode
        int closestModeIndex = GetClosestModeIndex(m_currentValue);
        // The rifle mode, audio and buzz change only when the nearest mode changes, not on every
        // frame of dragging.
        if (closestModeIndex != m_lastAppliedModeIndex)
        {
            m_lastAppliedModeIndex = closestModeIndex;
            Rifle.m_fireSelectorMode = closestModeIndex;

            // Emit standard mode-switch sounds and haptics
            Rifle.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
            if (m_hand != null)
            {
                m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Update transform display pieces
        ApplyTransformValue(m_currentValue);
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // A Hybrid grab released before it passed the drag threshold counts as a tap, so it cycles
        // one mode.
        if (Mode == InteractionMode.Hybrid && !m_hasDraggedBeyondClickThreshold)
        {
            CycleToNextMode();
        }

        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (Rifle == null)
            return;

        // If not held, interpolate smoothly back to current target setting
        if (!IsHeld)
        {
            // This picks up mode changes made on the rifle by other code, so the display follows
            // them.
            if (Rifle.m_fireSelectorMode != m_lastAppliedModeIndex)
            {
                m_lastAppliedModeIndex = Rifle.m_fireSelectorMode;
            }

            m_targetValue = GetTargetPositionForMode(m_lastAppliedModeIndex);
            if (Mathf.Abs(m_currentValue - m_targetValue) > 0.001f)
            {
                // The step grows with the remaining gap, with a minimum factor of 1. With
                // ReturnSpeed 25 and dt 0.01, a 90° gap moves 22.5° in one frame, and a 0.5° gap
                // moves 0.25°. The 0.001 tolerance stops updates once the piece has settled.
                m_currentValue = Mathf.MoveTowards(m_currentValue, m_targetValue, Time.deltaTime * ReturnSpeed * Mathf.Max(1f, Mathf.Abs(m_targetValue - m_currentValue)));
                ApplyTransformValue(m_currentValue);
            }
        }
    }

    private void CycleToNextMode()
    {
        // Toggling needs at least two modes.
        if (Rifle == null || Rifle.FireSelector_Modes == null || Rifle.FireSelector_Modes.Length <= 1)
            return;

        Rifle.ToggleFireSelector();
        // The index is read back after the toggle so FVRUpdate eases toward the new mode instead
        // of the stale one.
        m_lastAppliedModeIndex = Rifle.m_fireSelectorMode;

        // Haptic feedback for the mode change
        if (m_hand != null)
        {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    private float GetTargetPositionForMode(int modeIndex)
    {
        // Out-of-range indices or missing modes fall back to position 0.
        if (Rifle != null && Rifle.FireSelector_Modes != null && modeIndex >= 0 && modeIndex < Rifle.FireSelector_Modes.Length)
        {
            return Rifle.FireSelector_Modes[modeIndex].SelectorPosition;
        }
        return 0f;
    }

    private int GetClosestModeIndex(float val)
    {
        if (Rifle == null || Rifle.FireSelector_Modes == null || Rifle.FireSelector_Modes.Length == 0)
            return 0;

        // On ties, the first mode in array order wins, because the comparison is strict.
        int closestIndex = 0;
        float minDiff = float.MaxValue;

        for (int i = 0; i < Rifle.FireSelector_Modes.Length; i++)
        {
            float diff = Mathf.Abs(Rifle.FireSelector_Modes[i].SelectorPosition - val);
            if (diff < minDiff)
            {
                minDiff = diff;
                closestIndex = i;
            }
        }
        return closestIndex;
    }

    private float ApplyMagneticSnap(float val)
    {
        if (Rifle == null || Rifle.FireSelector_Modes == null)
            return val;

        // This returns the first mode in array order that lies within the threshold, not the
        // nearest one. With modes at 0 and 10 and a threshold of 8, a value of 6 snaps to 0.
        for (int i = 0; i < Rifle.FireSelector_Modes.Length; i++)
        {
            float snapPos = Rifle.FireSelector_Modes[i].SelectorPosition;
            if (Mathf.Abs(val - snapPos) <= MagneticSnapThreshold)
            {
                return snapPos;
            }
        }
        return val;
    }

    /// <summary>
    /// Axis pairs are X→right, Y→up, Z→forward on RootTransform. GetPerpendicularVector supplies
    /// the zero-angle reference for each.
    /// </summary>
    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        if (axis == FVRPhysicalObject.Axis.X) return RootTransform.right;
        if (axis == FVRPhysicalObject.Axis.Y) return RootTransform.up;
        return RootTransform.forward;
    }

    private Vector3 GetPerpendicularVector(FVRPhysicalObject.Axis axis)
    {
        if (axis == FVRPhysicalObject.Axis.X) return RootTransform.up;
        if (axis == FVRPhysicalObject.Axis.Y) return RootTransform.forward;
        return RootTransform.right;
    }

    private void ApplyTransformValue(float val)
    {
        // In Rotation style, the whole local euler angle is replaced, so the other two axes are
        // set to 0. In Translate style, the offset is added to the recorded rest position.
        Vector3 axisValue = Vector3.zero;
        if (Axis == FVRPhysicalObject.Axis.X) axisValue.x = val;
        else if (Axis == FVRPhysicalObject.Axis.Y) axisValue.y = val;
        else axisValue.z = val;

        if (DisplayPiece != null)
        {
            if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
            {
                DisplayPiece.localEulerAngles = axisValue;
            }
            else
            {
                DisplayPiece.localPosition = m_initialDisplayLocalPos + axisValue;
            }
        }

        // The secondary piece gets the same value with the same sign, so the movement is not
        // inverted.
        if (SecondaryDisplayPiece != null)
        {
            if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
            {
                SecondaryDisplayPiece.localEulerAngles = axisValue;
            }
            else
            {
                SecondaryDisplayPiece.localPosition = m_initialSecondaryLocalPos + axisValue;
            }
        }
    }
}
