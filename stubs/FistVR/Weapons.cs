// Stand-in for the game (FistVR), not the game's code: the closed-bolt weapon and the bolt-action
// rifle with their bolts and handles, reduced to the state and calls that the project's scripts
// use. The game's bolt motion is not re-created: a run sets bolt positions and states itself.
using UnityEngine;

namespace FistVR
{
    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public ClosedBoltHandle Handle;
        public FVRFireArmChamber Chamber;
        public bool ReciprocatesOnShot = true;
        public bool m_isHammerCocked;
        public bool HasTrigger = true;
        public Transform Trigger;
        public float Trigger_ForwardValue;
        public float Trigger_RearwardValue;
        public Axis TriggerAxis;
        public InterpStyle TriggerInterpStyle = InterpStyle.Rotation;
        public float TriggerFiringThreshold = 0.8f;
        public float TriggerResetThreshold = 0.4f;
        public bool IsMagReleaseButtonHeld;
        public Transform MagazineReleaseButton;
        public InterpStyle MagReleaseInterp;
        public Vector3 MagReleasePressed;
        public Vector3 MagReleaseUnpressed;
        public FVRFirearmMovingProxyRound m_proxy;

        public bool IsHammerCocked { get { return m_isHammerCocked; } }

        public bool HasExtractedRound() { return m_proxy != null && m_proxy.IsFull; }
    }

    public class ClosedBoltHandle : FVRInteractiveObject
    {
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            ForwardToMid,
            Locked,
            LockedToRear,
            Rear
        }

        public ClosedBoltWeapon Weapon;
        public BoltPos CurPos;
        public float Speed_Forward = 5f;
        public float Speed_Rearward = -5f;
        public float m_curBoltSpeed;
        public float m_boltZ_current;
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_LockPoint;
        public Transform Point_Bolt_Rear;
        public bool m_isBoltLocked;

        public bool IsBoltLocked() { return m_isBoltLocked; }

        // The bolt's own travel is the game's; the impulse is recorded as its rearward speed.
        public void ImpartFiringImpulse()
        {
            m_curBoltSpeed = Speed_Rearward;
            Debug.Log("[bolt] " + name + " firing impulse");
        }

        // 1 with the bolt forward, 0 at the lock point.
        public float GetBoltLerpBetweenLockAndFore() { return LerpToFore(Point_Bolt_LockPoint); }

        // 1 with the bolt forward, 0 at the rear.
        public float GetBoltLerpBetweenRearAndFore() { return LerpToFore(Point_Bolt_Rear); }

        private float LerpToFore(Transform from)
        {
            if (Point_Bolt_Forward == null || from == null) return CurPos == BoltPos.Forward ? 1f : 0f;
            return Mathf.InverseLerp(from.localPosition.z, Point_Bolt_Forward.localPosition.z, m_boltZ_current);
        }
    }

    public class BoltActionRifle : FVRFireArm
    {
        public enum HammerCockType
        {
            OnBack,
            OnUp,
            OnClose,
            OnForward
        }

        public enum FireSelectorModeType
        {
            Safe,
            Single
        }

        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public BoltActionRifle_Handle BoltHandle;
        public FVRFireArmChamber Chamber;
        public FireArmRoundType RoundType;
        public float BoltLerp;
        public BoltActionRifle_Handle.BoltActionHandleState CurBoltHandleState;
        public BoltActionRifle_Handle.BoltActionHandleState LastBoltHandleState;
        public HammerCockType CockType;
        public bool m_isHammerCocked;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public FireSelectorMode[] FireSelector_Modes_Secondary;
        public int m_fireSelectorMode;
        public Transform FireSelector_Display;
        public Transform FireSelector_Display_Secondary;
        public InterpStyle FireSelector_InterpStyle;
        public InterpStyle FireSelector_InterpStyle_Secondary;
        public Axis FireSelector_Axis;
        public Axis FireSelector_Axis_Secondary;
        public bool UsesSecondFireSelectorChange;
        public bool HasFireSelectorButton = true;
        public bool HasMagEjectionButton = true;
        public bool RequiresHammerUncockedToToggleFireSelector;
        public GameObject ReloadTriggerWell;
        public Transform EjectionPos;
        public float RightwardEjectionForce = 2f;
        public float UpwardEjectionForce = 1f;
        public float YSpinEjectionTorque = 10f;
        public Transform Extraction_ChamberPos;
        public Transform Extraction_Ejecting;
        public Transform Trigger_Display;
        public float Trigger_ForwardValue;
        public float Trigger_RearwardValue;
        public InterpStyle TriggerInterpStyle = InterpStyle.Rotation;
        public float TriggerFiringThreshold = 0.75f;
        public float TriggerResetThreshold = 0.1f;
        public float MagReleasePressedValue = 1f;
        public float m_magReleaseCurValue;
        public bool m_isMagReleasePressed;
        public float m_triggerFloat;
        public bool m_hasTriggerCycled;
        public Vector2 TouchPadAxes;
        public FVRFirearmMovingProxyRound m_proxy;

        public bool IsHammerCocked { get { return m_isHammerCocked; } }

        public bool HasExtractedRound() { return m_proxy != null && m_proxy.IsFull; }

        public bool CanBoltMove() { return true; }

        // The game's trigger handling, kept to the cycle the scripts rely on: the pull crosses the
        // firing threshold once and must fall back under the reset threshold.
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            TouchPadAxes = hand.Input.TouchpadAxes;
            if (m_hasTriggeredUpSinceBegin) m_triggerFloat = hand.Input.TriggerFloat;
            if (!m_hasTriggerCycled)
            {
                if (m_triggerFloat >= TriggerFiringThreshold) m_hasTriggerCycled = true;
            }
            else if (m_triggerFloat <= TriggerResetThreshold)
            {
                m_hasTriggerCycled = false;
            }
            FiringSystem();
        }

        public virtual void FiringSystem()
        {
            if (m_hasTriggerCycled && CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward) DropHammer();
        }

        public void DropHammer()
        {
            if (!m_isHammerCocked) return;
            m_isHammerCocked = false;
            PlayAudioEvent(FirearmAudioEventType.HammerHit);
            if (Chamber != null && Chamber.Fire())
            {
                Fire(Chamber, GetMuzzle(), true);
                Recoil(IsTwoHandStabilized(), IsForegripStabilized(), IsShoulderStabilized());
            }
        }

        public virtual void ToggleFireSelector()
        {
            if (FireSelector_Modes.Length < 2) return;
            m_fireSelectorMode = (m_fireSelectorMode + 1) % FireSelector_Modes.Length;
            PlayAudioEvent(FirearmAudioEventType.FireSelector);
        }

        // The bolt's own extraction and feeding are the game's; the state is recorded.
        public FVRFireArmRound UpdateBolt(BoltActionRifle_Handle.BoltActionHandleState state, float lerp, bool isCatchHeld)
        {
            LastBoltHandleState = CurBoltHandleState;
            CurBoltHandleState = state;
            BoltLerp = lerp;
            return null;
        }

        // Signed angle in degrees from the previous touchpad point to the current one,
        // counter-clockwise positive.
        public float GetSAngle(Vector2 current, Vector2 last, ControlMode mode)
        {
            float cross = last.x * current.y - last.y * current.x;
            return Vector2.Angle(last, current) * (cross < 0f ? -1f : 1f);
        }
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleState
        {
            Forward,
            Mid,
            Rear
        }

        public enum BoltActionHandleRot
        {
            Up,
            Down
        }

        public BoltActionRifle Rifle;
        public Transform BoltActionHandleRoot;
        public Transform BoltActionHandle;
        public Transform ExtraRotationPiece;
        public bool UsesExtraRotationPiece;
        public Transform Point_Forward;
        public Transform Point_Rearward;
        public Vector3 HandPosOffset;
        public BoltActionHandleState HandleState;
        public BoltActionHandleState LastHandleState;
        public BoltActionHandleRot HandleRot = BoltActionHandleRot.Down;
        public BoltActionHandleRot LastHandleRot = BoltActionHandleRot.Down;
        public float rotAngle;
        public float MinRot;
        public float UnlockThreshold = 70f;
        public bool UsesQuickRelease;
        public bool m_wasTPInitiated;
        public Vector3 m_localHandPos_BoltDown;
        public Vector3 m_localHandPos_BoltUp;
        public Vector3 m_localHandPos_BoltBack;

        public void TPInitiate() { m_wasTPInitiated = true; }

        public override void EndInteraction(FVRViveHand hand)
        {
            m_wasTPInitiated = false;
            base.EndInteraction(hand);
        }

        // Plain stand-in for the game's handle mechanics: at the forward end the handle turns Up
        // while the target is above the bolt root (rifle's up axis) and Down otherwise; only while
        // Up does the root slide to the target's point between Point_Forward and Point_Rearward.
        // Returns true on the call in which the handle, at the forward end, turns from Up back
        // Down (the bolt closed again), else false.
        public bool ManipulateBoltUsingPosition(Vector3 pos, bool touchpadDrive)
        {
            if (BoltActionHandleRoot == null || Point_Forward == null || Point_Rearward == null || Rifle == null) return false;
            Vector3 target = pos - (HandPosOffset.x * BoltActionHandleRoot.right + HandPosOffset.y * BoltActionHandleRoot.up + HandPosOffset.z * BoltActionHandleRoot.forward);
            LastHandleRot = HandleRot;
            bool atFront = Vector3.Distance(BoltActionHandleRoot.position, Point_Forward.position) < 0.001f;
            if (atFront)
            {
                bool up = Vector3.Dot(target - BoltActionHandleRoot.position, Rifle.transform.up) > 0f;
                HandleRot = up ? BoltActionHandleRot.Up : BoltActionHandleRot.Down;
                rotAngle = up ? UnlockThreshold : MinRot;
                if (BoltActionHandle != null) BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, rotAngle);
            }
            if (HandleRot == BoltActionHandleRot.Up)
            {
                BoltActionHandleRoot.position = GetClosestValidPoint(Point_Forward.position, Point_Rearward.position, target);
            }
            return atFront && LastHandleRot == BoltActionHandleRot.Up && HandleRot == BoltActionHandleRot.Down;
        }
    }
}
