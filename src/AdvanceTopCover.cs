/*
 * Drives a hinged top cover on a firearm. The cover follows the grabbing hand behind a bolt
 * interlock and a latch-button gate, snaps closed or open on release, can swing under gravity, and
 * can produce random mechanical faults. Each Update keeps the feed tray no higher than the cover,
 * shows a spent link when the loaded feed runs dry, and slams a non-reciprocating charging handle
 * forward after the bolt runs home. The grab callbacks (Begin, Update, End) and Poke share
 * m_isLatchUnlocked and m_isImperfectlyLatched, and every closing path runs TryTriggerSlamMisfeed
 * before RollForMislatch. Every angle change goes through SetAngle, which needs the Euler captured
 * in Awake.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// MinMaxAngle.x is treated as the closed angle and MinMaxAngle.y as the fully open angle
/// everywhere below. m_currentAngle holds the cover angle and is written only through SetAngle; the
/// transform is derived from it.
/// </summary>
public class AdvanceTopCoverControl : FVRFireArmTopCoverAdvanced
{
    public override void Awake()
    {
        base.Awake();
        // SetAngle overwrites only the hinge component of this captured Euler, so the other two
        // local axes keep their authored values.
        this.m_initialLocalEuler = base.transform.localEulerAngles;
        // BaseVector is the frame used for hinge math. If it is missing, is the cover itself, or
        // is one of the cover's children, it would rotate with the cover. The fallback order is
        // the parent firearm, then the direct parent, then the cover itself.
        if (this.BaseVector == null || this.BaseVector == base.transform || this.BaseVector.IsChildOf(base.transform))
        {
            FVRFireArm parentFireArm = base.GetComponentInParent<FVRFireArm>();
            this.BaseVector = (parentFireArm != null) ? parentFireArm.transform : ((base.transform.parent != null) ? base.transform.parent : base.transform);
        }

        if (this.SpentLinkObject != null)
        {
            // The authored link pose is stored once so that each later retention adds its random
            // jitter to this base rather than to the previous jitter.
            this.m_spentLinkInitialLocalPos = this.SpentLinkObject.transform.localPosition;
            this.m_spentLinkInitialLocalRot = this.SpentLinkObject.transform.localRotation;
        }
    }

    /// <summary>
    /// Component references left empty in the prefab are filled from the firearm here. The initial
    /// angle is open if the firearm already reports the cover up, and closed otherwise. The
    /// previous-frame loaded flag is seeded from the current round count, so a weapon that starts
    /// empty never counts as a belt that was just emptied.
    /// </summary>
    public override void Start()
    {
        base.Start();

        // Auto-hook to firearm components if not assigned in prefab
        if (this.FireArm != null)
        {
            if (this.TargetChargingHandle == null)
            {
                this.TargetChargingHandle = this.FireArm.GetComponentInChildren<OpenBoltChargingHandle>();
            }
            // The bolt is resolved only for an OpenBoltReceiver. On any other firearm TargetBolt
            // stays null, and all of the slingshot logic in Update is skipped.
            if (this.TargetBolt == null && this.FireArm is OpenBoltReceiver)
            {
                OpenBoltReceiver receiver = (OpenBoltReceiver)this.FireArm;
                this.TargetBolt = receiver.Bolt;
            }
            if (this.TargetFeedTray == null)
            {
                this.TargetFeedTray = this.FireArm.GetComponentInChildren<AdvanceFeedTrayControl>();
            }
        }

        // Ensure feed tray points to this cover so it can auto-close when tray closes
        if (this.TargetFeedTray != null && this.TargetFeedTray.TopCover == null)
        {
            this.TargetFeedTray.TopCover = this;
        }

        // Initialize non-reciprocating charging handle state
        if (this.TargetChargingHandle != null)
        {
            // The original speed is saved before it is zeroed, so that OnDestroy and the end of a
            // slingshot can restore it. If there is no handle, the field keeps its default of 1.
            this.m_origHandleForwardSpeed = this.TargetChargingHandle.ForwardSpeed;
            if (this.EnableManualChargingHandle)
            {
                // With a forward speed of zero, the handle stays wherever the hand leaves it
                // instead of returning on its own.
                this.TargetChargingHandle.ForwardSpeed = 0f;
            }
        }
        if (this.SpentLinkObject != null)
        {
            // The visual link stays hidden until Update detects that the feed has run dry.
            this.SpentLinkObject.SetActive(false);
        }

        // Sync initial transforms and angle
        float initialAngle = (this.FireArm != null && this.FireArm.IsTopCoverUp) ? this.MinMaxAngle.y : this.MinMaxAngle.x;
        this.SetAngle(initialAngle);

        // Cache initial ammo state
        this.m_wasBeltLoadedLastFrame = this.GetCurrentLoadedRoundCount() > 0;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (this.TargetChargingHandle != null)
        {
            // This hands the handle's original return speed back, so the handle no longer stays
            // stuck rearward once this component is gone.
            this.TargetChargingHandle.ForwardSpeed = this.m_origHandleForwardSpeed;
        }
    }

    /// <summary>
    /// The steps run in a fixed order: feed tray sync, spent link retention and lockout, tilt
    /// ejection of the link, charging handle slingshot, then gravity swing. Gravity is last because
    /// its guard returns early.
    /// </summary>
    private void Update()
    {
        // Slave feed tray to cover angle
        if (this.TargetFeedTray != null)
        {
            // The tray may sit lower than the cover but never higher. For example, with the cover
            // at 20° and the tray at 40°, the tray is set to 20°. With the cover at 40° and the
            // tray at 20°, the tray is left alone.
            if (this.m_currentAngle < this.TargetFeedTray.GetAngle())
            {
                this.TargetFeedTray.SetAngle(this.m_currentAngle);
            }

            // Expel magazine/belt if tray is lifted by any mechanism
            if (this.TargetFeedTray.GetAngle() > 5f)
            {
                // Once the tray is lifted past 5°, any belt or magazine is ejected again on every
                // frame that one is present.
                if (this.FireArm != null && (this.FireArm.HasBelt || this.FireArm.Magazine != null))
                {
                    this.FireArm.EjectMag(false);
                    if (this.debug)
                    {
                        Debug.Log("AdvanceTopCoverControl: Magazine rejected - feed tray is currently lifted.");
                    }
                }
            }
        }

        // Link cooldown
        if (this.m_linkClearCooldown > 0f)
        {
            // The cooldown can run below zero. CanClearLink treats any value of zero or less as
            // ready.
            this.m_linkClearCooldown -= Time.deltaTime;
        }

        // Spent link retention on empty belt/magazine
        if (this.FireArm != null && this.EnableSpentLinkRetention)
        {
            // BeltDD rounds take precedence over the magazine count. See
            // GetCurrentLoadedRoundCount.
            int loadedRounds = this.GetCurrentLoadedRoundCount();
            bool isBeltLoaded = this.FireArm.HasBelt || (this.FireArm.Magazine != null);
            bool isMagazineHeld = this.FireArm.Magazine != null && this.FireArm.Magazine.IsHeld;

            // A link is retained only on a real loaded-to-empty transition with the feed still
            // inserted. For example, the last belt round is fired: the last frame had rounds, this
            // frame has 0, and the belt is still present. Pulling the belt out instead makes
            // isBeltLoaded false, so no link appears. A magazine being held by a hand is excluded.
            if (isBeltLoaded && !isMagazineHeld && this.m_wasBeltLoadedLastFrame && loadedRounds == 0 && !this.m_hasRetainedSpentLink)
            {
                this.m_hasRetainedSpentLink = true;
                this.m_linkClearCooldown = 0.25f;
                // Stubbornness is rolled once per retained link. A stubborn link multiplies the
                // required swipe speed in GetRequiredLinkClearSpeed.
                this.m_isLinkStubborn = this.EnableStubbornLinkChance && UnityEngine.Random.value < this.StubbornLinkChance;

                if (this.SpentLinkObject != null)
                {
                    // The jitter spans ±0.0015 on local X and ±0.002 on local Z, plus up to
                    // ±4°/±8°/±4° of rotation, always relative to the pose stored in Awake.
                    this.SpentLinkObject.transform.localPosition = this.m_spentLinkInitialLocalPos + new Vector3(UnityEngine.Random.Range(-0.0015f, 0.0015f), 0f, UnityEngine.Random.Range(-0.002f, 0.002f));
                    this.SpentLinkObject.transform.localRotation = this.m_spentLinkInitialLocalRot * Quaternion.Euler(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-4f, 4f));
                    this.SpentLinkObject.SetActive(true);
                }

                if (this.debug)
                {
                    Debug.Log("AdvanceTopCoverControl: Belt emptied. Single link retained on feed tray.");
                }
            }

            // Hard belt lockout
            if (this.EnableAllJamsAndMisfeeds && this.LinkReloadEnforcement == LinkReloadEnforcementMode.HardBeltLockout && this.m_hasRetainedSpentLink)
            {
                // A lockout is detected as the previous frame having no loaded feed and this frame
                // having a feed with rounds. That is a fresh belt being inserted while the link is
                // still on the tray, and it is ejected at once.
                if (!this.m_wasBeltLoadedLastFrame && isBeltLoaded && loadedRounds > 0)
                {
                    this.FireArm.EjectMag(false);
                    if (this.debug)
                    {
                        Debug.Log("AdvanceTopCoverControl: Belt rejected - spent link must be cleared first.");
                    }
                }
            }

            // This is updated after the lockout check, so that check compares against the previous
            // frame. It sits inside the retention block, so the flag stops updating while
            // retention is disabled.
            this.m_wasBeltLoadedLastFrame = isBeltLoaded && loadedRounds > 0;
        }

        // Safety ejection of link if tilted while open: it falls out on the lower side
        if (this.m_hasRetainedSpentLink && this.m_currentAngle > this.MinMaxAngle.x + 15f)
        {
            // This only runs while a link is retained and the cover is more than 15° above closed.
            if (this.FireArm != null)
            {
                // The Z Euler is folded into a roll magnitude from 0 to 180. For example, 300
                // becomes 60, which exceeds 55, so the link is thrown out.
                float weaponTiltZ = Mathf.Abs(this.FireArm.transform.localEulerAngles.z);
                if (weaponTiltZ > 180f) weaponTiltZ = Mathf.Abs(weaponTiltZ - 360f);

                if (weaponTiltZ > 55f)
                {
                    // The sign of DeltaAngle picks the firearm's right or left. With z=300,
                    // DeltaAngle(300,0)=60 sends it to +right. With z=60 it is −60, which sends it
                    // to the left. The speed is LinkEjectForce×1.5 (2.4 with defaults), plus 0.8
                    // downward.
                    Vector3 ejectVel = this.FireArm.transform.right * Mathf.Sign(Mathf.DeltaAngle(this.FireArm.transform.localEulerAngles.z, 0f)) * (this.LinkEjectForce * 1.5f);
                    this.ClearSpentLink(ejectVel + Vector3.down * 0.8f);
                }
            }
        }

        // Non-reciprocating charging handle slingshot
        if (this.TargetBolt != null)
        {
            // Any bolt position at the rear or locked re-arms the slingshot, so it can fire once
            // per bolt cycle.
            bool isBoltRearOrLocked = this.TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Rear ||
                                      this.TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Locked ||
                                      this.TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.LockedToRear;
            if (isBoltRearOrLocked)
            {
                this.m_hasSlingshottedThisCycle = false;
            }
        }

        if (this.SlingshotHandleOnFire && this.TargetChargingHandle != null && this.TargetBolt != null)
        {
            // While the handle travels forward at slam speed, Update waits for it to reach
            // Forward. It then restores 0 in manual mode, or the original speed otherwise.
            if (this.m_isSlingshotMoving)
            {
                if (this.TargetChargingHandle.CurPos == OpenBoltChargingHandle.BoltHandlePos.Forward)
                {
                    this.TargetChargingHandle.ForwardSpeed = this.EnableManualChargingHandle ? 0f : this.m_origHandleForwardSpeed;
                    this.m_isSlingshotMoving = false;
                }
            }
            else if (!this.m_hasSlingshottedThisCycle && !this.TargetChargingHandle.IsHeld)
            {
                // A slam fires only when the handle was left back and is not being held, and the
                // bolt is forward or moving forward.
                if (this.TargetChargingHandle.CurPos != OpenBoltChargingHandle.BoltHandlePos.Forward)
                {
                    if (this.TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.Forward || this.TargetBolt.CurPos == OpenBoltReceiverBolt.BoltPos.ForwardToMid)
                    {
                        this.ExecuteHandleSlingshotSlam();
                    }
                }
            }
        }

        // Gravity is skipped while the cover is held, when the feature is disabled, or while the
        // cover is mislatched. A mislatched cover therefore stays at its rest angle.
        if (this.FireArm == null || this.m_isBeingHeld || !this.UseGravityPhysics || this.m_isImperfectlyLatched)
        {
            return;
        }

        // Within 0.5° of either extreme the cover counts as settled, so gravity never pulls it off
        // a fully closed or fully open position, whatever the weapon's orientation.
        bool isAtLowestExtreme = this.m_currentAngle <= this.MinMaxAngle.x + 0.5f;
        bool isAtHighestExtreme = this.m_currentAngle >= this.MinMaxAngle.y - 0.5f;

        if (!isAtLowestExtreme && !isAtHighestExtreme)
        {
            // The target is whichever extreme places the mass offset further along gravity,
            // meaning lower. Only the directions matter, because both vectors are compared with
            // the same normalized gravity.
            Vector3 gravityDir = Physics.gravity.normalized;
            Vector3 closedMassDir = this.TransformMassOffsetAtAngle(this.MinMaxAngle.x);
            Vector3 openMassDir = this.TransformMassOffsetAtAngle(this.MinMaxAngle.y);

            float dotClosed = Vector3.Dot(closedMassDir, gravityDir);
            float dotOpen = Vector3.Dot(openMassDir, gravityDir);

            float equilibriumTarget = (dotClosed > dotOpen) ? this.MinMaxAngle.x : this.MinMaxAngle.y;
            // The cover moves at a constant rate. For example, 60°/s at 90 frames per second is
            // about 0.67° per frame.
            float nextAngle = Mathf.MoveTowards(this.m_currentAngle, equilibriumTarget, this.GravitySettleSpeed * Time.deltaTime);

            // A gravity close relocks the latch and rolls for a mislatch. It does not call
            // TryTriggerSlamMisfeed.
            if (nextAngle <= this.MinMaxAngle.x + 0.01f)
            {
                this.SetAngle(this.MinMaxAngle.x);
                this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown, 1f);
                this.FireArm.IsTopCoverUp = false;
                this.m_isLatchUnlocked = false;
                this.RollForMislatch();
            }
            else if (nextAngle >= this.MinMaxAngle.y - 0.01f)
            {
                // A gravity open only sets the flag and plays the sound. No fault is rolled.
                this.SetAngle(this.MinMaxAngle.y);
                this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp, 1f);
                this.FireArm.IsTopCoverUp = true;
            }
            else
            {
                this.SetAngle(nextAngle);
            }
        }
    }

    /// <summary>
    /// This returns the number of rounds still in the loaded feed, or 0 without a firearm or feed.
    /// </summary>
    private int GetCurrentLoadedRoundCount()
    {
        if (this.FireArm == null) return 0;
        // A belt box is checked before the magazine. If both exist, only belt rounds are counted.
        if (this.FireArm.BeltDD != null)
        {
            return this.FireArm.BeltDD.BeltRounds.Count;
        }
        if (this.FireArm.Magazine != null)
        {
            return this.FireArm.Magazine.m_numRounds;
        }
        return 0;
    }

    /// <summary>
    /// The once-per-cycle flag is set first, so later frames in the same cycle skip the slam.
    /// m_isSlingshotMoving makes Update wait for the handle to arrive forward.
    /// </summary>
    private void ExecuteHandleSlingshotSlam()
    {
        this.m_hasSlingshottedThisCycle = true;
        this.m_isSlingshotMoving = true;

        // Set handle forward speed to slam speed
        this.TargetChargingHandle.ForwardSpeed = this.SlingshotSpeed;

        // Play handle flip sound
        if (this.HandleSlingshotSound != null)
        {
            // A custom sound replaces the firearm's HandleDown event; the event is not played in
            // addition to it.
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.HandleSlingshotSound, this.TargetChargingHandle.transform.position);
        }
        else if (this.FireArm != null)
        {
            this.FireArm.PlayAudioEvent(FirearmAudioEventType.HandleDown, 1f);
        }

        // Roll mechanical slam outcomes
        if (this.EnableAllJamsAndMisfeeds && !this.m_isImperfectlyLatched)
        {
            // The pop is not rolled on a cover that is already mislatched. With the default 0.65,
            // about two slams in three leave the cover ajar.
            float rand = UnityEngine.Random.value;
            if (rand < this.SlingshotPopCoverChance)
            {
                // Pop top cover ajar
                this.m_isImperfectlyLatched = true;
                // This uses the same rest pose as a mislatch. IsTopCoverUp is set so that the feed
                // can be ejected.
                this.SetAngle(this.MinMaxAngle.x + this.MislatchRestAngle);
                if (this.FireArm != null)
                {
                    this.FireArm.IsTopCoverUp = true;
                    this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp, 1f);
                }

                if (this.debug)
                {
                    Debug.Log("AdvanceTopCoverControl: Bolt slammed charging handle forward, popping top cover ajar.");
                }
            }
        }

        // The waste roll is independent of the pop roll. It passes SlamVelocityThreshold itself as
        // the speed, so the speed check inside passes, while the toggle and belt checks there
        // still apply.
        if (this.EnableAllJamsAndMisfeeds && UnityEngine.Random.value < this.SlingshotWasteAmmoChance)
        {
            // Also triggers premature ejection/round wasting (reusing misfeed removal logic)
            this.TryTriggerSlamMisfeed(this.SlamVelocityThreshold);
        }
    }

    /////////////////
    // Public API
    /////////////////

    public bool HasRetainedSpentLink()
    {
        // This reports whether a spent link is currently shown on the tray.
        return this.m_hasRetainedSpentLink;
    }

    public bool CanClearLink()
    {
        // This becomes true 0.25 s after a link is retained, because Update counts the cooldown
        // down.
        return this.m_linkClearCooldown <= 0f;
    }

    public float GetRequiredLinkClearSpeed()
    {
        // For example, the default 0.6 becomes 1.2 for a stubborn link with a multiplier of 2.
        return this.LinkSwipeVelocityThreshold * (this.m_isLinkStubborn ? this.StubbornLinkSwipeMultiplier : 1f);
    }

    /// <summary>
    /// A poke is used for two things in priority order: swiping a retained link off, then
    /// bump-slamming the cover. A cover that is being held ignores both.
    /// </summary>
    public override void Poke(FVRViveHand hand)
    {
        base.Poke(hand);

        if (hand == null || this.m_isBeingHeld)
        {
            return;
        }

        // The swipe speed is the world linear speed of the hand, and its direction also steers
        // both the link ejection and the downward-angle test.
        Vector3 handVelocity = hand.Input.VelLinearWorld;
        float swipeSpeed = handVelocity.magnitude;

        // Swipe link off tray
        if (this.m_hasRetainedSpentLink && this.m_currentAngle > 15f && this.CanClearLink())
        {
            // The check is against an absolute 15°, not an angle relative to closed. A swipe below
            // the required speed falls through to the bump logic.
            float requiredSpeed = this.GetRequiredLinkClearSpeed();
            if (swipeSpeed >= requiredSpeed)
            {
                // With defaults, the link leaves at 2.4 along the hand direction, plus 0.6 upward.
                Vector3 ejectVelocity = handVelocity.normalized * (this.LinkEjectForce * 1.5f) + Vector3.up * 0.6f;
                this.ClearSpentLink(ejectVelocity);

                // Haptic feedback for successful link clear
                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
                return;
            }
        }

        // Bump to slam logic
        if (!this.AllowBumpToSlam) return;

        // The downward angle is measured from the reference transform's down. A straight-down slap
        // gives 0°. A sideways hand gives 90°, which is rejected by the default 65°.
        Transform hingeRef = this.GetStableReferenceTransform();
        // When the hand is still, normalized returns zero, and Vector3.Angle against a zero vector
        // gives 0, so the direction test alone passes. The speed threshold is what rejects it.
        float downwardAngle = Vector3.Angle(handVelocity.normalized, -hingeRef.up);

        // Prevent forced opening on a closed, fully latched cover
        if (this.m_currentAngle <= this.MinMaxAngle.x + 1.0f && !this.m_isImperfectlyLatched)
        {
            // A cover that is closed and properly latched only gives sound and haptic feedback.
            // Its angle and flags are never changed.
            if (swipeSpeed >= this.BumpSlamVelocityThreshold && downwardAngle <= this.BumpMaxDownwardAngle)
            {
                // Play slap feedback but do not force open a fully closed cover
                if (this.BumpSlamSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.BumpSlamSound, base.transform.position);
                }
                else if (this.FireArm != null)
                {
                    this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown, 1f);
                }

                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            // Every poke on a closed, latched cover ends here, whether or not the slap was hard
            // enough.
            return;
        }

        // The window compares absolute angles. A mislatched cover can be slapped shut even outside
        // the window.
        bool isAjarOrOpen = this.m_currentAngle >= this.BumpMinAngle && this.m_currentAngle <= this.BumpMaxAngle;

        if (!isAjarOrOpen && !this.m_isImperfectlyLatched)
        {
            return;
        }

        // Both gates must pass: enough speed and a mostly downward motion.
        if (swipeSpeed < this.BumpSlamVelocityThreshold || downwardAngle > this.BumpMaxDownwardAngle)
        {
            return;
        }

        // Slap shut: instantly close cover
        this.m_isImperfectlyLatched = false;
        this.SetAngle(this.MinMaxAngle.x);

        if (this.FireArm != null)
        {
            this.FireArm.IsTopCoverUp = false;
            this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown, 1f);
        }

        if (this.BumpSlamSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.BumpSlamSound, base.transform.position);
        }

        if (hand.Buzzer != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        // With defaults, a slap needs 2.5 m/s to misfeed, while 0.25 m/s is enough to close the
        // cover.
        this.TryTriggerSlamMisfeed(swipeSpeed);
        // The cover can reopen to the rest angle right after the slap if the roll mislatches it.
        this.RollForMislatch();
        // The latch relocks only if the cover really latched. A mislatched cover stays unlocked so
        // it can be lifted without the button.
        if (!this.m_isImperfectlyLatched)
        {
            this.m_isLatchUnlocked = false;
        }

        if (this.debug)
        {
            Debug.Log("AdvanceTopCoverControl: Bump slammed cover shut at speed " + swipeSpeed + " m/s.");
        }
    }

    /// <summary>
    /// This does nothing when no link is retained. A zero velocity, including the default, selects
    /// the built-in ejection velocity.
    /// </summary>
    public void ClearSpentLink(Vector3 ejectVelocity = default(Vector3))
    {
        // This early return means that calling it twice spawns at most one physical link.
        if (!this.m_hasRetainedSpentLink) return;

        this.m_hasRetainedSpentLink = false;
        this.m_isLinkStubborn = false;

        // The spawn pose is read from the visual link before that link is hidden.
        Vector3 spawnPos = this.SpentLinkObject != null ? this.SpentLinkObject.transform.position : base.transform.position;
        Quaternion spawnRot = this.SpentLinkObject != null ? this.SpentLinkObject.transform.rotation : base.transform.rotation;

        if (this.SpentLinkObject != null)
        {
            this.SpentLinkObject.SetActive(false);
        }

        if (this.PhysicalLinkPrefab != null)
        {
            // With no prefab the link simply disappears, but the flick sound still plays.
            GameObject spawned = UnityEngine.Object.Instantiate(this.PhysicalLinkPrefab, spawnPos, spawnRot);
            // The spawned link is kept unparented so it does not follow the gun afterwards.
            spawned.transform.SetParent(null);
            Rigidbody rb = spawned.GetComponent<Rigidbody>();
            if (rb != null)
            {
                Vector3 inheritedGunVel = Vector3.zero;
                if (this.FireArm != null && this.FireArm.RootRigidbody != null)
                {
                    // Adding the gun's velocity makes the link start with the gun's motion, so a
                    // moving weapon does not run into its own debris.
                    inheritedGunVel = this.FireArm.RootRigidbody.velocity;
                }

                // The fallback throws the link along the cover's right at LinkEjectForce×1.5, plus
                // 0.8 upward. A caller cannot ask for an exactly zero throw.
                Vector3 localVel = ejectVelocity != Vector3.zero ? ejectVelocity : (base.transform.right * this.LinkEjectForce * 1.5f + Vector3.up * 0.8f);
                rb.velocity = inheritedGunVel + localVel;
                // The spin is a random vector of magnitude up to 16 rad/s.
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 16f;
            }

            // With a lifetime of zero or less, this code never destroys the spawned link.
            if (this.LinkDebrisLifetime > 0f)
            {
                UnityEngine.Object.Destroy(spawned, this.LinkDebrisLifetime);
            }
        }

        if (this.LinkFlickSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.LinkFlickSound, spawnPos);
        }

        if (this.debug)
        {
            Debug.Log("AdvanceTopCoverControl: Spent link cleared from feed tray.");
        }
    }

    /// <summary>
    /// A grab resets the per-grab rattle and sound flags and clears any mislatch, so grabbing a
    /// cover that rests ajar frees it.
    /// </summary>
    public override void BeginInteraction(FVRViveHand hand)
    {
        // The held flag is set before the base call, so Update's gravity and Poke stop acting on
        // the cover.
        this.m_isBeingHeld = true;
        this.m_hasPlayedOpenSoundThisGrab = false;
        base.BeginInteraction(hand);

        this.m_hasPlayedInterlockRattle = false;
        this.m_hasPlayedLatchRattle = false;
        this.m_isImperfectlyLatched = false;

        // If currently closed and latch release button required, only unlock when the button is pressed
        if (this.m_currentAngle <= this.MinMaxAngle.x + 1.0f && this.RequireLatchButtonToOpen)
        {
            // If the button is not down at grab time, UpdateInteraction can still unlock the latch
            // when it is pressed later in the same grab.
            if (this.IsLatchButtonPressed(hand))
            {
                this.m_isLatchUnlocked = true;
                if (this.LatchUnlockSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.LatchUnlockSound, base.transform.position);
                }
                if (hand != null && hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else
            {
                this.m_isLatchUnlocked = false;
            }
        }
        else
        {
            // A cover that is not closed, or that needs no button, is always treated as unlocked.
            this.m_isLatchUnlocked = true;
        }

        if (this.debug)
        {
            Debug.Log("AdvanceTopCoverControl: BeginInteraction at angle " + this.m_currentAngle);
        }
    }

    /// <summary>
    /// base.UpdateInteraction is not called. The angle comes only from the hand position below,
    /// after the bolt and latch gates, each of which returns early.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        // A null hand leaves the cover untouched for this frame.
        if (hand == null) return;

        // 1. Enforce bolt safety interlock
        if (this.RequireBoltAtRearToMove && this.FireArm is OpenBoltReceiver)
        {
            // This reads the receiver's own Bolt rather than TargetBolt.
            OpenBoltReceiver receiver = (OpenBoltReceiver)this.FireArm;
            if (receiver.Bolt != null)
            {
                bool isBoltSafeToOpen = receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.Rear ||
                                        receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.Locked ||
                                        receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.LockedToRear;

                // The hand is not tracked on this path. The cover stays where it is or is pulled
                // down to closed + InterlockJiggleMaxAngle; for example, at 30° with the bolt
                // forward it drops to 0.75° above closed.
                if (!isBoltSafeToOpen)
                {
                    // Bolt is forward: constrain cover ajar and play rattle feedback
                    this.SetAngle(Mathf.Min(this.m_currentAngle, this.MinMaxAngle.x + this.InterlockJiggleMaxAngle));

                    // The rattle plays once per grab. BeginInteraction resets the flag.
                    if (!this.m_hasPlayedInterlockRattle)
                    {
                        if (this.InterlockRattleSound != null)
                        {
                            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.InterlockRattleSound, base.transform.position);
                        }
                        if (hand.Buzzer != null)
                        {
                            hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
                        }
                        this.m_hasPlayedInterlockRattle = true;
                    }
                    return;
                }
            }
        }

        // 2. Enforce latch button release
        if (this.RequireLatchButtonToOpen && !this.m_isLatchUnlocked)
        {
            // When the button is pressed mid-grab, the latch unlocks and tracking continues in the
            // same frame.
            if (this.IsLatchButtonPressed(hand))
            {
                this.m_isLatchUnlocked = true;
                if (this.LatchUnlockSound != null)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.LatchUnlockSound, base.transform.position);
                }
                if (hand.Buzzer != null)
                {
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else
            {
                // Latch blocked: constrain cover partially ajar and play rattle feedback
                this.SetAngle(Mathf.Min(this.m_currentAngle, this.MinMaxAngle.x + this.LatchJiggleMaxAngle));

                // As with the interlock, the cover is only capped at closed + LatchJiggleMaxAngle,
                // and the rattle plays once per grab.
                if (!this.m_hasPlayedLatchRattle)
                {
                    if (this.LatchRattleSound != null)
                    {
                        SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.LatchRattleSound, base.transform.position);
                    }
                    if (hand.Buzzer != null)
                    {
                        hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
                    }
                    this.m_hasPlayedLatchRattle = true;
                }
                return;
            }
        }

        // 3. Perform signed hinge angle tracking
        Transform refTransform = this.GetStableReferenceTransform();
        // The hand offset is taken from the cover's own position, while the axes come from the
        // stable reference.
        Vector3 toHand = hand.Input.Pos - base.transform.position;
        Vector3 hingeAxis = this.GetWorldHingeAxis(refTransform);
        // Projecting the offset onto the plane perpendicular to the hinge removes the hand's
        // motion along the axis, so only rotation about the hinge counts.
        Vector3 direction = Vector3.ProjectOnPlane(toHand, hingeAxis).normalized;

        // The normal is perpendicular to both the hinge axis and the reference's back direction.
        // It decides which side of that direction is positive.
        Vector3 normal = Vector3.Cross(hingeAxis, -refTransform.forward);
        float directionSign = Mathf.Sign(Vector3.Dot(direction, normal));
        // For example, a hand 30° from the reference's back direction on the normal side gives
        // +30, and the same angle on the other side gives −30. The result is then clamped into
        // MinMaxAngle.
        float handAngle = Vector3.Angle(direction, -refTransform.forward) * directionSign;
        float targetAngle = Mathf.Clamp(handAngle, this.MinMaxAngle.x, this.MinMaxAngle.y);

        // Play open sound when cover begins actual opening
        if (!this.m_hasPlayedOpenSoundThisGrab && targetAngle > this.MinMaxAngle.x + 10f)
        {
            // The open sound fires once per grab, the first time the target passes 10° above
            // closed.
            if (this.FireArm != null)
            {
                this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverUp, 1f);
            }
            this.m_hasPlayedOpenSoundThisGrab = true;
        }

        this.SetAngle(targetAngle);

        // Unlock when lifted above the original base-game snap threshold
        if (targetAngle > this.SnappingThresholds.x)
        {
            // Passing the base snap threshold unlocks the latch, so releasing afterwards does not
            // force the cover shut through the latch check in EndInteraction.
            this.m_isLatchUnlocked = true;
        }
    }

    /// <summary>
    /// Both the Down and Pressed states count, so a button already held before the grab unlocks the
    /// latch as well.
    /// </summary>
    private bool IsLatchButtonPressed(FVRViveHand hand)
    {
        if (hand == null) return false;
        switch (this.LatchReleaseButton)
        {
            case LatchButtonInput.TouchpadOrJoystick:
                // The touchpad option also accepts the secondary stick pushed north or clicked in
                // the center.
                return hand.Input.TouchpadDown || hand.Input.TouchpadPressed || hand.Input.Secondary2AxisNorthDown || hand.Input.Secondary2AxisCenterDown;
            case LatchButtonInput.BYButton:
                return hand.Input.BYButtonDown || hand.Input.BYButtonPressed;
            case LatchButtonInput.AXButton:
                return hand.Input.AXButtonDown || hand.Input.AXButtonPressed;
            case LatchButtonInput.TriggerPress:
                return hand.Input.TriggerDown || hand.Input.TriggerPressed;
            default:
                return false;
        }
    }

    /// <summary>
    /// Release runs in this order: forced close from the bolt or latch gates, snap to an extreme,
    /// then slam fault rolls.
    /// </summary>
    public override void EndInteraction(FVRViveHand hand)
    {
        this.m_isBeingHeld = false;

        // Check if we must snap back shut due to locks or interlock failure
        bool snapClosedDueToBolt = false;
        if (this.RequireBoltAtRearToMove && this.FireArm is OpenBoltReceiver)
        {
            OpenBoltReceiver receiver = (OpenBoltReceiver)this.FireArm;
            if (receiver.Bolt != null)
            {
                bool isBoltSafeToOpen = receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.Rear ||
                                        receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.Locked ||
                                        receiver.Bolt.CurPos == OpenBoltReceiverBolt.BoltPos.LockedToRear;
                if (!isBoltSafeToOpen)
                {
                    snapClosedDueToBolt = true;
                }
            }
        }

        // A latch is still locked here only if the button was never pressed and the cover never
        // passed SnappingThresholds.x during the grab.
        bool snapClosedDueToLatch = this.RequireLatchButtonToOpen && !this.m_isLatchUnlocked;

        // The forced close writes the closed state both before and after base.EndInteraction, so
        // the cover ends closed with IsTopCoverUp false whatever the base does on release. No
        // misfeed or mislatch is rolled on this path.
        if (snapClosedDueToBolt || snapClosedDueToLatch)
        {
            this.SetAngle(this.MinMaxAngle.x);
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = false;
            }
            base.EndInteraction(hand);
            
            // Re-enforce closed angle static state
            this.SetAngle(this.MinMaxAngle.x);
            // The firearm flag is set again to match the second SetAngle above.
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = false;
            }
            return;
        }

        // Cache release hand velocity for misfeed slam detection
        float releaseVelocity = (hand != null) ? hand.Input.VelLinearWorld.magnitude : 0f;
        // The speed and angle are cached before the base release runs.
        float releaseAngle = this.m_currentAngle;

        // The snap below uses the cached release angle, not the angle after the base call.
        base.EndInteraction(hand);

        // Snap to the closed or open extreme and play slam sounds
        if (releaseAngle <= this.SnappingThresholds.x)
        {
            // For example, with thresholds (10, 60), a release at 5° closes the cover, 70° opens
            // it fully, and 30° leaves it at 30° and reported as up.
            this.SetAngle(this.MinMaxAngle.x);
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = false;
                this.FireArm.PlayAudioEvent(FirearmAudioEventType.TopCoverDown, 1f);
            }
        }
        else if (releaseAngle >= this.SnappingThresholds.y)
        {
            // No sound plays on an open snap, because UpdateInteraction already played TopCoverUp.
            this.SetAngle(this.MinMaxAngle.y);
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = true;
            }
        }
        else if (this.FireArm != null)
        {
            // A cover released between the thresholds stays at its angle, and the feed can still
            // be ejected.
            this.FireArm.IsTopCoverUp = true; // Not shut: keep magazine/belt ejectable
        }

        // Detect slam-shut events
        if (this.FireArm != null && !this.FireArm.IsTopCoverUp)
        {
            // This only runs when the cover ended closed. For example, releasing at 3 m/s with the
            // default 2.5 threshold removes one belt round, and the mislatch roll may then leave
            // the cover at its rest angle.
            this.TryTriggerSlamMisfeed(releaseVelocity);
            this.RollForMislatch();
            if (!this.m_isImperfectlyLatched)
            {
                this.m_isLatchUnlocked = false;
            }
        }

        if (this.debug)
        {
            Debug.Log("AdvanceTopCoverControl: EndInteraction at angle " + this.m_currentAngle);
        }
    }

    /// <summary>
    /// This removes at most one round per call.
    /// </summary>
    private void TryTriggerSlamMisfeed(float speed)
    {
        // The master toggle and the per-feature toggle must both be on.
        if (!this.EnableAllJamsAndMisfeeds) return;
        if (!this.CanMisfeedOnSlam) return;
        if (speed >= this.SlamVelocityThreshold && this.FireArm != null)
        {
            // Only belt feeds lose a round. A magazine is never touched here.
            if (this.FireArm.HasBelt && this.FireArm.BeltDD != null)
            {
                if (this.FireArm.BeltDD.BeltRounds.Count > 0)
                {
                    // A round is removed only when the belt still has one, so an empty belt only
                    // skips the sound and log.
                    this.FireArm.BeltDD.RemoveRound(false);
                    if (this.MisfeedSound != null)
                    {
                        SM.PlayCoreSound(FVRPooledAudioType.GenericClose, this.MisfeedSound, base.transform.position);
                    }

                    if (this.debug)
                    {
                        Debug.Log("AdvanceTopCoverControl: Slammed shut at " + speed + " m/s - misfed a round.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// This decides whether a cover that just closed really latched. It writes
    /// m_isImperfectlyLatched on every path.
    /// </summary>
    private void RollForMislatch()
    {
        // With the master toggle off, the cover always latches.
        if (!this.EnableAllJamsAndMisfeeds)
        {
            this.m_isImperfectlyLatched = false;
            return;
        }

        // If we are using LatchGate spent link enforcement and we have a link, prevent fully latching unless cleared
        if (this.LinkReloadEnforcement == LinkReloadEnforcementMode.LatchGate && this.m_hasRetainedSpentLink)
        {
            // In LatchGate mode, a retained link always blocks latching, with no random roll,
            // until the link is cleared and the cover is closed again.
            this.m_isImperfectlyLatched = true;
            this.SetAngle(this.MinMaxAngle.x + this.MislatchRestAngle);
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = true;
            }
            if (this.debug)
            {
                Debug.Log("AdvanceTopCoverControl: Cover blocked from latching by un-cleared spent link.");
            }
        }
        else if (this.MislatchChance > 0f && UnityEngine.Random.value < this.MislatchChance)
        {
            // For example, with a chance of 0.15 about one close in seven ends ajar. The rest
            // angle is MislatchRestAngle above closed (8° by default), still clamped by SetAngle.
            this.m_isImperfectlyLatched = true;
            this.SetAngle(this.MinMaxAngle.x + this.MislatchRestAngle);
            if (this.FireArm != null)
            {
                this.FireArm.IsTopCoverUp = true; // Keep magazine/belt ejectable
            }

            if (this.debug)
            {
                Debug.Log("AdvanceTopCoverControl: Cover did not latch fully.");
            }
        }
        else
        {
            // A clean latch. Callers relock m_isLatchUnlocked only after seeing this.
            this.m_isImperfectlyLatched = false;
        }
    }

    public float GetAngle()
    {
        return this.m_currentAngle;
    }

    /// <summary>
    /// This is the only writer of m_currentAngle and of the cover's rotation.
    /// </summary>
    public void SetAngle(float angle)
    {
        // Any input is clamped into MinMaxAngle, so callers may pass values past the limits.
        this.m_currentAngle = Mathf.Clamp(angle, this.MinMaxAngle.x, this.MinMaxAngle.y);

        // The chosen component is replaced, not added to, so MinMaxAngle is in absolute local
        // Euler degrees. For example, with HingeAxis X and an initial (0,90,0), an angle of 45
        // gives (45,90,0).
        Vector3 euler = this.m_initialLocalEuler;
        switch (this.RotationHingeAxis)
        {
            case HingeAxis.X:
                euler.x = this.m_currentAngle;
                break;
            case HingeAxis.Y:
                euler.y = this.m_currentAngle;
                break;
            case HingeAxis.Z:
                euler.z = this.m_currentAngle;
                break;
        }

        // Unity stores this rotation internally, so reading localEulerAngles back may return an
        // equivalent but different triple. m_currentAngle is what the rest of the code reads.
        base.transform.localEulerAngles = euler;
    }

    /// <summary>
    /// This is the frame against which the hand's hinge angle and the bump direction are measured.
    /// </summary>
    private Transform GetStableReferenceTransform()
    {
        // BaseVector is rejected for the same reason as in Awake: a frame that rotates with the
        // cover cannot measure the cover's own rotation.
        if (this.BaseVector != null && this.BaseVector != base.transform && !this.BaseVector.IsChildOf(base.transform))
        {
            return this.BaseVector;
        }
        // FireArm is tried before searching the parents, unlike the fallback in Awake.
        if (this.FireArm != null)
        {
            return this.FireArm.transform;
        }
        FVRFireArm parentFireArm = base.GetComponentInParent<FVRFireArm>();
        if (parentFireArm != null)
        {
            return parentFireArm.transform;
        }
        
        return (base.transform.parent != null) ? base.transform.parent : base.transform;
    }

    /// <summary>
    /// The axis comes from the stable reference rather than the cover, so it stays fixed while the
    /// cover rotates.
    /// </summary>
    private Vector3 GetWorldHingeAxis(Transform refTransform)
    {
        switch (this.RotationHingeAxis)
        {
            case HingeAxis.X: return refTransform.right;
            case HingeAxis.Y: return refTransform.up;
            case HingeAxis.Z: return refTransform.forward;
            default: return refTransform.right;
        }
    }

    /// <summary>
    /// This returns the world direction of the mass offset at a given angle. The angle is applied
    /// as an absolute rotation about the local hinge axis.
    /// </summary>
    private Vector3 TransformMassOffsetAtAngle(float angle)
    {
        Vector3 localAxis = Vector3.right;
        switch (this.RotationHingeAxis)
        {
            case HingeAxis.X: localAxis = Vector3.right; break;
            case HingeAxis.Y: localAxis = Vector3.up; break;
            case HingeAxis.Z: localAxis = Vector3.forward; break;
        }

        // The offset is rotated about the same local axis that SetAngle writes.
        Quaternion rot = Quaternion.AngleAxis(angle, localAxis);
        Vector3 rotatedLocalOffset = rot * this.LocalMassOffsetAtClosed;

        // Without a parent, the rotated offset is returned as it is, without a conversion to world
        // space.
        return base.transform.parent != null ? base.transform.parent.TransformDirection(rotatedLocalOffset) : rotatedLocalOffset;
    }

    /// <summary>
    /// The axis picks both the Euler component SetAngle writes and the reference axis used for hand
    /// tracking.
    /// </summary>
    public enum HingeAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>
    /// Each value maps to one case in IsLatchButtonPressed. Any value outside these four never
    /// unlocks the latch.
    /// </summary>
    public enum LatchButtonInput
    {
        TouchpadOrJoystick,
        BYButton,
        AXButton,
        TriggerPress
    }

    /// <summary>
    /// LatchGate makes RollForMislatch hold the cover ajar while a link is retained.
    /// HardBeltLockout makes Update eject freshly inserted loaded belts. Both need
    /// EnableAllJamsAndMisfeeds.
    /// </summary>
    public enum LinkReloadEnforcementMode
    {
        Disabled,
        LatchGate,
        HardBeltLockout
    }

    /// <summary>
    /// This toggle gates the slingshot fault rolls, the belt lockout, the slam misfeed and the
    /// mislatch. Link retention, the stubborn roll and the slingshot motion itself still run when
    /// it is off.
    /// </summary>
    [Header("Master Jam Toggle")]
    [Tooltip("If false, disables all jams, misfeeds, handle lockouts, and mislatches.")]
    public bool EnableAllJamsAndMisfeeds = true;

    /// <summary>
    /// This setting is shared by SetAngle, GetWorldHingeAxis and TransformMassOffsetAtAngle.
    /// </summary>
    [Header("Axis Configuration")]
    [Tooltip("Local axis around which the top cover rotates.")]
    public HingeAxis RotationHingeAxis = HingeAxis.X;

    /// <summary>
    /// The interlock applies only when the firearm is an OpenBoltReceiver with a bolt. It is
    /// checked in UpdateInteraction and EndInteraction.
    /// </summary>
    [Header("Bolt Interlock")]
    [Tooltip("If true, the top cover cannot be opened fully unless the bolt is locked to the rear on OpenBoltReceiver firearms.")]
    public bool RequireBoltAtRearToMove = true;
    /// <summary>
    /// With this sound unset, only the haptic buzz signals the interlock.
    /// </summary>
    [Tooltip("Optional sound played when pulling against the bolt interlock.")]
    public AudioEvent InterlockRattleSound;
    /// <summary>
    /// This cap is measured above MinMaxAngle.x.
    /// </summary>
    [Tooltip("Maximum angle in degrees the cover can move when pulled while the bolt is forward.")]
    [Range(0f, 5f)]
    public float InterlockJiggleMaxAngle = 0.75f;

    /// <summary>
    /// This toggle is applied in Start and again after every slingshot, and OnDestroy restores the
    /// original speed.
    /// </summary>
    [Header("Non-Reciprocating Charging Handle")]
    [Tooltip("If true, the charging handle will not auto-return forward when released.")]
    public bool EnableManualChargingHandle = true;
    /// <summary>
    /// A slingshot needs both a handle and a bolt.
    /// </summary>
    [Tooltip("If true, firing with the handle rearward slingshots the handle forward.")]
    public bool SlingshotHandleOnFire = true;
    /// <summary>
    /// This value is written to the handle's ForwardSpeed only until the handle reaches Forward.
    /// </summary>
    [Tooltip("Speed at which the handle slams forward when slingshotted.")]
    public float SlingshotSpeed = 3.5f;
    /// <summary>
    /// This is rolled only while the cover is not already mislatched.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Chance that firing with the handle rearward pops the top cover latch ajar.")]
    public float SlingshotPopCoverChance = 0.65f;
    /// <summary>
    /// Rolled independently of the pop. Magazine feeds are unaffected.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Chance that firing with the handle rearward wastes a belt round.")]
    public float SlingshotWasteAmmoChance = 0.35f;
    /// <summary>
    /// When this sound is unset, the firearm's HandleDown event plays instead.
    /// </summary>
    [Tooltip("Optional sound played when the bolt slams the charging handle forward.")]
    public AudioEvent HandleSlingshotSound;

    /// <summary>
    /// The latch counts as released by the button, by a grab that starts away from closed, or by
    /// lifting past SnappingThresholds.x.
    /// </summary>
    [Header("Latch Button Release")]
    [Tooltip("If true, opening the top cover requires pressing a controller button on the grabbing hand.")]
    public bool RequireLatchButtonToOpen = false;
    /// <summary>
    /// See IsLatchButtonPressed for the inputs each option accepts.
    /// </summary>
    [Tooltip("Which controller input acts as the latch release button.")]
    public LatchButtonInput LatchReleaseButton = LatchButtonInput.TouchpadOrJoystick;
    /// <summary>
    /// This sound plays both when the button unlocks at grab time and when it unlocks mid-grab.
    /// </summary>
    [Tooltip("Optional sound played when the latch release button is pressed.")]
    public AudioEvent LatchUnlockSound;
    /// <summary>
    /// This sound plays at most once per grab.
    /// </summary>
    [Tooltip("Optional sound played when pulling the cover while the latch is locked.")]
    public AudioEvent LatchRattleSound;
    /// <summary>
    /// This cap is measured above MinMaxAngle.x.
    /// </summary>
    [Tooltip("Maximum angle in degrees the cover can move when pulled without pressing the latch release button.")]
    [Range(0f, 5f)]
    public float LatchJiggleMaxAngle = 0.5f;
    /// <summary>
    /// This sound is used both for the closed-cover feedback and for a real slap shut.
    /// </summary>
    [Tooltip("Optional sound played when bumping the cover.")]
    public AudioEvent BumpSlamSound;

    /// <summary>
    /// Bump handling runs in Poke only while the cover is not held.
    /// </summary>
    [Header("Bump / Slap to Slam Down")]
    [Tooltip("If true, bumping the top cover with a controller plays feedback or slams it shut.")]
    public bool AllowBumpToSlam = true;
    /// <summary>
    /// These limits are absolute angles compared with m_currentAngle. Mislatched covers ignore this
    /// window.
    /// </summary>
    [Tooltip("Minimum angle in degrees above which a bump slams the cover shut.")]
    public float BumpMinAngle = 0f;
    /// <summary>
    /// A cover above this angle ignores bumps unless it is mislatched.
    /// </summary>
    [Tooltip("Maximum angle in degrees below which a bump slams the cover shut.")]
    public float BumpMaxAngle = 125f;
    /// <summary>
    /// 0° means the hand moves along the reference frame's down.
    /// </summary>
    [Tooltip("Maximum allowed angle in degrees between the hand velocity and straight down.")]
    public float BumpMaxDownwardAngle = 65f;
    /// <summary>
    /// The same threshold also gates the feedback on a closed cover.
    /// </summary>
    [Tooltip("Minimum hand speed in meters per second required to slam the cover shut.")]
    public float BumpSlamVelocityThreshold = 0.25f;

    /// <summary>
    /// Retention needs a firearm and runs independently of the master jam toggle.
    /// </summary>
    [Header("Spent Link Retention and Clearing")]
    [Tooltip("If true, firing the last round of a belt leaves an empty link on the feed tray.")]
    public bool EnableSpentLinkRetention = true;
    /// <summary>
    /// This object is hidden in Start, shown with jitter when the feed runs dry, and hidden again
    /// when the link is cleared.
    /// </summary>
    [Tooltip("Visual GameObject representing the empty link on the feed tray.")]
    public GameObject SpentLinkObject;
    /// <summary>
    /// This is the base value that stubbornness multiplies.
    /// </summary>
    [Tooltip("Minimum hand velocity in meters per second required to swipe the spent link off the tray.")]
    public float LinkSwipeVelocityThreshold = 0.6f;
    /// <summary>
    /// A Rigidbody on this prefab receives the ejection velocity.
    /// </summary>
    [Tooltip("Optional physics prefab of the link spawned into the world when cleared.")]
    public GameObject PhysicalLinkPrefab;
    /// <summary>
    /// This sound plays at the link's position whether or not a prefab is set.
    /// </summary>
    [Tooltip("Optional sound played when clearing the spent link.")]
    public AudioEvent LinkFlickSound;
    /// <summary>
    /// This is rolled once each time a link is retained.
    /// </summary>
    [Tooltip("If true, some spent links stick in the feed pawls, requiring a harder swipe or lifting the feed tray.")]
    public bool EnableStubbornLinkChance = true;
    /// <summary>
    /// For example, 0.35 makes about one emptied belt in three leave a stubborn link.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Probability that an emptied belt leaves a stubborn link.")]
    public float StubbornLinkChance = 0.35f;
    /// <summary>
    /// This applies only while the current link is stubborn.
    /// </summary>
    [Tooltip("Force multiplier required to swipe away a stubborn link.")]
    public float StubbornLinkSwipeMultiplier = 2f;
    /// <summary>
    /// See LinkReloadEnforcementMode for the effect of each value.
    /// </summary>
    [Tooltip("How an uncleared spent link impacts reloading.")]
    public LinkReloadEnforcementMode LinkReloadEnforcement = LinkReloadEnforcementMode.LatchGate;
    /// <summary>
    /// This is multiplied by 1.5 in every ejection path.
    /// </summary>
    [Tooltip("Impulse force applied to the physical link when cleared.")]
    public float LinkEjectForce = 1.6f;
    /// <summary>
    /// This is passed to Destroy as a delay.
    /// </summary>
    [Tooltip("Time in seconds before the spawned physical link despawns.")]
    public float LinkDebrisLifetime = 10f;

    /// <summary>
    /// A misfeed can come from a release, a slap or a slingshot.
    /// </summary>
    [Header("Slam-Shut Misfeed")]
    [Tooltip("If true, closing the cover violently wastes the next round on the belt.")]
    public bool CanMisfeedOnSlam = true;
    /// <summary>
    /// This is also passed as the speed by the slingshot waste roll.
    /// </summary>
    [Tooltip("Hand speed in meters per second at closing above which a misfeed is triggered.")]
    public float SlamVelocityThreshold = 2.5f;
    /// <summary>
    /// This plays only when a round is actually removed.
    /// </summary>
    [Tooltip("Optional sound played when a slammed cover causes a misfeed.")]
    public AudioEvent MisfeedSound;

    /// <summary>
    /// Gravity acts only between the extremes while the cover is not held and not mislatched.
    /// </summary>
    [Header("Gravity Physics")]
    [Tooltip("If false, cover uses stock friction hold. If true, dynamic gravity swinging is enabled.")]
    public bool UseGravityPhysics = false;
    /// <summary>
    /// This rate is in degrees per second, scaled by Time.deltaTime.
    /// </summary>
    [Tooltip("Speed in degrees per second the cover swings under gravity.")]
    public float GravitySettleSpeed = 60f;
    /// <summary>
    /// Only the direction matters, because the open and closed dot products are compared with each
    /// other.
    /// </summary>
    [Tooltip("Direction in cover local space at closed angle pointing toward its center of mass.")]
    public Vector3 LocalMassOffsetAtClosed = Vector3.forward;

    /// <summary>
    /// This is rolled in RollForMislatch on each close.
    /// </summary>
    [Header("Imperfect Latch")]
    [Range(0f, 1f)]
    [Tooltip("Chance that closing the cover leaves it resting slightly ajar.")]
    public float MislatchChance = 0.15f;
    /// <summary>
    /// A mislatched cover rests here until it is grabbed or slapped shut.
    /// </summary>
    [Tooltip("Resting angle offset in degrees above MinMaxAngle.x when imperfectly latched.")]
    public float MislatchRestAngle = 8f;

    /// <summary>
    /// Any of these references left empty is filled in Start from the firearm's children or
    /// receiver.
    /// </summary>
    [Header("Component References")]
    public OpenBoltChargingHandle TargetChargingHandle;
    /// <summary>
    /// The slingshot logic reads this bolt, while the interlock reads the receiver's own bolt.
    /// </summary>
    public OpenBoltReceiverBolt TargetBolt;
    /// <summary>
    /// On start, the tray gets this cover assigned as its TopCover if it has none.
    /// </summary>
    public AdvanceFeedTrayControl TargetFeedTray;

    /// <summary>
    /// Debug only adds log lines; behaviour is otherwise the same.
    /// </summary>
    [Header("Debugging")]
    public bool debug = false;

    // Internal State
    private float m_currentAngle;
    /// <summary>
    /// This is true between BeginInteraction and EndInteraction. It suspends gravity and Poke.
    /// </summary>
    private bool m_isBeingHeld;
    /// <summary>
    /// This is set by a mislatch, a LatchGate block or a slingshot pop. It is cleared by a grab, a
    /// slap shut or a clean latch.
    /// </summary>
    private bool m_isImperfectlyLatched;
    /// <summary>
    /// This is cleared only after a clean latch on close. A mislatched cover keeps it set.
    /// </summary>
    private bool m_isLatchUnlocked;
    private bool m_hasPlayedInterlockRattle;
    private bool m_hasPlayedLatchRattle;

    // Spent Link State
    private bool m_hasRetainedSpentLink;
    /// <summary>
    /// This is reset whenever the link is cleared.
    /// </summary>
    private bool m_isLinkStubborn;

    // Non-Recip Handle State
    private float m_origHandleForwardSpeed = 1f;
    /// <summary>
    /// The slingshot flag is re-armed when the bolt reaches the rear or is locked. The moving flag
    /// is true while the handle is still travelling at slam speed.
    /// </summary>
    private bool m_hasSlingshottedThisCycle;
    private bool m_isSlingshotMoving;

    // Grab state
    private bool m_hasPlayedOpenSoundThisGrab;
    /// <summary>
    /// This flag is only updated while spent link retention is enabled.
    /// </summary>
    private bool m_wasBeltLoadedLastFrame;
    /// <summary>
    /// This is set to 0.25 s on each retention so that the link cannot be swiped away in the same
    /// moment it appears.
    /// </summary>
    private float m_linkClearCooldown;
    /// <summary>
    /// Written once in Awake. SetAngle builds every rotation from it.
    /// </summary>
    private Vector3 m_initialLocalEuler;
    /// <summary>
    /// The link pose fields are filled only when SpentLinkObject is assigned in Awake.
    /// </summary>
    private Vector3 m_spentLinkInitialLocalPos;
    private Quaternion m_spentLinkInitialLocalRot;
}
