using FistVR;
using UnityEngine;
using Xunit;
using Mode = SemiCloseFullOpenWeapon.FireSelectorModeType;
using Sear = SemiCloseFullOpenWeapon.BoltOperationMode;

public class SemiCloseFullOpenDustCoverTests : SemiCloseFullOpenRig
{
    [Fact]
    public void TheCoverOpensForTapsMagazinesBoltAndReleaseButtonAndGatesTheWell()
    {
        SemiCloseFullOpenDustCover cover = null;
        Transform door = null;
        GameObject well = null;
        Build(null, () =>
        {
            cover = Part<SemiCloseFullOpenDustCover>("Cover", W.transform);
            door = Make("Door", cover.transform).transform;
            well = Make("Well", W.transform);
            cover.Weapon = W;
            cover.Door1Geo = door;
            cover.Door1OpenRot = 90f;
            cover.HasSecondDoor = false;
            cover.ReloadTriggerWell = well.AddComponent<FVRFireArmReloadTriggerWell>();
            cover.AudEvent_CoverOpen = Sound("CoverOpen");
            cover.AudEvent_CoverClose = Sound("CoverClose");
            cover.PopOpenOnBoltMove = true;
            cover.AutoCloseOnMagEject = true;
        }, M_(Mode.Single, Sear.ClosedBolt));
        Assert.False(cover.IsOpen || well.activeSelf);

        cover.SimpleInteraction(H);
        Frames(10);
        Assert.True(cover.IsOpen && well.activeSelf);
        Assert.Equal(90f, door.localEulerAngles.z, 2);
        cover.SimpleInteraction(H);
        Frames();
        Assert.False(cover.IsOpen || well.activeSelf);
        Assert.Equal(1, Count("handling CoverOpen"));
        Assert.Equal(1, Count("handling CoverClose"));

        Touchpad(Vector2.down, 3);
        Assert.True(cover.IsOpen);
        Assert.Equal(2, Count("handling CoverOpen"));
        cover.SimpleInteraction(H);

        // A magazine forces the cover open, silently, and it cannot be closed around it.
        FVRFireArmMagazine mag = Make("Mag").AddComponent<FVRFireArmMagazine>();
        W.LoadMag(mag);
        Frames();
        Assert.True(cover.IsOpen && well.activeSelf);
        Assert.Equal(2, Count("handling CoverOpen"));
        Assert.False(cover.IsInteractable());
        cover.SimpleInteraction(H);
        Assert.True(cover.IsOpen);

        // The mag release ejects it and the cover shuts; the still held button does not reopen it.
        Touchpad(Vector2.down, 5);
        Assert.Null(W.Magazine);
        Assert.False(cover.IsOpen);
        Assert.Equal(3, Count("handling CoverClose"));

        H.Input.TriggerFloat = 1f;
        Frames(3);
        Assert.True(cover.IsOpen);
        Assert.Equal(3, Count("handling CoverOpen"));
        Assert.False(cover.IsInteractable());
        Frames(40);
        Assert.True(cover.IsInteractable());
    }
}
