/*
 * Checks that the chain over the wheel is spawned, posed and animated from the bolt's travel. Each
 * test activates the controller, steps frames and sets the bolt opening with Open. It then reads
 * link positions in the rifle's frame with AssertAt, the wheel's rotation, and how often each
 * chain sound was logged.
 */
using UnityEngine;
using Xunit;

public class KretzChainTests : KretzTest
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SpawnedChainSlidesAndTurnsTheWheelAsTheBoltOpens(bool reverse)
    {
        Rifle().ReverseChainDirection = reverse;
        Activate(K);
        Frames();
        Assert.Equal(20, K.ChainContainer.childCount);
        Assert.Equal("ChainLink_00", Link(0).name);
        AssertAt(Link(0), R, 0.05f);

        for (int i = 1; i <= 5; i++)
        {
            Open(0.1f * i);
            Frames();
        }

        // Half the 0.09 stroke: link 0 is 0.045 along the track, or 0.045 before its end.
        AssertAt(Link(0), reverse ? -R : R, 0.005f);
        // The wheel's local up starts at angle pi/2 in the y-z plane and turns by the chain's arc
        // over the radius: 0.045 / 0.018 = 2.5 rad, so rim is about 4.071, or -0.929 reversed.
        float rim = Mathf.PI / 2f + (reverse ? -0.045f : 0.045f) / R;
        Vector3 top = K.WheelTransform.localRotation * Vector3.up;
        Assert.Equal(Mathf.Sin(rim), top.y, 1e-4);
        Assert.Equal(Mathf.Cos(rim), top.z, 1e-4);
        Assert.Equal(1, Count("[sound] handling ChainBack"));
    }

    [Fact]
    public void TrackRunsStraightRoundTheBackOfTheWheelAndStraightBack()
    {
        Activate(Rifle());
        Frames();

        // 0.1 + pi*0.018 at 0.008 spacing is 19.6, so 20 links a twentieth of the track apart.
        Assert.Equal(20, K.ChainContainer.childCount);
        // Link spacing is TrackLength / 20, about 0.15655 / 20 = 0.00783, so link 1 sits on the
        // upper straight at z of about 0.0422.
        AssertAt(Link(1), R, 0.05f - TrackLength / 20f);
        // Half the track is about 0.0783: the 0.05 straight plus 0.0283, half the 0.0565
        // semicircle, so link 10 is at the rearmost point of the wheel, heading down.
        AssertAt(Link(10), 0f, -R);
        Assert.True(Link(10).forward == K.Point_WheelCenter.TransformDirection(Vector3.down));
        // Three quarters, about 0.1174, less the straight and the semicircle leaves about 0.0109
        // along the lower straight, which runs forward from z = 0 at y = -R.
        AssertAt(Link(15), -R, 0.75f * TrackLength - 0.05f - Mathf.PI * R);
    }

    [Fact]
    public void ChainSoundPlaysOnEachChangeOfDirection()
    {
        Activate(Rifle());
        Frames();
        // One value per frame: 0.2 repeats for two extra frames while opening and eight extra
        // frames before the final 0.1, so the bolt goes back, stops, comes forward, stops, then
        // comes forward again.
        float[] travel = { 0.1f, 0.2f, 0.2f, 0.2f, 0.3f, 0.4f, 0.3f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.1f };
        foreach (float t in travel)
        {
            Open(t);
            Frames();
        }

        // The short stall while opening does not replay; the 0.08 s stall before the last close does.
        Assert.Equal(1, Count("[sound] handling ChainBack"));
        Assert.Equal(2, Count("[sound] handling ChainFore"));
    }

    [Fact]
    public void PreviewBuildersAndOnValidatePoseAndClearTheLinks()
    {
        Rifle();
        GameObject alt = Make("AltLink");
        alt.tag = "alt";
        K.LinkPrefabAlt = alt;
        K.LinkSpacing = 0.0082f;
        K.PreviewChainLerp = 0.5f;
        Make("Old", K.ChainContainer);
        // The preview is exercised in edit mode; finally restores the play flag so later tests
        // still run as playing.
        Application.isPlaying = false;
        try
        {
            K.RebuildChainPreview();
            // 19 links round up to 20 so the alternating pattern meets itself.
            Assert.Equal(20, K.ChainContainer.childCount);
            Assert.Equal("ChainLink_00", Link(0).name);
            Assert.Equal("Untagged", Link(0).gameObject.tag);
            Assert.Equal("alt", Link(19).gameObject.tag);
            AssertAt(Link(0), R, 0.005f);

            K.PreviewChainLerp = 0f;
            K.gameObject.SendMessage("OnValidate");
            AssertAt(Link(0), R, 0.05f);

            K.ClearChainPreview();
            Assert.Equal(0, K.ChainContainer.childCount);
        }
        finally
        {
            Application.isPlaying = true;
        }
    }

    [Fact]
    public void MissingWheelCentreLeavesExistingLinksAlone()
    {
        // Without a wheel centre the test expects no links built, moved or removed and the wheel
        // left unturned, yet the backward chain sound still plays once.
        Rifle().Point_WheelCenter = null;
        Transform old = Make("Old", K.ChainContainer, new Vector3(0f, 0.1f, 0f)).transform;
        Activate(K);
        Frames();
        Open(0.5f);
        Frames(3);
        K.RebuildChainPreview();

        Assert.Equal(1, K.ChainContainer.childCount);
        Assert.Same(old, Link(0));
        AssertAt(old, 0.1f, 0f);
        AssertRot(Vector3.zero, K.WheelTransform);
        Assert.Equal(1, Count("[sound] handling ChainBack"));
    }
}
