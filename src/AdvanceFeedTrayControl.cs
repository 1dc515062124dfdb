/*
 * Models a hinged feed tray on a firearm that the player can lift open by hand. The tray can only
 * be grabbed once a linked top cover is raised past 25 degrees and the gun holds no belt, belt
 * rounds or magazine. While held, UpdateInteraction turns the hand position into an angle, caps it
 * by MaxFeedTrayAngle and by the cover's own angle, and SetAngle applies it to the transform. The
 * grab flags let the open and close sounds play again only after the opposite threshold (15 or 5
 * degrees) is crossed. Lifting past 15 degrees, or poking fast enough while the cover is open,
 * asks the cover to clear a retained spent link.
 */
using FistVR;
using UnityEngine;

public class AdvanceFeedTrayControl : FVRInteractiveObject
{
    public enum HingeAxis
    {
        X,
        Y,
        Z
    }
    [Tooltip("Optional static reference transform on the receiver. If empty or self, uses firearm root.")]
    public Transform BaseVector;
    [Header("Axis and Angle Configuration")]
    [Tooltip("Local axis around which the feed tray rotates.")]
    public HingeAxis RotationHingeAxis = HingeAxis.X;
    [Tooltip("Maximum angle in degrees the feed tray can be lifted.")]
    public float MaxFeedTrayAngle = 45f;

    [Header("Connections")]
    [Tooltip("Reference to the Top Cover script.")]
    public AdvanceTopCoverControl TopCover;

    [Header("Audio")]
    public AudioEvent TrayOpenSound;
    public AudioEvent TrayCloseSound;

    /// <summary>
    /// Pool type used by every sound call here, given as a raw enum value.
    /// </summary>
    private const FVRPooledAudioType TraySoundPoolType = (FVRPooledAudioType)10;

    /// <summary>
    /// Degrees, kept within 0..MaxFeedTrayAngle by SetAngle; every threshold check reads this field
    /// rather than the transform.
    /// </summary>
    private float m_currentAngle;

    /// <summary>
    /// Set on release when the tray is left open, so a later release below 15 degrees can still
    /// play the close sound.
    /// </summary>
    private bool m_wasUp;
    private bool m_wasOpenInGrab;
    private bool m_wasClosedInGrab;
    private Vector3 m_initialLocalEuler;

    public override void Awake()
    {
        base.Awake();
        // SetAngle starts from this snapshot and overwrites only the hinge component, so the other
        // two rotation components keep their authored values.
        m_initialLocalEuler = base.transform.localEulerAngles;
    }

    public override void Start()
    {
        base.Start();
        if (TopCover == null)
        {
            FVRFireArm parentFireArm = GetComponentInParent<FVRFireArm>();
            if (parentFireArm != null)
            {
                TopCover = parentFireArm.GetComponentInChildren<AdvanceTopCoverControl>();
            }
        }
        // Registers only when the cover has no tray yet, so a tray already assigned on the cover
        // is not replaced.
        if (TopCover != null && TopCover.TargetFeedTray == null)
        {
            TopCover.TargetFeedTray = this;
        }
        SetAngle(0f);
    }

    public override bool IsInteractable()
    {
        // Retries the lookup on every check while TopCover is still unset.
        if (TopCover == null)
        {
            FVRFireArm parentFireArm = GetComponentInParent<FVRFireArm>();
            if (parentFireArm != null)
            {
                TopCover = parentFireArm.GetComponentInChildren<AdvanceTopCoverControl>();
            }
        }

        if (TopCover == null || TopCover.GetAngle() < 25f)
        {
            return false;
        }

        FVRFireArm fireArm = ((TopCover != null) ? TopCover.FireArm : GetComponentInParent<FVRFireArm>());
        if (fireArm != null)
        {
            // A loaded belt, a magazine, or belt rounds on the belt display all block the grab.
            if (fireArm.HasBelt || fireArm.Magazine != null)
            {
                return false;
            }
            if (fireArm.BeltDD != null && fireArm.BeltDD.BeltRounds.Count > 0)
            {
                return false;
            }
        }

        return base.IsInteractable();
    }

