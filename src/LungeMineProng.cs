/*
 * Detonates a capped grenade when this collider strikes something hard enough. Start resolves the
 * grenade reference once. Each collision then passes three filters in order: layer mask, relative
 * speed, and optionally the grenade's IsPrimaryCapRemoved read by reflection. A collision that
 * passes all three sends an Explode message to the grenade's GameObject.
 */
using UnityEngine;
using System.Reflection;
using FistVR;

/// <summary>
/// Trigger-contact script: attach to the collider / Rigidbody child on the Bolt mesh.
/// When this object collides with an eligible target, calls Explode() on the parent
/// grenade (or a specified grenade reference) if the grenade is armed.
/// </summary>
public class LungeMineProng : MonoBehaviour
{
    [Tooltip("If left empty, the script will auto-find FVRCappedGrenade in parent.")]
    public FVRCappedGrenade Grenade;

    [Tooltip("Which layers can trigger the prong (set in inspector).")]
    public LayerMask TriggerLayers = ~0; // default: Everything

    [Tooltip("Minimum collision velocity required to trigger.")]
    public float MinVelocity = 1f;

    [Tooltip("Require grenade to be armed (cap removed) before it can detonate.")]
    public bool RequireArmed = true;

    [Tooltip("Show debug logs in console.")]
    public bool DebugEnabled = false;

    void Start()
    {
        if (Grenade == null)
        {
            // Searches this GameObject and then its ancestors; if nothing is found, every
            // collision returns early.
            Grenade = GetComponentInParent<FVRCappedGrenade>();
            if (DebugEnabled) Debug.Log("[LungeMineProng] Auto-found grenade: " + (Grenade != null));
        }
    }

    void OnCollisionEnter(Collision col)
    {
        if (DebugEnabled) Debug.Log("[LungeMineProng] OnCollisionEnter called.");
        if (DebugEnabled)
        {
            var rb = GetComponent<Rigidbody>();
            var collider = GetComponent<Collider>();
            Debug.Log($"[LungeMineProng] Rigidbody: {rb != null} Collider: {collider != null}");
        }

        if (Grenade == null)
        {
            if (DebugEnabled) Debug.Log("[LungeMineProng] No grenade reference.");
            return;
        }

        // check layer
        if (((1 << col.gameObject.layer) & TriggerLayers.value) == 0)
        {
            // The hit layer's bit must be set in the mask: layer 8 tests bit value 256.
            if (DebugEnabled) Debug.Log("[LungeMineProng] Wrong layer: " + LayerMask.LayerToName(col.gameObject.layer));
            return;
        }

        float impact = col.relativeVelocity.magnitude;
        if (impact < MinVelocity)
        {
            if (DebugEnabled) Debug.Log($"[LungeMineProng] Hit too soft: {impact}");
            return;
        }

        bool armed = true;
        if (RequireArmed)
        {
            // Looks up a public instance property by name on the runtime type; if none is found,
            // the grenade counts as unarmed and never fires while RequireArmed is set.
            PropertyInfo prop = Grenade.GetType().GetProperty("IsPrimaryCapRemoved");
            if (prop != null)
            {
                armed = (bool)prop.GetValue(Grenade, null);
            }
            else
            {
                if (DebugEnabled) Debug.Log("[LungeMineProng] Could not find IsPrimaryCapRemoved property.");
                armed = false;
            }
        }

        if (!armed)
        {
            if (DebugEnabled) Debug.Log("[LungeMineProng] Grenade not armed yet.");
            return;
        }

        if (DebugEnabled) Debug.Log($"[LungeMineProng] Detonating! Velocity: {impact} Object: {col.gameObject.name}");
        // SendMessage calls any method named Explode on every component of that GameObject,
        // whatever its access level; DontRequireReceiver suppresses the error when none exists.
        Grenade.gameObject.SendMessage("Explode", SendMessageOptions.DontRequireReceiver);
    }
}
