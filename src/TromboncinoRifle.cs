/*
 * Extends the bolt-action rifle with a second receiver. One bolt handle can sit on either the main
 * (Carcano) receiver or the side launcher, and whichever receiver holds it decides which trigger
 * path, hammer and bolt-driving code runs. Firing the side receiver spends a round in the
 * propellant chamber and, if the cup chamber holds an unspent grenade, launches it from a separate
 * muzzle. The side handle reports its movement through UpdateTromboncinoBolt, which cocks the side
 * hammer and ejects the propellant round when the bolt state changes. Clip ejection is overridden
 * so clips still holding rounds are thrown out of the top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

public class TromboncinoRifle : BoltActionRifle
{
	[Header("Tromboncino Launcher Receiver")]
	[Tooltip("The secondary bolt handle mounted on the Tromboncino side receiver.")]
	public TromboncinoBoltHandle TromboncinoBolt;

	[Tooltip("Single-shot breech chamber on the Tromboncino accepting 6.5x52mm propellant rounds.")]
	public FVRFireArmChamber PropellantChamber;

	[Tooltip("Muzzle-loaded cup chamber on the Tromboncino accepting caseless S.R.2 grenade rounds.")]
	public FVRFireArmChamber GrenadeChamber;

	[Tooltip("Muzzle transform at the tip of the Tromboncino cup from which grenades launch.")]
	public Transform TromboncinoMuzzle;

	[Tooltip("Ejection point for spent 6.5x52mm propellant casings on the Tromboncino receiver.")]
	public Transform TromboncinoEjectionPos;

	[Tooltip("Chamber anchor transform for propellant extraction animation.")]
	public Transform TromboncinoExtraction_ChamberPos;

	[Tooltip("Rearward extraction anchor transform for propellant ejection animation.")]
	public Transform TromboncinoExtraction_Ejecting;

	[Tooltip("Particle systems located at the 4 gas ports around the Tromboncino bullet trap.")]
	public ParticleSystem[] TromboncinoGasPorts;

	[Tooltip("Optional safety wing display mesh located on the Tromboncino side bolt.")]
	public Transform TromboncinoSafetyDisplay;

	[Tooltip("Optional striker/cocking-piece display transform on the Tromboncino bolt.")]
	public Transform TromboncinoHammer;

	[Tooltip("Local Z position of the Tromboncino striker when uncocked.")]
	public float TromboncinoHammerUncocked;

	[Tooltip("Local Z position of the Tromboncino striker when cocked.")]
	public float TromboncinoHammerCocked;

	[Tooltip("If true, animates TromboncinoHammer between uncocked and cocked positions.")]
	public bool HasTromboncinoVisualHammer;

	[Tooltip("Audio event played when firing the Tromboncino with an empty cup (falls back to Carcano shot if unassigned).")]
	public AudioEvent PropellantShot;

	[Tooltip("Audio event played when launching an S.R.2 grenade out of the cup.")]
	public AudioEvent GrenadeShot;

	[Tooltip("Optional recoil profile applied when launching a grenade from the Tromboncino.")]
	public FVRFireArmRecoilProfile TromboncinoRecoilProfile;

	[Tooltip("Optional stocked recoil profile applied when launching a grenade from the Tromboncino.")]
	public FVRFireArmRecoilProfile TromboncinoRecoilProfileStocked;

	[Tooltip("Sound played if a player tries to insert a second bolt while one is already mounted.")]
	public AudioEvent AudEvent_BoltRejected;

	[Tooltip("Transform at the top of the Carcano receiver where partial clips pop upward (green Y axis = eject direction).")]
	public Transform PartialClipTopEjectPos;

	/// <summary>
	/// Side hammer state, kept apart from the base m_isHammerCocked that the Carcano bolt uses. It
	/// is changed only through CockTromboncinoHammer and DropTromboncinoHammer, so the striker
	/// display stays in step with it.
	/// </summary>
	private bool m_isTromboncinoCocked;
	/// <summary>
	/// While set, FiringSystem returns at once and m_hasTriggerCycled is held false. It clears in
	/// UpdateInteraction once the trigger falls to TriggerResetThreshold or below.
	/// </summary>
	private bool m_requireTriggerReset;
	/// <summary>
	/// Set by LoadMag for a clip with no rounds. The next FVRUpdate consumes it and drops the clip
	/// only if the clip is still empty then.
	/// </summary>
	private bool m_pendingEmptyClipDrop;
	/// <summary>
	/// Null when the base handle is some other type, and then every Carcano check below counts as
	/// not mounted.
	/// </summary>
	private TromboncinoBoltHandle m_carcanoBolt;

	[Tooltip("Enables verbose console logging for debugging.")]
	public bool EnableDebugLogging = false;

	[Header("Carcano En-Bloc & Loading Rules")]
	[Tooltip("If true, allows dropping loose 6.5x52mm rounds directly into the Carcano chamber. If false, requires en-bloc clips.")]
	public bool AllowCarcanoSingleLoading = false;

	[Tooltip("Upward ejection speed when a partial clip has 1 round left.")]
	public float PartialClipEjectSpeedMin = 0.8f;

	[Tooltip("Upward ejection speed when a full clip is ejected via Mag Release.")]
	public float PartialClipEjectSpeedMax = 2.0f;

	[Tooltip("Rotational spin torque applied to partial clips popping out the top.")]
	public float PartialClipSpinTorque = 12.0f;

	[Header("Tromboncino Ballistics & Audio")]
	[Tooltip("Launch velocity multiplier applied to S.R.2 grenades fired from the Tromboncino cup.")]
	public float TromboncinoVelocityMultiplier = 1.0f;

	[Tooltip("If true, also plays the environmental shot tail from the grenade round when launching.")]
	public bool PlayLauncherShotTail = true;

	/// <summary>
	/// Set from the frame a swipe starts in the accepted half of the touchpad until touch-up or
	/// EndInteraction. The bolt is driven only on frames after the starting one.
	/// </summary>
	private bool m_wasTromboncinoQuickboltTouching;

	/// <summary>
	/// Last travel fraction reported by the side handle. It places the propellant proxy between the
	/// chamber anchor (0) and the ejecting anchor (1).
	/// </summary>
	private float m_tromboncinoBoltLerp = 1f;
	/// <summary>
	/// Both states start at Rear, so a first UpdateTromboncinoBolt call that reports Rear is not a
	/// transition and neither cocks nor ejects.
	/// </summary>
	private BoltActionRifle_Handle.BoltActionHandleState m_curTromboncinoBoltState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
	private BoltActionRifle_Handle.BoltActionHandleState m_lastTromboncinoBoltState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
	/// <summary>
	/// Zero marks "no previous touch point" and is restored whenever the touch is lost.
	/// </summary>
	private Vector2 m_lastTromboncinoTPPoint = Vector2.zero;

	public bool IsTromboncinoCocked => m_isTromboncinoCocked;

	/// <summary>
	/// Points both extra chambers at this firearm and adds each to FChambers once; the Contains
	/// check stops a repeat entry when the list already has it. The Carcano chamber takes loose
	/// rounds only when AllowCarcanoSingleLoading is set.
	/// </summary>
	public override void Awake()
	{
		base.Awake();
		m_carcanoBolt = BoltHandle as TromboncinoBoltHandle;

		if (Chamber != null)
		{
			Chamber.IsManuallyChamberable = AllowCarcanoSingleLoading;
		}

		if (PropellantChamber != null)
		{
			PropellantChamber.Firearm = this;
			PropellantChamber.IsManuallyChamberable = true;
			PropellantChamber.IsManuallyExtractable = true;
			if (!FChambers.Contains(PropellantChamber))
			{
				FChambers.Add(PropellantChamber);
			}
		}

		if (GrenadeChamber != null)
		{
			GrenadeChamber.Firearm = this;
			GrenadeChamber.IsAccessible = true;
			GrenadeChamber.IsManuallyChamberable = true;
			GrenadeChamber.IsManuallyExtractable = true;
			if (!FChambers.Contains(GrenadeChamber))
			{
				FChambers.Add(GrenadeChamber);
			}
		}

		// Starts the side safety mesh at the same position as the main selector.
		SyncSafetyDisplays();
	}

	/// <summary>
	/// Returns the Carcano handle first, so it wins if both are mounted. Returns null when neither
	/// is mounted, which ToggleFireSelector treats as nothing to do.
	/// </summary>
	public TromboncinoBoltHandle GetActiveBolt()
	{
		if (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted)
		{
			return m_carcanoBolt;
		}

		if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
		{
			return TromboncinoBolt;
		}
		return null;
	}

	/// <summary>
	/// True only when neither receiver holds a bolt; for example, a mounted Carcano bolt alone
	/// makes it false.
	/// </summary>
	public bool CanAcceptBolt()
	{
		bool carcanoMounted = (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted);
		bool tromboncinoMounted = (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted);
		return !carcanoMounted && !tromboncinoMounted;
	}

	/// <summary>
	/// An unmounted handle can never move. A mounted one follows the base CanBoltMove rule.
	/// </summary>
	public bool CanReceiverBoltMove(TromboncinoBoltHandle handle)
	{
		if (handle == null || !handle.IsBoltMounted)
		{
			return false;
		}
		return base.CanBoltMove();
	}

	/// <summary>
	/// Clearing m_hasTriggerCycled here stops the same pull that released the bolt from also
	/// firing.
	/// </summary>
	public void NotifyTriggerUsedForBoltRelease()
	{
		this.m_requireTriggerReset = true;
		this.m_hasTriggerCycled = false;
		if (EnableDebugLogging)
		{
			Debug.Log("[TromboncinoRifle] Trigger used for bolt release; trigger reset required before firing.");
		}
	}

	/// <summary>
	/// Uses the same Carcano-first order as GetActiveBolt and returns false when no bolt is
	/// mounted.
	/// </summary>
	public bool IsActiveHammerCocked()
	{
		if (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted)
		{
			return this.m_isHammerCocked;
		}

		if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
		{
			return this.m_isTromboncinoCocked;
		}
		return false;
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// The drop waits one update after LoadMag instead of running inside it. It rechecks
		// HasARound, so a clip that gained a round in the meantime stays in.
		if (m_pendingEmptyClipDrop)
		{
			m_pendingEmptyClipDrop = false;
			if (Magazine != null && !Magazine.HasARound())
			{
				if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Empty en-bloc clip dropped straight through bottom opening.");
				EjectMag(true);
			}
		}

		if (ReloadTriggerWell != null)
		{
			// The reload well is shut while the mag release is held or the Carcano bolt is mounted
			// and Forward. Clips therefore go in only with that bolt open or absent.
			bool isCarcanoBoltClosed = m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted && m_carcanoBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward;
			bool wellShouldBeActive = !m_isMagReleasePressed && !isCarcanoBoltClosed;

			if (ReloadTriggerWell.activeSelf != wellShouldBeActive)
			{
				ReloadTriggerWell.SetActive(wellShouldBeActive);
			}
		}

		if (GrenadeChamber != null)
		{
			// Clearing a spent grenade and gating access on IsFull means a grenade is never pushed
			// into a cup that is already loaded.
			if (GrenadeChamber.IsFull && GrenadeChamber.IsSpent)
			{
				GrenadeChamber.Unload();
			}
			GrenadeChamber.IsAccessible = !GrenadeChamber.IsFull;
		}
	}

	public override void FVRFixedUpdate()
	{
		base.FVRFixedUpdate();
		// Only overrides the value when the side bolt is mounted; otherwise whatever
		// base.FVRFixedUpdate set stands.
		if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
		{
			IsBreachOpenForGasOut = (m_curTromboncinoBoltState != BoltActionRifle_Handle.BoltActionHandleState.Forward);
		}
	}

	/// <summary>
	/// With the Carcano bolt mounted, or when held by the alt grip, the base handling runs.
	/// Otherwise this method rebuilds the trigger, touchpad and quick-bolt logic for the side bolt,
	/// calls FiringSystem, and may finally pass the hand over to the bolt.
	/// </summary>
	public override void UpdateInteraction(FVRViveHand hand)
	{
		// The reset latch is checked before either path, so it clears on whichever path runs.
		if (m_requireTriggerReset)
		{
			if (hand.Input.TriggerFloat <= TriggerResetThreshold)
			{
				m_requireTriggerReset = false;
				m_hasTriggerCycled = false;
			}
		}

		bool isCarcanoMounted = (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted);

		if (isCarcanoMounted || IsAltHeld)
		{
			base.UpdateInteraction(hand);
			// The base path may have counted this pull as a cycle, so clearing it again keeps the
			// latch in force there too.
			if (m_requireTriggerReset)
			{
				m_hasTriggerCycled = false;
			}
			return;
		}

		// base.UpdateInteraction is skipped on this path, so the hand state it would normally
		// record is set here.
		TouchPadAxes = hand.Input.TouchpadAxes;
		IsHeld = true;
		m_hand = hand;

		// Trigger values are ignored until the trigger has gone below 0.15 once after the grab, so
		// a trigger already squeezed at pickup does not fire.
		if (!m_hasTriggeredUpSinceBegin && hand.Input.TriggerFloat < 0.15f)
		{
			m_hasTriggeredUpSinceBegin = true;
		}

		if (triggerCooldown > 0f)
		{
			triggerCooldown -= Time.deltaTime;
		}

		if (m_hasTriggeredUpSinceBegin)
		{
			m_triggerFloat = hand.Input.TriggerFloat;
		}

		// Hysteresis: a cycle starts at TriggerFiringThreshold and ends at TriggerResetThreshold.
		// DropTromboncinoHammer acts only on a cocked hammer, so holding the trigger fires once.
		if (!m_requireTriggerReset)
		{
			if (!m_hasTriggerCycled)
			{
				if (m_triggerFloat >= TriggerFiringThreshold)
				{
					m_hasTriggerCycled = true;
				}
			}
			else if (m_triggerFloat <= TriggerResetThreshold)
			{
				m_hasTriggerCycled = false;
			}
		}
		else
		{
			m_hasTriggerCycled = false;
		}

		m_isMagReleasePressed = false;
		// doQuickRelease means a quick-release hand-off happens this frame, canTouchpadDrive
		// allows touchpad bolt driving, and canQuickRelease allows quick-release.
		bool doQuickRelease = false;
		bool canTouchpadDrive = false;
		bool canQuickRelease = false;

		TromboncinoBoltHandle activeBolt = this.GetActiveBolt();
		bool isTromboncinoActive = (activeBolt != null && activeBolt == this.TromboncinoBolt);

		if (hand.IsInStreamlinedMode)
		{
			if (HasFireSelectorButton && hand.Input.BYButtonDown) ToggleFireSelector();
			if (HasMagEjectionButton && hand.Input.AXButtonPressed && m_hasTriggeredUpSinceBegin) m_isMagReleasePressed = true;
			// AXButtonPressed holds the release state for as long as the button is down, while
			// AXButtonDown ejects once per press.
			if (HasMagEjectionButton && hand.Input.AXButtonDown && m_hasTriggeredUpSinceBegin) ReleaseCarcanoClip();

			canQuickRelease = true;
			if (Bipod != null && Bipod.IsBipodActive) canQuickRelease = false;
			// Both bolt modes are dropped unless the bolt may move and the side bolt is the active
			// one. The Carcano bolt never uses these paths because the base handles it.
			if (!CanBoltMove() || !isTromboncinoActive) { canTouchpadDrive = false; canQuickRelease = false; }

			// In streamlined mode, quick-release comes from the B/Y button on the alt-grip hand
			// and needs a Forward bolt that uses quick release.
			if (canQuickRelease && AltGrip != null && AltGrip.m_hasTriggeredUpSinceBegin && AltGrip.IsHeld && AltGrip.m_hand.Input.BYButtonDown && activeBolt.UsesQuickRelease && activeBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
			{
				doQuickRelease = true;
			}
		}
		else
		{
			// Down on the touchpad (within 45° of straight down and past magnitude 0.3) holds the
			// mag release.
			if (HasMagEjectionButton && hand.Input.TouchpadPressed && m_hasTriggeredUpSinceBegin && TouchPadAxes.magnitude > 0.3f && Vector2.Angle(TouchPadAxes, Vector2.down) <= 45f)
			{
				m_isMagReleasePressed = true;
			}

			// Gun-rig mode 2 turns on both modes. An active bipod then forces slide driving on and
			// quick-release off.
			if (FistVR.GM.Options.QuickbeltOptions.BoltActionModeSetting == FistVR.QuickbeltOptions.BoltActionMode.Quickbolting)
			{
				canQuickRelease = true;
			}
			if (FistVR.GM.Options.QuickbeltOptions.BoltActionModeSetting == FistVR.QuickbeltOptions.BoltActionMode.Slidebolting)
			{
				canTouchpadDrive = true;
			}
			if (FistVR.GM.Options.ControlOptions.UseGunRigMode2)
			{
				canTouchpadDrive = true;
				canQuickRelease = true;
			}
			if (Bipod != null && Bipod.IsBipodActive)
			{
				canTouchpadDrive = true;
				canQuickRelease = false;
			}
			if (!CanBoltMove() || !isTromboncinoActive) { canTouchpadDrive = false; canQuickRelease = false; }

			// A closed, cocked side bolt with its handle down is not driven from the touchpad.
			if (isTromboncinoActive && m_isTromboncinoCocked && activeBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward && activeBolt.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down)
			{
				canTouchpadDrive = false;
			}

			// Right means quick-release, left means fire selector, and down means clip release.
			// They are tested in that order, so right falls through to the other checks when its
			// conditions fail.
			if (hand.Input.TouchpadDown && TouchPadAxes.magnitude > 0.1f)
			{
				if (canQuickRelease && Vector2.Angle(TouchPadAxes, Vector2.right) <= 45f && activeBolt.UsesQuickRelease && activeBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
				{
					doQuickRelease = true;
				}
				else if (Vector2.Angle(TouchPadAxes, Vector2.left) <= 45f && HasFireSelectorButton)
				{
					ToggleFireSelector();
				}
				else if (Vector2.Angle(TouchPadAxes, Vector2.down) <= 45f && HasMagEjectionButton)
				{
					ReleaseCarcanoClip();
				}
			}
		}

		if (m_hasTriggeredUpSinceBegin && !doQuickRelease)
		{
			if (canTouchpadDrive)
			{
				// Touch driving needs a second support: an alt grip, gun-rig mode 2, or an active
				// bipod.
				if (isTromboncinoActive && (AltGrip != null || FistVR.GM.Options.ControlOptions.UseGunRigMode2 || (Bipod != null && Bipod.IsBipodActive)))
				{
					if (hand.Input.TouchpadTouched)
					{
						Vector2 touchpadAxes = hand.Input.TouchpadAxes;
						if (touchpadAxes.magnitude > 0.1f)
						{
							bool wasTouching = m_wasTromboncinoQuickboltTouching;
							// A swipe starts only when the point is within 90° of (1,1), that is x
							// + y > 0. For example, (0.5, -0.2) starts one and (-0.5, 0.2) does
							// not.
							if (Vector2.Angle(touchpadAxes, Vector2.right + Vector2.up) < 90f && !m_wasTromboncinoQuickboltTouching)
							{
								m_wasTromboncinoQuickboltTouching = true;
							}

							if (m_wasTromboncinoQuickboltTouching)
							{
								// On the starting frame only the point is stored. From the next
								// frame on, the GetSAngle result between the last and current
								// points is divided by 90 and negated, so 45° drives the bolt by
								// -0.5.
								if (wasTouching)
								{
									float sAngle = GetSAngle(touchpadAxes, m_lastTromboncinoTPPoint, hand.CMode);
									activeBolt.DriveTromboncinoBolt(-sAngle / 90f);
								}
							}
							m_lastTromboncinoTPPoint = touchpadAxes;
						}
						else
						{
							m_lastTromboncinoTPPoint = Vector2.zero;
						}
					}
					else
					{
						m_lastTromboncinoTPPoint = Vector2.zero;
					}
				}
			}
		}

		// Lifting the finger ends the swipe, so the next touch has to start again in the accepted
		// half.
		if (hand.Input.TouchpadTouchUp)
		{
			m_wasTromboncinoQuickboltTouching = false;
			m_lastTromboncinoTPPoint = Vector2.zero;
		}

		// Runs before the hand-off below, so a trigger pull on this frame is still processed.
		FiringSystem();

		if (doQuickRelease)
		{
			// The rifle is released from the hand, the side bolt is grabbed, and TPInitiate is
			// called on it. This happens only with an alt grip present.
			if (isTromboncinoActive && AltGrip != null)
			{
				m_wasTromboncinoQuickboltTouching = false;
				m_lastTromboncinoTPPoint = Vector2.zero;
				hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
				hand.HandMadeGrabReleaseSound();
				hand.EndInteractionIfHeld(this);
				this.EndInteraction(hand);
				activeBolt.BeginInteraction(hand);
				hand.ForceSetInteractable(activeBolt);
				activeBolt.TPInitiate();
			}
		}
	}

	/// <summary>
	/// Clears swipe tracking so a later grab does not continue from a stale touch point.
	/// </summary>
	public override void EndInteraction(FVRViveHand hand)
	{
		m_wasTromboncinoQuickboltTouching = false;
		m_lastTromboncinoTPPoint = Vector2.zero;
		base.EndInteraction(hand);
	}

	/// <summary>
	/// Passes PhysicalRelease false, so EjectMag still refuses a clip with rounds while the Carcano
	/// bolt is closed.
	/// </summary>
	public void ReleaseCarcanoClip()
	{
		if (Magazine != null)
		{
			m_magReleaseCurValue = MagReleasePressedValue;
			EjectMag(false);
		}
	}

	public override void LoadMag(FVRFireArmMagazine mag)
	{
		base.LoadMag(mag);
		if (mag != null && !mag.HasARound())
		{
			// Empty en-bloc clip inserted; it drops out on the next update.
			m_pendingEmptyClipDrop = true;
		}
	}

	public override void EjectMag(bool PhysicalRelease = false)
	{
		if (Magazine == null) return;

		bool hasRounds = Magazine.HasARound();

		// A partial clip cannot be released while the Carcano bolt is closed.
		if (hasRounds && !PhysicalRelease)
		{
			if (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted && m_carcanoBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward)
			{
				if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Cannot eject partial clip while Carcano bolt is closed.");
				return;
			}
		}

		// A clip with rounds is always handed to the base with PhysicalRelease true, then moved to
		// the top eject point and thrown.
		if (hasRounds)
		{
			// The clip and its counts are read before base.EjectMag, so the values used below are
			// those from before ejection.
			FVRFireArmMagazine mag = Magazine;
			int remainingRounds = mag.m_numRounds;
			// Max(1, …) keeps the division below from dividing by zero when capacity is 0.
			int capacity = Mathf.Max(1, mag.m_capacity);

			base.EjectMag(true);

			if (mag != null)
			{
				// Route top eject via PartialClipTopEjectPos if assigned
				Transform topEject = PartialClipTopEjectPos != null ? PartialClipTopEjectPos : MagazineEjectPos;
				if (topEject != null)
				{
					mag.transform.position = topEject.position;
					mag.transform.rotation = topEject.rotation;
				}

				// Scale upward force based on remaining rounds
				float t = Mathf.Clamp01((float)remainingRounds / capacity);
				float ejectForce = Mathf.Lerp(PartialClipEjectSpeedMin, PartialClipEjectSpeedMax, t);

				if (mag.RootRigidbody != null)
				{
					Vector3 baseVel = RootRigidbody != null ? RootRigidbody.velocity : Vector3.zero;
					Vector3 ejectDir = PartialClipTopEjectPos != null ? PartialClipTopEjectPos.up : transform.up;

					// The clip inherits the rifle's velocity and the player's filtered movement
					// velocity, then gets the push along the eject direction.
					mag.RootRigidbody.velocity = baseVel + (ejectDir * ejectForce) + FistVR.GM.CurrentMovementManager.GetFilteredVel();
					// Spin is set directly as angular velocity about the rifle's right axis.
					mag.RootRigidbody.angularVelocity = transform.right * PartialClipSpinTorque;
				}

				if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Ejected partial clip upward. Rounds: " + remainingRounds + ", Speed: " + ejectForce.ToString("F2"));
			}
		}
		else
		{
			// Empty clip: standard drop
			base.EjectMag(PhysicalRelease);
			if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Dropped empty clip out bottom.");
		}
	}

	/// <summary>
	/// Switches only with a mounted bolt that is not held, is Forward and has its handle Down. When
	/// RequiresHammerUncockedToToggleFireSelector is set, the active receiver's hammer must also be
	/// down.
	/// </summary>
	public override void ToggleFireSelector()
	{
		TromboncinoBoltHandle activeBolt = GetActiveBolt();
		if (activeBolt == null)
		{
			return;
		}

		if (RequiresHammerUncockedToToggleFireSelector && IsActiveHammerCocked()) return;
		if (activeBolt.IsHeld) return;
		if (activeBolt.HandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward) return;
		if (activeBolt.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Down) return;

		if (FireSelector_Modes.Length > 1)
		{
			// The index wraps around; with 3 modes, index 2 becomes 3 and wraps to 0.
			m_fireSelectorMode++;
			if (m_fireSelectorMode >= FireSelector_Modes.Length)
			{
				m_fireSelectorMode -= FireSelector_Modes.Length;
			}

			PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
			SyncSafetyDisplays();

			if (EnableDebugLogging)
			{
				Debug.Log("[TromboncinoRifle] Safety toggled to: " + FireSelector_Modes[m_fireSelectorMode].ModeType.ToString() + " (Index " + m_fireSelectorMode + "/" + FireSelector_Modes.Length + ")");
			}
		}
	}

	public void SyncSafetyDisplays()
	{
		// Returns early on a null or empty mode list, so the index lookup below never runs against
		// it.
		if (FireSelector_Modes == null || FireSelector_Modes.Length == 0) return;

		float targetSelectorPos = FireSelector_Modes[m_fireSelectorMode].SelectorPosition;

		if (FireSelector_Display != null)
		{
			this.SetAnimatedComponent(FireSelector_Display, targetSelectorPos, FireSelector_InterpStyle, FireSelector_Axis);
		}

		// The secondary display changes only while the index lies inside the secondary mode array.
		if (UsesSecondFireSelectorChange && FireSelector_Display_Secondary != null && FireSelector_Modes_Secondary != null && m_fireSelectorMode < FireSelector_Modes_Secondary.Length)
		{
			this.SetAnimatedComponent(FireSelector_Display_Secondary, FireSelector_Modes_Secondary[m_fireSelectorMode].SelectorPosition, FireSelector_InterpStyle_Secondary, FireSelector_Axis_Secondary);
		}

		if (TromboncinoSafetyDisplay != null)
		{
			// The side safety mirrors the main selector position, style and axis.
			this.SetAnimatedComponent(TromboncinoSafetyDisplay, targetSelectorPos, FireSelector_InterpStyle, FireSelector_Axis);
		}
	}

	public override void FiringSystem()
	{
		// The order matters: the reset latch, then Safe mode, then alt-held or uncycled trigger
		// each stop firing before any hammer is dropped.
		if (m_requireTriggerReset) return;

		if (FireSelector_Modes.Length > 0)
		{
			var modeType = FireSelector_Modes[m_fireSelectorMode].ModeType;
			if (modeType == FireSelectorModeType.Safe)
			{
				return;
			}
		}

		if (IsAltHeld || !m_hasTriggerCycled) return;

		if (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted)
		{
			// Fires at any handle rotation other than Up, as long as the bolt is Forward.
			if (m_carcanoBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward && m_carcanoBolt.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Up)
			{
				DropHammer();
			}
		}
		else if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
		{
			if (TromboncinoBolt.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward && TromboncinoBolt.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Up)
			{
				DropTromboncinoHammer();
			}
		}
	}

	/// <summary>
	/// Does nothing when already cocked, so repeated calls from bolt transitions or restores are
	/// harmless.
	/// </summary>
	public void CockTromboncinoHammer()
	{
		if (!m_isTromboncinoCocked)
		{
			m_isTromboncinoCocked = true;
			if (HasTromboncinoVisualHammer && TromboncinoHammer != null)
			{
				this.SetAnimatedComponent(TromboncinoHammer, TromboncinoHammerCocked, FVRPhysicalObject.InterpStyle.Translate, FVRPhysicalObject.Axis.Z);
			}
		}
	}

	/// <summary>
	/// The hammer sound and FireTromboncino run even with an empty propellant chamber.
	/// FireTromboncino then returns false and nothing launches, so the hammer falls dry.
	/// </summary>
	public void DropTromboncinoHammer()
	{
		if (m_isTromboncinoCocked)
		{
			m_isTromboncinoCocked = false;
			PlayAudioEvent(FirearmAudioEventType.HammerHit, 1f);
			FireTromboncino();

			if (HasTromboncinoVisualHammer && TromboncinoHammer != null)
			{
				this.SetAnimatedComponent(TromboncinoHammer, TromboncinoHammerUncocked, FVRPhysicalObject.InterpStyle.Translate, FVRPhysicalObject.Axis.Z);
			}
		}
	}

	private void PlayCustomGunShotAudio(AudioEvent shotEvent, FVRTailSoundClass tailClass, Vector3 muzzlePos, float loudness)
	{
		// Plays the shot clip through the rifle's shot pool, sends haptics to a holding hand, and
		// adds the environment tail and perceivable sound only when PlayLauncherShotTail is set.
		if (shotEvent != null && m_pool_shot != null)
		{
			m_pool_shot.PlayClip(shotEvent, muzzlePos, null);
		}

		if (IsHeld && m_hand != null && AudioClipSet != null)
		{
			m_hand.ForceTubeKick(AudioClipSet.FTP.Kick_Shot);
			m_hand.ForceTubeRumble(AudioClipSet.FTP.Rumble_Shot_Intensity, AudioClipSet.FTP.Rumble_Shot_Duration);
		}
		if (PlayLauncherShotTail && GM.CurrentPlayerBody != null)
		{
			FVRSoundEnvironment currentSoundEnvironment = GM.CurrentPlayerBody.GetCurrentSoundEnvironment();
			PlayShotTail(tailClass, currentSoundEnvironment, 1f);
			// Needs at least one player entity and uses the first one. The sound's reach is
			// loudness times the environment's travel multiplier.
			if (GM.CurrentSceneSettings != null && GM.CurrentPlayerBody.PlayerEntities != null && GM.CurrentPlayerBody.PlayerEntities.Count > 0)
			{
				float soundTravelDistanceMultByEnvironment = SM.GetSoundTravelDistanceMultByEnvironment(currentSoundEnvironment);
				GM.CurrentSceneSettings.OnPerceiveableSound(loudness, loudness * soundTravelDistanceMultByEnvironment, base.transform.position, GM.CurrentPlayerBody.GetPlayerIFF(), GM.CurrentPlayerBody.PlayerEntities[0]);
			}
		}
	}

	public bool FireTromboncino()
	{
		// Nothing else happens unless the propellant chamber fires; gas ports, audio and recoil
		// all follow that success.
		if (PropellantChamber == null || !PropellantChamber.Fire())
		{
			return false;
		}

		// Falls back to the rifle's main muzzle when no cup muzzle is assigned.
		Transform muzzle = (TromboncinoMuzzle != null) ? TromboncinoMuzzle : GetMuzzle();

		// Read after Fire for its tail class and fallback shot audio.
		FVRFireArmRound sourcePropellant = PropellantChamber.GetRound();

		if (TromboncinoGasPorts != null)
		{
			for (int i = 0; i < TromboncinoGasPorts.Length; i++)
			{
				if (TromboncinoGasPorts[i] != null)
				{
					TromboncinoGasPorts[i].Play();
				}
			}
		}

		bool isTwoHand = IsTwoHandStabilized();
		bool isForegrip = IsForegripStabilized();
		bool isShoulder = IsShoulderStabilized();

		// The grenade launches only if the cup holds an unspent round and its own Fire succeeds.
		// Otherwise control drops through to the vent path below.
		if (GrenadeChamber != null && GrenadeChamber.IsFull && !GrenadeChamber.IsSpent)
		{
			FVRFireArmRound grenadeRound = GrenadeChamber.GetRound();
			if (grenadeRound != null)
			{
				if (GrenadeChamber.Fire())
				{
					float muzzleAccuracyGrenade = GetCombinedMuzzleDeviceAccuracy();
					// Drop and drift are multiplied by about 1/60 to become rotation offsets in
					// degrees.
					float dropAdjGrenade = GetCombinedFixedDrop(AccuracyClass) * 0.0166667f;
					Vector2 driftAdjGrenade = GetCombinedFixedDrift(AccuracyClass) * 0.0166667f;
					for (int j = 0; j < grenadeRound.NumProjectiles; j++)
					{
						if (grenadeRound.BallisticProjectilePrefab != null)
						{
							float spreadGrenade = grenadeRound.ProjectileSpread + muzzleAccuracyGrenade;
							GameObject projectileObject = UnityEngine.Object.Instantiate(grenadeRound.BallisticProjectilePrefab, muzzle.position, muzzle.rotation);
							// Averaging three random points clusters the spread toward the centre
							// and keeps it within spreadGrenade.
							Vector2 spreadOffset = (UnityEngine.Random.insideUnitCircle + UnityEngine.Random.insideUnitCircle + UnityEngine.Random.insideUnitCircle) * 0.33333334f * spreadGrenade;
							// Pitch is random x plus drift y plus drop; yaw is random y plus drift
							// x.
							projectileObject.transform.Rotate(new Vector3(spreadOffset.x + driftAdjGrenade.y + dropAdjGrenade, spreadOffset.y + driftAdjGrenade.x, 0f));
							BallisticProjectile projectile = projectileObject.GetComponent<BallisticProjectile>();
							if (projectile != null)
							{
								// Example: base 50 × chamber 1.0 × TromboncinoVelocityMultiplier
								// 1.2 gives 60.
								projectile.Fire(projectile.MuzzleVelocityBase * GrenadeChamber.ChamberVelocityMultiplier * this.TromboncinoVelocityMultiplier, projectileObject.transform.forward, this, true);
							}
						}
					}

					if (GrenadeShot != null)
					{
						float loudness = AudioClipSet != null ? AudioClipSet.Loudness_Primary : 60f;
						PlayCustomGunShotAudio(GrenadeShot, grenadeRound.TailClass, muzzle.position, loudness);
					}
					else if (PropellantShot != null)
					{
						float loudness = AudioClipSet != null ? AudioClipSet.Loudness_Primary : 60f;
						PlayCustomGunShotAudio(PropellantShot, grenadeRound.TailClass, muzzle.position, loudness);
					}
					else if (sourcePropellant != null && GM.CurrentPlayerBody != null)
					{
						PlayAudioGunShot(sourcePropellant, GM.CurrentPlayerBody.GetCurrentSoundEnvironment(), 0.75f);
					}

					// Unloaded right after the launch, so the cup is empty and accessible again on
					// the next update.
					GrenadeChamber.Unload();

					// The stocked profile is used only when shoulder-stabilized and assigned;
					// otherwise TromboncinoRecoilProfile is passed even if it is null.
					FVRFireArmRecoilProfile recoilProfile = (isShoulder && TromboncinoRecoilProfileStocked != null) ? TromboncinoRecoilProfileStocked : TromboncinoRecoilProfile;
					this.Recoil(isTwoHand, isForegrip, isShoulder, recoilProfile, 1f);

					if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Fired Tromboncino grenade! Bullet trapped, gas propelled S.R.2.");
					return true;
				}
			}
		}

		if (PropellantShot != null)
		{
			// Vent path: the propellant fired with no launchable grenade, so only the propellant
			// sound and unprofiled recoil follow.
			FVRTailSoundClass tailClass = sourcePropellant != null ? sourcePropellant.TailClass : default(FVRTailSoundClass);
			float loudness = AudioClipSet != null ? AudioClipSet.Loudness_Primary : 50f;
			PlayCustomGunShotAudio(PropellantShot, tailClass, muzzle.position, loudness);
		}
		else if (sourcePropellant != null && GM.CurrentPlayerBody != null)
		{
			PlayAudioGunShot(sourcePropellant, GM.CurrentPlayerBody.GetCurrentSoundEnvironment(), 0.75f);
		}

		this.Recoil(isTwoHand, isForegrip, isShoulder, null, 1f);

		if (EnableDebugLogging) Debug.Log("[TromboncinoRifle] Fired Tromboncino propellant without grenade in cup (vented gas only).");
		return true;
	}

	/// <summary>
	/// Called by the side handle with its state and travel. Cocking and ejection happen only on the
	/// frame the state changes, and the returned round is non-null only when the catch is held and
	/// the ejected round is unfired.
	/// </summary>
	public FVRFireArmRound UpdateTromboncinoBolt(BoltActionRifle_Handle.BoltActionHandleState state, float lerp, bool isCatchHeld)
	{
		FVRFireArmRound result = null;
		m_curTromboncinoBoltState = state;
		m_tromboncinoBoltLerp = lerp;

		// The state is still recorded so that later transitions compare against it.
		if (PropellantChamber == null)
		{
			m_lastTromboncinoBoltState = m_curTromboncinoBoltState;
			return null;
		}

		if (m_curTromboncinoBoltState == BoltActionRifle_Handle.BoltActionHandleState.Rear && m_lastTromboncinoBoltState != BoltActionRifle_Handle.BoltActionHandleState.Rear)
		{
			if (CockType == HammerCockType.OnBack)
			{
				CockTromboncinoHammer();
			}

			if (PropellantChamber.IsFull)
			{
				Transform trombEjection = (TromboncinoEjectionPos != null) ? TromboncinoEjectionPos : EjectionPos;
				// The round is thrown rightward and upward by the base ejection forces and spun
				// about the rifle's up axis, starting from the side ejection point or the main
				// one.
				FVRFireArmRound ejectedRound = PropellantChamber.EjectRound(trombEjection.position, base.transform.right * RightwardEjectionForce + base.transform.up * UpwardEjectionForce, base.transform.up * YSpinEjectionTorque, trombEjection.position, trombEjection.rotation, false);
				PlayAudioEvent(FirearmAudioEventType.HandleBack, 1f);

				// Hand the ejected round to the caller when the catch is held and the round is unfired
				if (isCatchHeld && ejectedRound != null && !ejectedRound.IsSpent)
				{
					result = ejectedRound;
				}
			}
			else
			{
				PlayAudioEvent(FirearmAudioEventType.HandleBackEmpty, 1f);
			}
		}
		else if (m_curTromboncinoBoltState == BoltActionRifle_Handle.BoltActionHandleState.Forward && m_lastTromboncinoBoltState != BoltActionRifle_Handle.BoltActionHandleState.Forward)
		{
			if (CockType == HammerCockType.OnForward)
			{
				CockTromboncinoHammer();
			}

			if (PropellantChamber.IsFull)
			{
				PlayAudioEvent(FirearmAudioEventType.HandleForward, 1f);
			}
			else
			{
				PlayAudioEvent(FirearmAudioEventType.HandleForwardEmpty, 1f);
			}
		}

		// Open for loading only while the side bolt is mounted and not Forward and the chamber is
		// empty; any other case closes it.
		if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted && m_curTromboncinoBoltState != BoltActionRifle_Handle.BoltActionHandleState.Forward && !PropellantChamber.IsFull)
		{
			PropellantChamber.IsAccessible = true;
		}
		else
		{
			PropellantChamber.IsAccessible = false;
		}

		// Slides the chambered proxy along the bolt's travel; for example, lerp 0.5 puts it
		// halfway between the chamber and ejecting anchors.
		if (PropellantChamber.IsFull && PropellantChamber.ProxyRound != null && TromboncinoExtraction_ChamberPos != null && TromboncinoExtraction_Ejecting != null)
		{
			PropellantChamber.ProxyRound.position = Vector3.Lerp(TromboncinoExtraction_ChamberPos.position, TromboncinoExtraction_Ejecting.position, m_tromboncinoBoltLerp);
			PropellantChamber.ProxyRound.rotation = Quaternion.Slerp(TromboncinoExtraction_ChamberPos.rotation, TromboncinoExtraction_Ejecting.rotation, m_tromboncinoBoltLerp);
		}

		// Stored last so both transition checks above compared against the previous call.
		m_lastTromboncinoBoltState = m_curTromboncinoBoltState;
		return result;
	}

	/// <summary>
	/// Records the side bolt's state and travel with no transition, for a forced mount or removal:
	/// nothing is cocked, ejected or played, and chamber access and the proxy follow the new state.
	/// </summary>
	public void ForceTromboncinoBoltState(BoltActionRifle_Handle.BoltActionHandleState state, float lerp)
	{
		m_lastTromboncinoBoltState = state;
		UpdateTromboncinoBolt(state, lerp, false);
	}

	/// <summary>
	/// When the side bolt is mounted, the copy gets it mounted there too. The side hammer is cocked
	/// to match, and unspent chamber rounds are recreated by round class.
	/// </summary>
	public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
	{
		GameObject copyObject = base.DuplicateFromSpawnLock(hand);
		TromboncinoRifle copy = copyObject.GetComponent<TromboncinoRifle>();
		if (copy != null)
		{
			if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
			{
				copy.SetVaultBoltLocation("Tromboncino");
			}
			else if (m_carcanoBolt != null && !m_carcanoBolt.IsBoltMounted)
			{
				copy.SetVaultBoltLocation("Carcano");
			}

			if (m_isTromboncinoCocked)
			{
				copy.CockTromboncinoHammer();
			}

			if (PropellantChamber != null && PropellantChamber.IsFull && !PropellantChamber.IsSpent && copy.PropellantChamber != null)
			{
				copy.PropellantChamber.Autochamber(PropellantChamber.GetRound().RoundClass);
			}
			if (GrenadeChamber != null && GrenadeChamber.IsFull && !GrenadeChamber.IsSpent && copy.GrenadeChamber != null)
			{
				copy.GrenadeChamber.Autochamber(GrenadeChamber.GetRound().RoundClass);
			}
		}
		return copyObject;
	}

	/// <summary>
	/// "Tromboncino" and "None" are matched exactly, and any other string mounts the Carcano bolt.
	/// Each branch unmounts before it mounts, so the two handles are never both set mounted. Safety
	/// displays resync afterward.
	/// </summary>
	public void SetVaultBoltLocation(string location)
	{
		if (location == "Tromboncino")
		{
			if (m_carcanoBolt != null)
			{
				m_carcanoBolt.ForceSetMountedState(false);
			}
			if (TromboncinoBolt != null)
			{
				TromboncinoBolt.ForceSetMountedState(true);
			}
		}
		else if (location == "None")
		{
			if (m_carcanoBolt != null)
			{
				m_carcanoBolt.ForceSetMountedState(false);
			}
			if (TromboncinoBolt != null)
			{
				TromboncinoBolt.ForceSetMountedState(false);
			}
		}
		else
		{
			if (TromboncinoBolt != null)
			{
				TromboncinoBolt.ForceSetMountedState(false);
			}
			if (m_carcanoBolt != null)
			{
				m_carcanoBolt.ForceSetMountedState(true);
			}
		}
		SyncSafetyDisplays();
	}

	public override Dictionary<string, string> GetFlagDic()
	{
		// Saves bolt location as "Carcano", "Tromboncino" or "None" using the Carcano-first order.
		// The hammer is saved as "Cocked" or "Uncocked", and chamber round classes are saved as
		// integers only for full chambers.
		Dictionary<string, string> dict = base.GetFlagDic();
		string activeBoltLocation = "None";
		if (m_carcanoBolt != null && m_carcanoBolt.IsBoltMounted)
		{
			activeBoltLocation = "Carcano";
		}
		else if (TromboncinoBolt != null && TromboncinoBolt.IsBoltMounted)
		{
			activeBoltLocation = "Tromboncino";
		}
		dict.Add("TromboncinoBoltLocation", activeBoltLocation);
		dict.Add("TromboncinoHammerState", m_isTromboncinoCocked ? "Cocked" : "Uncocked");

		if (PropellantChamber != null && PropellantChamber.IsFull && PropellantChamber.GetRound() != null)
		{
			dict.Add("PropellantRoundClass", ((int)PropellantChamber.GetRound().RoundClass).ToString());
			dict.Add("PropellantRoundSpent", PropellantChamber.IsSpent ? "True" : "False");
		}
		if (GrenadeChamber != null && GrenadeChamber.IsFull && GrenadeChamber.GetRound() != null)
		{
			dict.Add("GrenadeRoundClass", ((int)GrenadeChamber.GetRound().RoundClass).ToString());
		}
		return dict;
	}

	public override void ConfigureFromFlagDic(Dictionary<string, string> f)
	{
		// Every key is optional. A missing key leaves that part as base configuration set it, and
		// a round class that fails to parse is skipped.
		base.ConfigureFromFlagDic(f);
		if (f.ContainsKey("TromboncinoBoltLocation"))
		{
			SetVaultBoltLocation(f["TromboncinoBoltLocation"]);
		}
		if (f.ContainsKey("TromboncinoHammerState") && f["TromboncinoHammerState"] == "Cocked")
		{
			CockTromboncinoHammer();
		}

		if (PropellantChamber != null && f.ContainsKey("PropellantRoundClass"))
		{
			if (int.TryParse(f["PropellantRoundClass"], out int propClass))
			{
				// The spent state is applied after Autochamber, then the proxy display is
				// refreshed so the chamber shows a fired round.
				PropellantChamber.Autochamber((FireArmRoundClass)propClass);
				if (f.ContainsKey("PropellantRoundSpent") && f["PropellantRoundSpent"] == "True")
				{
					PropellantChamber.IsSpent = true;
					PropellantChamber.UpdateProxyDisplay();
				}
			}
		}

		if (GrenadeChamber != null && f.ContainsKey("GrenadeRoundClass"))
		{
			if (int.TryParse(f["GrenadeRoundClass"], out int gndClass))
			{
				GrenadeChamber.Autochamber((FireArmRoundClass)gndClass);
			}
		}
	}
}
