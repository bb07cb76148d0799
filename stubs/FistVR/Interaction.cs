// Stand-in for the game (FistVR), not the game's code: the hand, its input and haptics, and the
// interactive and physical object bases that the project's scripts derive from, reduced to the
// state those scripts read and write. Haptics "happen" by writing one log line.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum ControlMode
    {
        Index
    }

    /// <summary>The controller's state this frame; a run sets it. Down and Up edges last one frame.</summary>
    public class HandInput
    {
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 VelLinearWorld;
        public Vector3 VelLinearLocal;
        public float TriggerFloat;
        public bool TriggerPressed;
        public Vector2 TouchpadAxes;
        public bool TouchpadDown;
        public bool TouchpadPressed;
        public bool TouchpadTouched;
        public bool TouchpadTouchUp;
        public bool TouchpadWestPressed;
        public bool TouchpadEastPressed;
        public bool TouchpadSouthPressed;
        public bool AXButtonDown;
        public bool AXButtonPressed;
        public bool BYButtonDown;
        public bool BYButtonPressed;
    }

    public class FVRHapticBuzzProfile
    {
        public string Name;

        public FVRHapticBuzzProfile(string name) { Name = name; }
    }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile("BeginInteraction");
        public FVRHapticBuzzProfile Buzz_GunShot = new FVRHapticBuzzProfile("GunShot");
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();
        public bool IsInStreamlinedMode = true;
        public ControlMode CMode = ControlMode.Index;
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;
        public Transform PalmTransform;

        private void Awake()
        {
            if (PalmTransform == null) PalmTransform = transform;
        }

        // The held object's interaction runs once a frame while the hand holds it.
        private void Update()
        {
            if (CurrentInteractable != null) CurrentInteractable.UpdateInteraction(this);
        }

        private void LateUpdate()
        {
            // Only the Down and Up edges are cleared after each frame; Pressed, Touched and the
            // trigger values stay until a run changes them, where the game reads all of them from
            // the controller every frame.
            Input.TouchpadDown = false;
            Input.TouchpadTouchUp = false;
            Input.AXButtonDown = false;
            Input.BYButtonDown = false;
        }

        public void Buzz(FVRHapticBuzzProfile profile)
        {
            Debug.Log("[haptics] " + name + " buzz " + (profile != null ? profile.Name : "none"));
        }

        public void ForceTubeKick(float kick) { Debug.Log("[haptics] " + name + " kick " + kick); }

        public void ForceTubeRumble(float intensity, float duration) { Debug.Log("[haptics] " + name + " rumble " + intensity); }

        public void HandMadeGrabReleaseSound() { Debug.Log("[sound] " + name + " grab release"); }

        public void ForceSetInteractable(FVRInteractiveObject obj) { CurrentInteractable = obj; }

        public void EndInteractionIfHeld(FVRInteractiveObject obj)
        {
            if (CurrentInteractable == obj) CurrentInteractable = null;
        }

        public static Quaternion QuaternionFromMatrix(Matrix4x4 m)
        {
            return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;
        public FVRViveHand m_hand;
        public bool IsSimpleInteract;
        public bool m_hasTriggeredUpSinceBegin;
        public float triggerCooldown;
        public Transform PoseOverride;
        public bool UseGrabPointChild;
        public bool UseGripRotInterp;
        public Transform m_grabPointTransform;

        public virtual void Awake() { }

        // The game's manager calls these every frame; here the engine's messages do.
        private void Update() { FVRUpdate(); }

        private void FixedUpdate() { FVRFixedUpdate(); }

        public virtual void FVRUpdate() { }

        public virtual void FVRFixedUpdate() { }

        public virtual bool IsInteractable() { return true; }

        public bool IsSelectionRestricted() { return false; }

        public virtual void SimpleInteraction(FVRViveHand hand) { }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            IsHeld = true;
            m_hand = hand;
            m_hasTriggeredUpSinceBegin = false;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
            IsHeld = true;
            m_hand = hand;
            if (!m_hasTriggeredUpSinceBegin && hand.Input.TriggerFloat < 0.15f) m_hasTriggeredUpSinceBegin = true;
            if (triggerCooldown > 0f) triggerCooldown -= Time.deltaTime;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            m_hand = null;
        }

        public virtual void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot) { EndInteraction(hand); }

        public void ForceBreakInteraction()
        {
            if (m_hand == null) return;
            FVRViveHand hand = m_hand;
            hand.EndInteractionIfHeld(this);
            EndInteraction(hand);
        }

        public void SetHasTriggeredUp() { m_hasTriggeredUpSinceBegin = true; }

        // The point of segment a-b nearest to p.
        public Vector3 GetClosestValidPoint(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 d = b - a;
            float sq = d.sqrMagnitude;
            if (sq < 1e-12f) return a;
            return a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / sq);
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
    }

    public class FVRFireArmBipod : MonoBehaviour
    {
        public bool IsBipodActive;
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        /// <summary>
        /// This stub only unparents the attachment, where the game also removes it from its mount.
        /// </summary>
        public void DetachFromMount() { transform.SetParent(null); }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        public Rigidbody RootRigidbody;
        public bool IsAltHeld;
        public FVRAlternateGrip AltGrip;
        public FVRFireArmBipod Bipod;
        public List<FVRFireArmAttachment> Attachments = new List<FVRFireArmAttachment>();

        public override void Awake()
        {
            base.Awake();
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// This stub leaves the body empty, where the game clears the object's quickbelt slot.
        /// </summary>
        public void ClearQuickbeltState() { }

        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            return Object.Instantiate(gameObject, transform.position, transform.rotation);
        }

        // Poses a part along one axis: its local position, or its local Euler angle.
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            if (t == null) return;
            Vector3 v = interp == InterpStyle.Translate ? t.localPosition : t.localEulerAngles;
            v[(int)axis] = val;
            if (interp == InterpStyle.Translate) t.localPosition = v;
            else t.localEulerAngles = v;
        }

        public void SetAnimatedComponent(Transform t, Vector3 val, InterpStyle interp)
        {
            if (t == null) return;
            if (interp == InterpStyle.Translate) t.localPosition = val;
            else t.localEulerAngles = val;
        }
    }
}
