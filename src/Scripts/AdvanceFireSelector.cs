/*
 * Drives a grabbable fire selector that writes its chosen mode into a parent bolt-action,
 * open-bolt or closed-bolt firearm and moves one or two visual pieces to match. Awake finds the
 * firearm kind, caches the pieces' starting poses and the travel range spanned by the mode
 * positions, then applies the starting mode with no sound or buzz. While the selector is held, a
 * tap or click steps to the next mode, or a drag is measured as an angle or a distance along the
 * chosen axis, snapped to nearby detents and mapped to the nearest mode. After release, FVRUpdate
 * eases the pieces back to the current mode's position. When that option is on, LateUpdate limits
 * bolt or handle travel each frame while the mode is Safe.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using FistVR;

/// <summary>
/// Advanced Fire Selector for FVR weapons with bespoke fire selections.
/// </summary>
public class AdvanceFireSelector : FVRInteractiveObject
{
    /// <summary>
    /// Defines a custom fire selection mode entry inside the Modes array.
    /// </summary>
    [System.Serializable]
    public class SelectorModeDefinition
    {
        /// <summary>
        /// The drag math and MagneticSnapThreshold use the same units as this value: degrees when
        /// InterpStyle is Rotation, otherwise a local position offset. A mode at 0 leaves the piece
        /// at its starting pose.
        /// </summary>
        [Tooltip("Target rotation angle or translation offset for this mode.")]
        public float SelectorPosition;

        /// <summary>
        /// Copied into the bolt-action rifle's current selector entry only; the open-bolt and
        /// closed-bolt paths never read it.
        /// </summary>
        [Tooltip("If true on BoltActionRifle, locks the bolt handle down while on this mode.")]
        public bool IsBoltLocked;

        /// <summary>
        /// On a bolt-action rifle every type except Safe is written as Single.
        /// </summary>
        [Tooltip("Fire mode type: Safe, Single, Burst, FullAuto.")]
        public FireModeType ModeType = FireModeType.Single;

        /// <summary>
        /// Copied for open-bolt and closed-bolt weapons whatever ModeType is; the bolt-action path
        /// never reads it.
        /// </summary>
        [Tooltip("Number of shots per burst if ModeType is Burst.")]
        public int BurstAmount = 3;
    }

    public enum FireModeType
    {
        Safe,
        Single,
        Burst,
        FullAuto
    }

    /// <summary>
    /// DragAndSnap tracks the hand from the first frame and never cycles on release. ClickCycle
    /// steps once per grab and never drags. Hybrid drags only past a threshold and otherwise cycles
    /// on release. In both DragAndSnap and Hybrid, a click while holding also cycles.
    /// </summary>
    public enum InteractionMode
    {
        DragAndSnap,
        ClickCycle,
        Hybrid
    }

    [Header("Firearm References")]
    [Tooltip("Parent firearm component (BoltActionRifle, OpenBoltReceiver, or ClosedBoltWeapon).")]
    public FVRFireArm FireArm;

    [Tooltip("Reference root transform used for local axis orientation (defaults to weapon receiver).")]
    public Transform RootTransform;

    [Tooltip("Visual safety piece that rotates or slides.")]
    public Transform DisplayPiece;

    [Tooltip("Optional ambidextrous piece that mirrors movement.")]
    public Transform SecondaryDisplayPiece;

    [Header("Definable Selector Modes")]
    [Tooltip("Custom list of selector modes, positions, and firing behaviors.")]
    public SelectorModeDefinition[] Modes;

    /// <summary>
    /// Within this class it is set only by the clamp in Awake and by ApplyModeToWeapon, which also
    /// pushes the mode to the weapon.
    /// </summary>
    [Tooltip("Current active mode index in the Modes array.")]
    public int CurModeIndex;

    /// <summary>
    /// Flips the sign of the measured hand angle or distance before it is added to the grab-start
    /// value.
    /// </summary>
    [Tooltip("Invert input motion direction.")]
    public bool InvertDirection;

    [Header("Motion Configuration")]
    [Tooltip("Style of interpolation: Rotation for flags/levers, Translate for push tabs.")]
    public FVRPhysicalObject.InterpStyle InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;

    [Tooltip("Axis along which the safety rotates or slides.")]
    public FVRPhysicalObject.Axis Axis = FVRPhysicalObject.Axis.Z;

    [Tooltip("Interaction behavior mode.")]
    public InteractionMode Mode = InteractionMode.Hybrid;

    /// <summary>
    /// Same units as SelectorPosition. If it is at least half the gap between two neighbouring
    /// modes, every value between them snaps, so the piece jumps from detent to detent.
    /// </summary>
    [Tooltip("Angle or distance threshold within which the safety snaps to detent.")]
    public float MagneticSnapThreshold = 8f;

    /// <summary>
    /// In DragAndSnap a move below this still moves the piece. Only Hybrid waits for it, so that a
    /// release before it counts as a tap.
    /// </summary>
    [Tooltip("Degrees of rotation required to switch from click mode to drag mode in Hybrid.")]
    public float AngularDragThreshold = 3f;

    [Tooltip("Distance hand must travel to trigger drag instead of tap-cycle in translation mode.")]
    public float ClickDragDistanceThreshold = 0.015f;

    /// <summary>
    /// FVRUpdate multiplies this by the remaining gap, so the return is faster the farther the
    /// piece is from its rest.
    /// </summary>
    [Tooltip("Speed at which safety returns to resting position when not held.")]
    public float ReturnSpeed = 25f;

    [Header("Safety Bolt Constraint Config")]
    [Tooltip("Enable partial bolt movement or jiggle when weapon is on Safe.")]
    public bool ConstrainBoltOnSafe = false;

    /// <summary>
    /// Can only lower the limit, because LateUpdate uses the smaller of this and the handle's
    /// original MaxRot.
    /// </summary>
    [Tooltip("Maximum allowed bolt handle rotation on bolt action rifles when on Safe.")]
    public float SafeHandleMaxRot = 12f;

    /// <summary>
    /// Fraction of the way from the forward point toward the rear point. At 0 the bolt is pinned
    /// forward; at 1 it has its full travel.
    /// </summary>
    [Tooltip("Maximum allowed rearward bolt travel percentage on closed/open bolt weapons when on Safe.")]
    public float SafeBoltTravelPercent = 0.2f;

    [Header("Debug")]
    [Tooltip("Print real-time selector state changes and angles to the console.")]
    public bool EnableDebugLogs = false;

    // Cached component references
    private BoltActionRifle m_boltAction;
    /// <summary>
    /// At most one of these three references is set. DetectFirearmType takes one branch, and Start
    /// reruns it only while all three are null. That one reference picks the branch in every
    /// weapon-facing method.
    /// </summary>
    private OpenBoltReceiver m_openBolt;
    private ClosedBoltWeapon m_closedBolt;

    // Private tracking variables
    private float m_currentValue;
    /// <summary>
    /// Rest position of the current mode. FVRUpdate eases m_currentValue, the value shown on the
    /// pieces, toward it while the selector is not held.
    /// </summary>
    private float m_targetValue;
    /// <summary>
    /// Hand angle, selector value and hand position captured at grab start or after an in-hand
    /// click. Each later drag frame is measured as an offset from these.
    /// </summary>
    private float m_grabStartHandAngle;
    private float m_grabStartValue;
    private Vector3 m_grabStartHandPos;
    /// <summary>
    /// Set once a drag passes its threshold or a click cycles the mode. In Hybrid, EndInteraction
    /// reads it to decide whether a release counts as a tap.
    /// </summary>
    private bool m_isActivelyDragging;

    /// <summary>
    /// Smallest and largest SelectorPosition; drag values are clamped into this range.
    /// </summary>
    private float m_minLimit;
    private float m_maxLimit;

    /// <summary>
    /// The bolt handle's MaxRot before any Safe limit. It is captured once, so LateUpdate and
    /// teardown can put it back.
    /// </summary>
    private float m_originalHandleMaxRot;
    private bool m_hasStoredHandleMaxRot;

    // Transform initial state caches
    private Vector3 m_initialDisplayLocalPos;
    /// <summary>
    /// Poses captured in Awake. ApplyTransformValue always offsets from these, so each value is an
    /// absolute pose and does not add up over frames.
    /// </summary>
    private Quaternion m_initialDisplayLocalRot;

    private Vector3 m_initialSecondaryLocalPos;
    private Quaternion m_initialSecondaryLocalRot;

    private bool m_isInitialized;

    /// <summary>
    /// Initializes references, caches state, and resolves weapon component associations.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        if (FireArm == null)
        {
            // An assigned reference is kept; otherwise the nearest FVRFireArm on this object or
            // its parents is used.
            FireArm = GetComponentInParent<FVRFireArm>();
        }

        DetectFirearmType();

        // Setup ClickCycle mode defaults
        if (Mode == InteractionMode.ClickCycle)
        {
            IsSimpleInteract = true;
        }

        // Resolve display transforms
        if (DisplayPiece == null)
        {
            // With no piece assigned, this object's own transform is the one moved.
            DisplayPiece = transform;
        }

        // A root equal to the moving piece or to this object is replaced by, in order of
        // preference, the parent, the firearm, or this transform. GetAxisVector reads drag and
        // angle axes from the root.
        if (RootTransform == null || RootTransform == DisplayPiece || RootTransform == transform)
        {
            RootTransform = transform.parent != null ? transform.parent : (FireArm != null ? FireArm.transform : transform);
        }

        // Cache initial local transforms
        if (DisplayPiece != null)
        {
            m_initialDisplayLocalPos = DisplayPiece.localPosition;
            m_initialDisplayLocalRot = DisplayPiece.localRotation;
        }

        if (SecondaryDisplayPiece != null)
        {
            m_initialSecondaryLocalPos = SecondaryDisplayPiece.localPosition;
            m_initialSecondaryLocalRot = SecondaryDisplayPiece.localRotation;
        }

        ComputeModeLimits();

        if (Modes != null && Modes.Length > 0)
        {
            // An out-of-range index from the Inspector is pulled to the nearest valid one; for
            // example, 5 with three modes becomes 2.
            CurModeIndex = Mathf.Clamp(CurModeIndex, 0, Modes.Length - 1);
            m_currentValue = Modes[CurModeIndex].SelectorPosition;
            m_targetValue = m_currentValue;

            // The initialization flag suppresses the safety sound and hand buzz, and the pieces
            // are posed at once with no easing.
            ApplyModeToWeapon(CurModeIndex, null, true);
            ApplyTransformValue(m_currentValue);
        }
    }

    /// <summary>
    /// Re-resolves weapon types and applies running variables on initialization.
    /// </summary>
    public override void Start()
    {
        base.Start();
        // If Awake found no supported weapon type, detection and limits are tried again here.
        if (m_boltAction == null && m_openBolt == null && m_closedBolt == null)
        {
            DetectFirearmType();
            ComputeModeLimits();
        }
    }

    /// <summary>
    /// Restores altered bolt handle state on disable/destroy.
    /// </summary>
    private void OnDisable()
    {
        // Undoes any Safe limit on the bolt handle, because LateUpdate stops running while this
        // component is disabled.
        RestoreOriginalBoltLimits();
    }

    public override void OnDestroy()
    {
        RestoreOriginalBoltLimits();
        base.OnDestroy();
    }

    private void RestoreOriginalBoltLimits()
    {
        // Writes only when an original value was captured, so a limit that was never read is never
        // overwritten.
        if (m_boltAction != null && m_boltAction.BoltHandle != null && m_hasStoredHandleMaxRot)
        {
            m_boltAction.BoltHandle.MaxRot = m_originalHandleMaxRot;
        }
    }

    /// <summary>
    /// Detects associated firearm type and caches respective components.
    /// </summary>
    private void DetectFirearmType()
    {
        if (FireArm == null) return;

        // The checks run in order and the first match wins. A firearm of none of the three kinds
        // leaves every reference null, so IsInteractable then applies only the base checks.
        if (FireArm is BoltActionRifle)
        {
            m_boltAction = FireArm as BoltActionRifle;
            // Guarded so that a second detection cannot capture a limit LateUpdate has already
            // lowered.
            if (m_boltAction.BoltHandle != null && !m_hasStoredHandleMaxRot)
            {
                m_originalHandleMaxRot = m_boltAction.BoltHandle.MaxRot;
                m_hasStoredHandleMaxRot = true;
            }
        }
        else if (FireArm is OpenBoltReceiver)
        {
            m_openBolt = FireArm as OpenBoltReceiver;
        }
        else if (FireArm is ClosedBoltWeapon)
        {
            m_closedBolt = FireArm as ClosedBoltWeapon;
        }

        if (EnableDebugLogs && FireArm != null)
        {
            Debug.Log("AdvanceFireSelector: Detected Firearm: " + FireArm.GetType().Name);
        }
    }

    /// <summary>
    /// Computes the valid travel limits [min, max] based on configured mode positions.
    /// </summary>
    private void ComputeModeLimits()
    {
        if (Modes == null || Modes.Length == 0)
        {
            m_minLimit = 0;
            m_maxLimit = 0;
            return;
        }

        // Example: positions 30, -15 and 60 give min -15 and max 60. A single mode gives min equal
        // to max, so any drag is held at that position.
        float min = float.MaxValue;
        float max = float.MinValue;

        for (int i = 0; i < Modes.Length; i++)
        {
            float p = Modes[i].SelectorPosition;
            if (p < min) min = p;
            if (p > max) max = p;
        }

        m_minLimit = min;
        m_maxLimit = max;

        if (EnableDebugLogs)
        {
            Debug.Log("AdvanceFireSelector: Limits Computed -> Min: " + m_minLimit + ", Max: " + m_maxLimit);
        }
    }

    /// <summary>
    /// Checks adjacent firearm interaction conditions (e.g. bolt lock state, handle recoil position).
    /// </summary>
    public override bool IsInteractable()
    {
        // With no firearm the selector cannot be used at all.
        if (FireArm == null) return false;

        if (m_boltAction != null)
        {
            // Prevent interaction if bolt handle is held, not home, raised, or hammer is cocked when required
            if ((m_boltAction.BoltHandle != null && m_boltAction.BoltHandle.IsHeld) ||
                m_boltAction.CurBoltHandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward ||
                (m_boltAction.BoltHandle != null && m_boltAction.BoltHandle.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Down) ||
                (m_boltAction.RequiresHammerUncockedToToggleFireSelector && m_boltAction.IsHammerCocked))
            {
                return false;
            }
        }
        else if (m_closedBolt != null)
        {
            // On closed-bolt weapons that use the AK-style safety lock, the selector stays locked
            // while the bolt sits behind that lock point.
            if (m_closedBolt.Bolt != null && m_closedBolt.Bolt.UsesAKSafetyLock && !m_closedBolt.Bolt.IsBoltForwardOfSafetyLock())
            {
                return false;
            }
        }

        return base.IsInteractable();
    }

    /// <summary>
    /// Simple or One-Touch Interaction: Cycles modes on simple input if in ClickCycle mode.
    /// </summary>
    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        if (hand == null) return;

        // Steps one mode forward whatever the interaction mode, wrapping from the last mode to the
        // first.
        CycleToNextMode(hand);
    }

    /// <summary>
    /// Detects initial grab position/angle to setup continuous magnetic drag foundations.
    /// </summary>
    public override void BeginInteraction(FVRViveHand hand)
    {
        if (hand == null) return;

        base.BeginInteraction(hand);

        // Later drags add hand motion relative to these anchors, so grabbing the piece off-centre
        // does not make it jump.
        m_grabStartHandAngle = CalculateHandAngle(hand.Input.Pos);
        m_grabStartValue = m_currentValue;
        m_grabStartHandPos = hand.Input.Pos;
        m_isActivelyDragging = false;

        // If ClickCycle, cycle immediately and release
        if (Mode == InteractionMode.ClickCycle)
        {
            // The EndInteraction call here does not cycle a second time, because EndInteraction
            // cycles only in Hybrid.
            CycleToNextMode(hand);
            EndInteraction(hand);
        }
    }

    /// <summary>
    /// Processes live hold position updated angles, distances, and magnetic snaps per frame.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        if (hand == null) return;

        base.UpdateInteraction(hand);

        if (Mode == InteractionMode.ClickCycle) return; // handled on Begin

        // Check click cycle inputs (e.g. Touchpad or Trigger tap) inside Hybrid mode
        bool clickPressed = IsClickInputPressed(hand);
        // A click is checked before any motion, so the frame that cycles never also drags.
        if (clickPressed)
        {
            CycleToNextMode(hand);
            // The click is this grab's move: drag on from the new mode and the hand's place now, and no second cycle on release
            m_grabStartValue = m_currentValue;
            m_grabStartHandAngle = CalculateHandAngle(hand.Input.Pos);
            m_grabStartHandPos = hand.Input.Pos;
            m_isActivelyDragging = true;
            return;
        }

        if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
        {
            // Continuous radial rotation tracking
            float currentAngle = CalculateHandAngle(hand.Input.Pos);
            // DeltaAngle wraps the difference into -180..180, so a hand crossing the atan2 seam
            // from 170 to -170 reads as +20, not -340.
            float angleDelta = Mathf.DeltaAngle(m_grabStartHandAngle, currentAngle);

            if (!m_isActivelyDragging)
            {
                // Below the threshold, DragAndSnap falls through and moves the piece; only Hybrid
                // returns and holds still.
                if (Mathf.Abs(angleDelta) >= AngularDragThreshold)
                {
                    m_isActivelyDragging = true;
                }
                else if (Mode == InteractionMode.Hybrid)
                {
                    return; // Wait for threshold drag in Hybrid mode
                }
            }

            float effectiveDelta = InvertDirection ? -angleDelta : angleDelta;
            // Example: grab at 0 with modes at 0, 30 and 60 and a threshold of 8. A 25-degree turn
            // gives 25, which snaps to 30; a 15-degree turn stays at 15 and shows mid-travel.
            float val = Mathf.Clamp(m_grabStartValue + effectiveDelta, m_minLimit, m_maxLimit);
            m_currentValue = ApplyMagneticSnap(val);
            m_currentValue = Mathf.Clamp(m_currentValue, m_minLimit, m_maxLimit);
        }
        else
        {
            // Translation distance tracking
            Vector3 axisVector = GetAxisVector(Axis);
            Vector3 handDelta = hand.Input.Pos - m_grabStartHandPos;
            // Only hand travel along the root axis counts; sideways motion is ignored.
            float dot = Vector3.Dot(handDelta, axisVector);

            if (!m_isActivelyDragging)
            {
                if (Mathf.Abs(dot) >= ClickDragDistanceThreshold)
                {
                    m_isActivelyDragging = true;
                }
                else if (Mode == InteractionMode.Hybrid)
                {
                    return; // Wait for distance drag
                }
            }

            float effectiveDot = InvertDirection ? -dot : dot;
            float val = Mathf.Clamp(m_grabStartValue + effectiveDot, m_minLimit, m_maxLimit);
            m_currentValue = ApplyMagneticSnap(val);
            m_currentValue = Mathf.Clamp(m_currentValue, m_minLimit, m_maxLimit);
        }

        // Resolve closest mode and apply mode changes
        int newModeIndex = GetClosestModeIndex(m_currentValue);
        // The weapon is updated only when the nearest mode changes, so sound and buzz play once
        // per change and not every frame.
        if (newModeIndex != CurModeIndex)
        {
            ApplyModeToWeapon(newModeIndex, hand);
        }

        // The pieces follow the hand's value, including values between detents; FVRUpdate settles
        // them after release.
        ApplyTransformValue(m_currentValue);
    }

    /// <summary>
    /// Completes release interaction, handling hybrid click fallbacks.
    /// </summary>
    public override void EndInteraction(FVRViveHand hand)
    {
        // A click during the hold has already set the drag flag, so a Hybrid grab that used a
        // click does not cycle a second time on release.
        if (hand != null && Mode == InteractionMode.Hybrid && !m_isActivelyDragging)
        {
            // Click cycle inside hybrid if dropped without significant angular/distance drag
            CycleToNextMode(hand);
        }

        base.EndInteraction(hand);
    }

    /// <summary>
    /// Continuously checks resting parameters to interpolate target pieces back to magnetic center.
    /// </summary>
    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (FireArm == null || Modes == null || Modes.Length == 0) return;

        if (!IsHeld)
        {
            // Uses the current mode's position, not the last drag value, so a release mid-travel
            // eases to the mode chosen during the drag.
            m_targetValue = Modes[CurModeIndex].SelectorPosition;
            if (Mathf.Abs(m_currentValue - m_targetValue) > 0.001f)
            {
                // Each frame's step is deltaTime × ReturnSpeed × the remaining gap, with the gap
                // counted as at least 1. With a gap of 20, ReturnSpeed 25 and deltaTime 0.011, the
                // piece moves 5.5, then less as the gap shrinks. It stops once within 0.001.
                m_currentValue = Mathf.MoveTowards(m_currentValue, m_targetValue, Time.deltaTime * ReturnSpeed * Mathf.Max(1f, Mathf.Abs(m_targetValue - m_currentValue)));
                ApplyTransformValue(m_currentValue);
            }
        }
    }

    /// <summary>
    /// Enforces weapon handle and bolt restrictions in LateUpdate to defeat engine overrides.
    /// </summary>
    private void LateUpdate()
    {
        // Runs after every component's Update in the frame, whether or not the selector is held.
        if (FireArm == null || Modes == null || Modes.Length == 0) return;

        bool isSafe = Modes[CurModeIndex].ModeType == FireModeType.Safe;

        // The handle limit is rewritten every frame, so leaving Safe restores the original limit
        // at once.
        if (m_boltAction != null && m_boltAction.BoltHandle != null && m_hasStoredHandleMaxRot)
        {
            if (ConstrainBoltOnSafe && isSafe)
            {
                m_boltAction.BoltHandle.MaxRot = Mathf.Min(m_originalHandleMaxRot, SafeHandleMaxRot);
            }
            else
            {
                m_boltAction.BoltHandle.MaxRot = m_originalHandleMaxRot;
            }
        }
        else if (m_openBolt != null && m_openBolt.Bolt != null)
        {
            if (ConstrainBoltOnSafe && isSafe)
            {
                float fwdZ = m_openBolt.Bolt.Point_Bolt_Forward.localPosition.z;
                float rearZ = m_openBolt.Bolt.Point_Bolt_Rear.localPosition.z;
                // Example: forward z 0, rear z -0.1 and a fraction of 0.2 give a limit of -0.02.
                float targetZ = Mathf.Lerp(fwdZ, rearZ, SafeBoltTravelPercent);

                Vector3 curPos = m_openBolt.Bolt.transform.localPosition;
                // The rear point may lie on either side of forward along z. Only travel past the
                // limit toward the rear is pushed back, so a bolt at -0.05 is set to -0.02, while
                // forward motion stays free.
                if (rearZ < fwdZ)
                {
                    if (curPos.z < targetZ)
                    {
                        m_openBolt.Bolt.transform.localPosition = new Vector3(curPos.x, curPos.y, targetZ);
                    }
                }
                else
                {
                    if (curPos.z > targetZ)
                    {
                        m_openBolt.Bolt.transform.localPosition = new Vector3(curPos.x, curPos.y, targetZ);
                    }
                }
            }
        }
        else if (m_closedBolt != null && m_closedBolt.Bolt != null)
        {
            if (ConstrainBoltOnSafe && isSafe)
            {
                // Closed-bolt weapons also need both bolt points set; without them no limit is
                // applied.
                if (m_closedBolt.Bolt.Point_Bolt_Forward != null && m_closedBolt.Bolt.Point_Bolt_Rear != null)
                {
                    float fwdZ = m_closedBolt.Bolt.Point_Bolt_Forward.localPosition.z;
                    float rearZ = m_closedBolt.Bolt.Point_Bolt_Rear.localPosition.z;
                    float targetZ = Mathf.Lerp(fwdZ, rearZ, SafeBoltTravelPercent);

                    Vector3 curPos = m_closedBolt.Bolt.transform.localPosition;
                    if (rearZ < fwdZ)
                    {
                        if (curPos.z < targetZ)
                        {
                            m_closedBolt.Bolt.transform.localPosition = new Vector3(curPos.x, curPos.y, targetZ);
                        }
                    }
                    else
                    {
                        if (curPos.z > targetZ)
                        {
                            m_closedBolt.Bolt.transform.localPosition = new Vector3(curPos.x, curPos.y, targetZ);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks if direct clicks (face buttons, touchpad or trigger taps) are registered.
    /// </summary>
    private bool IsClickInputPressed(FVRViveHand hand)
    {
        if (hand == null) return false;

        if (hand.IsInStreamlinedMode)
        {
            return hand.Input.AXButtonDown || hand.Input.BYButtonDown || hand.Input.TriggerDown;
        }
        else
        {
            return hand.Input.TouchpadDown || hand.Input.TriggerDown;
        }
    }

    /// <summary>
    /// Calculates continuous angular values independent of hand radius offsets or clockwise chirality.
    /// </summary>
    private float CalculateHandAngle(Vector3 handPos)
    {
        if (RootTransform == null) return 0f;

        Vector3 axis = GetAxisVector(Axis);
        // Measured around the moving piece's world position, so the hand's distance from it does
        // not change the angle.
        Vector3 toHand = handPos - DisplayPiece.position;

        // Project vector perpendicular to rotation axis
        Vector3 projected = Vector3.ProjectOnPlane(toHand, axis).normalized;
        // A hand on the axis line normalizes to a zero vector, so the angle falls back to 0.
        if (projected.sqrMagnitude < 0.001f) return 0f;

        // Find two perpendicular axes on the rotation plane
        Vector3 refUp = Vector3.up;
        // A world reference nearly parallel to the axis would project to almost nothing. World
        // forward therefore replaces world up when the axis is within about 26 degrees of
        // vertical.
        if (Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f)
        {
            refUp = Vector3.forward;
        }

        Vector3 planeX = Vector3.ProjectOnPlane(refUp, axis).normalized;
        if (planeX.sqrMagnitude < 0.001f)
        {
            planeX = Vector3.right;
        }

        // Chirality-independent unit angle
        float angle = Mathf.Atan2(Vector3.Dot(axis, Vector3.Cross(planeX, projected)), Vector3.Dot(planeX, projected)) * Mathf.Rad2Deg;
        // The angle is signed, in -180..180 around the axis. Example: with the axis along world
        // forward and planeX along world up, a hand straight above reads 0 and a hand to world
        // right reads -90.
        return angle;
    }

    /// <summary>
    /// Cycles to next selector definition mode and applies updates to components.
    /// </summary>
    private void CycleToNextMode(FVRViveHand hand = null)
    {
        // With one mode or none there is nothing to cycle to.
        if (Modes == null || Modes.Length <= 1) return;

        int nextModeIndex = CurModeIndex + 1;
        if (nextModeIndex >= Modes.Length)
        {
            nextModeIndex = 0;
        }

        ApplyModeToWeapon(nextModeIndex, hand);
        // Sets the value at once instead of easing, so the pieces jump to the new detent.
        m_targetValue = Modes[CurModeIndex].SelectorPosition;
        m_currentValue = m_targetValue;
        ApplyTransformValue(m_currentValue);
    }

    /// <summary>
    /// Modifies the firearm parent component variables to update its internal fire modes natively.
    /// </summary>
    private void ApplyModeToWeapon(int modeIndex, FVRViveHand hand = null, bool isInitialization = false)
    {
        // An out-of-range index is ignored, leaving the current mode and the weapon as they were.
        if (Modes == null || Modes.Length == 0 || modeIndex < 0 || modeIndex >= Modes.Length) return;
        // Set before the weapon writes, so CurModeIndex changes even when no weapon reference is
        // cached.
        CurModeIndex = modeIndex;
        var mode = Modes[modeIndex];

        if (m_boltAction != null)
        {
            if (m_boltAction.FireSelector_Modes != null && m_boltAction.FireSelector_Modes.Length > 0)
            {
                // The weapon's own selector index is left unchanged. The entry it currently points
                // at is overwritten with this mode's settings, so that one entry carries every
                // custom mode in turn.
                int idx = Mathf.Clamp(m_boltAction.m_fireSelectorMode, 0, m_boltAction.FireSelector_Modes.Length - 1);
                m_boltAction.FireSelector_Modes[idx].ModeType = mode.ModeType == FireModeType.Safe ? BoltActionRifle.FireSelectorModeType.Safe : BoltActionRifle.FireSelectorModeType.Single;
                m_boltAction.FireSelector_Modes[idx].IsBoltLocked = mode.IsBoltLocked;
            }

            if (!isInitialization)
            {
                m_boltAction.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
            }
        }
        else if (m_openBolt != null)
        {
            if (m_openBolt.FireSelector_Modes != null && m_openBolt.FireSelector_Modes.Length > 0)
            {
                int idx = Mathf.Clamp(m_openBolt.m_fireSelectorMode, 0, m_openBolt.FireSelector_Modes.Length - 1);
                m_openBolt.FireSelector_Modes[idx].ModeType = ConvertToOpenBoltMode(mode.ModeType);
                m_openBolt.FireSelector_Modes[idx].BurstAmount = mode.BurstAmount;
            }

            m_openBolt.ResetCamBurst();

            if (!isInitialization)
            {
                m_openBolt.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
            }
        }
        else if (m_closedBolt != null)
        {
            if (m_closedBolt.FireSelector_Modes != null && m_closedBolt.FireSelector_Modes.Length > 0)
            {
                int idx = Mathf.Clamp(m_closedBolt.FireSelectorModeIndex, 0, m_closedBolt.FireSelector_Modes.Length - 1);
                m_closedBolt.FireSelector_Modes[idx].ModeType = ConvertToClosedBoltMode(mode.ModeType);
                m_closedBolt.FireSelector_Modes[idx].BurstAmount = mode.BurstAmount;
            }

            m_closedBolt.ResetCamBurst();

            if (!isInitialization)
            {
                m_closedBolt.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
            }

            if (m_closedBolt.HasWrap && m_closedBolt.CarrierWrap != null)
            {
                m_closedBolt.CarrierWrap.OnFireModeChanged();
            }
        }

        // Plays interaction buzz
        if (!isInitialization)
        {
            // Buzzes the hand passed in, or failing that the inherited m_hand; with neither, there
            // is no buzz.
            if (hand != null && hand.Buzzer != null)
            {
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
            else if (m_hand != null && m_hand.Buzzer != null)
            {
                m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        if (EnableDebugLogs)
        {
            Debug.Log("AdvanceFireSelector: Set Mode " + modeIndex + " (" + mode.ModeType + ") -> Target Pos: " + mode.SelectorPosition);
        }
    }

    /// <summary>
    /// Any value not listed maps to Single, the same default that SelectorModeDefinition gives
    /// ModeType.
    /// </summary>
    private ClosedBoltWeapon.FireSelectorModeType ConvertToClosedBoltMode(FireModeType type)
    {
        switch (type)
        {
            case FireModeType.Safe: return ClosedBoltWeapon.FireSelectorModeType.Safe;
            case FireModeType.Single: return ClosedBoltWeapon.FireSelectorModeType.Single;
            case FireModeType.Burst: return ClosedBoltWeapon.FireSelectorModeType.Burst;
            case FireModeType.FullAuto: return ClosedBoltWeapon.FireSelectorModeType.FullAuto;
            default: return ClosedBoltWeapon.FireSelectorModeType.Single;
        }
    }

    private OpenBoltReceiver.FireSelectorModeType ConvertToOpenBoltMode(FireModeType type)
    {
        switch (type)
        {
            case FireModeType.Safe: return OpenBoltReceiver.FireSelectorModeType.Safe;
            case FireModeType.Single: return OpenBoltReceiver.FireSelectorModeType.Single;
            case FireModeType.Burst: return OpenBoltReceiver.FireSelectorModeType.Burst;
            case FireModeType.FullAuto: return OpenBoltReceiver.FireSelectorModeType.FullAuto;
            default: return OpenBoltReceiver.FireSelectorModeType.Single;
        }
    }

    /// <summary>
    /// Finds the closest matching mode index to the given rotation/translation value.
    /// </summary>
    private int GetClosestModeIndex(float val)
    {
        if (Modes == null || Modes.Length == 0) return 0;

        int idx = 0;
        float minDist = float.MaxValue;

        for (int i = 0; i < Modes.Length; i++)
        {
            float modePos = Modes[i].SelectorPosition;
            float dist = Mathf.Abs(modePos - val);
            // Strict less-than keeps the earlier mode on a tie; with modes at 0 and 30, a value of
            // 15 picks index 0.
            if (dist < minDist)
            {
                minDist = dist;
                idx = i;
            }
        }

        return idx;
    }

    /// <summary>
    /// Applies magnetic snap centering to hover over predefined detents within threshold margin.
    /// </summary>
    private float ApplyMagneticSnap(float val)
    {
        if (Modes == null || Modes.Length == 0) return val;

        // Returns the first mode in array order that is within the threshold, not the nearest one.
        // With modes listed as 0 then 10 and a threshold of 8, a value of 7 snaps to 0, not 10.
        for (int i = 0; i < Modes.Length; i++)
        {
            float stop = Modes[i].SelectorPosition;
            if (Mathf.Abs(val - stop) <= MagneticSnapThreshold)
            {
                return stop;
            }
        }

        return val;
    }

    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        // Returns RootTransform's world-space axes; with no root it falls back to world forward.
        if (RootTransform == null) return Vector3.forward;

        if (axis == FVRPhysicalObject.Axis.X) return RootTransform.right;
        if (axis == FVRPhysicalObject.Axis.Y) return RootTransform.up;
        return RootTransform.forward;
    }

    /// <summary>
    /// Applies rotations or translations to the visual mesh transforms.
    /// </summary>
    private void ApplyTransformValue(float val)
    {
        // The same axis choice as GetAxisVector, expressed as a local unit vector.
        Vector3 localAxis = Vector3.forward;
        if (Axis == FVRPhysicalObject.Axis.X) localAxis = Vector3.right;
        else if (Axis == FVRPhysicalObject.Axis.Y) localAxis = Vector3.up;

        if (DisplayPiece != null)
        {
            if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
            {
                // Applied after the starting rotation, so the piece turns about its own starting
                // axis; a value of 30 is 30 degrees from the rest pose.
                DisplayPiece.localRotation = m_initialDisplayLocalRot * Quaternion.AngleAxis(val, localAxis);
            }
            else
            {
                // The offset is added in the parent's space along the chosen axis; a value of 0.01
                // moves the piece 0.01 from its starting position.
                DisplayPiece.localPosition = m_initialDisplayLocalPos + localAxis * val;
            }
        }

        // Receives the same value and axis as the main piece, applied from its own cached starting
        // pose.
        if (SecondaryDisplayPiece != null)
        {
            if (InterpStyle == FVRPhysicalObject.InterpStyle.Rotation)
            {
                SecondaryDisplayPiece.localRotation = m_initialSecondaryLocalRot * Quaternion.AngleAxis(val, localAxis);
            }
            else
            {
                SecondaryDisplayPiece.localPosition = m_initialSecondaryLocalPos + localAxis * val;
            }
        }
    }
}
