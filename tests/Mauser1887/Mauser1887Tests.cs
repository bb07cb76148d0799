/*
 * Tests Mauser1887Lifter and its spoon on a bolt-action rifle with a five-round tube, wired by
 * Build. Bolt sets the handle state and lerp, then steps frames. Depth reads the spoon's depth
 * from its rotation, Push moves the other hand along the spoon's path, and Field reads private
 * lifter state. The tests cover tube setup, how the bolt raises and lowers the spoon, the tube
 * load trigger, the cut-off, loading cues, pushing the spoon and the round it shows.
 */
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;
using HState = FistVR.BoltActionRifle_Handle.BoltActionHandleState;

public class Mauser1887Tests : HostTest
{
    private BoltActionRifle m_rifle;
    private Mauser1887Lifter m_lifter;
    private Mauser1887SpoonInteract m_spoon;
    private FVRFireArmMagazine m_tube;
    private FVRFireArmChamber m_chamber;
    private GameObject m_trigger;
    private MeshFilter m_spoonRound;
    private Transform m_mouth;
    private FVRViveHand m_gunHand;
    private FVRViveHand m_otherHand;

    // The rifle at the origin: a five-round tube, the spoon path from (0,0,0) down to (0,-0.04,0).
    private void Build(int rounds, bool configure = true, bool chambered = false)
    {
        GameObject gun = Make("Rifle");
        m_rifle = gun.AddComponent<BoltActionRifle>();
        m_rifle.RoundType = FireArmRoundType.a11mmMauser;
        m_chamber = Part<FVRFireArmChamber>("Chamber", gun.transform);
        m_rifle.Chamber = m_chamber;
        m_tube = Part<FVRFireArmMagazine>("Tube", gun.transform);
        m_tube.m_numRounds = rounds;
        // Each slot gets its own mesh and material, so the spoon's shown round can be matched to
        // its slot by reference.
        m_tube.LoadedRounds = new FVRLoadedRound[5];
        m_tube.DisplayBullets = new GameObject[5];
        for (int i = 0; i < 5; i++)
        {
            m_tube.LoadedRounds[i] = new FVRLoadedRound { LR_Mesh = new Mesh(), LR_Material = new Material() };
            m_tube.DisplayBullets[i] = Make("Display" + i, m_tube.transform);
        }
        m_rifle.Magazine = m_tube;
        // The lifter switches this object on and off, which the load-trigger test reads through
        // activeSelf.
        m_trigger = Make("_MagazineReloadTrigger", gun.transform, new Vector3(0f, -0.05f, 0.1f));
        m_trigger.tag = "FVRFireArmMagazineReloadTrigger";
        m_trigger.AddComponent<Collider>();
        m_trigger.AddComponent<FVRFireArmMagazineReloadTrigger>().Magazine = m_tube;
        m_mouth = Make("TubeMouth", gun.transform, new Vector3(0f, -0.02f, 0.2f)).transform;
        m_spoon = Part<Mauser1887SpoonInteract>("Spoon", gun.transform);
        m_spoonRound = Part<MeshFilter>("SpoonRound", m_spoon.transform, new Vector3(0f, 0.01f, -0.05f));
        m_lifter = gun.AddComponent<Mauser1887Lifter>();
        m_lifter.TubeLoadTrigger = m_trigger;
        m_lifter.LifterSpoon = m_spoon.transform;
        m_lifter.SpoonRoundMeshFilter = m_spoonRound;
        m_lifter.SpoonRoundMeshRenderer = m_spoonRound.gameObject.AddComponent<MeshRenderer>();
        m_lifter.SpoonTubeMouthPoint = m_mouth;
        m_lifter.SpoonTopPoint = Make("_Spoon_Top", gun.transform).transform;
        m_lifter.SpoonBottomPoint = Make("_Spoon_Bottom", gun.transform, new Vector3(0f, -0.04f, 0f)).transform;
        m_lifter.LifterSnapUpSound = Sound("SnapUp");
        m_lifter.SpoonBottomOutSound = Sound("BottomOut");
        m_lifter.TubeStopClickSound = Sound("TubeClick");
        m_lifter.SpoonSpringReturnSound = Sound("SpringReturn");
        m_lifter.ConfigureMagazineDefaults = configure;
        m_gunHand = Hand("GunHand");
        m_otherHand = Hand("OtherHand");
        m_gunHand.OtherHand = m_otherHand;
        if (chambered) m_chamber.SetRound(Round(FireArmRoundType.a11mmMauser));
        Activate(m_rifle);
    }

