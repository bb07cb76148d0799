/*
 * Covers the side (Tromboncino) bolt and the detachable bolts on the rig that TromboncinoTest
 * builds. The side bolt is driven directly through UpdateTromboncinoBolt, by a hand, by a touchpad
 * swipe on an active bipod, and through quick-release handoffs between the rifle and the side
 * bolt. The main bolt is detached by over-pulling it and is then docked in the side socket. Each
 * test that uses the side receiver first calls SetVaultBoltLocation("Tromboncino") so the bolt is
 * mounted there. Hand positions follow the base's layout: main bolt at x 0, side bolt at x 0.1,
 * forward at z 0 and rear at z -0.1.
 */
using FistVR;
using UnityEngine;
using Xunit;
using Cock = FistVR.BoltActionRifle.HammerCockType;
using State = FistVR.BoltActionRifle_Handle.BoltActionHandleState;

public class TromboncinoBoltTests : TromboncinoTest
{
    [Theory]
    [InlineData(Cock.OnBack)]
    [InlineData(Cock.OnForward)]
    public void SideBoltUpdateEjectsCocksPerTypeAndGatesThePropellantChamber(Cock cock)
    {
        Build(cock);
        Rifle.SetVaultBoltLocation("Tromboncino");
        // The hammer is dropped first, so the rear stroke shows whether this cock type cocks on
        // the way back.
        Rifle.DropTromboncinoHammer();
        Load(Rifle.PropellantChamber, "Propellant");
        // At Mid with lerp 0.5, the update returns null and the propellant chamber stays sealed.
        Assert.Null(Rifle.UpdateTromboncinoBolt(State.Mid, 0.5f, true));
        Assert.False(Rifle.PropellantChamber.IsAccessible);

        // Reaching Rear returns a value, ejects the live propellant round once, plays HandleBack,
        // and cocks only for OnBack; OnForward waits for the closing stroke.
        Assert.NotNull(Rifle.UpdateTromboncinoBolt(State.Rear, 1f, true));
        Assert.Equal(1, Count("[chamber] PropellantChamber ejects live"));
        // The newline ends the match at the sound name.
        Assert.Equal(1, Count("[sound] HandleBack\n"));
        Assert.Equal(cock == Cock.OnBack, Rifle.IsTromboncinoCocked);
        Assert.True(Rifle.PropellantChamber.IsAccessible);

        Load(Rifle.PropellantChamber, "Propellant");
        // The bolt closes on a fresh round, and both cock types end cocked with the chamber sealed
        // again.
        Rifle.UpdateTromboncinoBolt(State.Forward, 0f, false);
        Assert.Equal(1, Count("[sound] HandleForward\n"));
        Assert.True(Rifle.IsTromboncinoCocked);
        Assert.False(Rifle.PropellantChamber.IsAccessible);
    }

    [Theory]
    [InlineData(Cock.OnUp)]
    [InlineData(Cock.OnClose)]
    public void HandCyclesTheSideBoltAndCocksOnItsEdge(Cock cock)
    {
        // The waypoints lift the handle at x 0.1 to rotate it Up (which cocks only for OnUp), draw
        // it to z -0.05 (Mid) and z -0.1 (Rear), then push it forward and turn it down, which is
        // where OnClose cocks.
        Build(cock);
        Rifle.SetVaultBoltLocation("Tromboncino");
        FVRViveHand hand = Hand();
        Grab(hand, Side);
        Move(hand, 0.1f, 0.05f, 0f);
        Assert.Equal(BoltActionRifle_Handle.BoltActionHandleRot.Up, Side.HandleRot);
        Assert.Equal(cock == Cock.OnUp, Rifle.IsTromboncinoCocked);
        Move(hand, 0.1f, 0.05f, -0.05f);
        Assert.Equal(State.Mid, Side.HandleState);
        Move(hand, 0.1f, 0.05f, -0.1f);
        Assert.Equal(State.Rear, Side.HandleState);
        Assert.True(Rifle.PropellantChamber.IsAccessible);

        Move(hand, 0.1f, 0.05f, 0f);
        Move(hand, 0.1f, -0.05f, 0f);
        Assert.Equal(State.Forward, Side.HandleState);
        Assert.Equal(BoltActionRifle_Handle.BoltActionHandleRot.Down, Side.HandleRot);
        Assert.True(Rifle.IsTromboncinoCocked);
        Assert.False(Rifle.PropellantChamber.IsAccessible);
        Assert.True(Side.IsBoltMounted);
    }