    public override void Poke(FVRViveHand hand)
    {
        base.Poke(hand);
        if (hand == null || IsHeld || TopCover == null)
        {
            return;
        }

        // Clearing needs a retained link, the cover above 15 degrees, the cover's permission, and
        // a hand speed at least GetRequiredLinkClearSpeed. For example, with a required speed of 2
        // and a hand speed of 1.5, nothing happens.
        if (TopCover.HasRetainedSpentLink() && TopCover.GetAngle() > 15f && TopCover.CanClearLink())
        {
            float clearSpeed = hand.Input.VelLinearWorld.magnitude;
            float reqSpeed = TopCover.GetRequiredLinkClearSpeed();

            if (clearSpeed >= reqSpeed)
            {
                Vector3 ejectDir = hand.Input.VelLinearWorld.normalized * (TopCover.LinkEjectForce * 1.5f) + Vector3.up * 0.6f;
                TopCover.ClearSpentLink(ejectDir);

                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        m_wasOpenInGrab = m_currentAngle > 15f;
        m_wasClosedInGrab = m_currentAngle < 5f;

        if (m_currentAngle < 5f && TrayOpenSound != null)
        {
            SM.PlayCoreSound(TraySoundPoolType, TrayOpenSound, base.transform.position);
            m_wasOpenInGrab = true;
            m_wasClosedInGrab = false;
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        if (hand == null)
        {
            return;
        }

        Transform referenceTransform = GetStableReferenceTransform();
        Vector3 handPosition = hand.Input.Pos;
        Vector3 toHand = handPosition - base.transform.position;
        Vector3 hingeAxis = GetWorldHingeAxis(referenceTransform);
        // The hand offset is flattened onto the hinge plane. It is measured against the
        // reference's backward direction, and Vector3.Angle (0..180) is signed by which side of
        // zeroRef the hand lies on. A hand 30 degrees toward zeroRef gives +30; the same offset on
        // the other side gives -30, which clamps to 0.
        Vector3 handDirection = Vector3.ProjectOnPlane(toHand, hingeAxis).normalized;
        Vector3 zeroRef = Vector3.Cross(hingeAxis, -referenceTransform.forward);
        float signDir = Mathf.Sign(Vector3.Dot(handDirection, zeroRef));
        float handAngle = Vector3.Angle(handDirection, -referenceTransform.forward) * signDir;
        float targetAngle = Mathf.Clamp(handAngle, 0f, MaxFeedTrayAngle);

        if (TopCover != null)
        {
            // The tray can't rise above the cover. For example, with the cover at 30, a maximum of
            // 45 and a hand angle of 40, the result is 30.
            targetAngle = Mathf.Min(targetAngle, TopCover.GetAngle());
        }

        if (targetAngle > 15f && !m_wasOpenInGrab)
        {
            if (TrayOpenSound != null)
            {
                SM.PlayCoreSound(TraySoundPoolType, TrayOpenSound, base.transform.position);
            }
            m_wasOpenInGrab = true;
            m_wasClosedInGrab = false;
        }
        else if (targetAngle < 5f && m_currentAngle >= 5f && !m_wasClosedInGrab && m_wasOpenInGrab)
        {
            if (TrayCloseSound != null)
            {
                SM.PlayCoreSound(TraySoundPoolType, TrayCloseSound, base.transform.position);
            }
            m_wasClosedInGrab = true;
            m_wasOpenInGrab = false;
        }

        SetAngle(targetAngle);

        // This runs on every frame the tray is held above 15 degrees, with no hand-speed
        // requirement, unlike Poke.
        if (targetAngle > 15f && TopCover != null)
        {
            Vector3 ejectDir = base.transform.up * (TopCover.LinkEjectForce * 1.2f) + base.transform.right * TopCover.LinkEjectForce;
            TopCover.ClearSpentLink(ejectDir);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Release snaps the tray. With a maximum of 45, anything under 15 closes to 0, and
        // anything over 35 opens to min(45, cover angle). Angles in between stay where they are,
        // and m_wasUp records whether the tray is above 5.
        if (m_currentAngle < 15f)
        {
            SetAngle(0f);
            if (m_wasUp && !m_wasClosedInGrab && TrayCloseSound != null)
            {
                SM.PlayCoreSound(TraySoundPoolType, TrayCloseSound, base.transform.position);
            }
            m_wasUp = false;
        }
        else if (m_currentAngle > MaxFeedTrayAngle - 10f)
        {
            float finalAngle = (TopCover != null) ? Mathf.Min(MaxFeedTrayAngle, TopCover.GetAngle()) : MaxFeedTrayAngle;
            SetAngle(finalAngle);
            m_wasUp = true;
        }
        else
        {
            m_wasUp = m_currentAngle > 5f;
        }

        m_wasOpenInGrab = false;
        m_wasClosedInGrab = false;
    }

    public float GetAngle()
    {
        return m_currentAngle;
    }

    public void SetAngle(float angle)
    {
        // This angle is written as an absolute local Euler value, so it replaces the initial
        // component on the hinge axis instead of adding to it.
        m_currentAngle = Mathf.Clamp(angle, 0f, MaxFeedTrayAngle);
        Vector3 euler = m_initialLocalEuler;
        switch (RotationHingeAxis)
        {
            case HingeAxis.X: euler.x = m_currentAngle; break;
            case HingeAxis.Y: euler.y = m_currentAngle; break;
            case HingeAxis.Z: euler.z = m_currentAngle; break;
        }
        base.transform.localEulerAngles = euler;
    }

    private Transform GetStableReferenceTransform()
    {
        // A BaseVector that is the tray itself or one of its children would turn with the tray and
        // shift the zero reference mid-grab, so it is skipped.
        if (BaseVector != null && BaseVector != base.transform && !BaseVector.IsChildOf(base.transform))
        {
            return BaseVector;
        }

        if (TopCover != null && TopCover.FireArm != null)
        {
            return TopCover.FireArm.transform;
        }

        FVRFireArm parentFireArm = GetComponentInParent<FVRFireArm>();
        if (parentFireArm != null)
        {
            return parentFireArm.transform;
        }

        // Last fallback when no firearm is found: the parent, or the tray itself.
        return (base.transform.parent != null) ? base.transform.parent : base.transform;
    }

    private Vector3 GetWorldHingeAxis(Transform refTransform)
    {
        switch (RotationHingeAxis)
        {
            case HingeAxis.X: return refTransform.right;
            case HingeAxis.Y: return refTransform.up;
            case HingeAxis.Z: return refTransform.forward;
        }
        // Fallback for values outside the three enum members.
        return refTransform.right;
    }
}