    private void Bolt(HState state, float lerp, int frames)
    {
        m_rifle.CurBoltHandleState = state;
        m_rifle.BoltLerp = lerp;
        Frames(frames);
    }

    // The spoon's depth read back from its pose: 0 up, 1 down (SpoonDownLocalEuler is -25 degrees).
    private float Depth { get { return Quaternion.Angle(m_spoon.transform.localRotation, Quaternion.identity) / 25f; } }

    /// <summary>
    /// Depth 0.5 gives (off, -0.02, 0); off moves the point sideways off the path to test how near
    /// a hand or round must be.
    /// </summary>
    private static Vector3 OnPath(float depth, float off = 0f) { return new Vector3(off, -0.04f * depth, 0f); }

    private bool SpoonRoundShown { get { return m_lifter.SpoonRoundMeshRenderer.enabled; } }

    private FVRFireArmRound Round(FireArmRoundType type, bool spent = false)
    {
        FVRFireArmRound round = Make("Round").AddComponent<FVRFireArmRound>();
        round.RoundType = type;
        round.IsSpent = spent;
        return round;
    }

    private void Push(float depth, int frames = 10)
    {
        m_otherHand.Input.Pos = OnPath(depth, 0.01f);
        Frames(frames);
    }

    private void Release()
    {
        m_otherHand.EndInteractionIfHeld(m_spoon);
        m_spoon.EndInteraction(m_otherHand);
    }

    private object Field(string name)
    {
        return typeof(Mauser1887Lifter).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_lifter);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AwakeSetsUpTheTubeAndPosesTheSpoonDownWithThePreloadedRoundOnIt(bool configure)
    {
        Build(2, configure);

        // With configuration the tube becomes drop-in loadable with proxies shown; without it, the
        // reverse.
        Assert.Equal(!configure, m_tube.HideAllProxies);
        Assert.Equal(configure, m_tube.IsDropInLoadable);
        Assert.Equal(1f, Depth, 0.01);
        Frames();
        // With two rounds, display bullet 2 is hidden only when configured, and the preloaded
        // round on the spoon is shown at its rest position.
        Assert.Equal(!configure, m_tube.DisplayBullets[2].activeSelf);
        Assert.True(m_tube.DisplayBullets[1].activeSelf);
        Assert.True(SpoonRoundShown);
        Assert.Equal(new Vector3(0f, 0.01f, -0.05f), m_spoonRound.transform.localPosition);
    }

    [Fact]
    public void BoltStrokeTripsTheSpoonUpOnceAndTheClosingBoltPressesItDown()
    {
        Build(0);
        // One frame at Rear snaps the spoon up with its sound and lifts it 14/90 of the way, to
        // depth 0.844; ten more frames finish the rise.
        Bolt(HState.Rear, 1f, 1);
        Assert.Equal(1, Count("[sound] handling SnapUp"));
        Assert.Equal(1f - 14f / 90f, Depth, 0.01);
        Frames(10);
        Assert.Equal(0f, Depth, 0.01);
        Assert.Equal(1, Count("[sound] handling SnapUp"));

        // Closing to lerp 0.375 starts pressing the spoon down, 8/90 after one frame, and it
        // settles at depth 0.5. Fully closed it is at 1, and a second stroke snaps it up again.
        Bolt(HState.Mid, 0.375f, 1);
        Assert.Equal(8f / 90f, Depth, 0.01);
        Frames(10);
        Assert.Equal(0.5f, Depth, 0.01);
        Bolt(HState.Forward, 0f, 10);
        Assert.Equal(1f, Depth, 0.01);
        Bolt(HState.Rear, 1f, 10);
        Assert.Equal(2, Count("[sound] handling SnapUp"));
        Assert.Equal(0f, Depth, 0.01);
    }

    [Fact]
    public void TubeLoadTriggerIsOnOnlyWithBoltOpenSpoonDownNoExtractedRoundAndRoomInTheTube()
    {
        Build(2, chambered: true);
        // Open at 0.8 with room in the tube, nothing extracted and the spoon down, the trigger
        // turns on; handle Forward or a lerp of 0.5 turns it off.
        Bolt(HState.Mid, 0.8f, 2);
        Assert.True(m_trigger.activeSelf);

        Bolt(HState.Forward, 0.8f, 1);
        Assert.False(m_trigger.activeSelf);
        Bolt(HState.Mid, 0.5f, 1);
        Assert.False(m_trigger.activeSelf);
        Bolt(HState.Mid, 0.8f, 1);
        Assert.True(m_trigger.activeSelf);

        // An extracted round on the proxy, and then a full five-round tube, each turn the trigger
        // off.
        m_rifle.m_proxy = Part<FVRFirearmMovingProxyRound>("Proxy", m_rifle.transform);
        m_rifle.m_proxy.IsFull = true;
        Frames();
        Assert.False(m_trigger.activeSelf);
        m_rifle.m_proxy.IsFull = false;
        m_tube.m_numRounds = 5;
        Frames();
        Assert.False(m_trigger.activeSelf);
        m_tube.m_numRounds = 2;
        Frames();
        Assert.True(m_trigger.activeSelf);

        // At Rear the spoon rises to 0 and the trigger goes off with it.
        Bolt(HState.Rear, 1f, 50);
        Assert.Equal(0f, Depth, 0.01);
        Assert.False(m_trigger.activeSelf);
    }

