using FistVR;
using UnityEngine;
using Xunit;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;
using Pos = SemiCloseFullOpenBolt.BoltPos;
using HPos = SemiCloseFullOpenBoltHandle.HandlePos;

public class SemiCloseFullOpenHandleTests : SemiCloseFullOpenRig
{
    private SemiCloseFullOpenBoltHandle m_handle;
    private FVRViveHand m_hand2;

    private void BuildWithHandle(bool reciprocating, bool notch)
    {
        Build(2, notch, () =>
        {
            m_handle = Part<SemiCloseFullOpenBoltHandle>("Handle", W.transform);
            m_handle.Weapon = W;
            m_handle.Point_Forward = Fore;
            m_handle.Point_LockPoint = Lock;
            m_handle.Point_Rear = Rear;
            m_handle.IsReciprocating = reciprocating;
            if (notch)
            {
                m_handle.UsesRotation = true;
                m_handle.Point_SafetyRotLimit = Make("RotLimit", W.transform, new Vector3(0f, 0f, -0.03f)).transform;
                m_handle.Rot_Safe = 90f;
                m_handle.Rot_SlipDistance = 5f;
                m_handle.IsSlappable = true;
                m_handle.SlapPoint = Make("Slap", W.transform, new Vector3(0f, 0f, -0.05f)).transform;
            }
            W.HasHandle = true;
            W.Handle = m_handle;
        }, M_(Mode.Single, Sear.ClosedBolt));
        m_hand2 = Hand("Hand2");
        H.OtherHand = m_hand2;
    }

    private void HandleTo(float z, float x = 0f, int frames = 20)
    {
        m_hand2.Input.Pos = new Vector3(x, 0f, z);
        Frames(frames);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheHandleDrawsTheBoltBackAndItsReleaseChambersTheNextRound(bool reciprocating)
    {
        BuildWithHandle(reciprocating, false);
        Grab(m_hand2, m_handle);

        HandleTo(-0.08f);
        Assert.Equal(HPos.Rear, m_handle.CurPos);
        Assert.Equal(Pos.Rear, B.CurPos);
        Assert.True(W.IsHammerCocked);
        Assert.Equal(1, Count("[sound] Prefire"));
        Assert.Equal(1, Count("[sound] HandleBack"));

        m_handle.ForceBreakInteraction();
        Frames(30);
        Assert.Equal(1, Count("[sound] BoltRelease"));
        Assert.Equal(HPos.Forward, m_handle.CurPos);
        Assert.Equal(Pos.Forward, B.CurPos);
        Assert.True(C.IsFull && !C.IsSpent);
        Assert.Equal(1, M.m_numRounds);

        // On a shot a reciprocating handle rides back with the bolt; another stays forward.
        H.Input.TriggerFloat = 1f;
        float rearmost = 0f;
        for (int i = 0; i < 30; i++)
        {
            Frames();
            rearmost = Mathf.Min(rearmost, m_handle.transform.localPosition.z);
        }
        Assert.Equal(1, Shots);
        Assert.Equal(reciprocating ? -0.08f : 0f, rearmost, 3);
    }

    [Fact]
    public void TheRotatingNotchHoldsHandleAndBoltBackUntilSlapped()
    {
        BuildWithHandle(true, true);
        Grab(m_hand2, m_handle);

        HandleTo(-0.08f, -0.1f);
        HandleTo(0f, -0.1f);
        m_handle.ForceBreakInteraction();
        Frames(30);
        Assert.Equal(HPos.Locked, m_handle.CurPos);
        Assert.Equal(1, Count("[sound] HandleUp"));
        Assert.Equal(Pos.Rear, B.CurPos);
        Assert.Equal(1, Count("ejects live"));

        m_hand2.Input.VelLinearWorld = new Vector3(0f, 0f, 2f);
        HandleTo(-0.05f, 0f, 30);
        Assert.Equal(1, Count("[sound] HandleDown"));
        Assert.Equal(HPos.Forward, m_handle.CurPos);
        Assert.Equal(Pos.Forward, B.CurPos);
        Assert.True(C.IsFull && !C.IsSpent);
        Assert.Equal(1, M.m_numRounds);
    }
}
