/*
 * A handheld laser designator for calling in strikes. Each update it casts an aim ray from
 * LaserOrigin, places the arrow where the ray lands, and reads the holding hand's buttons. A
 * left/AX press toggles the laser. A short up/BY press cycles the selected strike prefab, and
 * holding up/BY for 0.6 seconds shows the strike-type panel. With the laser on and the panel
 * closed, holding the trigger on a hit for HoldTimeToConfirm seconds checks range and sky
 * clearance, starts a barrage coroutine and begins a cooldown. LaserOrigin, FillBar and StatusText
 * are dereferenced without null checks, so all three must be assigned.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FistVR;

public class LazeTargeting : FVRPhysicalObject
{
	[Header("Laze Settings")]
	public Transform LaserOrigin;
	public LayerMask LazeLayerMask;
	public float HoldTimeToConfirm = 2f;
	public float CooldownTime = 5f;
	public GameObject ArrowIndicator;
	public Image FillBar;
	public Text StatusText;
	public AudioEvent ConfirmedSound;
	public AudioEvent DeniedSound;
	public AudioEvent ErrorSound;
	public float MaxLazeDistance = 500f;
	[Tooltip("List of possible strike prefabs. First is default.")]
	public List<GameObject> StrikePrefabs;
	public float SpawnAltitude = 100f;
	public LayerMask SkyObstructionMask;
	public int StrikeCount = 1;
	public float StrikeInterval = 0.2f;
	public float StrikeSpread = 0f;
	
	[Header("Strike Type UI")]
	public GameObject StrikeTypeUI;
	/// <summary>
	/// Filled by this update's aim ray and read later in the same update for the confirm distance
	/// and impact point.
	/// </summary>
	private RaycastHit hit;
	/// <summary>
	/// Seconds the trigger has been held on a target; reset on confirm, refusal, lost target or
	/// release.
	/// </summary>
	private float holdTimer = 0f;
	/// <summary>
	/// Set to CooldownTime on a confirmed strike and counted down every update; lazing is blocked
	/// while it is above zero.
	/// </summary>
	private float cooldownTimer = 0f;
	private bool isLazing = false;
	private int currentStrikeIndex = 0;
	private bool isStrikeTypeUIActive = false;
	private bool isButtonHeld = false;
	private float buttonHeldTime = 0f;
	/// <summary>
	/// Set once a long hold has toggled the panel, so the timer stops and the following release
	/// does not also cycle the strike type.
	/// </summary>
	private bool hasEventFiredSincePress = false;
	private float holdToOpenStrikeUI = 0.6f; // Hold to open UI
	[Header("Laser Visuals")]

	public LaserLight laserLight;   // Drag your LaserLight component here in Inspector
	public AudioEvent LaserOnSound;
	public AudioEvent LaserOffSound;

	/// <summary>
	/// Gates lazing and drives laserLight.IsActive and the button mesh position.
	/// </summary>
	private bool m_isLaserOn = false;

	[Header("Strike Type Text")]
	public GameObject TextRoot; // Root GameObject for the text UI
	public Text TextField;   
	
	[Header("Strike Knob Visual")]
	public Transform StrikeKnobMesh;
	[Tooltip("Set true for translation, false for rotation, per strike type.")]
	public bool[] UseTranslationForStrike;
	public Vector3 KnobTranslation = new Vector3(0f, 0.02f, 0f);
	public Vector3 KnobRotation = new Vector3(0f, 30f, 0f);
	
	[Header("Laser Button Visual")]
	public Transform LaserButtonMesh;      // Drag your button mesh/child transform here
	public Vector3 LaserButtonDefaultLocalPos = Vector3.zero;
	public Vector3 LaserButtonPressedLocalPos = new Vector3(0f, -0.01f, 0f);
	
	public override void FVRUpdate()
	{
		base.FVRUpdate();

		UpdateLaserVisual();

Vector3 origin = LaserOrigin.position;
Vector3 direction = LaserOrigin.forward;
// The ray reaches 1000 units, further than the default MaxLazeDistance of 500, so a hit at 700 is
// found and lit but refused as too far on confirm.
float maxDist = 1000f;
bool hitSomething = Physics.Raycast(origin, direction, out hit, maxDist, LazeLayerMask);

Vector3 aimPoint;
Vector3 aimNormal;

if (hitSomething)
{
    aimPoint = hit.point;
    aimNormal = hit.normal;
}
else
{
    // With no hit, the arrow still shows at full ray length, pointing up.
    aimPoint = origin + direction * maxDist;
    aimNormal = Vector3.up;
}

// Arrow can indicate either where you actually hit, or the max aim point
if (ArrowIndicator != null)
{
    ArrowIndicator.transform.position = aimPoint;
    ArrowIndicator.transform.up = aimNormal;
    ArrowIndicator.SetActive(true);
}

		if (LaserButtonMesh != null)
		{
			LaserButtonMesh.localPosition = m_isLaserOn ? LaserButtonPressedLocalPos : LaserButtonDefaultLocalPos;
		}
			// m_hand is null when not held, so input is skipped but the cooldown below still
			// ticks.
			FVRViveHand hand = m_hand;
			if (hand != null)
			{
				Vector2 touchpad = hand.Input.TouchpadAxes;
				bool upPressed = (hand.IsInStreamlinedMode && hand.Input.BYButtonDown) ||
								 (!hand.IsInStreamlinedMode && hand.Input.TouchpadDown && Vector2.Angle(touchpad, Vector2.up) <= 45f);

				// In touchpad mode any touchpad release counts, whatever direction was pressed;
				// isButtonHeld keeps a left press from acting as an up release.
				bool upReleased = (hand.IsInStreamlinedMode && hand.Input.BYButtonUp) ||
								  (!hand.IsInStreamlinedMode && hand.Input.TouchpadUp);

				// In touchpad mode this takes a press within 45 degrees of left, and streamlined
				// mode uses AX.
				bool downPressed = (hand.IsInStreamlinedMode && hand.Input.AXButtonDown) ||
								   (!hand.IsInStreamlinedMode && hand.Input.TouchpadDown && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left) < 45f);

if (downPressed)
{
    ToggleLaser();
}

				// --- Handle button hold for strike selection UI ---
				if (upPressed)
				{
					isButtonHeld = true;
					hasEventFiredSincePress = false;
					buttonHeldTime = 0f;
				}
				// A long hold turns the panel on, and this release turns it off again, so the
				// panel stays visible only while the button is held.
				if (upReleased && isButtonHeld)
				{
					// On quick press, cycle strike type
					if (!hasEventFiredSincePress && buttonHeldTime < holdToOpenStrikeUI)
					{
						if (StrikePrefabs != null && StrikePrefabs.Count > 0)
						{
							// Wraps around: with 3 prefabs, index 2 goes to 0.
							currentStrikeIndex = (currentStrikeIndex + 1) % StrikePrefabs.Count;
							// Update UI text/status to new strike
							ShowStrikeText();
                            UpdateStrikeKnobVisual();
						}
					}
					isButtonHeld = false;
					buttonHeldTime = 0f;

					// On release, close the UI if open
					if (isStrikeTypeUIActive)
					{
						isStrikeTypeUIActive = false;
						if (StrikeTypeUI != null)
							StrikeTypeUI.SetActive(false);
					}
				}

				// Handle button hold timer
				if (isButtonHeld && !hasEventFiredSincePress)
				{
					// Accumulates per frame only until the threshold fires, once per press.
					buttonHeldTime += Time.deltaTime;
					if (buttonHeldTime >= holdToOpenStrikeUI)
					{
						hasEventFiredSincePress = true;
						isStrikeTypeUIActive = !isStrikeTypeUIActive;
						if (StrikeTypeUI != null)
							StrikeTypeUI.SetActive(isStrikeTypeUIActive);
						if (isStrikeTypeUIActive)
						{
							ShowStrikeText();
						}
					}
				}

				// ----- Main Laze Logic -----
				if (m_isLaserOn && hand.Input.TriggerPressed && cooldownTimer <= 0f && !isStrikeTypeUIActive)
				{
					if (hitSomething)
					{
						holdTimer += Time.deltaTime;
						// Holding 1 second with HoldTimeToConfirm 2 gives a half-filled bar.
						FillBar.fillAmount = holdTimer / HoldTimeToConfirm;
						StatusText.text = "Lazing...";

						if (holdTimer >= HoldTimeToConfirm)
						{
							float distance = hit.distance;
							bool tooFar = distance > MaxLazeDistance;
							// Casts down from SpawnAltitude above the hit point for exactly
							// SpawnAltitude, so any SkyObstructionMask collider in that column
							// refuses the strike.
							bool blockedAbove = Physics.Raycast(hit.point + Vector3.up * SpawnAltitude, Vector3.down, SpawnAltitude, SkyObstructionMask);

							if (tooFar)
							{
								StatusText.text = "Target too far!";
								FillBar.color = Color.red;
								SM.PlayCoreSound(FVRPooledAudioType.UIChirp, DeniedSound, hit.point);
								holdTimer = 0f;
								// A refusal sets no cooldown and returns early, skipping the
								// cooldown block at the end of this update.
								return;
							}

							if (blockedAbove)
							{
								StatusText.text = "No sky sight!";
								FillBar.color = Color.red;
								SM.PlayCoreSound(FVRPooledAudioType.UIChirp, ErrorSound, hit.point);
								holdTimer = 0f;
								return;
							}

							// Firing barrage instead of single spawn:
							StartCoroutine(SpawnStrikeBarrage(
								hit.point,
								StrikeCount,
								StrikeInterval,
								StrikeSpread,
							    SpawnAltitude
								));
							SM.PlayCoreSound(FVRPooledAudioType.UIChirp, ConfirmedSound, hit.point);
							StatusText.text = "Strike Confirmed!";
							FillBar.color = Color.green;
							cooldownTimer = CooldownTime;
							holdTimer = 0f;
						}
					}
					else
					{
						StatusText.text = "No Target";
						FillBar.color = Color.red;
						FillBar.fillAmount = 0f;
						holdTimer = 0f;
					}
				}
				else
				{
					// Reached when the trigger is released, the laser is switched off or the panel
					// opens mid-hold; because holdTimer is zeroed just after, "Cancelled" is
					// reported once.
					if (holdTimer > 0f && cooldownTimer <= 0f)
					{
						SM.PlayCoreSound(FVRPooledAudioType.UIChirp, DeniedSound, transform.position);
						StatusText.text = "Cancelled";
						FillBar.color = Color.red;
					}
					holdTimer = 0f;
					FillBar.fillAmount = 0f;
				}
			}

			// Ticks down whether or not the device is held.
			if (cooldownTimer > 0f)
			{
				cooldownTimer -= Time.deltaTime;
				StatusText.text = "Cooldown...";
				FillBar.color = Color.yellow;
			}
	}
	
		public void ToggleLaser()
		{
			// Also reasserted each update by UpdateLaserVisual, which copies m_isLaserOn to
			// laserLight.
			m_isLaserOn = !m_isLaserOn;
			if (laserLight != null)
				laserLight.IsActive = m_isLaserOn;
			if (m_isLaserOn && LaserOnSound != null)
				SM.PlayCoreSound(FVRPooledAudioType.UIChirp, LaserOnSound, transform.position);
			else if (!m_isLaserOn && LaserOffSound != null)
				SM.PlayCoreSound(FVRPooledAudioType.UIChirp, LaserOffSound, transform.position);
		}


	
	
		
	/// <summary>
	/// Clamps rather than wraps: with 3 prefabs, 7 becomes 2 and -1 becomes 0; does nothing when
	/// the list is empty or null.
	/// </summary>
	public void SetStrikeIndex(int idx)
{
    if (StrikePrefabs == null || StrikePrefabs.Count == 0) return;
    currentStrikeIndex = Mathf.Clamp(idx, 0, StrikePrefabs.Count - 1);
    ShowStrikeText();
    UpdateStrikeKnobVisual();
}


		private void ShowStrikeText()
		{
			if (TextField != null && StrikePrefabs != null && StrikePrefabs.Count > 0)
			{
				TextField.text = "Strike: " + StrikePrefabs[currentStrikeIndex].name;
				if (TextRoot != null)
					TextRoot.SetActive(true);
				
				// Stopping by name works because the coroutine is also started by name; restarting
				// it keeps the text up a full second after the latest change.
				StopCoroutine("HideStrikeText");
				StartCoroutine("HideStrikeText");
			}
	
			// Optionally update your main StatusText too:
			if (StatusText != null && StrikePrefabs != null && StrikePrefabs.Count > 0)
			{
				StatusText.text = "Strike: " + StrikePrefabs[currentStrikeIndex].name;
			}
		}
	
		private IEnumerator HideStrikeText()
		{
			yield return new WaitForSeconds(1.0f);
			if (TextRoot != null)
				TextRoot.SetActive(false);
		}
	
		/// <summary>
		/// Spawns count prefabs at altitude above target, waiting interval after each one,
		/// including the last; a count of 0 spawns nothing. Spread offsets x and z independently
		/// within plus or minus spread.
		/// </summary>
		IEnumerator SpawnStrikeBarrage(Vector3 target, int count, float interval, float spread, float altitude)
		{
			Debug.Log("SpawnStrikeBarrage called. Prefab count: " + (StrikePrefabs != null ? StrikePrefabs.Count.ToString() : "null"));
			for (int i = 0; i < count; i++)
			{
				Vector3 offset = spread > 0 ? new Vector3(
					Random.Range(-spread, spread),
					0,
					Random.Range(-spread, spread)) : Vector3.zero;
				Vector3 spawnPos = target + offset + Vector3.up * altitude;
				// currentStrikeIndex is read at each shot, so cycling the type mid-barrage changes
				// the remaining spawns.
				if (StrikePrefabs != null && StrikePrefabs.Count > 0 && StrikePrefabs[currentStrikeIndex] != null)
				{
					Debug.Log("Spawning prefab: " + StrikePrefabs[currentStrikeIndex].name + " at " + spawnPos);
					GameObject.Instantiate(StrikePrefabs[currentStrikeIndex], spawnPos, Quaternion.identity);
				}
				else
				{
					Debug.LogError("Strike prefab is null or not assigned!");
				}
				yield return new WaitForSeconds(interval);
			}
		}
		private void UpdateStrikeKnobVisual()
		{
			if (StrikeKnobMesh == null || StrikePrefabs == null || StrikePrefabs.Count == 0)
				return;

			// Offsets scale with the index: index 2 with translation (0, 0.02, 0) gives (0, 0.04,
			// 0), or with rotation (0, 30, 0) gives 60 degrees about y.
			int idx = currentStrikeIndex;
			bool useTranslation = false;
			if (UseTranslationForStrike != null && idx < UseTranslationForStrike.Length)
				useTranslation = UseTranslationForStrike[idx];

			if (useTranslation)
			{
				StrikeKnobMesh.localPosition = KnobTranslation * idx;
				StrikeKnobMesh.localRotation = Quaternion.identity;
			}
			else
			{
				StrikeKnobMesh.localPosition = Vector3.zero;
				StrikeKnobMesh.localRotation = Quaternion.Euler(KnobRotation * idx);
			}
		}
/// <summary>
/// Keeps the laser aperture on LaserOrigin's pose and its on state in step with m_isLaserOn each
/// update.
/// </summary>
private void UpdateLaserVisual()
{
    if (laserLight == null || LaserOrigin == null)
        return;

    laserLight.LaserAperture.position = LaserOrigin.position;
    laserLight.LaserAperture.rotation = LaserOrigin.rotation;
    laserLight.IsActive = m_isLaserOn;
}
}