    [Fact]
    public void CutOffKeepsTheSpoonDownUngrabbableAndClearsItsLatch()
    {
        Build(2, chambered: true);
        // IsExtractable false acts as the cut-off: the spoon stays down through a full stroke with
        // no snap and cannot be grabbed.
        m_tube.IsExtractable = false;
        Bolt(HState.Rear, 1f, 10);
        Assert.Equal(1f, Depth, 0.01);
        Assert.Equal(0, Count("SnapUp"));
        Assert.False(m_spoon.IsInteractable());

        m_tube.IsExtractable = true;
        Frames(10);
        Assert.Equal(0f, Depth, 0.01);
        Assert.True(m_spoon.IsInteractable());

        // Pushing to 0.8 latches the spoon at the bottom. Switching the cut-off on for one frame
        // and off again clears the latch, so the spoon rises.
        Grab(m_otherHand, m_spoon);
        Push(0.8f);
        Release();
        Frames(10);
        Assert.Equal(1f, Depth, 0.01);
        m_tube.IsExtractable = false;
        Frames();
        m_tube.IsExtractable = true;
        Frames(10);
        Assert.Equal(0f, Depth, 0.01);
    }

    [Fact]
    public void RoundAddedToTheTubeCuesBothHandsAndHoldsTheSpoonDown()
    {
        Build(2, chambered: true);
        Grab(m_gunHand, m_rifle);
        Bolt(HState.Rear, 1f, 10);
        Assert.Equal(0f, Depth, 0.01);

        // One more round in the tube buzzes both hands and clicks once. The spoon is held down for
        // 40 frames and starts rising on the next.
        m_tube.m_numRounds = 3;
        Frames();
        Assert.Equal(1, Count("[haptics] GunHand buzz"));
        Assert.Equal(1, Count("[haptics] OtherHand buzz"));
        Assert.Equal(1, Count("[sound] handling TubeClick"));
        Frames(40);
        Assert.Equal(1f, Depth, 0.01);
        Frames();
        Assert.True(Depth < 0.9f);
        Assert.Equal(1, Count("TubeClick"));
    }

    [Fact]
    public void OnlyAMatchingLiveRoundNearTheSpoonPushesItAndBlocksTheChamberWhileThere()
    {
        Build(0);
        Grab(m_gunHand, m_rifle);
        Bolt(HState.Rear, 1f, 10);
        // Each miss is held in the other hand: a spent matching round on the path, a live round of
        // another type on the path, and a live matching round 0.05 off it.
        FVRFireArmRound[] misses =
        {
            Round(FireArmRoundType.a11mmMauser, true),
            Round(FireArmRoundType.a762x54mmR),
            Round(FireArmRoundType.a11mmMauser)
        };
        misses[2].transform.position = OnPath(0.5f, 0.05f);
        foreach (FVRFireArmRound miss in misses)
        {
            if (miss != misses[2]) miss.transform.position = OnPath(0.5f);
            Grab(m_otherHand, miss);
            Frames(5);
            Assert.True(m_chamber.IsAccessible);
            Assert.Equal(0f, Depth, 0.01);
        }

        FVRFireArmRound round = misses[2];
        round.HoveredOverChamber = m_chamber;
        // At 0.02 off the path the live matching round pushes the spoon to its own height, 0.5,
        // blocks the chamber and has its hover over the chamber cleared. Moved back to 0.05, it
        // lets the spoon return.
        round.transform.position = OnPath(0.5f, 0.02f);
        Frames(10);
        Assert.False(m_chamber.IsAccessible);
        Assert.Null(round.HoveredOverChamber);
        Assert.Equal(0.5f, Depth, 0.01);

        round.transform.position = OnPath(0.5f, 0.05f);
        Frames(10);
        Assert.True(m_chamber.IsAccessible);
        Assert.Equal(0f, Depth, 0.01);
    }

