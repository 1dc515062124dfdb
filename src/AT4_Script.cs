/*
 * A single-use launcher built on SimpleLauncher that fires only after its AT4ArmingLever reports
 * armed, and later removes itself. While the lever is unarmed, interaction only moves the trigger
 * visual and skips the base launcher update. Once armed, the base update runs and a trigger press
 * fires the chamber once. A fired or empty tube starts a coroutine that destroys the object after
 * DestroyDelay seconds spent out of hand.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

public class AT4 : SimpleLauncher
{
    [Header("Trigger Settings")]
    public Transform Trigger; // Animate the trigger
    public FVRPhysicalObject.Axis Trigger_Axis = FVRPhysicalObject.Axis.X;
    public Vector2 Trigger_ValRange = new Vector2(0f, 10f);
    private float m_triggerVal;

    public AT4ArmingLever ArmingLever;

    [Header("Rocket Settings")]
    [HideInInspector] public bool hasFired = false;

    [Header("Self-Destruct")]
    public float DestroyDelay = 10f;
    private bool selfDestructStarted = false;

    private void FireAT4()
    {
        // The chamber and lever checks are repeated here, so this method does nothing unless the
        // round is live and the lever is armed.
        if (!Chamber.IsFull || Chamber.IsSpent) return;
        if (ArmingLever != null && ArmingLever.IsArmed) // only fire when lever thrown!
        {
            Chamber.Fire();
            FireMuzzleSmoke();
            hasFired = true;

            // Start self-destruct countdown
            StartSelfDestructCheck();
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        // Animate trigger normally, even before arming
        if (ArmingLever != null && !ArmingLever.IsArmed)
        {
            if (Trigger != null && hand != null)
            {
                Vector3 localPos = Trigger.localPosition;
                // The axis enum's integer value indexes the Vector3 component. With the default
                // 0..10 range, a trigger pull of 0.5 sets that component to 5.
                localPos[(int)Trigger_Axis] = Mathf.Lerp(
                    Trigger_ValRange.x,
                    Trigger_ValRange.y,
                    hand.Input.TriggerFloat
                );
                Trigger.localPosition = localPos;
            }
        }
        else
        {
            // With no lever assigned this branch runs, but the firing check below never passes.
            base.UpdateInteraction(hand);

            // Animate trigger
            if (Trigger != null && hand != null)
            {
                Vector3 localPos = Trigger.localPosition;
                localPos[(int)Trigger_Axis] = Mathf.Lerp(
                    Trigger_ValRange.x,
                    Trigger_ValRange.y,
                    hand.Input.TriggerFloat
                );
                Trigger.localPosition = localPos;
            }

            // FIRING
            if (ArmingLever != null && ArmingLever.IsArmed && !IsAltHeld && hand != null && hand.Input.TriggerDown)
            {
                // hasFired limits the tube to one shot, even if the chamber reads live again.
                if (!hasFired && Chamber.IsFull &&!Chamber.IsSpent)
                {
                    FireAT4();
                }
            }

            if ((Chamber.IsFull == false || hasFired == true) && selfDestructStarted == false && IsHeld == false)
            {
                StartSelfDestructCheck();
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Letting go of a tube that has an empty chamber starts the countdown.
        if (Chamber.IsFull == false)
        {
            StartSelfDestructCheck();
        }
    }

    private void StartSelfDestructCheck()
    {
        if (!selfDestructStarted)
        {
            // The flag allows only one countdown coroutine per object.
            selfDestructStarted = true;
            StartCoroutine(SelfDestructCheck());
        }
    }

    private System.Collections.IEnumerator SelfDestructCheck()
    {
        float timer = 0f;

        // Time counts only while the tube is not held, so picking it up pauses the countdown. With
        // DestroyDelay 10 and 3 seconds held, the tube is destroyed about 13 seconds after the
        // countdown starts.
        while (timer < DestroyDelay)
        {
            // Only count time if not held
            if (!IsHeld)
            {
                timer += Time.deltaTime;
            }
            yield return null;
        }

        Destroy(gameObject);
    }
}
