using FistVR;
using UnityEngine;

/// <summary>
/// Each frame a clip is seated, this watches how fast the bolt moves forward near the lock point.
/// It ejects the clip when that speed reaches a threshold scaled by how full the clip is. Otherwise
/// it holds a hand-driven bolt at the lock point.
/// </summary>
public class ClosedBoltClipRemoval : MonoBehaviour
{
    [Header("Component Connections")]
    [Tooltip("Reference to the ClosedBoltWeapon. If unassigned, will be retrieved from this GameObject.")]
    public ClosedBoltWeapon Weapon;
    [Tooltip("Reference to the ClosedBolt component. If unassigned, will be retrieved automatically.")]
    public ClosedBolt Bolt;
    [Tooltip("Optional reference to the ClosedBoltHandle component.")]
    public ClosedBoltHandle Handle;

    private ClosedBoltWeapon m_weapon;
    private ClosedBolt m_bolt;
    private ClosedBoltHandle m_handle;
    private float m_lastBoltZ;
    private float m_debugTimer;

    [Header("3-Tier Velocity Thresholds")]
    [Tooltip("Minimum forward velocity in m/s required to eject an empty stripper clip (0% ammo).")]
    public float EmptyClipThreshold = 1.0f;
    [Tooltip("Minimum forward velocity in m/s required to eject a half-full stripper clip (50% ammo).")]
    public float HalfClipThreshold = 2.0f;
    [Tooltip("Minimum forward velocity in m/s required to eject a full stripper clip (100% ammo).")]
    public float FullClipThreshold = 3.0f;

    [Header("Hard Lockout Option")]
    [Tooltip("If true, completely prevents bolt forward movement past the lock point while rounds remain on the clip.")]
    public bool BlockWhenClipHasRounds = false;

    [Header("Haptics")]
    [Tooltip("If true, delivers haptic feedback to the controlling hand when the clip is knocked out.")]
    public bool UseHaptics = true;

    [Header("Debug")]
    [Tooltip("Outputs real-time velocity and threshold telemetry to the Unity console.")]
    public bool EnableDebugLogging = true;

    private void Awake()
    {
        if (Weapon != null)
        {
            m_weapon = Weapon;
        }
        else
        {
            m_weapon = GetComponent<ClosedBoltWeapon>();
        }

        if (Bolt != null)
        {
            m_bolt = Bolt;
        }
        else if (m_weapon != null)
        {
            m_bolt = m_weapon.Bolt;
        }

        if (Handle != null)
        {
            m_handle = Handle;
        }
        else if (m_weapon != null)
        {
            m_handle = m_weapon.Handle;
        }

        if (m_bolt != null)
        {
            m_lastBoltZ = m_bolt.transform.localPosition.z;
        }
    }