    [Fact]
    public void TopRoundSlidesOntoTheLoweredSpoonAndHidesWhenTheChamberIsFilled()
    {
        Build(2, chambered: true);
        Bolt(HState.Rear, 1f, 12);
        Assert.Equal(0f, Depth, 0.01);
        Assert.False(SpoonRoundShown);

        m_chamber.Unload();
        // Unloading the chamber shows the next round on the spoon on the eighth frame, with slot
        // 1's mesh and material. It starts nearer the tube mouth than its rest point, and display
        // bullet 0 is hidden.
        Frames(7);
        Assert.False(SpoonRoundShown);
        Frames();
        Assert.True(SpoonRoundShown);
        Assert.Same(m_tube.LoadedRounds[1].LR_Mesh, m_spoonRound.mesh);
        Assert.Same(m_tube.LoadedRounds[1].LR_Material, m_lifter.SpoonRoundMeshRenderer.material);
        Vector3 rest = m_spoon.transform.TransformPoint(new Vector3(0f, 0.01f, -0.05f));
        Vector3 pos = m_spoonRound.transform.position;
        Assert.True(Vector3.Distance(pos, m_mouth.position) < Vector3.Distance(pos, rest));
        Assert.False(m_tube.DisplayBullets[0].activeSelf);
        // Twenty frames later the round has slid to its rest position; refilling the chamber hides
        // it and shows display bullet 0 again.
        Frames(20);
        Assert.Equal(new Vector3(0f, 0.01f, -0.05f), m_spoonRound.transform.localPosition);

        m_chamber.SetRound(Round(FireArmRoundType.a11mmMauser));
        Frames();
        Assert.False(SpoonRoundShown);
        Assert.True(m_tube.DisplayBullets[0].activeSelf);
    }

    [Fact]
    public void SpoonPushFollowsTheHandLatchesAtTheBottomAndSpringsBackOnRelease()
    {
        Build(0);
        Assert.False(m_spoon.IsInteractable());
        Bolt(HState.Rear, 1f, 10);
        Assert.True(m_spoon.IsInteractable());
        Grab(m_otherHand, m_spoon);
        Push(0.5f);
        Assert.Equal(0.5f, Depth, 0.01);
        Assert.False(m_chamber.IsAccessible);

        int buzzes = Count("[haptics] OtherHand buzz");
        // Jumping to 0.8 in one frame bottoms out with a buzz and a sound and latches the spoon at
        // 1. It stays there with the hand at 0.4 and follows the hand again at 0.2.
        Push(0.8f, 1);
        Assert.Equal(buzzes + 1, Count("[haptics] OtherHand buzz"));
        Assert.Equal(1, Count("[sound] handling BottomOut"));
        Push(0.4f);
        Assert.Equal(1f, Depth, 0.01);
        Push(0.2f);
        Assert.Equal(0.2f, Depth, 0.01);
        Release();
        Assert.Equal(1, Count("[sound] handling SpringReturn"));
        Frames(10);
        Assert.Equal(0f, Depth, 0.01);
        Assert.True(m_chamber.IsAccessible);

        Grab(m_otherHand, m_spoon);
        // Released while latched, the spoon stays down with no spring sound; half-closing the bolt
        // then leaves it at 1/7.
        Push(0.8f);
        Release();
        Frames(10);
        Assert.Equal(1, Count("SpringReturn"));
        Assert.Equal(2, Count("BottomOut"));
        Assert.Equal(1f, Depth, 0.01);
        Bolt(HState.Mid, 0.5f, 20);
        Assert.Equal(1f / 7f, Depth, 0.01);
    }

    [Theory]
    [InlineData("release")]
    [InlineData("break")]
    [InlineData("disable")]
    public void EveryWayOutOfTheGrabLetsTheLifterGo(string way)
    {
        Build(0);
        Bolt(HState.Rear, 1f, 10);
        Grab(m_otherHand, m_spoon);
        Push(0.5f);
        Assert.Same(m_otherHand, Field("m_manualHand"));

        if (way == "release") Release();
        // Jumping the bolt to lerp 0.58 in one frame is expected to break the grab.
        if (way == "break") Bolt(HState.Rear, 0.58f, 1);
        if (way == "disable") m_spoon.gameObject.SetActive(false);

        if (way == "break") Assert.Null(m_otherHand.CurrentInteractable);
        // Each way out must clear the lifter's manual-hand state and play the spring return once.
        Assert.False((bool)Field("m_manualHandPushActive"));
        Assert.Equal(0f, (float)Field("m_manualHandPushLerp"));
        Assert.Null(Field("m_manualHand"));
        Assert.Equal(1, Count("[sound] handling SpringReturn"));
    }
}