    [Fact]
    public void TouchpadSwipeOnABipodDrivesTheSideBoltOpen()
    {
        Build();
        Rifle.SetVaultBoltLocation("Tromboncino");
        Load(Rifle.PropellantChamber, "Propellant");
        // The touchpad drives the side bolt only while the bipod is active.
        Rifle.Bipod = Part<FVRFireArmBipod>("Bipod", Rifle.transform);
        Rifle.Bipod.IsBipodActive = true;
        // These local hand poses are the same Up and Back positions that the hand tests reach with
        // Move.
        Side.m_localHandPos_BoltUp = new Vector3(0.1f, 0.05f, 0f);
        Side.m_localHandPos_BoltBack = new Vector3(0.1f, 0.05f, -0.1f);
        FVRViveHand hand = Hand();
        hand.IsInStreamlinedMode = false;
        Grab(hand, Rifle);
        hand.Input.TouchpadTouched = true;
        hand.Input.TouchpadAxes = new Vector2(0f, 1f);
        Frames();
        // Holding Up on the touchpad leaves the bolt Forward; a right swipe on the next frame
        // takes it to Rear in one frame, which cocks the hammer and ejects the round.
        Assert.Equal(State.Forward, Side.HandleState);
        hand.Input.TouchpadAxes = new Vector2(1f, 0f);
        Frames();

        Assert.Equal(State.Rear, Side.HandleState);
        Assert.True(Rifle.IsTromboncinoCocked);
        Assert.Equal(1, Count("[chamber] PropellantChamber ejects live"));
    }

    [Fact]
    public void AltGripQuickReleaseHandsTheGunHandToTheSideBolt()
    {
        Build();
        Rifle.SetVaultBoltLocation("Tromboncino");
        // With quick release on, a B/Y press by the alt-grip hand moves the gun hand onto the side
        // bolt, marks the grab as touchpad-initiated, and releases the rifle.
        Side.UsesQuickRelease = true;
        FVRViveHand hand = Hand(), other = Hand("OtherHand");
        Grab(hand, Rifle);
        Grab(other, Rifle.AltGrip);
        Frames();
        other.Input.BYButtonDown = true;
        Frames();

        Assert.Same(Side, hand.CurrentInteractable);
        Assert.True(Side.IsHeld);
        Assert.True(Side.m_wasTPInitiated);
        Assert.False(Rifle.IsHeld);
    }

