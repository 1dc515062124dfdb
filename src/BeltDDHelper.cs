/*
 * Bakes a belt path from four control transforms into evenly spaced node transforms on
 * FVRFirearmBeltDisplayData, and sways proxy rounds at runtime with a per-link spring model.
 * GenerateAndBakeBeltChains runs BakeChainIn, BakeChainOut, EnsureProxyHierarchy,
 * BeltDD.SaveChainsToDisplayData and AlignProxiesToCurve in that order. Both bakes share
 * SampleBezierCurve, which takes link spacing and count from BeltDD. Each LateUpdate compares the
 * firearm's pose with the previous frame to get linear and angular acceleration. These drive
 * displacement and velocity arrays indexed like BeltDD.ProxyRounds, and each offset is added to
 * the proxy's local position.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// Bezier belt baking tool with runtime belt sway.
/// Bakes belt curves and exports the data to FVRFirearmBeltDisplayData.
/// </summary>
public class BeltDDHelper : MonoBehaviour
{
    /// <summary>
    /// Used by every bake method and by LateUpdate; Awake and EnsureReferences fill it from this
    /// GameObject when unset.
    /// </summary>
    [Header("Component References")]
    [Tooltip("Reference to the belt display data component.")]
    public FVRFirearmBeltDisplayData BeltDD;

    /// <summary>
    /// Supplies the reference axes for baking and the motion and firing state read by LateUpdate;
    /// filled from this GameObject when unset.
    /// </summary>
    [Tooltip("Reference to the parent firearm component.")]
    public FVRFireArm Firearm;

    /// <summary>
    /// When null at bake time, a child named "ProxyRounds" is found or created and stored back
    /// here.
    /// </summary>
    [Tooltip("Parent transform where generated ProxyRounds will be placed.")]
    public Transform ProxyContainer;

    /// <summary>
    /// When null, each proxy is built as a bare GameObject with an added MeshFilter and
    /// MeshRenderer.
    /// </summary>
    [Tooltip("Optional prefab to instantiate for each proxy round.")]
    public GameObject ProxyRoundPrefab;

    [Tooltip("Mesh assigned to proxies for in-editor and play-mode visual preview.")]
    public Mesh PreviewMesh;

    [Tooltip("Material assigned to proxies for in-editor and play-mode visual preview.")]
    public Material PreviewMaterial;

    /// <summary>
    /// Curve point p0 for both chains; every bake returns early without it or Point_GunEnd.
    /// </summary>
    [Header("Curve Control Points (Chain In)")]
    [Tooltip("Start point at the mouth of the ammo box.")]
    public Transform Point_BoxStart;

    /// <summary>
    /// When null, Point_BoxStart is used as p1, so the curve leaves the box with no handle pull.
    /// </summary>
    [Tooltip("Control handle dictating sag angle from the ammo box.")]
    public Transform Point_BoxControl;

    /// <summary>
    /// When null, Point_GunEnd is used as p2.
    /// </summary>
    [Tooltip("Control handle dictating entry angle into the gun.")]
    public Transform Point_GunControl;

    [Tooltip("End point where the belt enters the gun feed tray.")]
    public Transform Point_GunEnd;

    /// <summary>
    /// Used only by BakeChainOut and the magenta gizmo; each handle falls back to its Chain In
    /// handle, then to the endpoint.
    /// </summary>
    [Header("Curve Control Handles (Chain Out Override)")]
    [Tooltip("Optional outward sag control handle from the ammo box.")]
    public Transform Point_BoxControl_Out;

    [Tooltip("Optional outward entry control handle into the gun.")]
    public Transform Point_GunControl_Out;

    /// <summary>
    /// Flips the computed normal, except where the tangent runs along the firearm's forward axis
    /// and referenceUp is used unflipped.
    /// </summary>
    [Header("Link Orientation Adjustments")]
    [Tooltip("Inverts the computed up-vector for belts feeding from the opposite side.")]
    public bool InvertBeltNormal = false;

    /// <summary>
    /// In degrees, applied as a rotation about each link's local Z (the firearm forward axis) and
    /// skipped when its magnitude is 0.01 or less.
    /// </summary>
    [Tooltip("Fine-tune roll angle adjustment applied to every link.")]
    public float RollOffsetAngle = 0f;

    // Internal physics state tracking
    private Vector3[] m_displacements;
    /// <summary>
    /// Per-link offset and velocity, parallel to BeltDD.ProxyRounds; both are reallocated, and so
    /// zeroed, whenever the proxy count changes.
    /// </summary>
    private Vector3[] m_velocities;
    /// <summary>
    /// Previous-frame firearm position, velocity, rotation and angular velocity, used for finite
    /// differences in LateUpdate.
    /// </summary>
    private Vector3 m_lastFirearmPosition;
    private Vector3 m_lastFirearmVelocity;
    private Quaternion m_lastFirearmRotation;
    private Vector3 m_lastFirearmAngularVelocity;
    /// <summary>
    /// Compared with the receiver's shot timer: a drop below this value means a shot reset the
    /// timer this frame.
    /// </summary>
    private float m_lastTimeSinceFired;
    /// <summary>
    /// Set once by the first LateUpdate that gets past the early returns and never cleared
    /// afterwards.
    /// </summary>
    private bool m_hasInitializedPreviousFrame = false;
    /// <summary>
    /// When true, LateUpdate activates proxies and resets them to the baked pose before adding sway
    /// each frame.
    /// </summary>
    [Header("Preview Settings")]
    [Tooltip("Forces proxy rounds to stay visible in Play Mode without an ammo box attached.")]
    public bool ForcePreviewInPlayMode = true;

    /// <summary>
    /// Restoring term: acceleration gets -SpringStiffness times the link's current offset.
    /// </summary>
    [Header("Runtime Dynamic Spring Physics")]
    [Tooltip("Spring stiffness frequency for the hanging loop.")]
    public float SpringStiffness = 35f;

    /// <summary>
    /// Subtracts SpringDamping times the link's velocity from its acceleration.
    /// </summary>
    [Tooltip("Damping factor to prevent continuous oscillation.")]
    public float SpringDamping = 6f;

    /// <summary>
    /// With the default 0.003, gravity adds 9.81 * 0.003 ≈ 0.029 to acceleration at full pin scale,
    /// a steady offset near 0.029 / 35 ≈ 0.0008 before neighbour coupling.
    /// </summary>
    [Tooltip("Multiplier for gravity sag when tilting the gun.")]
    public float GravitySagMultiplier = 0.003f;

    [Tooltip("Multiplier for linear hand movement inertia.")]
    public float MovementInertiaMultiplier = 0.08f;

    [Tooltip("Multiplier for angular/rotational gun movement inertia.")]
    public float AngularInertiaMultiplier = 0.04f;

    /// <summary>
    /// Applied as a velocity change times 50, so the default gives a downward kick of 2 per second
    /// at the mid-span link.
    /// </summary>
    [Tooltip("Multiplier for firearm recoil movement impulse.")]
    public float FiringImpulseMagnitude = 0.04f;

    /// <summary>
    /// Links with index below this get pin scale 0, so their clamp length is 0 and they never move.
    /// </summary>
    [Tooltip("Number of links pinned at the start of the belt.")]
    public int StartPinnedCount = 2;

    /// <summary>
    /// The last this many links also get pin scale 0.
    /// </summary>
    [Tooltip("Number of links pinned at the end of the belt.")]
    public int EndPinnedCount = 2;

    /// <summary>
    /// Scaled per link by pin scale, so the allowed offset shrinks toward the pinned ends.
    /// </summary>
    [Tooltip("Maximum displacement distance allowed for any link.")]
    public float MaxDisplacementClamp = 0.05f;

    /// <summary>
    /// Gain on the difference between a link's offset and its neighbours' offsets.
    /// </summary>
    [Tooltip("Wave propagation speed across adjacent links.")]
    public float WaveSpeed = 15f;


    /// <summary>
    /// Ensures references are populated.
    /// </summary>
    private void Awake()
    {
        // Fills only missing references; values set in the inspector are kept.
        if (BeltDD == null)
        {
            BeltDD = GetComponent<FVRFirearmBeltDisplayData>();
        }
        if (Firearm == null)
        {
            Firearm = GetComponent<FVRFireArm>();
        }
    }

    /// <summary>
    /// Runs the sway simulation once per frame after other updates, writing each proxy's local
    /// position.
    /// </summary>
    private void LateUpdate()
    {
        if (BeltDD == null || Firearm == null) return;
        // Without proxies there is nothing to move and the state arrays stay untouched.
        if (BeltDD.ProxyRounds == null || BeltDD.ProxyRounds.Count == 0) return;

        int count = BeltDD.ProxyRounds.Count;
        // A change in belt size discards all sway state rather than remapping it.
        if (m_displacements == null || m_displacements.Length != count)
        {
            m_displacements = new Vector3[count];
            m_velocities = new Vector3[count];
        }

        // Capping dt at 0.05 keeps a frame hitch from producing huge finite-difference
        // accelerations; near-zero dt is skipped to avoid dividing by almost nothing.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (dt <= 0.0001f) return;

        // 1. Track Firearm & Hand Kinematics
        Vector3 currentPos = Firearm.transform.position;
        Quaternion currentRot = Firearm.transform.rotation;

        // The first frame only records history and returns, so velocity is never derived from an
        // unset previous position.
        if (!m_hasInitializedPreviousFrame)
        {
            m_lastFirearmPosition = currentPos;
            m_lastFirearmVelocity = Vector3.zero;
            m_lastFirearmRotation = currentRot;
            m_lastFirearmAngularVelocity = Vector3.zero;
            m_hasInitializedPreviousFrame = true;
            return;
        }

        // Velocity comes from the position change and acceleration from the velocity change.
        // Moving 0.01 in a 0.02 step gives velocity 0.5; from rest, acceleration is 0.5 / 0.02 =
        // 25.
        Vector3 firearmLinearVelocity = (currentPos - m_lastFirearmPosition) / dt;
        Vector3 linearAcceleration = (firearmLinearVelocity - m_lastFirearmVelocity) / dt;
        m_lastFirearmPosition = currentPos;
        m_lastFirearmVelocity = firearmLinearVelocity;

        // Rotation that takes last frame's orientation to this one, applied on the world side.
        Quaternion deltaRot = currentRot * Quaternion.Inverse(m_lastFirearmRotation);
        m_lastFirearmRotation = currentRot;

        float angleDeg;
        Vector3 axis;
        deltaRot.ToAngleAxis(out angleDeg, out axis);
        // ToAngleAxis returns 0 to 360 degrees; mapping above 180 to negative takes the short way,
        // so 350 becomes -10.
        if (angleDeg > 180f) angleDeg -= 360f;

        Vector3 angularVelocity = Vector3.zero;
        // Near identity the axis is unreliable, so angular velocity stays zero there.
        if (Mathf.Abs(angleDeg) > 0.001f && axis.sqrMagnitude > 0.001f)
        {
            angularVelocity = axis.normalized * (angleDeg * Mathf.Deg2Rad / dt);
        }
        Vector3 angularAcceleration = (angularVelocity - m_lastFirearmAngularVelocity) / dt;
        m_lastFirearmAngularVelocity = angularVelocity;

        // Convert to local gun frame
        Vector3 localLinearAcc = Firearm.transform.InverseTransformDirection(linearAcceleration);
        Vector3 localAngularAcc = Firearm.transform.InverseTransformDirection(angularAcceleration);
        // World gravity in firearm axes, so tilting the gun moves the sag onto a different local
        // axis.
        Vector3 localGravity = Firearm.transform.InverseTransformDirection(Vector3.down * 9.81f);

        // 2. Detect Firing
        bool firedThisFrame = false;
        // Only an OpenBoltReceiver is checked for shots; any other firearm type never gets the
        // firing impulse.
        if (Firearm is OpenBoltReceiver)
        {
            OpenBoltReceiver obr = Firearm as OpenBoltReceiver;
            if (obr.m_timeSinceFiredShot < m_lastTimeSinceFired)
            {
                firedThisFrame = true;
            }
            m_lastTimeSinceFired = obr.m_timeSinceFiredShot;
        }

        // 3. Calculate Physics for each link
        for (int i = 0; i < count; i++)
        {
            // A null proxy is skipped, and its entries in the state arrays are left unchanged.
            Transform proxy = BeltDD.ProxyRounds[i];
            if (proxy == null) continue;

            // Force preview visibility in play mode
            if (ForcePreviewInPlayMode)
            {
                if (!proxy.gameObject.activeSelf)
                {
                    proxy.gameObject.SetActive(true);
                }

                // Reset proxy to its interpolated or Chain_In baked pose
                if (BeltDD.ChainInterpolated01 != null && BeltDD.ChainInterpolated01.localPosList.Count > i)
                {
                    proxy.localPosition = BeltDD.ChainInterpolated01.localPosList[i];
                    proxy.localRotation = BeltDD.ChainInterpolated01.localRotList[i];
                }
                else if (BeltDD.Chain_In != null && BeltDD.Chain_In.localPosList.Count > i)
                {
                    proxy.localPosition = BeltDD.Chain_In.localPosList[i];
                    proxy.localRotation = BeltDD.Chain_In.localRotList[i];
                }

                // Assign dynamic mesh and material if missing on the instantiated proxy
                MeshFilter mf = proxy.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh == null && PreviewMesh != null)
                {
                    mf.sharedMesh = PreviewMesh;
                }
                Renderer rend = proxy.GetComponent<Renderer>();
                if (rend != null && rend.sharedMaterial == null && PreviewMaterial != null)
                {
                    rend.sharedMaterial = PreviewMaterial;
                }
            }

            // Pinning scalar
            float pinScale = 0f;
            // Half-sine weight over the unpinned span. With count 15 and both pin counts 2,
            // activeSpan is 12, so t = (i - 2) / 10. Link 7 gets t 0.5 and weight 1, while links 2
            // and 12 get sin 0 and sin π ≈ 0.
            if (i >= StartPinnedCount && i < count - EndPinnedCount)
            {
                float activeSpan = count - 1 - EndPinnedCount;
                float t = Mathf.InverseLerp(StartPinnedCount, activeSpan, i);
                pinScale = Mathf.Sin(t * Mathf.PI); // Peak displacement at mid-span
            }

            // Apply Firing Impulse
            if (firedThisFrame && pinScale > 0f)
            {
                // The random side and forward parts are ±0.02 before the ×50 scale, giving up to
                // ±1 per second, independent of FiringImpulseMagnitude.
                Vector3 recoilKick = new Vector3(
                    Random.Range(-0.02f, 0.02f), // Slight lateral shake
                    -FiringImpulseMagnitude,      // Downward kick
                    Random.Range(-0.02f, 0.02f)  // Slight longitudinal oscillation
                );
                m_velocities[i] += recoilKick * pinScale * 50f;
            }

            // Inertia targets
            Vector3 linearTarget = -localLinearAcc * MovementInertiaMultiplier;
            // Links lag opposite to the hand's acceleration, and gravity adds a constant pull
            // along local down.
            Vector3 gravityTarget = localGravity * GravitySagMultiplier;

            // Tangential acceleration about the gun origin: a_tangential = alpha x r
            Vector3 angularTarget = -Vector3.Cross(localAngularAcc, proxy.localPosition) * AngularInertiaMultiplier;

            // Scale targets by pin scale
            Vector3 targetDisp = (linearTarget + gravityTarget + angularTarget) * pinScale;

            // Calculate wave propagation smoothing (neighbor velocity coupling)
            Vector3 neighborSmoothing = Vector3.zero;
            // Discrete Laplacian of the offsets. Because the loop runs upward, the i-1 value is
            // already updated this frame, while i+1 is still last frame's.
            if (i > 0)
            {
                neighborSmoothing += m_displacements[i - 1] - m_displacements[i];
            }
            if (i < count - 1)
            {
                neighborSmoothing += m_displacements[i + 1] - m_displacements[i];
            }
            neighborSmoothing *= WaveSpeed;

            // Spring acceleration
            Vector3 accel = -SpringStiffness * m_displacements[i] - SpringDamping * m_velocities[i] + targetDisp + neighborSmoothing;

            // Euler step integration
            m_velocities[i] += accel * dt;
            m_displacements[i] += m_velocities[i] * dt;

            // Max clamping
            float localMaxClamp = MaxDisplacementClamp * pinScale;
            // Only the offset is clamped; the velocity is kept as is. Pinned links have a clamp
            // length of 0, so their offset is forced to zero.
            m_displacements[i] = Vector3.ClampMagnitude(m_displacements[i], localMaxClamp);

            // Apply displacement to proxy visual transform
            if (proxy.gameObject.activeSelf)
            {
                // Inactive proxies keep their simulated state but are not moved.
                proxy.localPosition += m_displacements[i];
            }
        }
    }

    /// <summary>
    /// Main bake method: Calculates Bezier spline, parameterizes equidistant nodes,
    /// duplicates dynamic transforms, and exports Chain_In/Chain_Out.
    /// </summary>
    [ContextMenu("Generate and Bake Belt Chains")]
    public void GenerateAndBakeBeltChains()
    {
        // Editor entry point; without BeltDD or either endpoint nothing is baked or created.
        EnsureReferences();

        if (BeltDD == null || Point_BoxStart == null || Point_GunEnd == null)
        {
            return;
        }

        // Both chains are baked first, because EnsureProxyHierarchy sizes the proxies from
        // TempBeltChainIn's count. AlignProxiesToCurve runs last and reads BeltDD.Chain_In.
        BakeChainIn();
        BakeChainOut();

        // Create and configure proxy transforms
        EnsureProxyHierarchy();

        // Export to component fields
        BeltDD.SaveChainsToDisplayData();

        // Align proxies to Chain_In baked orientation
        AlignProxiesToCurve();
    }

    /// <summary>
    /// Samples the Chain In curve and rebuilds its node transforms under the TempChain_In child.
    /// </summary>
    [ContextMenu("Bake Chain In")]
    public void BakeChainIn()
    {
        EnsureReferences();
        if (BeltDD == null || Point_BoxStart == null || Point_GunEnd == null) return;

        // A missing handle collapses onto its endpoint.
        Transform ctrlBox = Point_BoxControl != null ? Point_BoxControl : Point_BoxStart;
        Transform ctrlGun = Point_GunControl != null ? Point_GunControl : Point_GunEnd;

        List<Vector3> targetPositions;
        List<Quaternion> targetRotations;
        SampleBezierCurve(
            Point_BoxStart.position,
            ctrlBox.position,
            ctrlGun.position,
            Point_GunEnd.position,
            out targetPositions,
            out targetRotations
        );

        // Old nodes are destroyed before new ones are made, so repeated bakes do not pile up
        // nodes; the container itself is reused.
        ClearTransformList(BeltDD.TempBeltChainIn);
        Transform containerIn = GetOrCreateContainer("TempChain_In");

        for (int i = 0; i < targetPositions.Count; i++)
        {
            // The D2 format zero-pads the index, so node 3 is "Node_In_03".
            GameObject nodeGo = new GameObject("Node_In_" + i.ToString("D2"));
            nodeGo.transform.SetParent(containerIn);
            // Set after parenting, so the node keeps the sampled world pose whatever the
            // container's transform is.
            nodeGo.transform.position = targetPositions[i];
            nodeGo.transform.rotation = targetRotations[i];
            BeltDD.TempBeltChainIn.Add(nodeGo.transform);
        }
    }

    /// <summary>
    /// Same as BakeChainIn, but it uses the _Out handles and writes TempBeltChainOut under
    /// TempChain_Out.
    /// </summary>
    [ContextMenu("Bake Chain Out")]
    public void BakeChainOut()
    {
        EnsureReferences();
        if (BeltDD == null || Point_BoxStart == null || Point_GunEnd == null) return;

        // Handle precedence: the _Out handle, then the Chain In handle, then the endpoint.
        Transform ctrlBox = Point_BoxControl_Out != null ? Point_BoxControl_Out : (Point_BoxControl != null ? Point_BoxControl : Point_BoxStart);
        Transform ctrlGun = Point_GunControl_Out != null ? Point_GunControl_Out : (Point_GunControl != null ? Point_GunControl : Point_GunEnd);

        List<Vector3> targetPositions;
        List<Quaternion> targetRotations;
        SampleBezierCurve(
            Point_BoxStart.position,
            ctrlBox.position,
            ctrlGun.position,
            Point_GunEnd.position,
            out targetPositions,
            out targetRotations
        );

        ClearTransformList(BeltDD.TempBeltChainOut);
        Transform containerOut = GetOrCreateContainer("TempChain_Out");

        for (int i = 0; i < targetPositions.Count; i++)
        {
            GameObject nodeGo = new GameObject("Node_Out_" + i.ToString("D2"));
            nodeGo.transform.SetParent(containerOut);
            nodeGo.transform.position = targetPositions[i];
            nodeGo.transform.rotation = targetRotations[i];
            BeltDD.TempBeltChainOut.Add(nodeGo.transform);
        }
    }

    /// <summary>
    /// Activates proxies and snaps them to Chain_In, replacing their mesh and material whenever a
    /// preview asset is set.
    /// </summary>
    [ContextMenu("Align Proxies To Curve (Editor Preview)")]
    public void AlignProxiesToCurve()
    {
        EnsureReferences();
        if (BeltDD == null || BeltDD.Chain_In == null || BeltDD.ProxyRounds == null) return;

        // Extra proxies or extra baked entries beyond the shorter list are left untouched.
        int checkCount = Mathf.Min(BeltDD.ProxyRounds.Count, BeltDD.Chain_In.localPosList.Count);
        for (int i = 0; i < checkCount; i++)
        {
            Transform proxy = BeltDD.ProxyRounds[i];
            if (proxy != null)
            {
                proxy.gameObject.SetActive(true);
                proxy.localPosition = BeltDD.Chain_In.localPosList[i];
                proxy.localRotation = BeltDD.Chain_In.localRotList[i];

                // Assign preview visuals
                MeshFilter mf = proxy.GetComponent<MeshFilter>();
                if (mf != null && PreviewMesh != null)
                {
                    mf.sharedMesh = PreviewMesh;
                }
                Renderer rend = proxy.GetComponent<Renderer>();
                if (rend != null && PreviewMaterial != null)
                {
                    rend.sharedMaterial = PreviewMaterial;
                }
            }
        }
    }

    /// <summary>
    /// Removes the baked nodes and both temp containers; proxy rounds and the data saved on BeltDD
    /// are left as they are.
    /// </summary>
    [ContextMenu("Clear Generated Data")]
    public void ClearGeneratedData()
    {
        EnsureReferences();
        if (BeltDD == null) return;

        ClearTransformList(BeltDD.TempBeltChainIn);
        ClearTransformList(BeltDD.TempBeltChainOut);

        // Destroy container hierarchies
        Transform containerIn = transform.Find("TempChain_In");
        if (containerIn != null)
        {
            DestroyImmediate(containerIn.gameObject);
        }

        Transform containerOut = transform.Find("TempChain_Out");
        if (containerOut != null)
        {
            DestroyImmediate(containerOut.gameObject);
        }
    }

    // =========================================================================
    // Internal Helpers
    // =========================================================================

    private void EnsureReferences()
    {
        if (BeltDD == null)
        {
            BeltDD = GetComponent<FVRFirearmBeltDisplayData>();
        }
        if (Firearm == null)
        {
            Firearm = GetComponent<FVRFireArm>();
        }
    }

    /// <summary>
    /// Looks only among direct children by name; a new container starts at the identity local pose.
    /// </summary>
    private Transform GetOrCreateContainer(string containerName)
    {
        Transform existing = transform.Find(containerName);
        if (existing != null)
        {
            return existing;
        }

        GameObject newContainer = new GameObject(containerName);
        newContainer.transform.SetParent(transform);
        newContainer.transform.localPosition = Vector3.zero;
        newContainer.transform.localRotation = Quaternion.identity;
        return newContainer.transform;
    }

    /// <summary>
    /// Destroys in reverse order, skips null entries, then empties the list.
    /// </summary>
    private void ClearTransformList(List<Transform> list)
    {
        if (list == null) return;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] != null)
            {
                DestroyImmediate(list[i].gameObject);
            }
        }
        list.Clear();
    }

    /// <summary>
    /// Only adds proxies, never removes them: with 3 existing and 15 requested, it creates indices
    /// 3 to 14.
    /// </summary>
    private void EnsureProxyHierarchy()
    {
        if (BeltDD.ProxyRounds == null)
        {
            BeltDD.ProxyRounds = new List<Transform>();
        }

        Transform container = ProxyContainer;
        if (container == null)
        {
            container = GetOrCreateContainer("ProxyRounds");
            ProxyContainer = container;
        }

        // The count follows the baked node count when there is one, otherwise BeltCapacity, or 15
        // when that is not positive.
        int requestedCount = BeltDD.BeltCapacity > 0 ? BeltDD.BeltCapacity : 15;
        if (BeltDD.TempBeltChainIn != null && BeltDD.TempBeltChainIn.Count > 0)
        {
            requestedCount = BeltDD.TempBeltChainIn.Count;
        }

        for (int i = BeltDD.ProxyRounds.Count; i < requestedCount; i++)
        {
            GameObject proxyGo;
            if (ProxyRoundPrefab != null)
            {
                // The prefab is instantiated straight under the container and renamed to match the
                // generated naming.
                proxyGo = Instantiate(ProxyRoundPrefab, container);
                proxyGo.name = "Proxy_Round_" + i.ToString("D2");
            }
            else
            {
                proxyGo = new GameObject("Proxy_Round_" + i.ToString("D2"));
                proxyGo.transform.SetParent(container);
                
                MeshFilter mf = proxyGo.AddComponent<MeshFilter>();
                if (PreviewMesh != null)
                {
                    mf.sharedMesh = PreviewMesh;
                }

                MeshRenderer mr = proxyGo.AddComponent<MeshRenderer>();
                if (PreviewMaterial != null)
                {
                    mr.sharedMaterial = PreviewMaterial;
                }
            }

            BeltDD.ProxyRounds.Add(proxyGo.transform);
        }
    }

    /// <summary>
    /// Samples cubic Bezier spline coordinates mathematically into equidistant spacing curve parameters.
    /// </summary>
    private void SampleBezierCurve(
        Vector3 p0,
        Vector3 p1,
        Vector3 p2,
        Vector3 p3,
        out List<Vector3> positions,
        out List<Quaternion> rotations)
    {
        // Fills positions and rotations for link k at arc distance k times spacing along the
        // curve, continuing past the end when the curve is too short.
        positions = new List<Vector3>();
        rotations = new List<Quaternion>();

        // Spacing of 0.001 or less falls back to 0.02.
        float spacing = BeltDD.DistanceBetweenRounds > 0.001f ? BeltDD.DistanceBetweenRounds : 0.02f;
        int requestedCount = BeltDD.BeltCapacity > 0 ? BeltDD.BeltCapacity : 15;

        // 1. Build high-resolution LUT (Look-Up Table) to calculate arc length
        int highResSteps = 300;
        // Cumulative chord lengths over 300 uniform t steps approximate arc length as a function
        // of t.
        Vector3[] lutPoints = new Vector3[highResSteps + 1];
        float[] lutArcLengths = new float[highResSteps + 1];

        lutArcLengths[0] = 0f;
        lutPoints[0] = p0;

        for (int i = 1; i <= highResSteps; i++)
        {
            float t = (float)i / highResSteps;
            lutPoints[i] = CalculateCubicBezierPoint(t, p0, p1, p2, p3);
            lutArcLengths[i] = lutArcLengths[i - 1] + Vector3.Distance(lutPoints[i], lutPoints[i - 1]);
        }

        float totalLength = lutArcLengths[highResSteps];
        // Every link looks along the firearm's forward axis (or this transform's), and only its
        // roll follows the curve.
        Vector3 referenceVector = Firearm != null ? Firearm.transform.forward : this.transform.forward;
        Vector3 referenceUp = Firearm != null ? Firearm.transform.up : this.transform.up;

        // With spacing 0.02 and 15 links, the last link sits at 0.28. On a curve 0.2 long, links
        // 11 to 14 lie beyond p3 and are extrapolated.
        for (int k = 0; k < requestedCount; k++)
        {
            float targetLength = k * spacing;
            Vector3 extrapolatedPoint;
            Vector3 tangent;

            if (targetLength > totalLength)
            {
                // Extrapolate past P3 along the end tangent direction for straight loading feed
                Vector3 endTangent = (p3 - p2).normalized;
                // If p2 equals p3, the end tangent normalizes to zero, so the p0 to p3 chord
                // direction is used instead.
                if (endTangent.sqrMagnitude < 0.001f)
                {
                    endTangent = (p3 - p0).normalized;
                }
                extrapolatedPoint = p3 + endTangent * (targetLength - totalLength);
                tangent = endTangent;
            }
            else
            {
                // Interpolate within bounds using LUT lookup
                int lutIndex = 0;
                // Linear scan for the first table entry whose arc length reaches the target.
                while (lutIndex < highResSteps && lutArcLengths[lutIndex] < targetLength)
                {
                    lutIndex++;
                }

                float lerpFraction = 0f;
                if (lutIndex > 0)
                {
                    float segmentArc = lutArcLengths[lutIndex] - lutArcLengths[lutIndex - 1];
                    if (segmentArc > 0.00001f)
                    {
                        lerpFraction = (targetLength - lutArcLengths[lutIndex - 1]) / segmentArc;
                    }
                }

                // Converts the target back to t by interpolating inside the found segment. For
                // lutIndex 150 and fraction 0.4, t is 149.4 / 300 ≈ 0.498.
                float globalT = ((lutIndex > 0 ? lutIndex - 1 : 0) + lerpFraction) / highResSteps;
                extrapolatedPoint = CalculateCubicBezierPoint(globalT, p0, p1, p2, p3);
                tangent = CalculateCubicBezierTangent(globalT, p0, p1, p2, p3);
            }

            // Orthonormalize normal and orient rotation to prevent shearing/singularity on turns
            Vector3 projectedForward = Vector3.ProjectOnPlane(tangent, referenceVector);
            // The tangent is flattened onto the plane across the firearm's forward axis, and the
            // normal is forward crossed with it. The normal is therefore perpendicular to forward,
            // as LookRotation needs.
            Vector3 normal;
            // When the tangent runs along forward, the projection vanishes and referenceUp is
            // used.
            if (projectedForward.sqrMagnitude < 0.0001f)
            {
                normal = referenceUp;
            }
            else
            {
                normal = Vector3.Cross(referenceVector, projectedForward.normalized);
                if (InvertBeltNormal)
                {
                    normal = -normal;
                }
            }

            Quaternion bakedRot = Quaternion.LookRotation(referenceVector, normal);

            // Apply Euler roll offset aligned along advancement axis
            if (Mathf.Abs(RollOffsetAngle) > 0.01f)
            {
                // Multiplying on the right rolls about the link's own Z axis, which is the firearm
                // forward axis.
                bakedRot = bakedRot * Quaternion.Euler(0f, 0f, RollOffsetAngle);
            }

            positions.Add(extrapolatedPoint);
            rotations.Add(bakedRot);
        }
    }

    /// <summary>
    /// Bernstein form of the cubic: t = 0 returns p0 and t = 1 returns p3.
    /// </summary>
    private Vector3 CalculateCubicBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float u = 1f - t;
        float tt = t * t;
        float uu = u * u;
        float uuu = uu * u;
        float ttt = tt * t;

        Vector3 p = uuu * p0;
        p += 3f * uu * t * p1;
        p += 3f * u * tt * p2;
        p += ttt * p3;

        return p;
    }

    /// <summary>
    /// Derivative of the cubic. A zero derivative falls back to the p0 to p3 direction, and the
    /// result is always normalized.
    /// </summary>
    private Vector3 CalculateCubicBezierTangent(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float u = 1f - t;

        Vector3 tangent = 3f * u * u * (p1 - p0)
                        + 6f * u * t * (p2 - p1)
                        + 3f * t * t * (p3 - p2);

        if (tangent.sqrMagnitude < 0.0001f)
        {
            tangent = (p3 - p0).normalized;
        }
        return tangent.normalized;
    }

    /// <summary>
    /// Programmatic Scene Gizmo rendering of Bezier curve and control handles in Editor.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        // Draws each curve as 30 straight segments; the handle fallbacks match the bake methods.
        if (Point_BoxStart == null || Point_GunEnd == null) return;

        Transform ctrlBox = Point_BoxControl != null ? Point_BoxControl : Point_BoxStart;
        Transform ctrlGun = Point_GunControl != null ? Point_GunControl : Point_GunEnd;

        // 1. Draw Chain In Spline (Green)
        Gizmos.color = Color.green;
        Vector3 prev = Point_BoxStart.position;
        for (int i = 1; i <= 30; i++)
        {
            float t = i / 30f;
            Vector3 pt = CalculateCubicBezierPoint(t, Point_BoxStart.position, ctrlBox.position, ctrlGun.position, Point_GunEnd.position);
            Gizmos.DrawLine(prev, pt);
            prev = pt;
        }

        // 2. Draw Control Handles & Start/End Pins
        Gizmos.color = Color.cyan;
        Gizmos.DrawSphere(Point_BoxStart.position, 0.005f);
        Gizmos.DrawSphere(Point_GunEnd.position, 0.005f);

        Gizmos.color = Color.yellow;
        Gizmos.DrawSphere(ctrlBox.position, 0.004f);
        Gizmos.DrawSphere(ctrlGun.position, 0.004f);

        // 3. Draw Chain Out Spline (Magenta) if present
        if (Point_BoxControl_Out != null || Point_GunControl_Out != null)
        {
            Transform oBoxOut = Point_BoxControl_Out != null ? Point_BoxControl_Out : ctrlBox;
            Transform oGunOut = Point_GunControl_Out != null ? Point_GunControl_Out : ctrlGun;

            Gizmos.color = Color.magenta;
            Vector3 prevOut = Point_BoxStart.position;
            for (int i = 1; i <= 30; i++)
            {
                float t = i / 30f;
                Vector3 pt = CalculateCubicBezierPoint(t, Point_BoxStart.position, oBoxOut.position, oGunOut.position, Point_GunEnd.position);
                Gizmos.DrawLine(prevOut, pt);
                prevOut = pt;
            }
        }
    }
}
