/*
 * Checks the whole firing path: a ten-grain load with a ball, a primed pan under a closed frizzen,
 * a cock press and a held trigger fire one ball and leave the hammer uncocked.
 */
using FistVR;
using Xunit;

public class FlintlockShotTests : FlintlockTest
{
    [Fact]
    public void PrimedLoadedCockedFlintlockFiresItsBallOnTriggerPull()
    {
        Build();
        Frames();

        Load(10);
        Grains(Pan, 1);
        Pan.SetFrizenDown();
        H.Input.AXButtonDown = true;
        Frames();
        H.Input.TriggerFloat = 1f;
        Frames(20);

        Assert.Equal(StreamlinedFlintlockWeapon.HState.Uncocked, Gun.HammerState);
        Assert.Equal(0, Barrel.GetLoadedProjectiles());
        Assert.Equal(0, Barrel.GetPowderAmount());
        Assert.Equal(1, Count("[projectile] Ball(Clone) fired at 150 m/s"));
    }
}
