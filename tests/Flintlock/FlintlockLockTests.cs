/*
 * Tests the flintlock's lock. It checks Awake wiring pans and barrels to the weapon, hammer states
 * stepped by buttons or touchpad, and the trigger releasing the hammer onto each pan in turn. It
 * also checks sparks firing direct barrels when there are no pans, and flint wear. Shots go
 * through the shared Cock and Shoot helpers.
 */
using FistVR;
using UnityEngine;
using Xunit;
using HState = StreamlinedFlintlockWeapon.HState;

public class FlintlockLockTests : FlintlockTest
{
    [Fact]
    public void AwakeLinksPansAndBarrelsAndPosesTheStartingHammer()
    {
        StreamlinedFlintlockBarrel direct = null;
        // The prefab hook half-cocks the hammer and adds a direct barrel beside the two pans
        // before Awake, so the starting pose is the 20° half-cock angle.
        Build(2, 1, g =>
        {
            g.HammerState = HState.Halfcock;
            direct = Part<StreamlinedFlintlockBarrel>("Direct", g.transform);
            g.DirectBarrels.Add(direct);
        });

        Assert.All(Gun.FlashPans, p => Assert.Same(Gun, p.GetWeapon()));
        Assert.Same(Gun, Barrel.GetWeapon());
        Assert.Same(Gun, direct.GetWeapon());
        Assert.Equal(20f, Gun.Hammer.localEulerAngles.x, 3);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ButtonsOrTouchpadStepTheHammer(bool streamlined)
    {
        Build(0, 0);
        H.IsInStreamlinedMode = streamlined;
        H.Input.TriggerFloat = 1f;
        Press('S');
        Assert.Equal(HState.Uncocked, Gun.HammerState);

        H.Input.TriggerFloat = 0f;
        Frames();
        Press('E');
        Assert.Equal(HState.Halfcock, Gun.HammerState);
        Frames();
        Assert.InRange(Gun.Hammer.localEulerAngles.x, 1f, 19f);
        Press('S');
        // From half cock, S goes to full cock, and the following half-cock press does not bring
        // the hammer back.
        Press('W');
        Assert.Equal(HState.Fullcock, Gun.HammerState);
        Assert.Equal(1, Snd("HammerHalfCock"));
        Assert.Equal(1, Snd("HammerCock"));
        Assert.Equal(2, Buzz());
        Frames(20);
        Assert.Equal(45f, Gun.Hammer.localEulerAngles.x, 3);

        // With step cocking, each full-cock press moves one stage: uncocked to half, then half to
        // full.
        Gun.HammerState = HState.Uncocked;
        Gun.AllowStepCocking = true;
        Press('S');
        Assert.Equal(HState.Halfcock, Gun.HammerState);
        Press('S');
        Assert.Equal(HState.Fullcock, Gun.HammerState);
    }

    /// <summary>S: full-cock press (AX or touchpad south); W, E: half-cock (BY or touchpad west, east).</summary>
    private void Press(char key)
    {
        // Streamlined hands map S to AX and both W and E to BY; each press rewrites both flags, so
        // only the current key is down.
        if (H.IsInStreamlinedMode)
        {
            H.Input.AXButtonDown = key == 'S';
            H.Input.BYButtonDown = key != 'S';
        }
        else
        {
            H.Input.TouchpadDown = true;
            H.Input.TouchpadSouthPressed = key == 'S';
            H.Input.TouchpadWestPressed = key == 'W';
            H.Input.TouchpadEastPressed = key == 'E';
        }
        Frames();
    }

    [Fact]
    public void TriggerPastThresholdReleasesOnceStrikingThePansInRotation()
    {
        Build(2, 0);
        foreach (StreamlinedFlintlockPan p in Gun.FlashPans) p.SetFrizenDown();
        Cock();
        H.Input.TriggerFloat = 0.6f;
        Frames(3);
        Assert.Equal(HState.Fullcock, Gun.HammerState);

        H.Input.TriggerFloat = 1f;
        // The first fall strikes pan 0 only, opening its frizzen; the next shot strikes pan 1, and
        // once pan 0 is closed again it is struck next.
        Frames(10);
        Assert.Equal(HState.Uncocked, Gun.HammerState);
        Assert.Equal(1, Snd("HammerHit_Clean"));
        Assert.Equal(StreamlinedFlintlockPan.FState.Up, Gun.FlashPans[0].FrizenState);
        Assert.Equal(StreamlinedFlintlockPan.FState.Down, Gun.FlashPans[1].FrizenState);

        Shoot();
        Assert.Equal(StreamlinedFlintlockPan.FState.Up, Gun.FlashPans[1].FrizenState);
        Gun.FlashPans[0].SetFrizenDown();
        Shoot();
        Assert.Equal(StreamlinedFlintlockPan.FState.Up, Gun.FlashPans[0].FrizenState);
        Assert.Equal(3, Snd("Spark"));
    }

    [Fact]
    public void WithoutPansASparkIgnitesEveryDirectBarrelBehindOneRecoil()
    {
        Build(0, 2);
        foreach (StreamlinedFlintlockBarrel b in Gun.DirectBarrels) Grains(b, 3);
        Gun.RequireFlint = true;
        // Without a flint the hammer hits dull and both barrels keep their three grains.
        Gun.RemoveFlint();
        Shoot();
        Assert.Equal(1, Snd("HammerHit_Dull"));
        Assert.All(Gun.DirectBarrels, b => Assert.Equal(3, b.GetPowderAmount()));

        Gun.AddFlint(Vector3.one);
        Shoot();
        Assert.All(Gun.DirectBarrels, b => Assert.Equal(0, b.GetPowderAmount()));
        // With a flint, one spark fires both direct barrels, with a gunshot each but a single
        // recoil.
        Assert.Equal(2, Count("gunshot tail 13"));
        Assert.Equal(1, Count("[recoil]"));
    }

    [Fact]
    public void FlintWearsThroughItsStagesAndCanBeSwapped()
    {
        Build(0, 0);
        // The flint mesh and renderer sit on the hammer; the four meshes back the wear stages, the
        // last one shown when broken.
        Gun.RequireFlint = Gun.FiniteFlintDurability = true;
        Gun.FlintMesh = Gun.Hammer.gameObject.AddComponent<MeshFilter>();
        Gun.FlintRenderer = Gun.Hammer.gameObject.AddComponent<MeshRenderer>();
        for (int i = 0; i < 4; i++) Gun.FlintMeshes.Add(new Mesh());
        Gun.AddFlint(new Vector3(1f, 2f, 1f));
        Shoot();
        Shoot();
        Assert.Equal(StreamlinedFlintlockWeapon.FlintState.Used, Gun.FState);
        Assert.Equal(1, Snd("FlintBreak"));

        // The value returned on removal is passed back to AddFlint, so the used state survives the
        // swap.
        Vector3 left = Gun.RemoveFlint();
        Assert.Equal(new Vector3(0f, 1f, 1f), left);
        Assert.False(Gun.HasFlint());
        Assert.False(Gun.FlintRenderer.enabled);
        Shoot();
        Assert.Equal(1, Snd("HammerHit_Dull"));

        Gun.AddFlint(left);
        Assert.True(Gun.HasFlint());
        Assert.True(Gun.FlintRenderer.enabled);
        Assert.Equal(StreamlinedFlintlockWeapon.FlintState.Used, Gun.FState);
        Shoot();
        Shoot();
        Assert.Equal(StreamlinedFlintlockWeapon.FlintState.Broken, Gun.FState);
        Assert.Same(Gun.FlintMeshes[3], Gun.FlintMesh.mesh);
        Assert.Equal(3, Snd("FlintBreak"));
        Shoot();
        Assert.Equal(2, Snd("HammerHit_Dull"));
        Assert.Equal(4, Snd("HammerHit_Clean"));
    }
}