    [Fact]
    public void TouchpadQuickReleaseHandsTheHandBackToTheRifleOnceTheSideBoltIsWorkedAndClosed()
    {
        Build();
        Rifle.SetVaultBoltLocation("Tromboncino");
        Side.UsesQuickRelease = true;
        FVRViveHand hand = Hand();
        Grab(hand, Rifle);
        hand.IsInStreamlinedMode = false;
        // A right touchpad press on the gun hand switches that hand to the side bolt.
        hand.Input.TouchpadAxes = Vector2.right;
        hand.Input.TouchpadDown = true;
        Frames();
        Assert.Same(Side, hand.CurrentInteractable);

        // The hand stays on the bolt while the bolt is opened and brought forward again; only
        // turning it down at y -0.05 returns the hand to the rifle.
        OpenBolt(hand, 0.1f);
        Move(hand, 0.1f, 0.05f, 0f);
        Assert.Same(Side, hand.CurrentInteractable);
        Move(hand, 0.1f, -0.05f, 0f);
        Assert.Same(Rifle, hand.CurrentInteractable);
        Assert.True(Rifle.IsHeld);
        Assert.False(Side.IsHeld);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HardTugDetachesTheMainBoltIntoTheHandAndItDocksInTheSideSocket(bool snapToPose)
    {
        Build();
        // The override is set on the prefab before any bolt is spawned from it.
        BoltPrefab.GetComponent<TromboncinoStandaloneBolt>().SnapToPoseOverrideOnDetach = snapToPose;
        Load(Rifle.Chamber, "Carcano");
        FVRViveHand hand = Hand();
        Grab(hand, Main);
        OpenBolt(hand, 0f);
        // z -0.2 is 0.1 behind the rear point at -0.1, and z -0.25 is 0.15 behind it; the first
        // move keeps the bolt mounted and the second detaches it.
        Move(hand, 0f, 0.05f, -0.2f);
        Assert.True(Main.IsBoltMounted);
        Move(hand, 0f, 0.05f, -0.25f);

        Assert.False(Main.IsBoltMounted);
        // Detaching ejects the live main-chamber round and leaves the rifle's handle at Rear with
        // BoltLerp 1.
        Assert.Equal(1, Count("[chamber] Chamber ejects live"));
        Assert.Equal(State.Rear, Rifle.CurBoltHandleState);
        Assert.Equal(1f, Rifle.BoltLerp);
        Assert.Equal(1, Count("[sound] handling Detach"));
        TromboncinoStandaloneBolt bolt = Assert.IsType<TromboncinoStandaloneBolt>(hand.CurrentInteractable);
        Assert.True(bolt.IsHeld);
        // With snapToPose the bolt is held by its PoseOverride, otherwise by a grab-point child;
        // either transform must sit under the bolt at the hand's position.
        Transform grip = snapToPose ? bolt.PoseOverride : bolt.m_grabPointTransform;
        Assert.Equal(!snapToPose, bolt.UseGrabPointChild);
        Assert.True(grip.parent == bolt.transform && grip.position == hand.Input.Pos);

        // SendMessage calls the socket's trigger callback directly instead of waiting for a
        // physics overlap.
        SideSocket.SendMessage("OnTriggerEnter", bolt.GetComponent<Collider>());
        Frames();
        // Unity's overloaded == reports the destroyed free bolt as null; the side handle takes its
        // place at Rear, in the same hand.
        Assert.True(bolt == null);
        Assert.True(Side.IsBoltMounted);
        Assert.Equal(State.Rear, Side.HandleState);
        Assert.Same(Side, hand.CurrentInteractable);
        Assert.Equal(1, Count("[sound] handling Dock"));
    }

    [Fact]
    public void SocketsRefuseMisalignedOrSurplusBoltsAndTheNearerFreeOneWins()
    {
        Build();
        FVRViveHand hand = Hand();
        // DetachBolt puts the spawned bolt straight into the hand without a tug.
        Main.DetachBolt(hand);
        TromboncinoStandaloneBolt bolt = (TromboncinoStandaloneBolt)hand.CurrentInteractable;
        Collider dock = bolt.GetComponent<Collider>();
        // Turned 90 degrees about Y, the bolt is refused by the side socket.
        bolt.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        SideSocket.SendMessage("OnTriggerEnter", dock);
        Assert.False(Side.IsBoltMounted);

        // Leaving the main socket reopens it; the bolt then lies at the side socket.
        bolt.transform.rotation = Quaternion.identity;
        MainSocket.SendMessage("OnTriggerExit", dock);
        bolt.transform.position = SideSocket.transform.position;
        // With the bolt lying at the side socket, the main socket refuses it and the side socket
        // accepts it.
        MainSocket.SendMessage("OnTriggerEnter", dock);
        Assert.False(Main.IsBoltMounted);
        SideSocket.SendMessage("OnTriggerEnter", dock);
        Assert.True(Side.IsBoltMounted);

        // The prefab's collider stands for a second bolt beyond the one already docked; it is
        // refused with a single Rejected sound, and a Stay on a later frame does not play that
        // sound again.
        MainSocket.SendMessage("OnTriggerEnter", BoltPrefab.GetComponent<Collider>());
        Assert.False(Main.IsBoltMounted);
        Assert.Equal(1, Count("[sound] handling Rejected"));
        Frames();
        MainSocket.SendMessage("OnTriggerStay", BoltPrefab.GetComponent<Collider>());
        Assert.Equal(1, Count("[sound] handling Rejected"));
    }
}
