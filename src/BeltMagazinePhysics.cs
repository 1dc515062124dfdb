/*
 * Simulates a linked ammunition belt as a chain of Verlet nodes and poses the magazine's display
 * bullet objects along it. FixedUpdate counts down timers, looks every fifth step for a nearby
 * belt-fed FVRFireArm with its top cover open to load into, and then steps the chain in
 * UpdateChain. In that step the leading nodes are pinned to an anchor (the exit point, or the last
 * snapped feed tray proxy round when loaded), and the free nodes get gravity, distance, plane,
 * bending, collision, hand and floor constraints. LateUpdate detects load and unload transitions
 * through the magazine's FireArm reference, keeps the gun's belt flags and proxy renderers in
 * step, pulls the belt out when it is grabbed with the cover open, and destroys the object once no
 * rounds remain. PositionBullets then places the live bullets on proxy rounds or chain nodes.
 * Awake caches the original magazine and reload trigger states, and OnDisable and OnDestroy put
 * them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// The attribute adds an FVRFireArmMagazine to the same GameObject when this component is added.
/// Awake and the editor commands still fall back to a magazine in a parent when GetComponent finds
/// none.
/// </summary>
[RequireComponent(typeof(FVRFireArmMagazine))]
public class BeltMagazinePhysics : MonoBehaviour
{
	/// <summary>
	/// Extra well types accepted by HandleFeedTrayDetection besides the magazine's own type. A
	/// match rewrites the well type to the magazine's type so the later rejection test passes. Null
	/// or empty means only an exact match counts, unless BypassTypeMatching is set.
	/// </summary>
	public FireArmMagazineType[] CompatibleMagazineTypes;

    /// <summary>
    /// LateUpdate moves this container every frame. When loaded it goes to the anchor's position
    /// with the gun's rotation; otherwise it is reset to local zero position and rotation. It is
    /// deactivated when the belt runs empty.
    /// </summary>
    [Header("Visual Container")]
    [Tooltip("The actual child Transform inside the magazine prefab that represents the visual belt.")]
    public Transform VisualBeltContainer;

    /// <summary>
    /// GenerateBeltRounds clones this object. Neither GenerateBeltRounds nor ClearBeltRounds
    /// destroys the template itself, even when it sits inside the container.
    /// </summary>
    [Header("Belt Generator")]
    [Tooltip("Existing single bullet GameObject template containing the bullet model and child link.")]
    public GameObject BulletTemplate;

    /// <summary>
    /// Wherever this is null, this component's own transform is used instead. It sets the unloaded
    /// anchor, the default centre of load detection, and the start of the initial straight chain.
    /// </summary>
    [Header("Belt Chain")]
    [Tooltip("The point where the belt exits the magazine when not loaded.")]
    public Transform BeltExitPoint;
    
    /// <summary>
    /// Index matches the snapped position on the feed tray, counted from the first proxy round. An
    /// entry replaces FeedTrayRotationOffset for that bullet rather than adding to it. Bullets
    /// beyond the array length use the base offset.
    /// </summary>
    [Tooltip("Optional: per-bullet Euler rotation offsets for each bullet pinned to the feed tray.")]
    public Vector3[] FeedTrayPerBulletRotationOffsets;

    /// <summary>
    /// Awake replaces a zero mask with a default set of named layers. The mask is used by the load
    /// overlap sphere, the floor raycast and the per-node collision overlaps.
    /// </summary>
    [Header("Collision and Physics Layers")]
    [Tooltip("Layers the belt chain will physically collide and raycast against.")]
    public LayerMask CollisionLayerMask;

    [Header("Debugging")]
    public bool EnableDebug = false;

	/// <summary>
	/// When true, the well type comparison is skipped. A magazine that was just ejected is still
	/// rejected while the gun's EjectDelay is positive.
	/// </summary>
	[Header("Compatibility")]
	public bool BypassTypeMatching = false;

    /// <summary>
    /// Awake and OnEnable disable every FVRFireArmReloadTriggerMag found under this object,
    /// together with its collider. RestoreNativeStates puts back the enabled states that Awake
    /// recorded.
    /// </summary>
    [Header("Loading Controls")]
    [Tooltip("Disable magazine reload triggers on Awake. Keep false for standard M249 box/drum magazines so they can mount.")]
    public bool DisableNativeReloadTriggers = false;

    /// <summary>
    /// OnValidate keeps this at least 1. GenerateBeltRounds also sets ChainNodeCount to this value
    /// plus two.
    /// </summary>
    [Tooltip("Total number of rounds to generate under VisualBeltContainer.")]
    public int GeneratorRoundCount = 50;

    /// <summary>
    /// Nodes 0 to PinnedNodes-1 are rewritten onto a straight line from the anchor every step and
    /// get no velocity. UpdateChain clamps the value again against the real node array length.
    /// </summary>
    [Tooltip("Number of physics nodes rigidly locked along the anchor exit axis before free simulation begins.")]
    public int PinnedNodes = 1;

    /// <summary>
    /// This is only a lower bound. InitChain sizes the arrays to the larger of this value and the
    /// DisplayBullets length plus two.
    /// </summary>
    [Tooltip("Total number of simulation nodes in the chain.")]
    public int ChainNodeCount = 32;

    [Tooltip("Distance between each chain node in metres.")]
    public float NodeDistance = 0.02f;

    /// <summary>
    /// Multiplies the velocity implied by position minus previous position each physics step. A
    /// value of 1 keeps all motion; 0.95 loses 5% per step.
    /// </summary>
    [Tooltip("Velocity damping per frame when not loaded in mid-air.")]
    [Range(0f, 1f)]
    public float Damping = 0.95f;

    /// <summary>
    /// Scales Physics.gravity before it is added as a per-step displacement of gravity times
    /// fixedDeltaTime squared.
    /// </summary>
    [Tooltip("Gravity scale applied to chain nodes.")]
    public float GravityScale = 1f;

    /// <summary>
    /// Each iteration re-pins the leading nodes and reruns the distance, plane, bending and pin
    /// transition passes. More iterations hold the node spacing closer to NodeDistance.
    /// </summary>
    [Tooltip("Number of constraint solving iterations per frame.")]
    public int ConstraintIterations = 3;

    /// <summary>
    /// On contact with the floor, a collider or a palm, the previous position is lerped toward the
    /// current one by this factor. At 0.85 only 15% of that step's velocity survives.
    /// </summary>
    [Header("Surface Rest and Jitter Control")]
    [Range(0f, 1f)]
    [Tooltip("How much velocity is absorbed when resting on a floor/surface. Higher values (0.8 - 0.95) completely eliminate surface jitter.")]
    public float SurfaceFriction = 0.85f;

    /// <summary>
    /// Compared with the vertical gap between a floor-clamped node and its damped previous
    /// position. A smaller gap zeroes the vertical velocity so the node stops bouncing.
    /// </summary>
    [Tooltip("Minimum movement threshold below which resting nodes sleep to prevent micro-vibrations.")]
    public float FloorSleepVelocityThreshold = 0.002f;

    [Header("Hand Physics and Haptics")]
    [Tooltip("If true, the player hands can physically push and deflect the hanging belt.")]
    public bool EnableHandInteraction = true;

    /// <summary>
    /// A node closer than this to the palm is moved out to exactly this distance along the
    /// palm-to-node direction.
    /// </summary>
    [Tooltip("Physical radius of the player palm collision sphere.")]
    public float HandInteractionRadius = 0.055f;

    [Tooltip("If true, provides subtle haptic rumble to the hand when pushing the belt.")]
    public bool EnableHandHaptics = true;

    [Header("Gun Self-Collision")]
    [Tooltip("If true, the hanging belt will physically bump and collide against its own firearm body.")]
    public bool CollideWithOwnGun = true;

    /// <summary>
    /// Counted from node 0, not from the first free node. With PinnedNodes 1 and a value of 2, only
    /// node 1 ignores the gun's own colliders.
    /// </summary>
    [Tooltip("Number of nodes near the top feed tray that ignore gun collision so the belt does not snag on the feed lip.")]
    public int SkipGunCollisionNodeCount = 2;

    /// <summary>
    /// Applied after every other constraint while loaded. Each free node is lerped toward the
    /// straight anchor line by this fraction, so 0.5 halves its offset each step.
    /// </summary>
    [Header("Loaded Physics Override")]
    [Range(0f, 1f)]
    [Tooltip("How rigid the belt becomes when loaded into the gun.")]
    public float LoadedRigidity = 0.0f;

    [Range(0f, 1f)]
    [Tooltip("Damping applied strictly when the belt is loaded into the gun.")]
    public float LoadedDamping = 0.9f;

    /// <summary>
    /// Each free node is lerped toward the midpoint of its two neighbours by this fraction, once
    /// per constraint iteration.
    /// </summary>
    [Header("Bending Stiffness")]
    [Range(0f, 1f)]
    [Tooltip("How strongly the belt resists folding at each joint. 0 = fully floppy rope, 1 = nearly rigid straight line.")]
    public float BendingStiffness = 0.0f;

    /// <summary>
    /// The pull fades linearly across this many nodes. For example, rigidity 0.5 over 3 nodes gives
    /// strengths of 0.5, 0.333 and 0.167 for the first three free nodes.
    /// </summary>
    [Header("Pin Transition Smoothing")]
    [Tooltip("How many free nodes right after the pinned section get extra straightening toward the pinned exit direction.")]
    public int PinTransitionNodeCount = 3;

    [Range(0f, 1f)]
    [Tooltip("Strength of the pin transition pull on the first free node, easing to zero by the end of Pin Transition Node Count.")]
    public float PinTransitionRigidity = 0.5f;

    /// <summary>
    /// Combined with the gun's rotation when loaded, or the exit point's rotation otherwise, for
    /// bullets placed on proxy rounds.
    /// </summary>
    [Header("Bullet Orientation and Constraints")]
    [Tooltip("Base Euler rotation offset applied to flat bullets sitting on the gun feed tray.")]
    public Vector3 FeedTrayRotationOffset = Vector3.zero;

    [Tooltip("Euler rotation offset applied strictly to the dangling/simulated bullets hanging down.")]
    public Vector3 HangingRotationOffset = Vector3.zero;

    /// <summary>
    /// Matched as a case-insensitive substring against direct children only. The first matching
    /// child wins. An empty value disables link handling.
    /// </summary>
    [Tooltip("The name of the child GameObject inside your bullet prefab representing the metal link (case-insensitive).")]
    public string LinkChildName = "link";

    /// <summary>
    /// Reverses which DisplayBullets entry is placed first. With 50 bullets, the first placed is
    /// entry 49.
    /// </summary>
    public bool ReverseBulletOrder = false;
    /// <summary>
    /// Negates the direction used to aim link children, and the chain direction used for bullet
    /// rotation, without changing positions.
    /// </summary>
    public bool ReverseBeltDirection = false;

    /// <summary>
    /// The actual count is the minimum of this value, the rounds on the gun's belt and the proxy
    /// round count. For example, 4, 2 and 6 give 2 snapped bullets.
    /// </summary>
    [Header("Snapped Feed Tray Rounds")]
    [Tooltip("How many bullets sit rigidly flat on the gun top feed tray cover before the belt hangs down dynamically.")]
    public int SnappedFeedTrayRounds = 4;

    /// <summary>
    /// Used twice during detection: first as the overlap sphere radius, then as the maximum
    /// distance from the detection point to the gun's first proxy round.
    /// </summary>
    [Header("Loading")]
    [Tooltip("Detection radius around BeltExitPoint for feed tray detection.")]
    public float LoadDetectionRadius = 0.12f;

    /// <summary>
    /// Loaded into _cooldownTimer on unload or pull-out. Feed tray detection is skipped until
    /// FixedUpdate has counted it back to zero.
    /// </summary>
    [Tooltip("After ejecting or removing the belt, how many seconds to wait before it can be loaded again.")]
    public float ReinsertCooldown = 1.0f;

    /// <summary>
    /// Only free nodes are tested, and trigger colliders are ignored. Colliders under this object's
    /// root are always skipped.
    /// </summary>
    [Tooltip("If true, chain nodes will push out of solid objects in CollisionLayerMask in full 3D.")]
    public bool EnableNodeCollision = true;

    [Tooltip("Collision radius around each chain node.")]
    public float NodeCollisionRadius = 0.012f;

    /// <summary>
    /// Length of the downward floor ray from the anchor. When nothing valid is hit, the floor is
    /// assumed to be this far below the anchor.
    /// </summary>
    public float MaxFloorRaycastDistance = 2.0f;
    public float FloorOffset = 0.015f;

    /// <summary>
    /// Both exit directions are local to the anchor transform and normalised before use. Loaded
    /// uses the first, unloaded the second.
    /// </summary>
    public Vector3 LoadedExitDirection = new Vector3(-1, 0, 0);
    public Vector3 UnloadedExitDirection = new Vector3(0, -1, 0);

    private FVRFireArmMagazine _magazine;
    /// <summary>
    /// Verlet state: each node's velocity is implied by _positions[i] minus _prevPositions[i]. Both
    /// arrays always share one length, set by InitChain.
    /// </summary>
    private Vector3[] _positions;
    private Vector3[] _prevPositions;

    private bool _chainInitialized = false;
    private bool _wasLoadedLastFrame = false;
    private FVRFireArm _lastLoadedFireArm = null;
    /// <summary>
    /// Seconds left before feed tray detection may run again. FixedUpdate decrements it and clamps
    /// it to zero once it reaches zero or less.
    /// </summary>
    private float _cooldownTimer = 0f;
    /// <summary>
    /// Set just before the empty-belt teardown in LateUpdate. It stops FixedUpdate, detection and
    /// LateUpdate work for the remaining lifetime.
    /// </summary>
    private bool _isBeingDestroyed = false;
	private const float SqrMagnitudeEpsilon = 0.0001f;

    /// <summary>
    /// Start replaces this with an estimate below the exit point. From then on the floor scan in
    /// UpdateChain updates it every tenth step.
    /// </summary>
    private float _currentFloorY = -100f;
    /// <summary>
    /// Counters that let the floor raycast run every 10 chain steps and feed tray detection every 5
    /// physics steps.
    /// </summary>
    private int _floorScanThrottle = 0;
    private int _scanFrameThrottle = 0;
    /// <summary>
    /// Seconds until each hand may buzz again. HandlePalmDeflection sets 0.08 and FixedUpdate
    /// counts down.
    /// </summary>
    private float _leftHandHapticCooldown = 0f;
    private float _rightHandHapticCooldown = 0f;

    /// <summary>
    /// Fixed-size non-allocating query buffers. At most 32 overlap hits and 16 floor ray hits are
    /// examined per query, and further hits are not returned.
    /// </summary>
    private readonly Collider[] _overlapResults = new Collider[32];
    private readonly Collider[] _nodeCollisionBuffer = new Collider[32];
    private readonly RaycastHit[] _floorHitBuffer = new RaycastHit[16];
    /// <summary>
    /// Renderers under the gun's proxy rounds. The list is filled on the load transition, toggled
    /// while loaded, and cleared on unload.
    /// </summary>
    private readonly List<Renderer> _cachedGunRenderers = new List<Renderer>();
    private readonly List<Collider> _cachedMagColliders = new List<Collider>();
    private readonly List<Collider> _cachedVisualBeltColliders = new List<Collider>();

    private FVRFireArm _lastScannedFireArm = null;
    /// <summary>
    /// Last top cover state acted on. Set when loading, so LateUpdate only changes CanBeTornOut and
    /// collider enables when the cover state flips.
    /// </summary>
    private bool _lastCoverState = true;
    private bool _collidersCached = false;

    /// <summary>
    /// Parallel arrays indexed like DisplayBullets. They hold each bullet's link child and that
    /// child's local pose at caching time, the base that link rotations are applied on top of.
    /// </summary>
    private Transform[] _cachedLinkTransforms;
    private Vector3[] _originalLinkLocalPositions;
    private Quaternion[] _originalLinkLocalRotations;
    private bool _originalIsBeltBox;
    private bool _originalCanBeTornOut;

    /// <summary>
    /// Trigger components and the enabled states of the triggers and their colliders as Awake saw
    /// them, index-parallel so RestoreNativeStates can put each one back.
    /// </summary>
    private FVRFireArmReloadTriggerMag[] _nativeTriggers;
    private bool[] _originalTriggerStates;
    private bool[] _originalColliderStates;
    private bool _originalHidesDisplayBullets;
    /// <summary>
    /// Trigger wells of _lastScannedFireArm. They are refetched only when detection meets a
    /// different gun.
    /// </summary>
    private FVRFireArmReloadTriggerWell[] _cachedTriggerWells;

    /// <summary>
    /// Runs when inspector values change and clamps settings to usable minimums. PinnedNodes is
    /// clamped against ChainNodeCount, which is clamped first.
    /// </summary>
    private void OnValidate()
    {
        GeneratorRoundCount = Mathf.Max(1, GeneratorRoundCount);
        ChainNodeCount = Mathf.Max(2, ChainNodeCount);
        PinnedNodes = Mathf.Clamp(PinnedNodes, 1, ChainNodeCount);
        NodeDistance = Mathf.Max(0.001f, NodeDistance);
        ConstraintIterations = Mathf.Max(1, ConstraintIterations);
        LoadDetectionRadius = Mathf.Max(0.01f, LoadDetectionRadius);
        NodeCollisionRadius = Mathf.Max(0.001f, NodeCollisionRadius);
        MaxFloorRaycastDistance = Mathf.Max(0.1f, MaxFloorRaycastDistance);
        ReinsertCooldown = Mathf.Max(0f, ReinsertCooldown);
        SkipGunCollisionNodeCount = Mathf.Max(0, SkipGunCollisionNodeCount);
        SnappedFeedTrayRounds = Mathf.Max(0, SnappedFeedTrayRounds);
        PinTransitionNodeCount = Mathf.Max(0, PinTransitionNodeCount);
    }

    /// <summary>
    /// Editor and runtime command that rebuilds the belt. It deletes the container's children
    /// except the template, lays GeneratorRoundCount bullets in a straight line down the unloaded
    /// exit direction, writes them into the magazine's DisplayBullets and round counts, and resizes
    /// the chain.
    /// </summary>
    [ContextMenu("Generate Belt Rounds")]
    public void GenerateBeltRounds()
    {
        if (BulletTemplate == null)
        {
            Debug.LogError("[BeltMagazinePhysics] Cannot generate belt: BulletTemplate is not assigned.");
            return;
        }

        Transform container = VisualBeltContainer != null ? VisualBeltContainer : this.transform;
        Transform exit = BeltExitPoint != null ? BeltExitPoint : this.transform;

        // The line of spawned rounds follows the same direction and spacing that InitChain uses
        // for nodes, so in play mode each bullet starts on its node.
        Vector3 hangingDirection = exit.TransformDirection(UnloadedExitDirection.normalized);
        Quaternion spawnRotation = exit.rotation * Quaternion.Euler(HangingRotationOffset);

        FVRFireArmMagazine mag = this.GetComponent<FVRFireArmMagazine>();
        if (mag == null)
        {
            mag = this.GetComponentInParent<FVRFireArmMagazine>();
        }

        // Destroy existing generated bullets (but keep the template)
        List<GameObject> toDestroy = new List<GameObject>();
        for (int i = 0; i < container.childCount; i++)
        {
            Transform child = container.GetChild(i);
            if (child.gameObject != BulletTemplate)
            {
                toDestroy.Add(child.gameObject);
            }
        }

        for (int i = 0; i < toDestroy.Count; i++)
        {
            // In play mode Destroy defers removal to the end of the frame, so the children still
            // exist while the new clones are created. In edit mode DestroyImmediate removes them
            // at once.
            if (Application.isPlaying)
            {
                Destroy(toDestroy[i]);
            }
            else
            {
                DestroyImmediate(toDestroy[i]);
            }
        }

        List<GameObject> displayBulletsList = new List<GameObject>();

        // Check if the template is already a direct child of the container (safe in-place update)
        bool isTemplateInContainer = BulletTemplate.transform.parent == container;

        // When the template already lives in the container it becomes bullet 0 and the clones
        // start at index 1. Otherwise the template is left where it is and all GeneratorRoundCount
        // bullets are clones.
        int startIndex = 0;
        if (isTemplateInContainer)
        {
            BulletTemplate.name = "Bullet_00";
            BulletTemplate.transform.position = exit.position;
            BulletTemplate.transform.rotation = spawnRotation;
            BulletTemplate.SetActive(true);
            displayBulletsList.Add(BulletTemplate);
            startIndex = 1;
        }

        // Names are padded to two digits, so index 5 becomes Bullet_05 and index 123 stays
        // Bullet_123.
        for (int i = startIndex; i < GeneratorRoundCount; i++)
        {
            GameObject bulletClone = Instantiate(BulletTemplate, container);
            bulletClone.name = "Bullet_" + i.ToString("D2");
            // Each clone sits NodeDistance further along the hanging direction. With 0.02 m
            // spacing, bullet 10 is 0.2 m from the exit.
            bulletClone.transform.position = exit.position + hangingDirection * (NodeDistance * i);
            bulletClone.transform.rotation = spawnRotation;
            // Instantiate under the container keeps world scale, so the template's local scale is
            // copied explicitly to match it.
            bulletClone.transform.localScale = BulletTemplate.transform.localScale;
            bulletClone.SetActive(true);
            displayBulletsList.Add(bulletClone);
        }

        // Assign DisplayBullets references and set round counts to prevent falling back to too few bullets
        if (mag != null)
        {
            // Capacity and current count are both set to the generated count. A 50-round belt
            // reports 50 of 50, so PositionBullets shows every bullet.
            mag.DisplayBullets = displayBulletsList.ToArray();
            mag.m_numRounds = GeneratorRoundCount;
            mag.m_capacity = GeneratorRoundCount;
        }

        // Update ChainNodeCount physics simulation topology
        ChainNodeCount = GeneratorRoundCount + 2;
        // ChainNodeCount was just set to the round count plus two, the same margin InitChain adds
        // to the DisplayBullets length; for example, 50 rounds give 52 nodes. In edit mode the
        // arrays are built later by Start.
        if (Application.isPlaying)
        {
            InitChain();
            CacheLinkTransforms();
        }

        Debug.Log("[BeltMagazinePhysics] Successfully generated " + GeneratorRoundCount + " belt rounds in line.");
    }

    /// <summary>
    /// Removes all generated rounds but the template. The magazine is left with the template as its
    /// only display bullet at one round, or with none at zero rounds when the template is not in
    /// the container.
    /// </summary>
    [ContextMenu("Clear Belt Rounds")]
    public void ClearBeltRounds()
    {
        Transform container = VisualBeltContainer != null ? VisualBeltContainer : this.transform;

        // Destroy all children except the BulletTemplate
        List<GameObject> toDestroy = new List<GameObject>();
        for (int i = 0; i < container.childCount; i++)
        {
            Transform child = container.GetChild(i);
            if (child.gameObject != BulletTemplate)
            {
                toDestroy.Add(child.gameObject);
            }
        }

        for (int i = 0; i < toDestroy.Count; i++)
        {
            if (Application.isPlaying)
            {
                Destroy(toDestroy[i]);
            }
            else
            {
                DestroyImmediate(toDestroy[i]);
            }
        }

        // Update the magazine
        FVRFireArmMagazine mag = this.GetComponent<FVRFireArmMagazine>();
        if (mag == null)
        {
            mag = this.GetComponentInParent<FVRFireArmMagazine>();
        }

        if (mag != null)
        {
            if (BulletTemplate != null && BulletTemplate.transform.parent == container)
            {
                mag.DisplayBullets = new GameObject[] { BulletTemplate };
                mag.m_numRounds = 1;
                mag.m_capacity = 1;
            }
            else
            {
                mag.DisplayBullets = new GameObject[0];
                mag.m_numRounds = 0;
                mag.m_capacity = 0;
            }
        }

        // Re-init if in play mode
        if (Application.isPlaying)
        {
            InitChain();
            CacheLinkTransforms();
        }
    }

    /// <summary>
    /// Finds the magazine, records the states that OnDisable and OnDestroy restore, and only then
    /// disables native triggers. Recording after disabling would save the disabled state as the
    /// original.
    /// </summary>
    private void Awake()
    {
        _magazine = GetComponent<FVRFireArmMagazine>();
        if (_magazine == null)
        {
            _magazine = GetComponentInParent<FVRFireArmMagazine>();
        }

        // A mask of zero would make every physics query in this component hit nothing.
        if (CollisionLayerMask == 0)
        {
            CollisionLayerMask = LayerMask.GetMask("Default", "Interactable", "Environment");
        }

        // The magazine's original flags are stored before HidesAllDisplayBulletsWhenGrabbed is
        // forced off. RestoreDisplayBulletSetting and the unload paths write the stored values
        // back.
        if (_magazine != null)
        {
            _originalHidesDisplayBullets = _magazine.HidesAllDisplayBulletsWhenGrabbed;
            _originalIsBeltBox = _magazine.IsBeltBox;
            _originalCanBeTornOut = _magazine.CanBeTornOut;
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
        }

        // Includes inactive children. A null magazine leaves the arrays empty of entries, but they
        // are still allocated, so later loops over them are valid.
        _nativeTriggers = GetComponentsInChildren<FVRFireArmReloadTriggerMag>(true);
        _originalTriggerStates = new bool[_nativeTriggers.Length];
        _originalColliderStates = new bool[_nativeTriggers.Length];
        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null) continue;
            _originalTriggerStates[i] = _nativeTriggers[i].enabled;
            Collider c = _nativeTriggers[i].GetComponent<Collider>();
            if (c != null)
            {
                _originalColliderStates[i] = c.enabled;
            }
        }

        // Collider caching happens here so later enable and disable calls work on a fixed list
        // instead of searching the hierarchy each time.
        CacheMagazineAndVisualColliders();

        if (DisableNativeReloadTriggers)
        {
            DisableNativeTriggers();
        }
    }

    /// <summary>
    /// Builds the chain after Awake has found the magazine, because InitChain sizes the arrays from
    /// DisplayBullets.
    /// </summary>
    private void Start()
    {
        InitChain();
        CacheLinkTransforms();

        Transform exit = BeltExitPoint != null ? BeltExitPoint : this.transform;
        // Starting floor estimate until the first floor raycast, ten chain steps later. For
        // example, an exit at y 1.2 with a 2 m reach gives a floor of -0.8.
        _currentFloorY = exit.position.y - MaxFloorRaycastDistance;
    }

    /// <summary>
    /// Undoes what OnDisable restored. On the first enable this runs before Start, so
    /// _chainInitialized is still false and the chain is built by Start instead. On a later enable
    /// the chain is reset to a straight line.
    /// </summary>
    private void OnEnable()
    {
        // Reapply what OnDisable restored
        if (_magazine != null)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
        }
        if (DisableNativeReloadTriggers)
        {
            DisableNativeTriggers();
        }

        if (_chainInitialized)
        {
            InitChain();
            CacheLinkTransforms();
        }
    }

    /// <summary>
    /// Collects all colliders, including inactive ones, under the magazine (or this object when
    /// there is none) and under the visual container. SetAllMagazineCollidersEnabled toggles these
    /// lists together.
    /// </summary>
    private void CacheMagazineAndVisualColliders()
    {
        _cachedMagColliders.Clear();
        _cachedVisualBeltColliders.Clear();

        if (_magazine != null)
        {
            Collider[] cols = _magazine.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) _cachedMagColliders.Add(cols[i]);
            }
        }
        else
        {
            Collider[] cols = this.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) _cachedMagColliders.Add(cols[i]);
            }
        }

        if (VisualBeltContainer != null)
        {
            Collider[] cols = VisualBeltContainer.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) _cachedVisualBeltColliders.Add(cols[i]);
            }
        }

        _collidersCached = true;
    }

    /// <summary>
    /// Turns off each reload trigger component and its collider without touching the saved
    /// originals.
    /// </summary>
    private void DisableNativeTriggers()
    {
        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null) continue;
            _nativeTriggers[i].enabled = false;
            Collider c = _nativeTriggers[i].GetComponent<Collider>();
            if (c != null)
            {
                c.enabled = false;
            }
        }
    }

    /// <summary>
    /// Runs the timers, the throttled load check and the chain simulation on the physics step. The
    /// bullets are positioned later in LateUpdate from the node state this leaves.
    /// </summary>
    private void FixedUpdate()
    {
        if (_isBeingDestroyed) return;

        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.fixedDeltaTime;
        }
        else
        {
            _cooldownTimer = 0f;
        }

        // Haptic cooldowns may go slightly below zero. HandlePalmDeflection only checks for zero
        // or less.
        if (_leftHandHapticCooldown > 0f) _leftHandHapticCooldown -= Time.fixedDeltaTime;
        if (_rightHandHapticCooldown > 0f) _rightHandHapticCooldown -= Time.fixedDeltaTime;

        // Throttle loading checks to every 5 physics steps
        if (_cooldownTimer <= 0f)
        {
            // The throttle counter only advances while the reinsert cooldown is zero, so the first
            // check after a cooldown comes five steps later. At a 0.02 s step that is every 0.1 s.
            _scanFrameThrottle++;
            if (_scanFrameThrottle >= 5)
            {
                _scanFrameThrottle = 0;
                HandleFeedTrayDetection();
            }
        }

        // The chain is not stepped until InitChain has run in Start.
        if (_chainInitialized)
        {
            UpdateChain();
        }
    }

    /// <summary>
    /// A missing gun, or a gun without a top cover, counts as open, so only guns that use a cover
    /// can block loading or belt removal.
    /// </summary>
    private bool IsGunTopCoverOpen(FVRFireArm gun)
    {
        if (gun == null) return true;
        if (!gun.UsesTopCover) return true;
        return gun.IsTopCoverUp;
    }

    /// <summary>
    /// Loads the magazine into the first suitable belt-fed gun near the detection point. It
    /// requires the magazine, or its belt grab trigger, to be held and the magazine to be in the
    /// Free state. A hit must pass the gun, cover, well type, recent ejection and proxy round
    /// distance checks before Load is called.
    /// </summary>
    private void HandleFeedTrayDetection()
    {
        if (_isBeingDestroyed || _magazine == null) return;

        // Holding either the magazine body or the belt grab trigger counts as in hand.
        bool isInHand = _magazine.IsHeld || (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld);
        if (!isInHand || _magazine.State != FVRFireArmMagazine.MagazineState.Free)
        {
            return;
        }

        Transform exitT = BeltExitPoint != null ? BeltExitPoint : this.transform;
        Vector3 detectionPos = exitT.position;
        // When the belt end is held, detection follows the hand holding the belt instead of the
        // exit point.
        if (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld)
        {
            detectionPos = _magazine.BeltGrabTrigger.transform.position;
        }

        // Trigger colliders are included, so a gun whose feed area only has trigger colliders can
        // still be found.
        int hitCount = Physics.OverlapSphereNonAlloc(detectionPos, LoadDetectionRadius, _overlapResults, CollisionLayerMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hitCount; i++)
        {
            Collider col = _overlapResults[i];
            if (col == null) continue;

            FVRFireArm gun = col.GetComponentInParent<FVRFireArm>();
            if (gun == null) continue;
            // A gun holding another magazine is skipped. A gun whose Magazine is this magazine
            // falls through to the remaining checks.
            if (gun.Magazine != null && gun.Magazine != _magazine) continue;
            if (!gun.UsesBelts || gun.BeltDD == null) continue;
            if (!IsGunTopCoverOpen(gun)) continue;

            // Cache trigger wells per firearm to avoid GC allocation and GetComponentsInChildren overhead
            FVRFireArmReloadTriggerWell[] wells;
            // Trigger wells are cached for one gun at a time. Two guns in range alternate and
            // refetch each scan.
            if (gun == _lastScannedFireArm)
            {
                wells = _cachedTriggerWells;
            }
            else
            {
                _lastScannedFireArm = gun;
                _cachedTriggerWells = gun.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true);
                wells = _cachedTriggerWells;
            }

            // The gun's own MagazineType is used unless the first matching well has a type
            // override. A belt-box match without an override keeps the gun's type.
            FireArmMagazineType wellType = gun.MagazineType;
            if (wells != null)
            {
                for (int w = 0; w < wells.Length; w++)
                {
                    FVRFireArmReloadTriggerWell well = wells[w];
                    if (well == null) continue;
                    // The first well that is a belt box for a belt-box magazine, or whose override
                    // equals the magazine's type, decides the type. Later wells are not checked.
                    if ((_magazine.IsBeltBox && well.IsBeltBox) || (well.UsesTypeOverride && well.TypeOverride == _magazine.MagazineType))
                    {
                        if (well.UsesTypeOverride)
                        {
                            wellType = well.TypeOverride;
                        }
                        break;
                    }
                }
            }
			
			// For example, if the well type differs but appears in CompatibleMagazineTypes,
			// typeCompatible stays false while wellType becomes the magazine's type. The rejection
			// test below then evaluates false on its first half.
			bool typeCompatible = BypassTypeMatching || (wellType == _magazine.MagazineType);
            if (!typeCompatible && CompatibleMagazineTypes != null)
            {
                for (int c = 0; c < CompatibleMagazineTypes.Length; c++)
                {
                    if (wellType == CompatibleMagazineTypes[c])
                    {
                        wellType = _magazine.MagazineType;
                        break;
                    }
                }
            }

            // Because && binds tighter than ||, this reads as (type mismatch) or (this magazine
            // was the gun's last ejected one while EjectDelay is positive). The second half
            // rejects even when BypassTypeMatching is on.
            if (!typeCompatible && wellType != _magazine.MagazineType || (gun.EjectDelay > 0 && _magazine == gun.LastEjectedMag))
            {
                continue;
            }

            // The first proxy round stands for the feed point. Guns without one are skipped.
            List<Transform> proxyRounds = gun.BeltDD.ProxyRounds;
            if (proxyRounds == null || proxyRounds.Count == 0 || proxyRounds[0] == null)
            {
                continue;
            }

            // The overlap only shows some collider of the gun is in range. Loading also needs the
            // first proxy round itself within the radius, and the first gun passing this ends the
            // scan.
            float dist = Vector3.Distance(detectionPos, proxyRounds[0].position);
            if (dist <= LoadDetectionRadius)
            {
                if (EnableDebug) Debug.Log("[BeltPhysicsDebug] Mounting belt into firearm: " + gun.gameObject.name);
                _magazine.Load(gun);
                break;
            }
        }
    }

    /// <summary>
    /// Per-frame state machine. It handles an empty belt with teardown, a load transition, an
    /// unload transition, top cover changes, belt pull-out and container placement, then poses the
    /// bullets. It reads the node positions that the last FixedUpdate left.
    /// </summary>
    private void LateUpdate()
    {
        if (!_chainInitialized || _magazine == null || _isBeingDestroyed)
            return;

        FVRFireArm f = _magazine.FireArm;
        bool wasLoaded = f != null;

        // Count rounds left in the magazine and on the firearm's belt
        int totalBulletsInBeltSystem = _magazine.m_numRounds;
        // Rounds already handed to the gun's belt still belong to this belt. For example, 30 in
        // the magazine plus 4 on the belt makes 34.
        if (wasLoaded && f.BeltDD != null)
        {
            totalBulletsInBeltSystem += f.BeltDD.m_roundsOnBelt;
        }

        // A loaded belt with nothing left anywhere is torn down. Disabling the component triggers
        // OnDisable, which restores the native trigger states before the GameObject is destroyed.
        if (wasLoaded && totalBulletsInBeltSystem == 0)
        {
            _isBeingDestroyed = true;
            base.enabled = false;

            FVRFireArm gunToEject = f;

            if (VisualBeltContainer != null)
            {
                VisualBeltContainer.gameObject.SetActive(false);
            }
            // The proxy renderers are shown again before the gun's belt is cleared, so the gun no
            // longer relies on hidden proxies.
            SetGunProxyRenderersEnabled(true, gunToEject);

            if (gunToEject.BeltDD != null)
            {
                gunToEject.ConnectedToBox = false;
                gunToEject.HasBelt = false;
                gunToEject.BeltDD.PullPushBelt(null, 0);
            }

            // Interactions and quickbelt state are cleared before ejecting, so nothing keeps
            // referencing the magazine when its GameObject is destroyed.
            _magazine.ForceBreakInteraction();
            if (_magazine.QuickbeltSlot != null)
            {
                _magazine.ClearQuickbeltState();
            }
            gunToEject.EjectMag(true);

            Destroy(base.gameObject);
            return;
        }

        // Load transition, run once on the first frame FireArm is set. The magazine is marked as a
        // belt box and the gun as connected.
        if (wasLoaded && !_wasLoadedLastFrame)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = false;
            if (f.BeltDD != null)
            {
                _magazine.IsBeltBox = true;
                f.ConnectedToBox = true;
                f.HasBelt = true;
                // The count passed is the smaller of the belt capacity and the magazine's rounds.
                // For example, capacity 10 with 50 rounds passes 10.
                f.BeltDD.PullPushBelt(_magazine, Mathf.Min(f.BeltDD.BeltCapacity, _magazine.m_numRounds));
            }
            else
            {
                _magazine.IsBeltBox = false;
            }

            // Caches and hides the gun's proxy round renderers, so only this component's display
            // bullets are seen on the feed tray.
            CacheGunRenderers(f);
            SetGunProxyRenderersEnabled(false, f);
            // While loaded, the magazine's colliders go to the NoCol layer. The unload paths set
            // them back to Default.
            _magazine.SetAllCollidersToLayer(false, "NoCol");

            _lastLoadedFireArm = f;
            _wasLoadedLastFrame = true;
            _lastCoverState = IsGunTopCoverOpen(f);
        }
        else if (!wasLoaded && _wasLoadedLastFrame)
        {
            // Unload transition, run once when FireArm becomes null after being set. It restores
            // the flags saved in Awake, disconnects the last gun's belt and starts the reinsert
            // cooldown.
            _magazine.IsBeltBox = _originalIsBeltBox;
            _magazine.CanBeTornOut = _originalCanBeTornOut;
            RestoreDisplayBulletSetting();

            if (_lastLoadedFireArm != null)
            {
                SetGunProxyRenderersEnabled(true, _lastLoadedFireArm);

                if (_lastLoadedFireArm.BeltDD != null)
                {
                    _lastLoadedFireArm.ConnectedToBox = false;
                    _lastLoadedFireArm.HasBelt = false;
                    _lastLoadedFireArm.BeltDD.PullPushBelt(null, 0);
                }
            }

            _cachedGunRenderers.Clear();
            _lastLoadedFireArm = null;
            // Colliders may have been disabled by the cover logic while loaded, so they are
            // re-enabled here as well as moved back to Default.
            _magazine.SetAllCollidersToLayer(false, "Default");
            SetAllMagazineCollidersEnabled(true);
            _cooldownTimer = ReinsertCooldown;
            _wasLoadedLastFrame = false;
        }

        if (wasLoaded)
        {
            bool isTopCoverOpen = IsGunTopCoverOpen(f);
            // Only reacts to a change, so CanBeTornOut and the collider enables follow the cover
            // without rewriting them every frame.
            if (isTopCoverOpen != _lastCoverState)
            {
                _magazine.CanBeTornOut = isTopCoverOpen;
                SetAllMagazineCollidersEnabled(isTopCoverOpen);
                _lastCoverState = isTopCoverOpen;
            }

            // With the cover open, grabbing the belt end or the magazine pulls the belt out of the
            // gun and gives the magazine straight back to the grabbing hand.
            if (isTopCoverOpen)
            {
                // The belt grab trigger's hand takes priority when both the trigger and the
                // magazine are held.
                bool gripHeld = _magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld;
                if (gripHeld || _magazine.IsHeld)
                {
                    FVRViveHand hand = gripHeld ? _magazine.BeltGrabTrigger.m_hand : _magazine.m_hand;
                    if (hand != null)
                    {
                        // The proxies are shown and the belt count is set to zero before EjectMag,
                        // so the gun is not left with hidden proxy rounds.
                        SetGunProxyRenderersEnabled(true, f);

                        if (f.BeltDD != null)
                        {
                            f.BeltDD.PullPushBelt(_magazine, 0);
                        }

                        _magazine.IsBeltBox = _originalIsBeltBox;
                        _magazine.CanBeTornOut = _originalCanBeTornOut;
                        RestoreDisplayBulletSetting();

                        // Grabs are broken before the hand is forced to take the magazine, so
                        // BeginInteraction starts a fresh hold on it.
                        f.EjectMag(false);
                        if (_magazine.BeltGrabTrigger != null) _magazine.BeltGrabTrigger.ForceBreakInteraction();
                        _magazine.ForceBreakInteraction();
                        _magazine.SetAllCollidersToLayer(false, "Default");
                        SetAllMagazineCollidersEnabled(true);

                        hand.ForceSetInteractable(_magazine);
                        _magazine.BeginInteraction(hand);

                        _cooldownTimer = ReinsertCooldown;
                        // Clearing wasLoaded makes the container placement below use the unloaded
                        // branch this frame. _wasLoadedLastFrame is left set, so if FireArm is
                        // null next frame the unload branch runs then and resets the remaining
                        // state.
                        wasLoaded = false;
                    }
                }
            }
            else
            {
                // With the cover closed, any grab on the belt or magazine is broken, so a loaded
                // belt cannot be carried away.
                if (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld)
                    _magazine.BeltGrabTrigger.ForceBreakInteraction();
                if (_magazine.IsHeld)
                    _magazine.ForceBreakInteraction();
            }
        }

        if (VisualBeltContainer != null)
        {
			// Loaded, the container follows the anchor with the gun's rotation. The bullets are
			// then placed in world space by PositionBullets.
			if (wasLoaded && f != null)
			{
				Transform anchor = GetAnchorTransform();
				if (anchor != null)
				{
					VisualBeltContainer.position = anchor.position;
					VisualBeltContainer.rotation = f.transform.rotation;
				}
			}
			else
			{
				VisualBeltContainer.localPosition = Vector3.zero;
				VisualBeltContainer.localRotation = Quaternion.identity;
			}
        }

        // Bullets are placed last, after the load state and container transform are final for this
        // frame.
        PositionBullets();
    }

    /// <summary>
    /// Builds the collider cache on first use, then writes the enabled flag only on colliders whose
    /// state differs.
    /// </summary>
    private void SetAllMagazineCollidersEnabled(bool enabled)
    {
        if (!_collidersCached)
        {
            CacheMagazineAndVisualColliders();
        }

        for (int i = 0; i < _cachedMagColliders.Count; i++)
        {
            if (_cachedMagColliders[i] != null && _cachedMagColliders[i].enabled != enabled)
            {
                _cachedMagColliders[i].enabled = enabled;
            }
        }
        for (int i = 0; i < _cachedVisualBeltColliders.Count; i++)
        {
            if (_cachedVisualBeltColliders[i] != null && _cachedVisualBeltColliders[i].enabled != enabled)
            {
                _cachedVisualBeltColliders[i].enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Lays all nodes in a straight line from the exit point down the unloaded direction with zero
    /// velocity, and marks the chain ready for FixedUpdate and LateUpdate.
    /// </summary>
    private void InitChain()
    {
        // For example, ChainNodeCount 32 with 50 display bullets gives max(32, 52) = 52 nodes.
        // With no magazine or no DisplayBullets the floor value is 34.
        int chainSize = Mathf.Max(ChainNodeCount, _magazine != null && _magazine.DisplayBullets != null ? _magazine.DisplayBullets.Length + 2 : 34);
        _positions = new Vector3[chainSize];
        _prevPositions = new Vector3[chainSize];

        Transform exit = BeltExitPoint != null ? BeltExitPoint : this.transform;
        Vector3 start = exit.position;
        Vector3 dir = exit.TransformDirection(UnloadedExitDirection.normalized);

        for (int i = 0; i < _positions.Length; i++)
        {
            _positions[i] = start + dir * (NodeDistance * i);
            _prevPositions[i] = _positions[i];
        }

        _chainInitialized = true;
    }

    /// <summary>
    /// One Verlet step. Pinned nodes are rewritten on the anchor line. Free nodes integrate damped
    /// velocity and gravity. Then iterated distance, plane, bending and pin transition passes run,
    /// followed by collider push-out, palm push-out, the floor clamp and the optional loaded
    /// rigidity pull.
    /// </summary>
    private void UpdateChain()
    {
        Transform anchorT = GetAnchorTransform();
        if (anchorT == null) return;

        FVRFireArm f = _magazine.FireArm;
        bool isLoaded = f != null;
        // In a quickbelt slot the whole chain is laid straight along the anchor direction with
        // zero velocity, and the rest of the step is skipped.
        bool isRaycast = _magazine.QuickbeltSlot != null;

        Vector3 anchorPos = anchorT.position;
        // The anchor direction switches between the loaded and unloaded local vectors. Changing
        // FireArm mid-fall snaps the pinned nodes onto the new line.
        Vector3 anchorDir = isLoaded ? anchorT.TransformDirection(LoadedExitDirection.normalized) : anchorT.TransformDirection(UnloadedExitDirection.normalized);

        int effectivePinned = Mathf.Clamp(PinnedNodes, 1, _positions.Length);

        if (isRaycast)
        {
            for (int i = 0; i < _positions.Length; i++)
            {
                _positions[i] = anchorPos + anchorDir * (NodeDistance * i);
                _prevPositions[i] = _positions[i];
            }
            return;
        }

        // Pinned nodes get their previous positions matched too, so no velocity builds up on them.
        for (int i = 0; i < effectivePinned; i++)
        {
            _positions[i] = anchorPos + anchorDir * (NodeDistance * i);
            _prevPositions[i] = _positions[i];
        }

        float damp = isLoaded ? LoadedDamping : Damping;
        float dtSqr = Time.fixedDeltaTime * Time.fixedDeltaTime;
        for (int i = effectivePinned; i < _positions.Length; i++)
        {
            // For example, with damping 0.95 and a fixed step of 0.02 s, a node that moved 0.01 m
            // keeps 0.0095 m, plus gravity of -9.81 × 0.0004 = -0.0039 m downward.
            Vector3 vel = (_positions[i] - _prevPositions[i]) * damp;
            _prevPositions[i] = _positions[i];
            _positions[i] += vel + (Physics.gravity * GravityScale * dtSqr);
        }

        // The floor raycast runs every tenth step. Between scans the stored _currentFloorY is
        // used.
        _floorScanThrottle++;
        if (_floorScanThrottle >= 10)
        {
            _floorScanThrottle = 0;
            // RaycastNonAlloc returns hits in no particular order, so the loop below picks the
            // nearest valid one itself.
            int floorHitCount = Physics.RaycastNonAlloc(anchorPos, Vector3.down, _floorHitBuffer, MaxFloorRaycastDistance, CollisionLayerMask);
            if (floorHitCount > 0)
            {
                float minDist = float.MaxValue;
                bool found = false;
                for (int i = 0; i < floorHitCount; i++)
                {
                    Collider col = _floorHitBuffer[i].collider;
                    // The magazine's own hierarchy, and the gun's when loaded, are ignored so the
                    // belt does not rest on its own carrier.
                    if (col == null || col.transform.root == this.transform.root) continue;
                    if (isLoaded && f != null && col.transform.root == f.transform.root) continue;
                    if (_floorHitBuffer[i].distance < minDist)
                    {
                        minDist = _floorHitBuffer[i].distance;
                        _currentFloorY = _floorHitBuffer[i].point.y;
                        found = true;
                    }
                }
                // If every hit was ignored, the floor falls back to the full ray length below the
                // anchor.
                if (!found) _currentFloorY = anchorPos.y - MaxFloorRaycastDistance;
            }
            else
            {
                _currentFloorY = anchorPos.y - MaxFloorRaycastDistance;
            }
        }

        for (int iter = 0; iter < ConstraintIterations; iter++)
        {
            // Pinned nodes are rewritten at the start of every iteration. The passes inside this
            // loop only move indices at or beyond effectivePinned.
            for (int i = 0; i < effectivePinned; i++)
            {
                _positions[i] = anchorPos + anchorDir * (NodeDistance * i);
            }

            // Pairs lying wholly inside the pinned section are skipped, so no constraint ever
            // pulls a pinned node.
            for (int i = 0; i < _positions.Length - 1; i++)
            {
                if (i + 1 < effectivePinned) continue;

                Vector3 delta = _positions[i + 1] - _positions[i];
                float currentDist = delta.magnitude;
                if (currentDist < SqrMagnitudeEpsilon) continue;

                // diff is the fractional overshoot. For example, nodes 0.03 m apart with 0.02 m
                // spacing give (0.03 - 0.02) / 0.03 = 0.333.
                float diff = (currentDist - NodeDistance) / currentDist;
                // Only the last pinned node and first free node reach this branch. The free node
                // takes the whole correction: delta × 0.333 = 0.01 m, leaving exactly 0.02 m.
                if (i < effectivePinned)
                {
                    _positions[i + 1] -= delta * diff;
                }
                else
                {
                    // Between two free nodes each moves half. In the 0.03 m example each moves
                    // 0.005 m toward the other.
                    _positions[i] += delta * diff * 0.5f;
                    _positions[i + 1] -= delta * diff * 0.5f;
                }
            }

            // Zeroing the anchor-local z keeps every free node in the anchor's local XY plane, so
            // the belt only swings within that plane.
            for (int i = effectivePinned; i < _positions.Length; i++)
            {
                Vector3 local = anchorT.InverseTransformPoint(_positions[i]);
                local.z = 0.0f;
                _positions[i] = anchorT.TransformPoint(local);
            }

            // Straightens each free node toward its neighbours' midpoint. Node 0's neighbour is
            // used as an end point but is never moved here.
            if (BendingStiffness > 0.0f)
            {
                for (int i = 0; i < _positions.Length - 2; i++)
                {
                    int target = i + 1;
                    if (target < effectivePinned) continue;

                    // The midpoint uses positions already updated earlier in this same pass, so
                    // the smoothing sweeps from the anchor outward.
                    Vector3 smoothed = (_positions[i] + _positions[i + 2]) * 0.5f;
                    _positions[target] = Vector3.Lerp(_positions[target], smoothed, BendingStiffness);
                }
            }

            // Guides the first free nodes toward the extension of the pinned line, easing the bend
            // where the belt leaves the anchor.
            if (PinTransitionRigidity > 0.0f && PinTransitionNodeCount > 0)
            {
                int transitionEnd = Mathf.Min(PinTransitionNodeCount, _positions.Length - effectivePinned);
                for (int t = 0; t < transitionEnd; t++)
                {
                    int nodeIndex = effectivePinned + t;
                    // With t counting from 0, the first transition node always gets the full
                    // PinTransitionRigidity, and the strength never quite reaches zero within the
                    // range.
                    float fade = PinTransitionRigidity * (1.0f - ((float)t / transitionEnd));
                    if (fade <= 0.0f) continue;

                    // The guide point continues the pinned line at this node's own index spacing.
                    Vector3 guide = anchorPos + anchorDir * (NodeDistance * nodeIndex);
                    _positions[nodeIndex] = Vector3.Lerp(_positions[nodeIndex], guide, fade);
                }
            }
        }
		
        // Collision runs once per step after the iterations. Pushed nodes are not re-solved for
        // distance until the next step.
        if (EnableNodeCollision)
        {
            for (int i = effectivePinned; i < _positions.Length; i++)
            {
                int count = Physics.OverlapSphereNonAlloc(_positions[i], NodeCollisionRadius, _nodeCollisionBuffer, CollisionLayerMask, QueryTriggerInteraction.Ignore);
                for (int c = 0; c < count; c++)
                {
                    Collider col = _nodeCollisionBuffer[c];
                    if (col == null || col.isTrigger) continue;
                    if (col.transform.root == this.transform.root) continue;
                    if (isLoaded && f != null)
                    {
                        if (col.transform.root == f.transform.root)
                        {
                            // Own-gun colliders are only considered when CollideWithOwnGun is set
                            // and the node index is at least SkipGunCollisionNodeCount.
                            if (!CollideWithOwnGun || i < SkipGunCollisionNodeCount) continue;
                        }
                    }

                    Vector3 closest;
                    // Collider.ClosestPoint supports only box, sphere, capsule and convex mesh
                    // colliders. Other types fall back to their axis-aligned bounds, which is
                    // coarser.
                    if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider || (col is MeshCollider && ((MeshCollider)col).convex))
                    {
                        closest = col.ClosestPoint(_positions[i]);
                    }
                    else
                    {
                        closest = col.bounds.ClosestPoint(_positions[i]);
                    }

                    Vector3 diff = _positions[i] - closest;
                    float dist = diff.magnitude;
                    // ClosestPoint returns the point itself when it is inside the collider, so a
                    // buried node gives distance zero and takes the upward branch.
                    if (dist < NodeCollisionRadius)
                    {
                        if (dist > SqrMagnitudeEpsilon)
                        {
                            _positions[i] = closest + (diff / dist) * NodeCollisionRadius;
                        }
                        else
                        {
                            // With no usable direction the node is lifted straight up by one
                            // radius.
                            _positions[i] += Vector3.up * NodeCollisionRadius;
                        }
                        // Contact friction bleeds off velocity, so nodes resting against geometry
                        // do not keep sliding.
                        _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);
                    }
                }
            }
        }

        // Every tracked hand except one holding the magazine or its belt grab trigger can push the
        // belt, so the holding hand does not fight its own grip.
        if (EnableHandInteraction)
        {
			FVRViveHand heldHand = _magazine.IsHeld ? _magazine.m_hand : null;
            FVRViveHand gripHand = (_magazine.BeltGrabTrigger != null && _magazine.BeltGrabTrigger.IsHeld) ? _magazine.BeltGrabTrigger.m_hand : null;

            // The movement manager's hand list is preferred. The player body's left and right
            // hands are the fallback.
            if (GM.CurrentMovementManager != null && GM.CurrentMovementManager.Hands != null)
            {
                for (int h = 0; h < GM.CurrentMovementManager.Hands.Length; h++)
                {
                    FVRViveHand hand = GM.CurrentMovementManager.Hands[h];
                    if (hand != null && hand != heldHand && hand != gripHand)
                    {
                        // Index 0 uses _leftHandHapticCooldown and every other index uses
                        // _rightHandHapticCooldown.
                        if (h == 0) HandlePalmDeflection(hand, ref _leftHandHapticCooldown);
                        else HandlePalmDeflection(hand, ref _rightHandHapticCooldown);
                    }
                }
            }
            else if (GM.CurrentPlayerBody != null)
            {
                if (GM.CurrentPlayerBody.LeftHand != null)
                {
                    FVRViveHand leftH = GM.CurrentPlayerBody.LeftHand.GetComponent<FVRViveHand>();
                    if (leftH != null && leftH != heldHand && leftH != gripHand)
                        HandlePalmDeflection(leftH, ref _leftHandHapticCooldown);
                }
                if (GM.CurrentPlayerBody.RightHand != null)
                {
                    FVRViveHand rightH = GM.CurrentPlayerBody.RightHand.GetComponent<FVRViveHand>();
                    if (rightH != null && rightH != heldHand && rightH != gripHand)
                        HandlePalmDeflection(rightH, ref _rightHandHapticCooldown);
                }
            }
        }

        // Node 0 is skipped because it is always pinned. The offset keeps nodes just above the
        // detected surface.
        for (int i = 1; i < _positions.Length; i++)
        {
            float effectiveFloorY = _currentFloorY + FloorOffset;
            if (_positions[i].y < effectiveFloorY)
            {
                _positions[i].y = effectiveFloorY;
                // For example, a node falling from a previous y of 0.025 to a clamp at 0.015 keeps
                // a gap of 0.01 × 0.15 = 0.0015 after friction. That is below 0.002, so its
                // vertical velocity is zeroed. From 0.03 the gap stays 0.00225 and it keeps
                // moving.
                _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);

                if (Mathf.Abs(_positions[i].y - _prevPositions[i].y) < FloorSleepVelocityThreshold)
                {
                    _prevPositions[i].y = _positions[i].y;
                }
            }
        }

        // This pull runs after the floor and collision passes, so a high rigidity can move nodes
        // back into geometry until the next step.
        if (isLoaded && LoadedRigidity > 0.0f)
        {
            for (int i = effectivePinned; i < _positions.Length; i++)
            {
                Vector3 target = anchorPos + anchorDir * (NodeDistance * i);
                _positions[i] = Vector3.Lerp(_positions[i], target, LoadedRigidity);
            }
        }
    }

    /// <summary>
    /// Pushes every node except node 0 out of a sphere around the palm, adds contact friction, and
    /// buzzes the hand at most once per 0.08 s while contact continues.
    /// </summary>
    private void HandlePalmDeflection(FVRViveHand hand, ref float hapticCooldown)
    {
        if (hand == null || hand.PalmTransform == null)
            return;

        // The push sphere is centred on the input palm position. PalmTransform is only used for
        // its forward axis when a node sits on the palm centre.
        Vector3 palmPos = hand.Input.PalmPos;
        bool hitByHand = false;

        for (int i = 1; i < _positions.Length; i++)
        {
            Vector3 diff = _positions[i] - palmPos;
            float dist = diff.magnitude;

            if (dist < HandInteractionRadius)
            {
                Vector3 push = dist > SqrMagnitudeEpsilon ? diff / dist : hand.PalmTransform.forward;
                _positions[i] = palmPos + push * HandInteractionRadius;
                _prevPositions[i] = Vector3.Lerp(_prevPositions[i], _positions[i], SurfaceFriction);
                hitByHand = true;
            }
        }

        if (hitByHand && EnableHandHaptics && hapticCooldown <= 0.0f)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            hapticCooldown = 0.08f;
        }
    }

    /// <summary>
    /// Rebuilds the link caches from the current DisplayBullets. Null bullets or bullets without a
    /// link child leave null entries, which PositionBullets skips.
    /// </summary>
    private void CacheLinkTransforms()
    {
        if (_magazine == null || _magazine.DisplayBullets == null || _magazine.DisplayBullets.Length == 0)
            return;

        int bulletCount = _magazine.DisplayBullets.Length;
        _cachedLinkTransforms = new Transform[bulletCount];
        _originalLinkLocalPositions = new Vector3[bulletCount];
        _originalLinkLocalRotations = new Quaternion[bulletCount];

        for (int i = 0; i < bulletCount; i++)
        {
            GameObject bullet = _magazine.DisplayBullets[i];
            if (bullet == null) continue;

            Transform link = GetLinkChild(bullet.transform);
            _cachedLinkTransforms[i] = link;
            if (link != null)
            {
                _originalLinkLocalPositions[i] = link.localPosition;
                _originalLinkLocalRotations[i] = link.localRotation;
            }
        }
    }

    private void RestoreLinkTransform(int bulletIndex)
    {
        if (_cachedLinkTransforms == null || bulletIndex < 0 || bulletIndex >= _cachedLinkTransforms.Length)
            return;

        Transform link = _cachedLinkTransforms[bulletIndex];
        if (link == null)
            return;

        link.localPosition = _originalLinkLocalPositions[bulletIndex];
        link.localRotation = _originalLinkLocalRotations[bulletIndex];
    }

    /// <summary>
    /// Unsigned angle between the vectors, given the sign of the cross product's component along
    /// axis. For example, from up to right about forward: the cross is (0, 0, -1), giving -90.
    /// Mathf.Sign returns 1 for zero, so collinear vectors give a positive angle.
    /// </summary>
    private static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        if (from.sqrMagnitude < SqrMagnitudeEpsilon || to.sqrMagnitude < SqrMagnitudeEpsilon) return 0.0f;

        float angle = Vector3.Angle(from, to);
        if (float.IsNaN(angle))
            return 0.0f;

        float cross_x = from.y * to.z - from.z * to.y;
        float cross_y = from.z * to.x - from.x * to.z;
        float cross_z = from.x * to.y - from.y * to.x;

        float sign = Mathf.Sign(axis.x * cross_x + axis.y * cross_y + axis.z * cross_z);
        return angle * sign;
    }

    /// <summary>
    /// Shows the first liveCount non-null display bullets and hides the rest. Up to snappedCount of
    /// them sit on the gun's proxy rounds, and the others ride successive chain nodes. Each link
    /// child is rotated about its local z toward its neighbouring bullet.
    /// </summary>
    private void PositionBullets()
    {
        if (_magazine == null || _magazine.DisplayBullets == null || _magazine.DisplayBullets.Length == 0)
            return;

        Transform exitT = BeltExitPoint != null ? BeltExitPoint : this.transform;
        // A resized DisplayBullets array, for example after GenerateBeltRounds, is noticed here
        // and the link caches are rebuilt.
        if (_cachedLinkTransforms == null || _cachedLinkTransforms.Length != _magazine.DisplayBullets.Length)
        {
            CacheLinkTransforms();
        }

        FVRFireArm f = _magazine.FireArm;
        bool isLoaded = f != null;
        List<Transform> proxyRounds = isLoaded && f.BeltDD != null ? f.BeltDD.ProxyRounds : null;

        int snappedCount = 0;
        if (isLoaded && proxyRounds != null)
        {
            // Same formula as GetAnchorTransform, so the last snapped bullet sits exactly on the
            // proxy round the chain is anchored to.
            snappedCount = Mathf.Min(SnappedFeedTrayRounds, f.BeltDD.m_roundsOnBelt, proxyRounds.Count);
        }

        // For example, 30 rounds in the magazine and 4 on the belt show 34 of 50 display bullets
        // and hide the other 16.
        int liveCount = _magazine.m_numRounds;
        if (isLoaded && f.BeltDD != null)
        {
            liveCount += f.BeltDD.m_roundsOnBelt;
        }

        int bulletCounter = 0;
        Quaternion baseDangleRot = Quaternion.Euler(HangingRotationOffset);
        // Frame that feed tray rotations and link directions are measured in: the gun's when
        // loaded, the exit point's otherwise.
        Quaternion expectedParentRot = isLoaded ? f.transform.rotation : exitT.rotation;
        Quaternion feedTrayBaseRot = expectedParentRot * Quaternion.Euler(FeedTrayRotationOffset);
        Vector3 previousWorldPos = exitT.position;

        int effectivePinned = Mathf.Clamp(PinnedNodes, 1, _positions.Length);

        for (int i = 0; i < _magazine.DisplayBullets.Length; i++)
        {
            // bulletCounter only counts bullets placed so far, so null entries are skipped without
            // using up a round.
            int sourceIndex = ReverseBulletOrder ? (_magazine.DisplayBullets.Length - 1 - i) : i;
            GameObject bullet = _magazine.DisplayBullets[sourceIndex];
            if (bullet == null) continue;

            bool shouldBeActive = bulletCounter < liveCount;
            if (bullet.activeSelf != shouldBeActive)
            {
                bullet.SetActive(shouldBeActive);
            }

            if (!shouldBeActive) continue;

            Transform bTransform = bullet.transform;

            // Early bullets copy the proxy round positions, provided the proxy at that counter
            // exists.
            if (bulletCounter < snappedCount && proxyRounds != null && bulletCounter < proxyRounds.Count && proxyRounds[bulletCounter] != null)
            {
                Transform feedTrayBullet = proxyRounds[bulletCounter];

                bTransform.position = feedTrayBullet.position;
                Quaternion bRot = feedTrayBaseRot;
                if (FeedTrayPerBulletRotationOffsets != null && bulletCounter < FeedTrayPerBulletRotationOffsets.Length)
                {
                    bRot = expectedParentRot * Quaternion.Euler(FeedTrayPerBulletRotationOffsets[bulletCounter]);
                }
                bTransform.rotation = bRot;

                Transform linkT = _cachedLinkTransforms[sourceIndex];
                if (linkT != null)
                {
                    linkT.localPosition = _originalLinkLocalPositions[sourceIndex];

                    Vector3 nextTargetPos;
                    // A snapped link aims at the next snapped proxy. The last one aims at the
                    // first chain node that carries a bullet.
                    if (bulletCounter + 1 < snappedCount && proxyRounds[bulletCounter + 1] != null)
                    {
                        nextTargetPos = proxyRounds[bulletCounter + 1].position;
                    }
                    else
                    {
                        // Matches the chain bullets' index offset: node 1 when loaded, because
                        // node 0 sits on the anchor proxy round, and node 0 otherwise.
                        int chainIdx = isLoaded ? 1 : 0;
                        if (chainIdx >= _positions.Length) chainIdx = _positions.Length - 1;
                        nextTargetPos = _positions[chainIdx];
                    }

                    Vector3 worldDir = (nextTargetPos - feedTrayBullet.position).normalized;
                    if (ReverseBeltDirection) worldDir = -worldDir;

                    if (worldDir != Vector3.zero)
                    {
                        // The direction is taken into the parent frame and flattened onto its XY
                        // plane, so only a rotation about local z is applied on top of the
                        // original link pose.
                        Vector3 localDir = Quaternion.Inverse(expectedParentRot) * worldDir;
                        Vector3 projectedDir = Vector3.ProjectOnPlane(localDir, Vector3.forward).normalized;
                        if (projectedDir.sqrMagnitude > SqrMagnitudeEpsilon)
                        {
                            float angle = SignedAngle(Vector3.up, projectedDir, Vector3.forward);
                            linkT.localRotation = Quaternion.AngleAxis(angle, Vector3.forward) * _originalLinkLocalRotations[sourceIndex];
                        }
                        else
                        {
                            linkT.localRotation = _originalLinkLocalRotations[sourceIndex];
                        }
                    }
                    else
                    {
                        linkT.localRotation = _originalLinkLocalRotations[sourceIndex];
                    }
                }

                previousWorldPos = feedTrayBullet.position;
            }
            else
            {
                // Chain bullets count from zero after the snapped ones. For example, with 4
                // snapped, bullet counter 4 is the first chain bullet.
                int chainRelativeIndex = bulletCounter - snappedCount;
                int posIdx = isLoaded ? (chainRelativeIndex + 1) : chainRelativeIndex;
                // When more bullets are live than nodes exist, the extras stack on the last node.
                // For example, 52 nodes with a loaded counter of 60 and 4 snapped gives index 57,
                // clamped to 51.
                if (posIdx >= _positions.Length) posIdx = _positions.Length - 1;

                Vector3 bulletPos = _positions[posIdx];
                bTransform.position = bulletPos;

                Vector3 nextDir = Vector3.zero;
                // The direction points toward the next node, or away from the previous node for
                // the last one, so every node except a lone one gets a direction.
                if (posIdx < _positions.Length - 1) nextDir = (_positions[posIdx + 1] - _positions[posIdx]).normalized;
                else if (posIdx > 0) nextDir = (_positions[posIdx] - _positions[posIdx - 1]).normalized;

                if (ReverseBeltDirection)
                {
                    nextDir = -nextDir;
                }

                // Bullets within the pinned count keep a fixed rotation instead of following the
                // chain direction.
                if (chainRelativeIndex < effectivePinned)
                {
                    bTransform.rotation = isLoaded ? f.transform.rotation * baseDangleRot : exitT.rotation * baseDangleRot;
                }
                else if (nextDir.sqrMagnitude > SqrMagnitudeEpsilon)
                {
                    Vector3 alignUpDir = isLoaded ? f.transform.forward : exitT.forward;
                    Vector3 chainDir = nextDir;
                    // LookRotation is degenerate when its up vector is parallel to forward. Within
                    // about 11.5 degrees (a dot product above 0.98), the negative up axis of the
                    // gun or exit point replaces the chain direction.
                    if (Mathf.Abs(Vector3.Dot(alignUpDir.normalized, chainDir.normalized)) > 0.98f)
                    {
                        chainDir = isLoaded ? -f.transform.up : -exitT.up;
                    }
                    // Forward is the gun or exit forward axis and up follows the chain, so each
                    // bullet keeps facing the same way while rolling along the belt's curve.
                    bTransform.rotation = Quaternion.LookRotation(alignUpDir, chainDir) * baseDangleRot;
                }

                Transform linkT = _cachedLinkTransforms[sourceIndex];
                if (linkT != null)
                {
                    linkT.localPosition = _originalLinkLocalPositions[sourceIndex];

                    // Chain links aim back at the previous placed bullet. The first unloaded chain
                    // bullet sits on node 0 at the exit point, which gives a zero vector and
                    // leaves the link's original rotation.
                    Vector3 worldDir = previousWorldPos - bulletPos;
                    if (worldDir.sqrMagnitude > SqrMagnitudeEpsilon)
                    {
                        Vector3 normalizedWorldDir = worldDir.normalized;
                        if (ReverseBeltDirection)
                        {
                            normalizedWorldDir = -normalizedWorldDir;
                        }

                        // Measured in the bullet's own frame, which was just set above, rather
                        // than in the parent frame used for snapped bullets.
                        Vector3 localDir = bTransform.InverseTransformDirection(normalizedWorldDir).normalized;
                        Vector3 projectedDir = Vector3.ProjectOnPlane(localDir, Vector3.forward).normalized;
                        if (projectedDir.sqrMagnitude > SqrMagnitudeEpsilon)
                        {
                            float angle = SignedAngle(Vector3.up, projectedDir, Vector3.forward);
                            linkT.localRotation = Quaternion.AngleAxis(angle, Vector3.forward) * _originalLinkLocalRotations[sourceIndex];
                        }
                        else
                        {
                            linkT.localRotation = _originalLinkLocalRotations[sourceIndex];
                        }
                    }
                    else
                    {
                        linkT.localRotation = _originalLinkLocalRotations[sourceIndex];
                    }
                }

                previousWorldPos = bulletPos;
            }

            bulletCounter++;
        }
    }

    /// <summary>
    /// While loaded with proxy rounds present, the anchor is the last snapped proxy round. For
    /// example, SnappedFeedTrayRounds 4 with 2 rounds on the belt and 6 proxies gives proxy index
    /// 1. In every other case it is the exit point or this transform.
    /// </summary>
    private Transform GetAnchorTransform()
    {
        if (_magazine.FireArm != null && _magazine.FireArm.BeltDD != null && _magazine.FireArm.BeltDD.ProxyRounds != null)
        {
            List<Transform> proxyRounds = _magazine.FireArm.BeltDD.ProxyRounds;
            if (proxyRounds.Count == 0)
                return BeltExitPoint != null ? BeltExitPoint : this.transform;

            int snappedCount = Mathf.Min(SnappedFeedTrayRounds, _magazine.FireArm.BeltDD.m_roundsOnBelt, proxyRounds.Count);
            if (snappedCount <= 0)
                return BeltExitPoint != null ? BeltExitPoint : this.transform;

            int anchorIndex = Mathf.Clamp(snappedCount - 1, 0, proxyRounds.Count - 1);
            if (anchorIndex >= 0 && anchorIndex < proxyRounds.Count && proxyRounds[anchorIndex] != null)
            {
                return proxyRounds[anchorIndex];
            }
        }
        return BeltExitPoint != null ? BeltExitPoint : this.transform;
    }

    /// <summary>
    /// Collects the renderers under every non-null proxy round, inactive ones included, replacing
    /// the previous list.
    /// </summary>
    private void CacheGunRenderers(FVRFireArm gunContext)
    {
        _cachedGunRenderers.Clear();
        if (gunContext == null)
            return;

        if (gunContext.BeltDD != null && gunContext.BeltDD.ProxyRounds != null)
        {
            List<Transform> proxyRounds = gunContext.BeltDD.ProxyRounds;
            for (int i = 0; i < proxyRounds.Count; i++)
            {
                if (proxyRounds[i] != null)
                {
                    Renderer[] renderers = proxyRounds[i].GetComponentsInChildren<Renderer>(true);
                    _cachedGunRenderers.AddRange(renderers);
                }
            }
        }
    }

    /// <summary>
    /// Applies the enabled flag to the cached proxy renderers. Destroyed entries are skipped, and
    /// with an empty cache nothing changes.
    /// </summary>
    private void SetGunProxyRenderersEnabled(bool enabled, FVRFireArm gunContext)
    {
        for (int i = 0; i < _cachedGunRenderers.Count; i++)
        {
            if (_cachedGunRenderers[i] != null)
            {
                _cachedGunRenderers[i].enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Returns the first direct child whose name contains LinkChildName, ignoring case, or null
    /// when none does.
    /// </summary>
    private Transform GetLinkChild(Transform bulletParent)
    {
        if (bulletParent == null || string.IsNullOrEmpty(LinkChildName)) return null;

        for (int i = 0; i < bulletParent.childCount; i++)
        {
            Transform child = bulletParent.GetChild(i);
            if (child != null && child.name.IndexOf(LinkChildName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Writes back the HidesAllDisplayBulletsWhenGrabbed value that Awake saw before forcing it
    /// off.
    /// </summary>
    private void RestoreDisplayBulletSetting()
    {
        if (_magazine != null)
        {
            _magazine.HidesAllDisplayBulletsWhenGrabbed = _originalHidesDisplayBullets;
        }
    }

    /// <summary>
    /// Disabling hands the magazine and its reload triggers back to their original behaviour.
    /// OnEnable reapplies the overrides.
    /// </summary>
    private void OnDisable()
    {
        RestoreNativeStates();
    }

    private void OnDestroy()
    {
        RestoreNativeStates();
    }

    /// <summary>
    /// Restores in index order from the arrays Awake filled. If Awake never ran, only the display
    /// bullet setting is restored.
    /// </summary>
    private void RestoreNativeStates()
    {
        RestoreDisplayBulletSetting();
        if (_nativeTriggers == null) return;
        for (int i = 0; i < _nativeTriggers.Length; i++)
        {
            if (_nativeTriggers[i] == null) continue;
            _nativeTriggers[i].enabled = _originalTriggerStates[i];
            Collider c = _nativeTriggers[i].GetComponent<Collider>();
            if (c != null)
            {
                c.enabled = _originalColliderStates[i];
            }
        }
    }

    /// <summary>
    /// Straightens the chain along the unloaded exit direction with zero velocity. It does nothing
    /// before InitChain has created the arrays, and the next step re-pins to the current anchor.
    /// </summary>
    [ContextMenu("Reset Chain")]
    public void ResetChain()
    {
        Transform exit = BeltExitPoint != null ? BeltExitPoint : this.transform;
        if (_positions == null || _positions.Length == 0) return;

        Vector3 dir = exit.TransformDirection(UnloadedExitDirection.normalized);
        for (int i = 0; i < _positions.Length; i++)
        {
            _positions[i] = exit.position + dir * (NodeDistance * i);
            _prevPositions[i] = _positions[i];
        }
    }

    /// <summary>
    /// Draws the exit point, the load detection sphere and the chain. In edit mode the chain is a
    /// straight preview. Pinned nodes are green, free segments yellow with cyan nodes, and the last
    /// node red.
    /// </summary>
    private void OnDrawGizmos()
    {
        Transform exit = BeltExitPoint != null ? BeltExitPoint : this.transform;
        Vector3 anchorPos = exit.position;
        Vector3 anchorDir = exit.TransformDirection(UnloadedExitDirection.normalized);

        bool hasChain = _chainInitialized && Application.isPlaying;
        int drawCount = (_positions != null && _positions.Length > 0) ? _positions.Length : ChainNodeCount;
        int effectivePinned = Mathf.Clamp(PinnedNodes, 1, drawCount);

        Gizmos.color = Color.green;
        Gizmos.DrawSphere(anchorPos, 0.010f);
        Gizmos.color = new Color(0f, 1f, 0f, 0.15f);
        Gizmos.DrawSphere(anchorPos, LoadDetectionRadius);

        Vector3 prev = anchorPos;
        for (int i = 1; i < drawCount; i++)
        {
            Vector3 pos = (hasChain && i < _positions.Length) ? _positions[i] : (anchorPos + anchorDir * (NodeDistance * i));
            Gizmos.color = i < effectivePinned ? Color.green : Color.yellow;
            Gizmos.DrawLine(prev, pos);
            Gizmos.color = i < effectivePinned ? Color.green : Color.cyan;
            Gizmos.DrawSphere(pos, 0.005f);
            prev = pos;
        }
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(prev, 0.008f);
    }
}