    private void Update()
    {
        if (m_weapon == null || m_bolt == null)
            return;

        // We only process if a magazine or stripper clip is physically locked inside the weapon's Clip property
        if (m_weapon.Clip == null)
        {
            // Keep the tracker current while no clip is seated so the first frame with a clip does
            // not read a large stale delta as speed.
            m_lastBoltZ = m_bolt.transform.localPosition.z;
            return;
        }

        // Calculate current and dynamic lock points
        float currentBoltZ = m_bolt.transform.localPosition.z;
        // Missing lock or forward points fall back to local z 0, which changes the proximity
        // window below.
        float lockZ = m_bolt.Point_Bolt_LockPoint != null ? m_bolt.Point_Bolt_LockPoint.localPosition.z : 0f;
        float forwardZ = m_bolt.Point_Bolt_Forward != null ? m_bolt.Point_Bolt_Forward.localPosition.z : 0f;

        // Calculate dynamic velocity threshold based on current round count
        float requiredThreshold = CalculateRequiredThreshold(m_weapon.Clip);

        // Resolve active manipulation hand and speed
        FVRViveHand hand = null;
        if (m_bolt.IsHeld && m_bolt.m_hand != null)
        {
            hand = m_bolt.m_hand;
        }
        else if (m_handle != null && m_handle.IsHeld && m_handle.m_hand != null)
        {
            hand = m_handle.m_hand;
        }

        // Determine current manipulation speed (prioritize VR controller physics velocity, fallback to bolt Z speed)
        float speed = 0f;
        bool isManipulating = false;

        if (hand != null)
        {
            // High-fidelity throw/slide velocity resolved from VR controller physics frame
            Vector3 handVelocity = hand.Input.VelLinearWorld;
            // Only the component along the weapon's forward axis counts. Pulling back leaves speed
            // at 0 and isManipulating false.
            float velAlongForward = Vector3.Dot(m_weapon.transform.forward, handVelocity);

            if (velAlongForward > 0f)
            {
                speed = velAlongForward;
                isManipulating = true;
            }
        }
        else
        {
            // Fallback to calculated local translation deltas along Z axis
            float deltaZ = currentBoltZ - m_lastBoltZ;
            // The Max guards against a zero deltaTime. This speed is in local units per second,
            // not the world m/s that the hand velocity uses.
            float calculatedSpeed = deltaZ / Mathf.Max(0.0001f, Time.deltaTime);

            // Small positive speeds below 0.05 are treated as no forward movement.
            if (calculatedSpeed > 0.05f) // Moving forward
            {
                speed = calculatedSpeed;
                isManipulating = true;
            }
            else if (m_bolt.m_curBoltSpeed > 0.5f) // Motorized bolt speed fallback
            {
                speed = m_bolt.m_curBoltSpeed;
                isManipulating = true;
            }
        }

        // Update last position tracker for next frame delta
        m_lastBoltZ = currentBoltZ;

        // Check if bolt manipulation is within proximity zone of the clip's lock point
        bool isNearClipLockPoint = currentBoltZ >= lockZ - 0.015f && currentBoltZ <= forwardZ;

        // Active telemetry output
        if (EnableDebugLogging)
        {
            m_debugTimer += Time.deltaTime;
            if (m_debugTimer > 0.25f)
            {
                m_debugTimer = 0f;
                // Logged at most every 0.25 s rather than every frame.
                Debug.Log($"[ClosedBoltClipRemoval DEBUG] Clip: {m_weapon.Clip.m_numRounds}/{m_weapon.Clip.m_capacity} | Speed: {speed:F2} m/s | Threshold: {requiredThreshold:F2} | HandHeld: {hand != null} | NearClip: {isNearClipLockPoint}", this);
            }
        }

        // Logic branching
        if (BlockWhenClipHasRounds && m_weapon.Clip.HasARound())
        {
            // The hard lockout ignores speed and whether anything is held. Any bolt inside the
            // window is pinned at lockZ until the clip is empty.
            if (isNearClipLockPoint)
            {
                ClampBoltAtLock(lockZ);
            }
        }
        else
        {
            // Check extraction trigger threshold
            if (isManipulating && isNearClipLockPoint)
            {
                if (speed >= requiredThreshold)
                {
                    // Velocity met/exceeded required threshold, knock the clip out
                    EjectClipWithFeedback(hand, speed, requiredThreshold);
                }
                else
                {
                    // Hand controlling but speed is too slow, constrain to lock point
                    if (hand != null)
                    {
                        // Only a hand-driven bolt is held back. Without a hand, a slow bolt is
                        // left to move on its own.
                        ClampBoltAtLock(lockZ);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Piecewise linear from Empty to Half to Full by fill ratio. With defaults and capacity 5, 1
    /// round gives ratio 0.2, Lerp(1, 2, 0.4) = 1.4. 4 rounds give ratio 0.8, Lerp(2, 3, 0.6) =
    /// 2.6.
    /// </summary>
    private float CalculateRequiredThreshold(FVRFireArmClip clip)
    {
        if (clip == null)
        {
            return EmptyClipThreshold;
        }

        // Capacity 0 is treated as 1 to avoid dividing by zero. Clamp01 caps an overfilled clip at
        // the Full threshold.
        float capacity = Mathf.Max(1, clip.m_capacity);
        float fillRatio = Mathf.Clamp01(clip.m_numRounds / capacity);

        if (fillRatio <= 0.5f)
        {
            // Interpolate between Empty and Half thresholds based on round count
            float normalizedFill = fillRatio / 0.5f;
            return Mathf.Lerp(EmptyClipThreshold, HalfClipThreshold, normalizedFill);
        }
        else
        {
            // Interpolate between Half and Full thresholds based on round count
            float normalizedFill = (fillRatio - 0.5f) / 0.5f;
            return Mathf.Lerp(HalfClipThreshold, FullClipThreshold, normalizedFill);
        }
    }

    private void ClampBoltAtLock(float lockZ)
    {
        m_bolt.transform.localPosition = new Vector3(m_bolt.transform.localPosition.x, m_bolt.transform.localPosition.y, lockZ);
        // Keeps the bolt's stored z in step with the moved transform.
        m_bolt.m_boltZ_current = lockZ;
    }

    /// <summary>
    /// The buzz goes to the hand on the bolt or handle, else to the hand holding the weapon.
    /// </summary>
    private void EjectClipWithFeedback(FVRViveHand hand, float velocity, float threshold)
    {
        if (m_weapon.Clip == null)
            return;

        // Execute haptic feedback
        if (UseHaptics)
        {
            if (hand != null)
            {
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
            else if (m_weapon.m_hand != null)
            {
                m_weapon.m_hand.Buzz(m_weapon.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Knock the clip out
        m_weapon.EjectClip();

        if (EnableDebugLogging)
        {
            Debug.Log($"[ClosedBoltClipRemoval] SUCCESS: Clip knocked out on {m_weapon.gameObject.name} at speed: {velocity:F2} m/s (Threshold: {threshold:F2} m/s)", this);
        }
    }
}
