/*
 * Shared rig for the two-receiver rifle tests. Build assembles the rifle's chambers, selector
 * lists, displays, ejection points, sounds and standalone-bolt prefab, then creates a handle and
 * socket for each receiver, wired to each other and to the rifle, before Activate. The input
 * helpers each change hand state and then advance one frame, so a test drives the rifle step by
 * step in the order it calls them. Each Build overwrites the fields, so a test that builds a
 * second rifle keeps the first one through the returned reference.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Builds the two-receiver rifle as its prefab would: the main (Carcano) bolt on the rifle's axis
/// and the side bolt 0.1 to its right, each travelling 0.1 back to its rear point with its socket
/// 0.05 behind that; one standalone-bolt prefab serves both handles.
/// </summary>
public abstract class TromboncinoTest : HostTest
{
    /// <summary>
    /// These fields are reassigned on every Build and refer to the rifle built last.
    /// </summary>
    protected TromboncinoRifle Rifle;
    protected TromboncinoBoltHandle Main, Side;
    protected TromboncinoBoltSocket MainSocket, SideSocket;
    protected GameObject BoltPrefab;

    /// <summary>
    /// Every collaborator is assigned before Activate, so the rifle is fully wired when it wakes;
    /// the handles are made after BoltPrefab because Bolt stores it.
    /// </summary>
    protected TromboncinoRifle Build(BoltActionRifle.HammerCockType cock = BoltActionRifle.HammerCockType.OnBack)
    {
        GameObject gun = Make("Tromboncino");
        Transform t = gun.transform;
        Rifle = gun.AddComponent<TromboncinoRifle>();
        Rifle.CockType = cock;
        Rifle.Chamber = Part<FVRFireArmChamber>("Chamber", t);
        Rifle.PropellantChamber = Part<FVRFireArmChamber>("PropellantChamber", t, new Vector3(0.1f, 0f, 0f));
        Rifle.GrenadeChamber = Part<FVRFireArmChamber>("Cup", t, new Vector3(0.1f, 0f, 0.5f));
        // Cup 1.5 and rifle 0.8 scale a projectile's base 50 m/s to the 60 m/s that the fire tests
        // expect.
        Rifle.GrenadeChamber.ChamberVelocityMultiplier = 1.5f;
        Rifle.TromboncinoVelocityMultiplier = 0.8f;
        Rifle.TromboncinoMuzzle = Make("TromboncinoMuzzle", t, new Vector3(0.1f, 0f, 0.6f)).transform;
        Rifle.TromboncinoRecoilProfile = new FVRFireArmRecoilProfile { name = "LauncherRecoil" };
        Rifle.PropellantShot = Sound("Vent");
        Rifle.GrenadeShot = Sound("Launch");
        Rifle.AudEvent_BoltRejected = Sound("Rejected");
        // In both lists index 0 is Single and index 1 is Safe; the secondary list puts Safe at 30
        // rather than 90.
        Rifle.FireSelector_Modes = new[] { Mode(BoltActionRifle.FireSelectorModeType.Single, 0f), Mode(BoltActionRifle.FireSelectorModeType.Safe, 90f) };
        Rifle.FireSelector_Modes_Secondary = new[] { Mode(BoltActionRifle.FireSelectorModeType.Single, 0f), Mode(BoltActionRifle.FireSelectorModeType.Safe, 30f) };
        Rifle.UsesSecondFireSelectorChange = true;
        Rifle.FireSelector_Display = Make("Selector", t).transform;
        Rifle.FireSelector_Display_Secondary = Make("Selector2", t).transform;
        Rifle.TromboncinoSafetyDisplay = Make("SideSafety", t).transform;
        Rifle.EjectionPos = Make("Eject", t, new Vector3(0.05f, 0.02f, 0f)).transform;
        Rifle.TromboncinoEjectionPos = Make("SideEject", t, new Vector3(0.15f, 0.02f, 0f)).transform;
        Rifle.PartialClipTopEjectPos = Make("ClipTop", t, new Vector3(0f, 0.1f, 0f)).transform;
        Rifle.AltGrip = Part<FVRAlternateGrip>("Foregrip", t, new Vector3(0f, 0f, 0.3f));

        BoltPrefab = Make("Bolt");
        BoltPrefab.AddComponent<Rigidbody>();
        BoltPrefab.AddComponent<Collider>();
        BoltPrefab.AddComponent<TromboncinoStandaloneBolt>().PoseOverride = Make("Pose", BoltPrefab.transform, new Vector3(0f, 0.02f, 0.05f)).transform;
        BoltPrefab.SetActive(true);

        // The main handle sits on the rifle's axis and the side handle at x 0.1; both spawn free
        // bolts from the same BoltPrefab.
        Main = Bolt("Main", t, 0f, TromboncinoBoltHandle.ReceiverSide.Carcano, out MainSocket);
        Side = Bolt("Side", t, 0.1f, TromboncinoBoltHandle.ReceiverSide.Tromboncino, out SideSocket);
        Rifle.BoltHandle = Main;
        Rifle.TromboncinoBolt = Side;
        Activate(Rifle);
        return Rifle;
    }

    /// <summary>
    /// The handle and socket reference each other and the rifle; the forward and rear points are
    /// parented to the rifle, not the handle, so moving the handle does not move its travel limits.
    /// </summary>
    private TromboncinoBoltHandle Bolt(string name, Transform t, float x, TromboncinoBoltHandle.ReceiverSide side, out TromboncinoBoltSocket socket)
    {
        TromboncinoBoltHandle h = Part<TromboncinoBoltHandle>(name + "Bolt", t, new Vector3(x, 0f, 0f));
        h.Side = side;
        h.Rifle = Rifle;
        h.BoltActionHandleRoot = h.transform;
        h.BoltActionHandle = Make(name + "Lever", h.transform).transform;
        h.Point_Forward = Make(name + "Forward", t, new Vector3(x, 0f, 0f)).transform;
        h.Point_Rearward = Make(name + "Rearward", t, new Vector3(x, 0f, -0.1f)).transform;
        h.DetachedBoltPrefab = BoltPrefab;
        h.AudEvent_Detach = Sound("Detach");
        h.AudEvent_Dock = Sound("Dock");
        socket = Part<TromboncinoBoltSocket>(name + "Socket", t, new Vector3(x, 0f, -0.15f));
        socket.Rifle = Rifle;
        socket.Handle = h;
        h.ReceiverSocket = socket;
        return h;
    }

    private static BoltActionRifle.FireSelectorMode Mode(BoltActionRifle.FireSelectorModeType type, float pos)
    {
        return new BoltActionRifle.FireSelectorMode { ModeType = type, SelectorPosition = pos };
    }

    protected FVRFireArmRound Load(FVRFireArmChamber chamber, string name, int projectiles = 0)
    {
        FVRFireArmRound round = Make(name).AddComponent<FVRFireArmRound>();
        // With projectiles at 0 the round gets no projectile prefab, as for propellant and Carcano
        // rounds; otherwise every projectile uses one SR2 shell with a base velocity of 50.
        if (projectiles > 0)
        {
            GameObject shell = Make("SR2");
            shell.AddComponent<BallisticProjectile>().MuzzleVelocityBase = 50f;
            shell.SetActive(true);
            round.BallisticProjectilePrefab = shell;
            round.NumProjectiles = projectiles;
        }
        chamber.SetRound(round);
        return round;
    }

    /// <summary>The side bolt mounted Forward and down, its hammer cocked, a live propellant round in, the rifle in a hand.</summary>
    protected FVRViveHand ArmSide()
    {
        Rifle.SetVaultBoltLocation("Tromboncino");
        Rifle.CockTromboncinoHammer();
        Load(Rifle.PropellantChamber, "Propellant");
        FVRViveHand hand = Hand("GunHand");
        Grab(hand, Rifle);
        return hand;
    }

    protected static void Squeeze(FVRViveHand hand, float value)
    {
        hand.Input.TriggerFloat = value;
        // The pressed flag is derived at a 0.5 threshold, so the two trigger inputs always agree.
        hand.Input.TriggerPressed = value > 0.5f;
        Frames();
    }

    /// <summary>Lets the trigger go, then pulls it through.</summary>
    protected static void Pull(FVRViveHand hand)
    {
        Squeeze(hand, 0f);
        Squeeze(hand, 1f);
    }

    protected static void Move(FVRViveHand hand, float x, float y, float z)
    {
        hand.Input.Pos = new Vector3(x, y, z);
        // Each move runs a frame, so the handle passes through every waypoint in order.
        Frames();
    }

    /// <summary>Lifts the handle at the front and draws it to the rear point.</summary>
    protected static void OpenBolt(FVRViveHand hand, float x)
    {
        Move(hand, x, 0.05f, 0f);
        Move(hand, x, 0.05f, -0.1f);
    }
}
