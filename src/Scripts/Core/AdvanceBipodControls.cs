/*
 * Drives a bipod component's deployment pose, folded-grip gating, length cycling and held-firearm
 * stabilization from Unity's update loop. Update eases a 0–1 deploy progress toward the bipod's
 * expanded flag, and ApplyProfileDeployment poses every leg, support, extender and extra part from
 * that single value. FixedUpdate uses m_wasExpandedLastFrame to catch the tick on which the bipod
 * folds and resets the stabilization flags then. While the bipod is expanded and the firearm held,
 * FixedUpdate also runs the lift breakout, preload, traverse and rear-monopod checks, and
 * LateUpdate reads the flags they set to scale the recoil pose. References are resolved lazily
 * through ResolveReferences, and each loop returns early until they are found.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// AdvanceBipodControls — Unity MonoBehaviour component.
/// Provides deployment smoothing (Slerp/Lerp), universal proximity
/// interaction toggles, solver-level bipod/monopod 
/// stabilization, and dual-grounding benchrest locking.
/// </summary>
public class AdvanceBipodControls : MonoBehaviour
{
    /// <summary>
    /// When left unassigned, ResolveReferences fills this from the same GameObject, and all three
    /// update loops do nothing while it stays null.
    /// </summary>
    [Header("Core Dependencies")]
    [Tooltip("Reference to the main bipod component on this firearm")]
    public FVRFireArmBipod Bipod;
    
    /// <summary>
    /// This index is clamped into the bipod's MLDistances range before use, so an index past the
    /// last stage lands on the last one.
    /// </summary>
    [Tooltip("Default retracted stage index when folding (0 = fully collapsed)")]
    public int DefaultRetractIndex = 0;

    [Header("Extra Animated Modular Parts (BipodExtras Integration)")]
    [Tooltip("Enables extra rotating or sliding transforms that animate alongside deployment")]
    public bool EnableExtraParts = true;

    /// <summary>
    /// ApplyProfileDeployment poses this part with a Slerp between the two Euler rotations, using
    /// the same progress as the bipod legs. A null entry or a null TargetTransform is skipped.
    /// </summary>
    [System.Serializable]
    public class RotatingPart
    {
        public Transform TargetTransform;
        public Vector3 ClosedEuler;
        public Vector3 OpenEuler;
    }

    /// <summary>
    /// The local position is Lerped from ClosedLocalPos to OpenLocalPos by deploy progress, so at
    /// progress 0.5 the part sits halfway between them.
    /// </summary>
    [System.Serializable]
    public class SlidingPart
    {
        public Transform TargetTransform;
        public Vector3 ClosedLocalPos;
        public Vector3 OpenLocalPos;
    }

    [Tooltip("List of extra rotating transforms (latches, brackets, secondary collars)")]
    public List<RotatingPart> ExtraRotatingParts = new List<RotatingPart>();
    
    [Tooltip("List of extra sliding transforms (sleeves, telescoping collars)")]
    public List<SlidingPart> ExtraSlidingParts = new List<SlidingPart>();

    [Header("Universal Deployment Engine")]
    [Tooltip("Enables smooth Slerp/Lerp animation during deploy and retract instead of 1-frame snapping")]
    public bool EnableSmoothDeployment = true;
    
    /// <summary>
    /// This is in progress units per second, and values below 0.5 are raised to 0.5. At 6, a full
    /// deploy from 0 to 1 takes about a sixth of a second.
    /// </summary>
    [Tooltip("Speed multiplier for deployment animation interpolation")]
    public float DeploySpeed = 6.0f;

    [Tooltip("Automatically retracts multi-length telescoping legs to default collapsed stage when folded")]
    public bool EnableAutoRetractOnFold = true;

    [Header("Bipod Pre-Loading Mechanic")]
    [Tooltip("Enables forward controller pressure detection to actively dampen firearm recoil")]
    public bool EnableBipodPreload = true;
    
    /// <summary>
    /// This is compared against the hand's offset along the firearm's forward axis, and values
    /// under 0.01 are raised to 0.01.
    /// </summary>
    [Tooltip("Forward hand displacement distance required to engage bipod pre-loading")]
    public float PreloadForwardDistance = 0.025f;
    
    /// <summary>
    /// The value is clamped to 0–1 and applied as a factor of one minus itself. So 0.5 halves the
    /// pitch offset, and 1 removes it.
    /// </summary>
    [Tooltip("Percentage multiplier to dampen vertical recoil while pre-loaded")]
    public float PreloadRecoilDampingMult = 0.5f;

    [Header("Solver-Level Traverse Tracking")]
    [Tooltip("Master switch: Enables horizontal yaw sweep tracking and haptic stop detents")]
    public bool EnableTraverseTracking = true;
    
    [Tooltip("Enables horizontal traverse Y-Axis (Yaw) calculation")]
    public bool EnableYawAxis = true;
    
    /// <summary>
    /// The absolute value is used, so a negative setting behaves like its positive counterpart.
    /// </summary>
    [Tooltip("Maximum horizontal traverse Y-Axis (Yaw) angle to the left and right in degrees")]
    public float YawClampAngle = 25.0f;
    
    [Tooltip("Enables bipod base to walk/slide along ground when panning past yaw clamp limits")]
    public bool EnableTraverseReanchoring = true;

    /// <summary>
    /// The value is clamped to 0–1. While the rear monopod is grounded, the pitch and yaw offsets
    /// are each multiplied by one minus this value.
    /// </summary>
    [Tooltip("Percentage multiplier to dampen pitch and yaw recoil when benchrest locked")]
    public float BenchrestRecoilDampingMult = 0.75f;
    
    /// <summary>
    /// Both the downward raycast and the gizmo raise this to at least 0.05.
    /// </summary>
    [Tooltip("Maximum ground check raycast distance for the rear stock monopod")]
    public float RearMonopodMaxRayDistance = 0.35f;

    [Header("Rear Sniper Monopod & Benchrest Support")]
    [Tooltip("Enables dual-grounded benchrest stabilization when a rear monopod touches down")]
    public bool EnableRearMonopod = false;
    
    /// <summary>
    /// When this is null, GetRearMonopodPoint falls back to the firearm's StockPos. It returns null
    /// if neither is available.
    /// </summary>
    [Tooltip("Optional dedicated transform for the rear stock monopod (defaults to StockPos)")]
    public Transform RearMonopodTransform;

    [Header("Folded Foregrip Gating")]
    [Tooltip("Enables managing an off-hand grip zone on the folded bipod legs")]
    public bool EnableFoldedForegrip = true;
    
    /// <summary>
    /// If left empty, this is filled with the first FVRAlternateGrip found among children. The grip
    /// is shown while folded. While expanded it is hidden, and any hand holding it is forced off
    /// first.
    /// </summary>
    [Tooltip("Optional foregrip that is active only when the bipod is folded")]
    public FVRAlternateGrip FoldedForegrip;

    [Header("Multi-Length Proximity Controls")]
    [Tooltip("Enables off-hand proximity cycling for multi-length bipods without collapsing")]
    public bool EnableMultiLengthProximity = true;
    
    /// <summary>
    /// The value is raised to at least 0.05. The off hand must be inside this radius of the bipod's
    /// position to take over length input.
    /// </summary>
    [Tooltip("Distance radius around the bipod to accept hand input for multi-length adjustment")]
    public float MultiLengthInteractionRadius = 0.35f;

    /// <summary>
    /// This is compared against the world-space upward velocity of the hand holding the firearm.
    /// </summary>
    [Header("Grounding & Breakout Controls")]
    [Tooltip("Upward hand velocity threshold to instantly release ground lock")]
    public float LiftBreakoutVelocity = 0.35f;

    [Header("Debug Controls")]
    [Tooltip("Prints state transitions and debug telemetry to the Unity Console")]
    public bool EnableDebugLogging = false;
    
    [Tooltip("Gizmo Colors: Green=Reach Radius, Magenta=Yaw Arc, Cyan=Foot Rays, Yellow=Rear Monopod")]
    public bool DrawDebugGizmos = true;

    // Runtime State Cache
    private FVRPhysicalObject m_fireArm;
    /// <summary>
    /// Receives the rear-monopod raycast result; only whether the cast hit is used.
    /// </summary>
    private RaycastHit m_rearHit;
    
    /// <summary>
    /// Holds the expanded flag as it was at the end of the previous FixedUpdate, so the tick on
    /// which the bipod folds can be detected.
    /// </summary>
    private bool m_wasExpandedLastFrame = false;
    /// <summary>
    /// Visual deployment from 0 (folded) to 1 (fully expanded); every pose written by
    /// ApplyProfileDeployment is derived from it.
    /// </summary>
    private float m_deployProgress = 0f;
    /// <summary>
    /// Stays true while progress is still moving, so the frame that reaches the target snaps and
    /// logs exactly once.
    /// </summary>
    private bool m_isDeploying = false;

    /// <summary>
    /// Flattened, normalized reference direction that yaw is measured against. It is captured the
    /// first time traverse tracking runs after activation.
    /// </summary>
    private Vector3 m_gimbalBaseForward = Vector3.forward;
    private bool m_isGimbalInitialized = false;
    
    /// <summary>
    /// These hold the current and previous preload results, and the pair lets the haptic pulse fire
    /// only on the change into preload.
    /// </summary>
    private bool m_isPreloaded = false;
    private bool m_lastPreloadState = false;
    
    /// <summary>
    /// Remembers whether yaw was at the clamp on the last tick, so the limit buzz fires once per
    /// contact instead of on every tick.
    /// </summary>
    private bool m_hitTraverseLimitLastFrame = false;
    /// <summary>
    /// Set by the rear-monopod raycast and read by UpdateRecoilDamping. It is cleared on fold, on
    /// lift breakout and while the bipod is inactive.
    /// </summary>
    private bool m_isBenchrestLocked = false;

    /// <summary>
    /// Initializes dependencies and the initial deployment pose.
    /// </summary>
    public void Awake()
    {
        // When ResolveReferences finds the bipod itself, it already syncs the pose. The block
        // below also covers a bipod that was assigned in the inspector.
        ResolveReferences();
        
        if (Bipod != null)
        {
            // Starting at the end state rather than easing means an already expanded bipod shows
            // open on the first frame, with no animation.
            m_deployProgress = Bipod.m_isBipodExpanded ? 1.0f : 0.0f;
            ApplyProfileDeployment(m_deployProgress);
            m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
        }
    }

    /// <summary>
    /// Continuous frame updates for interpolation transitions and cascading state inputs.
    /// </summary>
    public void Update()
    {
        // Retrying resolution every frame lets the component start working when the bipod is added
        // or assigned after Awake.
        if (Bipod == null)
        {
            ResolveReferences();
            if (Bipod == null) return;
        }

        // 1. Keep Foregrip State Managed
        if (EnableFoldedForegrip)
        {
            UpdateFoldedGripState();
        }

        // 2. Process Universal Deployment Interpolation
        if (EnableSmoothDeployment)
        {
            UpdateDeploymentInterpolation();
        }
        else
        {
            // Fallback instantaneous snap if smoothing disabled
            if (m_deployProgress != (Bipod.m_isBipodExpanded ? 1.0f : 0.0f))
            {
                // Without smoothing, progress jumps straight to 0 or 1, and the pose is rewritten
                // only on the frame the target changes.
                m_deployProgress = Bipod.m_isBipodExpanded ? 1.0f : 0.0f;
                ApplyProfileDeployment(m_deployProgress);
            }
        }

        // 3. Process Multi-Length Proximity Interface
        if (EnableMultiLengthProximity && Bipod.m_isBipodExpanded && Bipod.UsesMultiLength)
        {
            // Length input is read only while the bipod is expanded, and only for bipods that use
            // multiple lengths.
            UpdateMultiLengthInput();
        }
    }

    /// <summary>
    /// Fixed tick physics: auto-retract on fold and held grounding solvers.
    /// </summary>
    public void FixedUpdate()
    {
        // FixedUpdate also needs the firearm, because the held check and every hand lookup go
        // through it.
        if (Bipod == null || m_fireArm == null)
        {
            ResolveReferences();
            if (Bipod == null || m_fireArm == null) return;
        }

        // 1. Handle Auto-Retract and Gimbal Flag Resets upon folding down
        if (m_wasExpandedLastFrame && !Bipod.m_isBipodExpanded)
        {
            // This branch is reached only on the fixed tick where the bipod went from expanded to
            // folded.
            if (EnableAutoRetractOnFold && Bipod.UsesMultiLength)
            {
                // Auto-Retract multi-length index to collapsed default
                Bipod.m_mlIndex = Mathf.Clamp(DefaultRetractIndex, 0, Mathf.Max(0, Bipod.MLDistances.Count - 1));
                // The index set above is clamped to the MLDistances range. With three distances
                // and DefaultRetractIndex 5 it becomes 2, and with an empty list Max(0, -1) keeps
                // it at 0. UpdateML is then called so the bipod acts on the new index.
                Bipod.UpdateML();
                
                if (EnableDebugLogging)
                {
                    Debug.Log($"[AdvanceBipodControls] Auto-Retracted Multi-Length Legs to Index: {Bipod.m_mlIndex}");
                }
            }

            // Reset tracking/preload flags cleanly
            m_isGimbalInitialized = false;
            // Clearing these flags means a later redeploy recaptures the traverse base direction
            // and starts with no preload or benchrest damping.
            m_isPreloaded = false;
            m_lastPreloadState = false;
            m_isBenchrestLocked = false;
        }

        // 2. Execute Advanced Grounding & Preload Solver Layer
        if (Bipod.m_isBipodExpanded && m_fireArm.IsHeld)
        {
            // Stabilization runs only while the bipod is expanded and the firearm held. If the
            // firearm is released, the flags keep their last values until the next fold or
            // breakout.
            UpdateHeldPhysics();
        }

        // This is written last, so the fold check above compares against the previous tick's
        // state.
        m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
    }

    /// <summary>
    /// Runs late in the frame, allowing safe recoil offset injection.
    /// </summary>
    public void LateUpdate()
    {
        // Damping depends on m_isBipodActive rather than on expansion. LateUpdate runs after every
        // Update, so this acts on the recoil pose as it stands for the frame.
        if (Bipod != null && Bipod.m_isBipodActive && m_fireArm != null && m_fireArm.IsHeld)
        {
            UpdateRecoilDamping();
        }
    }

    /// <summary>
    /// Fills in missing references from the hierarchy. The bipod comes from this GameObject, the
    /// firearm from the bipod's FireArm or else the nearest FVRPhysicalObject in parents, and the
    /// folded grip from children. The firearm is reassigned on every call, while the bipod and grip
    /// are looked up only when null.
    /// </summary>
    private void ResolveReferences()
    {
        if (Bipod == null)
        {
            Bipod = GetComponent<FVRFireArmBipod>();
            if (Bipod != null)
            {
                // A newly found bipod is synced to its current state with no animation, so any
                // later easing starts from where the bipod already is.
                m_deployProgress = Bipod.m_isBipodExpanded ? 1.0f : 0.0f;
                m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
                ApplyProfileDeployment(m_deployProgress);
            }
        }

        if (Bipod != null && Bipod.FireArm != null)
        {
            m_fireArm = Bipod.FireArm;
        }
        else
        {
            m_fireArm = GetComponentInParent<FVRPhysicalObject>();
        }

        // The grip search runs only once a firearm has been found.
        if (FoldedForegrip == null && m_fireArm != null)
        {
            FoldedForegrip = GetComponentInChildren<FVRAlternateGrip>();
        }
    }

    /// <summary>
    /// Applies joint position transformations mapped directly to vanilla bipod structural styles.
    /// Styles: 0 (Vanilla), 1 (SimpleSlide), 3 (RPK), 4 (Quad).
    /// </summary>
    private void ApplyProfileDeployment(float t)
    {
        // Every target is set absolutely from t, so repeated calls with the same t give the same
        // pose. The Lerp and Slerp calls clamp t to 0–1.
        if (Bipod == null) return;

        // Vanilla and any style without its own case share the default branch, which rotates each
        // leg about X.
        switch (Bipod.Style)
        {
            case FVRFireArmBipod.BipodStyle.SimpleSlide: // Style 1: Base clip rotation and leg splay
                if (Bipod.BaseClip != null)
                {
                    // FoldedXRot and UnFoldedXRot are blended linearly. For example, with 0 and 90
                    // the clip sits at 45 degrees about X when t is 0.5.
                    float xRot = Mathf.Lerp(Bipod.FoldedXRot, Bipod.UnFoldedXRot, t);
                    Bipod.BaseClip.localRotation = Quaternion.Euler(xRot, 0f, 0f);
                }
                if (Bipod.BipodLegs != null && Bipod.ExpandedLegYAngle != null)
                {
                    // Looping to the shorter of the two arrays stays inside both. Any legs beyond
                    // the angle array keep whatever rotation they already had.
                    int legCount = Mathf.Min(Bipod.BipodLegs.Length, Bipod.ExpandedLegYAngle.Length);
                    for (int i = 0; i < legCount; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            // Each leg's yaw splay goes from 0 up to its own ExpandedLegYAngle
                            // entry.
                            float yRot = Mathf.Lerp(0f, Bipod.ExpandedLegYAngle[i], t);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Euler(0f, yRot, 0f);
                        }
                    }
                }
                break;

            case FVRFireArmBipod.BipodStyle.RPK: // Style 3: Foldable arm segments
                if (Bipod.BipodLegs != null && Bipod.FoldedRPK != null && Bipod.UnFoldedRPK != null)
                {
                    // RPK legs blend between per-leg folded and unfolded Euler sets. Slerp on
                    // quaternions follows the shorter arc, avoiding the jumps a direct Euler Lerp
                    // can make across the 0/360 wrap.
                    int count = Mathf.Min(Bipod.BipodLegs.Length, Mathf.Min(Bipod.FoldedRPK.Count, Bipod.UnFoldedRPK.Count));
                    for (int i = 0; i < count; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            Quaternion folded = Quaternion.Euler(Bipod.FoldedRPK[i]);
                            Quaternion unfolded = Quaternion.Euler(Bipod.UnFoldedRPK[i]);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Slerp(folded, unfolded, t);
                        }
                    }
                }
                break;

            // Quad uses the same RPK rotation lists. It also slides each leg between its folded
            // and unfolded Stroner positions when both position lists have an entry for that leg.
            case FVRFireArmBipod.BipodStyle.Quad: // Style 4: Rotating and sliding legs
                if (Bipod.BipodLegs != null && Bipod.FoldedRPK != null && Bipod.UnFoldedRPK != null)
                {
                    int count = Mathf.Min(Bipod.BipodLegs.Length, Mathf.Min(Bipod.FoldedRPK.Count, Bipod.UnFoldedRPK.Count));
                    for (int i = 0; i < count; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            Quaternion folded = Quaternion.Euler(Bipod.FoldedRPK[i]);
                            Quaternion unfolded = Quaternion.Euler(Bipod.UnFoldedRPK[i]);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Slerp(folded, unfolded, t);

                            if (Bipod.FoldedPosStroner != null && Bipod.UnFoldedPosStroner != null && 
                                i < Bipod.FoldedPosStroner.Count && i < Bipod.UnFoldedPosStroner.Count)
                            {
                                Bipod.BipodLegs[i].localPosition = Vector3.Lerp(Bipod.FoldedPosStroner[i], Bipod.UnFoldedPosStroner[i], t);
                            }
                        }
                    }
                }
                break;

            case FVRFireArmBipod.BipodStyle.Vanilla: // Style 0: Default leg rotation
            default:
                if (Bipod.BipodLegs != null)
                {
                    for (int i = 0; i < Bipod.BipodLegs.Length; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            // Every leg gets the same X angle; the value depends only on t, not on
                            // the leg.
                            float xRot = Mathf.Lerp(Bipod.FoldedXRot, Bipod.UnFoldedXRot, t);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Euler(xRot, 0f, 0f);
                        }
                    }
                }
                break;
        }

        // Smooth continuous visibility toggling of feet based on actuation progress
        if (Bipod.BipodFeet != null)
        {
            // Feet appear once progress passes 0.05, so they hide just before the legs finish
            // folding. For RPK and Quad styles the feet stay visible at every t.
            bool visible = t > 0.05f || Bipod.Style == FVRFireArmBipod.BipodStyle.RPK || Bipod.Style == FVRFireArmBipod.BipodStyle.Quad;
            for (int i = 0; i < Bipod.BipodFeet.Length; i++)
            {
                // Checking activeSelf first avoids calling SetActive on every frame when the
                // visibility has not changed.
                if (Bipod.BipodFeet[i] != null && Bipod.BipodFeet[i].gameObject.activeSelf != visible)
                {
                    Bipod.BipodFeet[i].gameObject.SetActive(visible);
                }
            }
        }

        // Apply folding support bar rotations
        if (Bipod.SupportBits != null && Bipod.SupportBitsClosedRot != null && Bipod.SupportBitsOpenRot != null)
        {
            // Each bar uses the shortest of its transform, closed and open arrays, so extra
            // entries in a longer array are left untouched.
            int count = Mathf.Min(Bipod.SupportBits.Length, Mathf.Min(Bipod.SupportBitsClosedRot.Length, Bipod.SupportBitsOpenRot.Length));
            for (int i = 0; i < count; i++)
            {
                if (Bipod.SupportBits[i] != null)
                {
                    Quaternion closedRot = Quaternion.Euler(Bipod.SupportBitsClosedRot[i]);
                    Quaternion openRot = Quaternion.Euler(Bipod.SupportBitsOpenRot[i]);
                    Bipod.SupportBits[i].localRotation = Quaternion.Slerp(closedRot, openRot, t);
                }
            }
        }

        // Apply telescoping extender bit spar position
        if (Bipod.UsesExtendyBits)
        {
            // Bit1 and Bit2 move only when UsesExtendyBits is set, and each one is null-checked
            // separately.
            if (Bipod.Bit1 != null)
            {
                Bipod.Bit1.localPosition = Vector3.Lerp(Bipod.LocalPosContracted1, Bipod.LocalPosExpanded1, t);
            }
            if (Bipod.Bit2 != null)
            {
                Bipod.Bit2.localPosition = Vector3.Lerp(Bipod.LocalPosContracted2, Bipod.LocalPosExpanded2, t);
            }
        }

        // Apply extra rotating latches
        if (Bipod.UsesExtraRotateBits && Bipod.ExtraRotateBits != null && 
            Bipod.ExtraRotateBits_Closed != null && Bipod.ExtraRotateBits_Open != null)
        {
            // The same shortest-list rule applies here as for the support bars, so mismatched list
            // sizes leave the extras alone.
            int count = Mathf.Min(Bipod.ExtraRotateBits.Count, Mathf.Min(Bipod.ExtraRotateBits_Closed.Count, Bipod.ExtraRotateBits_Open.Count));
            for (int i = 0; i < count; i++)
            {
                if (Bipod.ExtraRotateBits[i] != null)
                {
                    Quaternion closedRot = Quaternion.Euler(Bipod.ExtraRotateBits_Closed[i]);
                    Quaternion openRot = Quaternion.Euler(Bipod.ExtraRotateBits_Open[i]);
                    Bipod.ExtraRotateBits[i].localRotation = Quaternion.Slerp(closedRot, openRot, t);
                }
            }
        }

        // BipodExtras Integration: Apply telescoping & rotating modular parts
        if (EnableExtraParts)
        {
            // This component's own parts are posed after the bipod's parts and follow the same t,
            // so they move in step with the legs.
            if (ExtraRotatingParts != null)
            {
                for (int i = 0; i < ExtraRotatingParts.Count; i++)
                {
                    if (ExtraRotatingParts[i] != null && ExtraRotatingParts[i].TargetTransform != null)
                    {
                        Quaternion closedRot = Quaternion.Euler(ExtraRotatingParts[i].ClosedEuler);
                        Quaternion openRot = Quaternion.Euler(ExtraRotatingParts[i].OpenEuler);
                        ExtraRotatingParts[i].TargetTransform.localRotation = Quaternion.Slerp(closedRot, openRot, t);
                    }
                }
            }

            if (ExtraSlidingParts != null)
            {
                for (int i = 0; i < ExtraSlidingParts.Count; i++)
                {
                    if (ExtraSlidingParts[i] != null && ExtraSlidingParts[i].TargetTransform != null)
                    {
                        ExtraSlidingParts[i].TargetTransform.localPosition = Vector3.Lerp(ExtraSlidingParts[i].ClosedLocalPos, ExtraSlidingParts[i].OpenLocalPos, t);
                    }
                }
            }
        }
    }

    private void UpdateDeploymentInterpolation()
    {
        float targetProgress = Bipod.m_isBipodExpanded ? 1.0f : 0.0f;
        // The 0.001 tolerance ends the easing once progress is practically at the target.
        if (Mathf.Abs(m_deployProgress - targetProgress) > 0.001f)
        {
            m_isDeploying = true;
            float speed = Mathf.Max(0.5f, DeploySpeed);
            // MoveTowards advances at most Time.deltaTime * speed per frame and never overshoots.
            // At speed 6 with 0.016 s frames each step is 0.096, so going from 0 to 1 takes 11
            // frames.
            m_deployProgress = Mathf.MoveTowards(m_deployProgress, targetProgress, Time.deltaTime * speed);
            ApplyProfileDeployment(m_deployProgress);
        }
        else if (m_isDeploying)
        {
            // Snapping to the exact target removes any small remainder left inside the tolerance
            // before the final pose is applied.
            m_deployProgress = targetProgress;
            ApplyProfileDeployment(m_deployProgress);
            m_isDeploying = false;
            if (EnableDebugLogging)
            {
                Debug.Log(Bipod.m_isBipodExpanded ? "[AdvanceBipodControls] Deployment Complete (Open)." : "[AdvanceBipodControls] Retraction Complete (Closed).");
            }
        }
    }

    private void UpdateFoldedGripState()
    {
        if (FoldedForegrip == null) return;

        if (Bipod.m_isBipodExpanded)
        {
            // The interaction is broken before the grip is deactivated, so the grip is not
            // switched off while a hand still holds it.
            if (FoldedForegrip.IsHeld)
            {
                FoldedForegrip.ForceBreakInteraction();
            }
            if (FoldedForegrip.gameObject.activeSelf)
            {
                FoldedForegrip.gameObject.SetActive(false);
            }
        }
        else
        {
            if (!FoldedForegrip.gameObject.activeSelf)
            {
                FoldedForegrip.gameObject.SetActive(true);
            }
        }
    }

    private void UpdateMultiLengthInput()
    {
        // Picks the hand that reads length input. It is the off hand if that hand is within the
        // interaction radius of the bipod, otherwise the hand holding the firearm. If the firearm
        // has no hand, no hand is picked and nothing happens.
        FVRViveHand hand = null;
        if (m_fireArm != null && m_fireArm.m_hand != null)
        {
            if (m_fireArm.m_hand.OtherHand != null)
            {
                float dist = Mathf.Max(0.05f, MultiLengthInteractionRadius);
                // Comparing squared distances avoids a square root. With radius 0.35 the limit is
                // 0.1225, so an off hand 0.3 m away (0.09) qualifies.
                float sqDist = (m_fireArm.m_hand.OtherHand.Input.Pos - Bipod.transform.position).sqrMagnitude;
                if (sqDist <= (dist * dist))
                {
                    hand = m_fireArm.m_hand.OtherHand;
                }
            }
            if (hand == null)
            {
                hand = m_fireArm.m_hand;
            }
        }

        if (hand == null) return;

        // In streamlined mode, a BY press can only step forward; there is no backward step in this
        // mode.
        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.BYButtonDown)
            {
                CycleNextLength();
                if (hand.Buzzer != null) hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
        }
        else
        {
            if (hand.Input.TouchpadDown)
            {
                // Presses with magnitude of 0.3 or less are ignored. Otherwise a press within 45
                // degrees of left steps back, and one within 45 degrees of right steps forward, so
                // up and down presses do nothing. For example, axes (-0.8, 0.1) lie about 7
                // degrees from left and call CyclePrevLength.
                Vector2 axes = hand.Input.TouchpadAxes;
                if (axes.magnitude > 0.3f)
                {
                    if (Vector2.Angle(axes, Vector2.left) < 45f)
                    {
                        CyclePrevLength();
                        if (hand.Buzzer != null) hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    }
                    else if (Vector2.Angle(axes, Vector2.right) < 45f)
                    {
                        CycleNextLength();
                        if (hand.Buzzer != null) hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cycles bipod to the next extended length stage.
    /// </summary>
    public void CycleNextLength()
    {
        // Both guards make this a no-op without a bipod or on a single-length bipod. The stage
        // change itself is done by the bipod's NextML.
        if (Bipod != null && Bipod.UsesMultiLength)
        {
            Bipod.NextML();
            if (EnableDebugLogging) Debug.Log($"[AdvanceBipodControls] Multi-Length Stage: {Bipod.m_mlIndex}");
        }
    }

    /// <summary>
    /// Cycles bipod to the previous collapsed length stage.
    /// </summary>
    public void CyclePrevLength()
    {
        // Same guards as CycleNextLength, delegating to the bipod's PrevML.
        if (Bipod != null && Bipod.UsesMultiLength)
        {
            Bipod.PrevML();
            if (EnableDebugLogging) Debug.Log($"[AdvanceBipodControls] Multi-Length Stage: {Bipod.m_mlIndex}");
        }
    }

    /// <summary>
    /// Runs on each fixed tick while the bipod is expanded and the firearm held. A fast upward hand
    /// movement calls Deactivate on the bipod, clears every stabilization flag and returns before
    /// any solver runs that tick. With LiftBreakoutVelocity 0.35, an upward velocity of 0.5
    /// triggers this, while 0.3 does not.
    /// </summary>
    private void UpdateHeldPhysics()
    {
        // 1. Hand Velocity Ground-Lock Breakout Check
        if (m_fireArm.m_hand != null && Bipod.m_isBipodActive)
        {
            if (m_fireArm.m_hand.Input.VelLinearWorld.y > LiftBreakoutVelocity)
            {
                if (EnableDebugLogging) Debug.Log("[AdvanceBipodControls] Lift Breakout Triggered. Deactivating Bipod.");
                Bipod.Deactivate();
                m_isGimbalInitialized = false;
                m_isPreloaded = false;
                m_isBenchrestLocked = false;
                return;
            }
        }

        // The three solvers run only while the bipod is active. Otherwise their flags are cleared,
        // so no damping state persists while the bipod is inactive.
        if (Bipod.m_isBipodActive)
        {
            if (EnableBipodPreload) UpdatePreloadDetection();
            if (EnableTraverseTracking) UpdateTraverseTracking();
            if (EnableRearMonopod) UpdateRearMonopodState();
        }
        else
        {
            m_isGimbalInitialized = false;
            m_isPreloaded = false;
            m_isBenchrestLocked = false;
        }
    }

    /// <summary>
    /// Projects the offset from the bipod's saved world point to the holding hand's filtered
    /// position onto the firearm's forward axis. Preload is set when that projection is below the
    /// negative threshold. With 0.025, a projection of -0.03 engages preload, while -0.02 does not.
    /// </summary>
    private void UpdatePreloadDetection()
    {
        if (m_fireArm == null || m_fireArm.m_hand == null) return;

        Vector3 savedPoint = Bipod.GetOffsetSavedWorldPoint();
        Vector3 currentHandPos = m_fireArm.m_hand.Input.FilteredPos;
        
        float relativeZ = Vector3.Dot(currentHandPos - savedPoint, m_fireArm.transform.forward);
        m_isPreloaded = relativeZ < -Mathf.Max(0.01f, PreloadForwardDistance);

        // The buzz fires only on the change into preload, not while preload is held or when it
        // ends.
        if (m_isPreloaded != m_lastPreloadState)
        {
            m_lastPreloadState = m_isPreloaded;
            if (m_isPreloaded && m_fireArm.m_hand.Buzzer != null)
            {
                m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_OnHoverInteractive);
            }
        }
    }

    /// <summary>
    /// Rescales the recoil pose's local pitch and yaw in place, leaving roll as it was read.
    /// </summary>
    private void UpdateRecoilDamping()
    {
        FVRFireArm rifle = m_fireArm as FVRFireArm;
        if (rifle == null || rifle.RecoilingPoseHolder == null) return;

        // localEulerAngles reports angles from 0 to 360, so values above 180 are shifted to signed
        // form before scaling. For example, 350 becomes -10. Scaling the raw 350 by 0.5 would give
        // 175 instead of -5.
        float pitch = rifle.RecoilingPoseHolder.localEulerAngles.x;
        if (pitch > 180f) pitch -= 360f;
        float yaw = rifle.RecoilingPoseHolder.localEulerAngles.y;
        if (yaw > 180f) yaw -= 360f;

        // Both damping factors can apply together. A pitch of -10 with preload 0.5 and benchrest
        // 0.75 becomes -10 × 0.5 × 0.25 = -1.25.
        if (EnableBipodPreload && m_isPreloaded)
        {
            pitch *= (1.0f - Mathf.Clamp01(PreloadRecoilDampingMult));
        }
        if (EnableRearMonopod && m_isBenchrestLocked)
        {
            pitch *= (1.0f - Mathf.Clamp01(BenchrestRecoilDampingMult));
            yaw *= (1.0f - Mathf.Clamp01(BenchrestRecoilDampingMult));
        }

        rifle.RecoilingPoseHolder.localEulerAngles = new Vector3(pitch, yaw, rifle.RecoilingPoseHolder.localEulerAngles.z);
    }

    /// <summary>
    /// Measures the firearm's yaw in the horizontal plane against the base direction captured on
    /// the first tick after activation. Reaching the clamp buzzes once. With reanchoring on,
    /// pushing past the clamp rotates the base direction by the excess.
    /// </summary>
    private void UpdateTraverseTracking()
    {
        if (m_fireArm == null) return;

        if (!m_isGimbalInitialized)
        {
            // Projecting onto the ground plane removes pitch. A firearm pointing almost straight
            // up or down falls back to world forward.
            Vector3 flatForward = Vector3.ProjectOnPlane(m_fireArm.transform.forward, Vector3.up);
            m_gimbalBaseForward = flatForward.sqrMagnitude > 0.001f ? flatForward.normalized : Vector3.forward;
            m_isGimbalInitialized = true;
            m_hitTraverseLimitLastFrame = false;
        }

        if (EnableYawAxis)
        {
            Vector3 currentFireArmForward = m_fireArm.transform.forward;
            Vector3 currentFlatForward = Vector3.ProjectOnPlane(currentFireArmForward, Vector3.up);
            // When the firearm points nearly vertical, the base direction itself is used, so that
            // tick measures zero yaw.
            Vector3 toVector = currentFlatForward.sqrMagnitude > 0.001f ? currentFlatForward.normalized : m_gimbalBaseForward;

            // The result is treated as a signed yaw in degrees about world up and is clamped to
            // ±|YawClampAngle|.
            float signedYawAngle = WaggleJoint.SignedAngle(m_gimbalBaseForward, toVector, Vector3.up);
            float clampedAngle = Mathf.Clamp(signedYawAngle, -Mathf.Abs(YawClampAngle), Mathf.Abs(YawClampAngle));

            // Using >= counts touching the clamp exactly as a hit, while the reanchoring below
            // acts only on angles strictly past the clamp.
            bool currentlyHitting = Mathf.Abs(signedYawAngle) >= Mathf.Abs(YawClampAngle);
            if (currentlyHitting && !m_hitTraverseLimitLastFrame && m_fireArm.m_hand != null && m_fireArm.m_hand.Buzzer != null)
            {
                m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_BeginInteraction);
            }
            m_hitTraverseLimitLastFrame = currentlyHitting;

            if (EnableTraverseReanchoring && Mathf.Abs(signedYawAngle) > Mathf.Abs(YawClampAngle))
            {
                // With a clamp of 25 and a measured 31, the clamped value is 25 and the excess is
                // 6, so the base direction is rotated 6 degrees about world up. A measured -31
                // gives an excess of -6.
                float excessYaw = signedYawAngle - clampedAngle;
                m_gimbalBaseForward = Quaternion.AngleAxis(excessYaw, Vector3.up) * m_gimbalBaseForward;
            }
        }
    }

    /// <summary>
    /// Casts straight down from the rear point against the bipod's LM_BipodTouch mask, ignoring
    /// triggers. The benchrest lock holds only while that cast hits.
    /// </summary>
    private void UpdateRearMonopodState()
    {
        Transform rearPoint = GetRearMonopodPoint();
        if (rearPoint == null)
        {
            m_isBenchrestLocked = false;
            return;
        }

        float maxRayDist = Mathf.Max(0.05f, RearMonopodMaxRayDistance);

        if (Physics.Raycast(rearPoint.position, Vector3.down, out m_rearHit, maxRayDist, Bipod.LM_BipodTouch, QueryTriggerInteraction.Ignore))
        {
            // Only the engage transition is logged; losing the hit clears the lock silently.
            if (!m_isBenchrestLocked)
            {
                m_isBenchrestLocked = true;
                if (EnableDebugLogging) Debug.Log("[AdvanceBipodControls] Rear Monopod Grounded. Benchrest Lock Engaged.");
            }
        }
        else
        {
            m_isBenchrestLocked = false;
        }
    }

    /// <summary>
    /// Prefers the explicit transform, then the stock position when the firearm is an FVRFireArm.
    /// </summary>
    private Transform GetRearMonopodPoint()
    {
        if (RearMonopodTransform != null)
        {
            return RearMonopodTransform;
        }

        FVRFireArm rifle = m_fireArm as FVRFireArm;
        if (rifle != null && rifle.StockPos != null)
        {
            return rifle.StockPos;
        }

        return null;
    }

    /// <summary>
    /// This may call ResolveReferences, which can assign Bipod and FoldedForegrip as a side effect
    /// while in the editor.
    /// </summary>
    public void OnDrawGizmosSelected()
    {
        if (!DrawDebugGizmos) return;

        if (Bipod == null || m_fireArm == null)
        {
            ResolveReferences();
        }

        if (Bipod != null)
        {
            if (EnableMultiLengthProximity)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawWireSphere(Bipod.transform.position, Mathf.Max(0.05f, MultiLengthInteractionRadius));
            }

            if (EnableTraverseTracking && EnableYawAxis)
            {
                Vector3 origin = Bipod.transform.position;
                Vector3 flatFwd = Vector3.ProjectOnPlane(Bipod.transform.forward, Vector3.up).normalized;
                
                Gizmos.color = Color.magenta;
                // The arc is drawn around the bipod's current flattened forward, not the runtime
                // base direction, so it shows the configured range rather than the live anchor.
                Gizmos.DrawRay(origin, Quaternion.Euler(0, -YawClampAngle, 0) * flatFwd * 0.5f);
                Gizmos.DrawRay(origin, Quaternion.Euler(0, YawClampAngle, 0) * flatFwd * 0.5f);
            }

            if (Bipod.BipodFeet != null)
            {
                Gizmos.color = Color.cyan;
                for (int i = 0; i < Bipod.BipodFeet.Length; i++)
                {
                    if (Bipod.BipodFeet[i] != null && Bipod.BipodFeet[i].transform.parent != null)
                    {
                        Vector3 origin = Bipod.BipodFeet[i].transform.parent.position;
                        Vector3 diff = Bipod.BipodFeet[i].transform.position - origin;
                        // Each foot ray starts at the foot's parent and extends past the foot by
                        // FootCastDistance. When the foot sits on its parent, the ray points down
                        // the bipod's up axis with a length of at least 0.1.
                        Vector3 dir = diff.sqrMagnitude > 0.0001f ? diff.normalized : -Bipod.transform.up;
                        float actualLen = diff.sqrMagnitude > 0.0001f ? (diff.magnitude + Bipod.FootCastDistance) : Mathf.Max(0.1f, Bipod.FootCastDistance);

                        Gizmos.DrawLine(origin, origin + (dir * actualLen));
                        Gizmos.DrawWireSphere(origin + (dir * actualLen), 0.015f);
                    }
                }
            }

            Transform rearPt = GetRearMonopodPoint();
            if (EnableRearMonopod && rearPt != null)
            {
                Gizmos.color = Color.yellow;
                float gizmoLen = Mathf.Max(0.05f, RearMonopodMaxRayDistance);
                Gizmos.DrawLine(rearPt.position, rearPt.position + (Vector3.down * gizmoLen));
                Gizmos.DrawWireSphere(rearPt.position + (Vector3.down * gizmoLen), 0.02f);
            }
        }
    }

    /// <summary>
    /// This context-menu entry runs ResolveReferences, so references can be filled in from the
    /// editor.
    /// </summary>
    [ContextMenu("Auto-Configure")]
    public void AutoConfigure()
    {
        ResolveReferences();
        if (EnableDebugLogging) Debug.Log("[AdvanceBipodControls] Auto-Configure Complete.");
    }

    [ContextMenu("Test Toggle Deploy")]
    public void TestToggleDeploy()
    {
        if (Bipod == null)
        {
            ResolveReferences();
            if (Bipod == null) return;
        }

        // In play mode with a player body, the bipod's own Toggle is used. Otherwise the expanded
        // flag is flipped directly and the pose snapped to it, so edit-mode previews skip the
        // easing.
        if (Application.isPlaying && GM.CurrentPlayerBody != null)
        {
            Bipod.Toggle();
        }
        else
        {
            Bipod.m_isBipodExpanded = !Bipod.m_isBipodExpanded;
            m_deployProgress = Bipod.m_isBipodExpanded ? 1.0f : 0.0f;
            ApplyProfileDeployment(m_deployProgress);
            
            if (EnableDebugLogging)
            {
                Debug.Log($"[AdvanceBipodControls] Edit-Mode Test Toggle Deploy: {(Bipod.m_isBipodExpanded ? "Expanded" : "Contracted")}");
            }
        }
    }
}
