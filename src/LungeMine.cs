using FistVR;
using UnityEngine;

/// <summary>
/// This is a capped grenade forced onto the impact fuse, with its own armed state and optional
/// arming delay.
/// </summary>
public class LungeMine : FVRCappedGrenade
{
    [Header("Lunge Mine Settings")]
    // When true, any eligible collision will detonate immediately (no velocity check).
    public bool ExplodeOnAnyContactWhenArmed = false;
    // Layers that are valid for arming/triggering.
    public LayerMask TriggerLayers = ~0; // default: Everything
    // When true, always arm when primary cap is removed; ignore secondary cap.
    public bool ForceArmOnPrimaryCap = true;
    // Optional delay (seconds) after arming cap removal before it can detonate.
    public float MinArmedDelay = 0f;

    private bool m_isArmed = false;
    private float m_armedTime = -1f;

    private bool m_prevObservedArmedState = false;

    public override void Start()
    {
        base.Start();
        // Use the impact fuse type.
        FuseType = FVRCappedGrenade.CappedGrenadeFuseType.Impact;

        // If ForceArmOnPrimaryCap is true, we will ignore secondary cap checks below.
        if (ForceArmOnPrimaryCap)
        {
            // We deliberately set UsesSecondaryCap = false here so nothing else that consults it uses the secondary cap.
            UsesSecondaryCap = false;
        }
    }

    private void Update()
    {
        // Compute whether the grenade is "armed" according to chosen rule.
        bool armedNow;
        if (ForceArmOnPrimaryCap)
            armedNow = IsPrimaryCapRemoved;
        else if (UsesSecondaryCap)
            armedNow = IsPrimaryCapRemoved && IsSecondaryCapRemoved;
        else
            armedNow = IsPrimaryCapRemoved;

        // Arming is edge-triggered. Disarm() clears m_isArmed, but it only re-arms after the cap
        // goes back on and off again.
        if (armedNow && !m_prevObservedArmedState)
        {
            // Just became armed
            m_isArmed = true;
            // Time.time is above zero after the first frame, which lets -1 mark "not armed" in the
            // delay check below.
            m_armedTime = Time.time;
        }
        else if (!armedNow && m_prevObservedArmedState)
        {
            // Lost armed state (cap put back on) - disarm
            m_isArmed = false;
            m_armedTime = -1f;
        }

        m_prevObservedArmedState = armedNow;
    }

    // Override OnCollisionEnter to add explicit impact checks.
    public override void OnCollisionEnter(Collision col)
    {
        // The base handler runs first, so the parent's own collision handling still applies before
        // these checks.
        base.OnCollisionEnter(col);

        // Must be armed to detonate
        if (!m_isArmed) return;

        // Optional delay after arming removal
        if (MinArmedDelay > 0f && m_armedTime > 0f)
        {
            // For example, with MinArmedDelay 1 and arming at t=10, hits before t=11 are ignored.
            if (Time.time - m_armedTime < MinArmedDelay) return;
        }

        // Layer check
        if ((TriggerLayers.value & (1 << col.gameObject.layer)) == 0) return;

        // If configured, always detonate on any valid contact when armed
        if (ExplodeOnAnyContactWhenArmed)
        {
            Explode();
            return;
        }

        // Otherwise use the parent's configured impact threshold (ImpactFuseVelThreshold)
        float collisionVel = col.relativeVelocity.magnitude;
        // The threshold is inclusive, so a hit exactly at ImpactFuseVelThreshold detonates.
        if (collisionVel >= ImpactFuseVelThreshold)
        {
            Explode(); // Can call protected Explode(): this class derives from the parent.
        }
    }

    /// <summary>
    /// Call this method (e.g., hooked to an anim event) when the player actively disarms the mine.
    /// </summary>
    public void Disarm()
    {
        m_isArmed = false;
        m_armedTime = -1f;
    }

    /// <summary>
    /// Helper method to force detonation externally (calls protected Explode inside this-derived context).
    /// </summary>
    public void ForceDetonate()
    {
        Explode();
    }
}
