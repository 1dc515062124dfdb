/*
 * A revolving grenade launcher on FVRFireArm whose chambers can all be loaded at any time, with a
 * cylinder turned by coroutine to face chamber m_curChamber. Each frame, FVRUpdate compares every
 * chamber with the frame before. A newly loaded round steps the index down one, and removing the
 * facing round jumps to the next live chamber up. While the weapon is held, the trigger value
 * drives the trigger, hammer, bolt and round-nudge visuals. Crossing the firing threshold fires or
 * dry-fires once, and easing the trigger back ejects the spent case and advances one chamber.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class Arwen : FVRFireArm
{
    [Header("Arwen 37mm Config")]
    public ArwenCylinder Cylinder;
    /// <summary>
    /// The order of this array defines the cylinder positions that m_curChamber and the save list
    /// index into. Awake also adds every entry to the base FChambers list.
    /// </summary>
    public FVRFireArmChamber[] Chambers;

    [Header("Trigger")]
    public Transform Trigger;

    [Header("Hammer")]
    public Transform Hammer;

    [Header("Bolt (animates forward→rear as trigger pulls)")]
    public Transform BoltTransform;
    public Transform Point_Bolt_Forward;
    public Transform Point_Bolt_Rear;

    [Header("Ejection")]
    public Transform EjectionPos;

    [Header("Safety")]
    public Transform SafetySwitchLeft;
    public Transform SafetySwitchRight;
    public FVRPhysicalObject.Axis SafetyAxis;

    // --- Private tracking ---
    private int m_curChamber = 0; // faces barrel; 0-indexed
    private bool m_isSafetyOn = false;
    /// <summary>
    /// Set when a pull crosses TriggerFiringThreshold and cleared only below TriggerResetThreshold,
    /// so a held trigger fires once.
    /// </summary>
    private bool m_hasTriggerCycled = false;
    /// <summary>
    /// m_hasFired and m_hasDryFired mark an advance that is pending until the trigger is released
    /// far enough.
    /// </summary>
    private bool m_hasFired = false;
    private bool m_hasDryFired = false;
    private bool m_hasSafetyToggled = false;
    private bool m_isRestoringState = false;

    // Frame-diff tracking
    private bool[] m_prevChamberFull;
    private bool[] m_prevChamberPresent;

    private Coroutine m_cylinderCoroutine;

    [Tooltip("Trigger float value at which the weapon fires (DAO pull depth).")]
    public float TriggerFiringThreshold = 0.95f;
    [Tooltip("Trigger float value below which a spent shell ejects on release.")]
    public float TriggerEjectThreshold = 0.35f;
    [Tooltip("Trigger float value below which the trigger is considered fully reset.")]
    public float TriggerResetThreshold = 0.1f;

    public bool TriggerUsesRotation = true;
    public Vector3 TriggerRotationAxis = Vector3.right;
    public float TriggerMinAngle = 0f;
    public float TriggerMaxAngle = 30f;
    public bool TriggerUsesTranslation = false;
    public Vector3 TriggerTranslationAxis = Vector3.back;
    public float TriggerMinPosition = 0f;
    public float TriggerMaxPosition = 0.02f;

    public bool HammerUsesRotation = true;
    public Vector3 HammerRotationAxis = Vector3.right;
    public float HammerMinAngle = 0f;
    public float HammerMaxAngle = 45f;
    public bool HammerUsesTranslation = false;
    public Vector3 HammerTranslationAxis = Vector3.back;
    public float HammerMinPosition = 0f;
    public float HammerMaxPosition = 0.01f;

    [Header("Chamber Feed")]
    [Tooltip("How far (metres) the round nudges forward into the barrel as the trigger pulls.")]
    public float ChamberFeedDistance = 0.005f;

    /// <summary>
    /// These two are used only when EjectionPos is set.
    /// </summary>
    public Vector3 EjectionVelocity = new Vector3(0.2f, 0.5f, 0f);
    public Vector3 EjectionSpin = new Vector3(0f, 200f, 0f);

    [Header("Cylinder")]
    public float CylinderRotateDuration = 0.2f;

    public FVRPhysicalObject.InterpStyle SafetyInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
    public float SafetyPosition_Fire = 0f;
    public float SafetyPosition_Safe = 45f;

    //-------------------------------------------------------------------------
    // Awake
    //-------------------------------------------------------------------------

    public override void Awake()
    {
        base.Awake();

        if (Chambers != null)
        {
            for (int i = 0; i < Chambers.Length; i++)
                FChambers.Add(Chambers[i]);
        }

        // Both arrays are sized to Chambers so they index in step, and null entries stay false.
        int count = Chambers != null ? Chambers.Length : 0;
        m_prevChamberFull = new bool[count];
        m_prevChamberPresent = new bool[count];
        for (int i = 0; i < count; i++)
        {
            if (Chambers[i] == null) continue;
            // Seeding with the current state keeps rounds present at spawn from reading as new
            // loads on the first frame.
            m_prevChamberFull[i] = Chambers[i].IsFull && !Chambers[i].IsSpent;
            m_prevChamberPresent[i] = Chambers[i].IsFull;
        }

        // ALL chambers stay independently accessible — no cylinder gating.
        SetAllChambersAccessible(true);

        UpdateSafetyVisual();
    }

    //-------------------------------------------------------------------------
    // FVRUpdate — fires every Unity frame regardless of hand interaction.
    // Uses frame-diff to detect a new shell snapping into the chamber itself.
    //-------------------------------------------------------------------------

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        // Detection is skipped while SetLoadedChambers has m_isRestoringState set.
        if (!m_isRestoringState)
            DetectShellLoaded();
    }

    private void DetectShellLoaded()
    {
        if (Chambers == null) return;

        for (int i = 0; i < Chambers.Length; i++)
        {
            // With infinite ammo, a fired round is marked unspent again at once, so loadedNow
            // stays true and no load is seen.
            bool loadedNow   = Chambers[i].IsFull && !Chambers[i].IsSpent;
            bool presentNow  = Chambers[i].IsFull;

            // Newly loaded shell
            if (loadedNow && !m_prevChamberFull[i])
                OnShellLoaded();

            // Shell fully removed (ejected manually by player without gun firing)
            if (!presentNow && m_prevChamberPresent[i])
                OnShellRemoved(i);

            // Storing the state after the checks makes each transition trigger only once.
            m_prevChamberFull[i]    = loadedNow;
            m_prevChamberPresent[i] = presentNow;
        }
    }

    // Called the moment any shell settles into any chamber position.
    // Rotates the cylinder one position counterclockwise (m_curChamber decrements).
    private void OnShellLoaded()
    {
        // The cylinder turns whichever chamber received the round. Adding Length before the modulo
        // keeps the result non-negative, so with five chambers, index 0 goes to 4.
        int target = (m_curChamber - 1 + Chambers.Length) % Chambers.Length;
        m_curChamber = target;
        RotateToChamber(target);
        PlayAudioEvent(FirearmAudioEventType.MagazineOut);
    }

    // Called when a shell is fully removed from a chamber.
    // If it's the current chamber, advance to the next loaded one clockwise.
    private void OnShellRemoved(int chamberIndex)
    {
        // Removals from chambers other than the facing one leave the cylinder alone.
        if (chamberIndex != m_curChamber) return;

        int next = FindNextLoadedChamberClockwise();
        if (next != m_curChamber)
        {
            RotateToChamber(next);
            m_curChamber = next;
        }
    }

    private int FindNextLoadedChamberClockwise()
    {
        // Indices are scanned upward with wraparound. For example, with five chambers, current
        // index 3 and only chamber 1 live, it checks 4, 0 and then 1, and returns 1. With no other
        // live chamber, the current index is returned.
        for (int offset = 1; offset < Chambers.Length; offset++)
        {
            int i = (m_curChamber + offset) % Chambers.Length;
            if (Chambers[i].IsFull && !Chambers[i].IsSpent)
                return i;
        }
        return m_curChamber;
    }

    //-------------------------------------------------------------------------
    // UpdateInteraction — trigger / hammer / bolt animation + firing
    //-------------------------------------------------------------------------

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        // The base update runs even when there is no hand.
        if (hand == null) return;

        float trigVal = hand.Input.TriggerFloat;

        UpdateTriggerVisual(trigVal);
        UpdateHammerVisual(trigVal);
        UpdateBoltVisual(trigVal);
        UpdateChamberFeedVisual(trigVal);

        HandleSafetyInput(hand);

        // After a shot, eject and advance once the trigger is released far enough
        if (m_hasFired && trigVal < TriggerEjectThreshold)
        {
            // Ejecting before advancing removes the case from the chamber that fired. If infinite
            // ammo has unspent the round, nothing ejects but the cylinder still advances.
            EjectCurrentChamber();
            AdvanceChamberClockwise();
            m_hasFired = false;
        }

        if (m_hasDryFired && trigVal < TriggerResetThreshold)
        {
            // A dry fire also advances the cylinder, but only once the trigger is nearly fully
            // released rather than at the eject threshold.
            AdvanceChamberClockwise();
            m_hasDryFired = false;
        }

        // Single-shot: fire when trigger crosses threshold, gate until reset
        if (!m_isSafetyOn)
        {
            // The safety blocks only firing, and the reset check below still runs.
            if (trigVal >= TriggerFiringThreshold && !m_hasTriggerCycled)
            {
                FireOrDryFire();
                m_hasTriggerCycled = true;
            }
        }

        if (trigVal < TriggerResetThreshold && m_hasTriggerCycled)
        {
            PlayAudioEvent(FirearmAudioEventType.TriggerReset);
            m_hasTriggerCycled = false;
        }
    }

    private void FireOrDryFire()
    {
        FVRFireArmChamber ch = Chambers[m_curChamber];

        if (ch.IsFull && !ch.IsSpent)
        {
            ch.Fire();

            Fire(ch, MuzzlePos != null ? MuzzlePos : transform, true, 1f, -1f);
            FireMuzzleSmoke();

            Recoil(
                IsTwoHandStabilized(),
                AltGrip != null,
                IsShoulderStabilized(),
                null,
                1f
            );

            PlayAudioGunShot(
                ch.GetRound(),
                GM.CurrentPlayerBody.GetCurrentSoundEnvironment(),
                1f
            );

            // With infinite ammo the round is marked unspent and its proxy redrawn, so it stays
            // live. m_hasFired is still set, so the cylinder advances on release.
            if (GM.CurrentSceneSettings.IsAmmoInfinite ||
                GM.CurrentPlayerBody.IsInfiniteAmmo)
            {
                ch.IsSpent = false;
                ch.UpdateProxyDisplay();
            }

            m_hasFired = true;
        }
        else
        {
            // A spent or empty chamber gives a hammer click and queues an advance.
            PlayAudioEvent(FirearmAudioEventType.HammerHit);
            m_hasDryFired = true;
        }
    }

    //-------------------------------------------------------------------------
    // Ejection
    //-------------------------------------------------------------------------

    private void EjectCurrentChamber()
    {
        FVRFireArmChamber ch = Chambers[m_curChamber];
        // Only a full and spent chamber ejects. A live round or an empty chamber is left alone.
        if (!ch.IsFull || !ch.IsSpent) return;

        if (EjectionPos != null)
        {
            ch.EjectRound(
                EjectionPos.position,
                EjectionVelocity,
                EjectionSpin,
                EjectionPos.position,
                EjectionPos.rotation,
                false
            );
        }
        else
        {
            // Without EjectionPos, the case leaves from 0.1 ahead of the chamber's origin, moving
            // forward at 3 and up at 1.5.
            ch.EjectRound(
                ch.transform.position + ch.transform.forward * 0.1f,
                ch.transform.forward * 3f + Vector3.up * 1.5f,
                Vector3.up * 200f,
                true
            );
        }
    }

    //-------------------------------------------------------------------------
    // Rotation — counterclockwise visually = index DECREASES
    //-------------------------------------------------------------------------

    private void AdvanceChamberClockwise()
    {
        // Firing moves the index up with wraparound, so the last index goes to 0. Loading moves it
        // down.
        int next = (m_curChamber + 1) % Chambers.Length;
        RotateToChamber(next);
        m_curChamber = next;
    }

    private void RotateToChamber(int index)
    {
        // A running turn is stopped, and the new one starts from the current mid-turn rotation, so
        // interrupted turns blend.
        if (m_cylinderCoroutine != null)
            StopCoroutine(m_cylinderCoroutine);
        m_cylinderCoroutine = StartCoroutine(RotateCylinderTo(index));
    }

    private IEnumerator RotateCylinderTo(int toIndex)
    {
        if (Cylinder == null) yield break;

        Quaternion fromRot = Cylinder.transform.localRotation;
        Quaternion toRot = Cylinder.GetLocalRotationFromCylinder(toIndex);

        float elapsed = 0f;
        // The duration is floored at 0.01 s to avoid dividing by zero, and elapsed is a 0..1
        // fraction. With 0.2 s at 60 fps, the turn takes about 12 frames.
        float duration = Mathf.Max(0.01f, CylinderRotateDuration);

        while (elapsed < 1f)
        {
            elapsed += Time.deltaTime / duration;
            Cylinder.transform.localRotation = Quaternion.Slerp(fromRot, toRot, elapsed);
            yield return null;
        }

        // The last Slerp step can overshoot, so this sets the exact target rotation.
        Cylinder.transform.localRotation = toRot;
    }

    public void StopCylinderRotation()
    {
        // The cylinder is left wherever the coroutine stopped it, and m_curChamber is not changed.
        if (m_cylinderCoroutine != null)
        {
            StopCoroutine(m_cylinderCoroutine);
            m_cylinderCoroutine = null;
        }
    }

    public void SyncChamberFromCylinder()
    {
        // This sets the index from the cylinder's nearest chamber without rotating or animating
        // it.
        if (Cylinder != null)
            m_curChamber = Cylinder.GetClosestChamberIndex();
    }

    //-------------------------------------------------------------------------
    // Visuals
    //-------------------------------------------------------------------------

    private void UpdateTriggerVisual(float t)
    {
        if (Trigger == null) return;

        // Each enabled mode replaces the whole local rotation or position rather than offsetting
        // the rest pose. Translation at t = 0 with a minimum of 0 places the trigger at its
        // parent's origin.
        if (TriggerUsesRotation)
            Trigger.localRotation = Quaternion.AngleAxis(
                Mathf.Lerp(TriggerMinAngle, TriggerMaxAngle, t),
                TriggerRotationAxis);

        if (TriggerUsesTranslation)
            Trigger.localPosition = TriggerTranslationAxis.normalized *
                Mathf.Lerp(TriggerMinPosition, TriggerMaxPosition, t);
    }

    private void UpdateHammerVisual(float t)
    {
        if (Hammer == null) return;

        // The safety holds the hammer, bolt and feed at rest, while the trigger still moves.
        float anim = m_isSafetyOn ? 0f : t;

        if (HammerUsesRotation)
            Hammer.localRotation = Quaternion.AngleAxis(
                Mathf.Lerp(HammerMinAngle, HammerMaxAngle, anim),
                HammerRotationAxis);

        if (HammerUsesTranslation)
            Hammer.localPosition = HammerTranslationAxis.normalized *
                Mathf.Lerp(HammerMinPosition, HammerMaxPosition, anim);
    }

    private void UpdateBoltVisual(float t)
    {
        if (BoltTransform == null ||
            Point_Bolt_Forward == null ||
            Point_Bolt_Rear == null) return;

        // t=0 → forward (closed), t=1 → rear (open). Safety locks forward.
        float anim = m_isSafetyOn ? 0f : t;
        BoltTransform.localPosition = Vector3.Lerp(
            Point_Bolt_Forward.localPosition,
            Point_Bolt_Rear.localPosition,
            anim);
    }

    private void UpdateChamberFeedVisual(float t)
    {
        if (Chambers == null || m_curChamber >= Chambers.Length) return;

        FVRFireArmChamber ch = Chambers[m_curChamber];
        // The proxy round moves forward along the chamber's local Z by up to ChamberFeedDistance.
        // With the default 0.005, a trigger pull of 0.5 moves it 0.0025.
        if (!ch.IsFull || ch.ProxyRound == null) return;

        float anim = m_isSafetyOn ? 0f : t;
        ch.ProxyRound.localPosition = Vector3.Lerp(
            Vector3.zero,
            Vector3.forward * ChamberFeedDistance,
            anim
        );
    }

    private void HandleSafetyInput(FVRViveHand hand)
    {
        // In streamlined mode the B/Y press is tracked by m_hasSafetyToggled, so holding the
        // button toggles once. Otherwise a touchpad press toggles the safety when it is more than
        // 0.2 from centre and within 45 degrees of left.
        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.BYButtonDown && !m_hasSafetyToggled)
            {
                ToggleSafety();
                m_hasSafetyToggled = true;
            }
            else if (!hand.Input.BYButtonDown)
            {
                m_hasSafetyToggled = false;
            }
        }
        else
        {
            if (hand.Input.TouchpadDown)
            {
                Vector2 tp = hand.Input.TouchpadAxes;
                if (tp.magnitude > 0.2f &&
                    Vector2.Angle(tp, Vector2.left) < 45f)
                {
                    ToggleSafety();
                }
            }
        }
    }

    private void ToggleSafety()
    {
        m_isSafetyOn = !m_isSafetyOn;
        UpdateSafetyVisual();
        PlayAudioEvent(FirearmAudioEventType.FireSelector);
    }

    private void UpdateSafetyVisual()
    {
        // Both switches receive the same value.
        float targetRot = m_isSafetyOn ? SafetyPosition_Safe : SafetyPosition_Fire;

        if (SafetySwitchLeft != null)
            SetAnimatedComponent(SafetySwitchLeft, targetRot,
                SafetyInterpStyle, SafetyAxis);

        if (SafetySwitchRight != null)
            SetAnimatedComponent(SafetySwitchRight, targetRot,
                SafetyInterpStyle, SafetyAxis);
    }

    //-------------------------------------------------------------------------
    // Chamber accessibility — ALL chambers always accessible.
    // No cylinder gating of any kind.
    //-------------------------------------------------------------------------

    private void SetAllChambersAccessible(bool accessible)
    {
        if (Chambers == null) return;
        for (int i = 0; i < Chambers.Length; i++)
        {
            if (Chambers[i] != null)
                Chambers[i].IsAccessible = accessible;
        }
    }

    //-------------------------------------------------------------------------
    // Save/restore
    //-------------------------------------------------------------------------

    public override List<FireArmRoundClass> GetChamberRoundList()
    {
        bool anyLoaded = false;
        List<FireArmRoundClass> list = new List<FireArmRoundClass>();
        for (int i = 0; i < Chambers.Length; i++)
        {
            if (Chambers[i].IsFull && !Chambers[i].IsSpent)
            {
                list.Add(Chambers[i].GetRound().RoundClass);
                anyLoaded = true;
            }
            else
            {
                // A spent or empty chamber is saved as -1 cast to the enum. The whole list is null
                // when no chamber holds a live round.
                list.Add((FireArmRoundClass)(-1));
            }
        }
        return anyLoaded ? list : null;
    }

    public override void SetLoadedChambers(List<FireArmRoundClass> rounds)
    {
        if (rounds == null) return;

        m_isRestoringState = true;

        // Entries of -1 are skipped, and any entries beyond the chamber count are ignored.
        for (int i = 0; i < rounds.Count && i < Chambers.Length; i++)
        {
            if ((int)rounds[i] >= 0)
                Chambers[i].Autochamber(rounds[i]);
        }

        // Re-seeding after restore keeps the next FVRUpdate from treating restored rounds as new
        // loads and turning the cylinder.
        for (int i = 0; i < Chambers.Length; i++)
        {
            m_prevChamberFull[i] = Chambers[i].IsFull && !Chambers[i].IsSpent;
            m_prevChamberPresent[i] = Chambers[i].IsFull;
        }

        m_isRestoringState = false;
    }
}
