/*
 * Drives an AutoloadedPistol through its Handgun by stepping frames with Spawn.Frames and then
 * checking the chamber, magazine, hammer, selector, audio and shot count. xUnit builds a new class
 * instance for each test, so every test starts from a freshly spawned pistol with a full magazine.
 * The assembly attribute runs the tests one at a time, because they all advance frames through the
 * static Spawn helper.
 */
using FistVR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// AutoloadedPistol on the example's handgun (magazine of 5; Safe, Single, Burst of 3).
/// </summary>
public class PistolTests
{
    private readonly AutoloadedPistol m_pistol = Spawn.Pistol();

    private Handgun Gun => m_pistol.Handgun;

    [Fact]
    public void AutoloadChambersOneRoundAndCocksAfterAFrame()
    {
        // The autoload lands on the second frame, not the first: one round moves into the chamber
        // (magazine 5 to 4), the hammer cocks, and only the chamber sound plays.
        Spawn.Frames(1);
        Assert.False(Gun.Chamber.IsFull);

        Spawn.Frames(1);
        Assert.True(Gun.Chamber.IsFull);
        Assert.False(Gun.Chamber.IsSpent);
        Assert.Equal(4, Gun.Magazine.NumRounds);
        Assert.True(Gun.IsHammerCocked);
        Assert.Equal(new object[] { m_pistol.AudEvent_Chamber }, Gun.PlayedAudio);
    }

    [Fact]
    public void EmptyMagazineAtSpawnLeavesALaterAutoloadToChamber()
    {
        // An empty magazine leaves the spawn-time autoload with nothing to chamber, but it does
        // not stop a later ExecuteAutoload call from chambering once rounds are back.
        Gun.Magazine.NumRounds = 0;
        Spawn.Frames(2);
        Assert.False(Gun.Chamber.IsFull);

        Gun.Magazine.NumRounds = 5;
        m_pistol.ExecuteAutoload();
        Assert.True(Gun.Chamber.IsFull);
        Assert.Equal(4, Gun.Magazine.NumRounds);
    }

    [Fact]
    public void FullOrMissingChamberGivesUpForGood()
    {
        // One pistol starts with a round already chambered and another has no chamber at all. Both
        // give up, and later explicit ExecuteAutoload calls leave both magazines at 5 even after
        // the chamber is emptied or restored.
        FVRFireArmRound round = new UnityEngine.GameObject("Round").AddComponent<FVRFireArmRound>();
        Gun.Chamber.SetRound(round, false);
        AutoloadedPistol noChamber = Spawn.Pistol();
        FVRFireArmChamber chamber = noChamber.Handgun.Chamber;
        noChamber.Handgun.Chamber = null;
        Spawn.Frames(2);
        Assert.Same(round, Gun.Chamber.Round);

        Gun.Chamber.EjectRound(UnityEngine.Vector3.zero, UnityEngine.Vector3.zero, UnityEngine.Vector3.zero, false);
        noChamber.Handgun.Chamber = chamber;
        m_pistol.ExecuteAutoload();
        noChamber.ExecuteAutoload();
        Assert.False(Gun.Chamber.IsFull);
        Assert.False(chamber.IsFull);
        Assert.Equal(5, Gun.Magazine.NumRounds);
        Assert.Equal(5, noChamber.Handgun.Magazine.NumRounds);
    }

    [Fact]
    public void StartsOnSafeAtSelectorZero()
    {
        // A Burst selection made before the spawn frames does not survive them, so the selector
        // reads index 0 with the safety on.
        Gun.SetFireSelectorByIndex(2);
        Spawn.Frames(2);
        Assert.Equal(0, Gun.FireSelectorModeIndex);
        Assert.True(Gun.IsSafetyEngaged);
    }

    [Fact]
    public void CockHammerOffLeavesTheHammerDown()
    {
        m_pistol.CockHammer = false;
        Spawn.Frames(2);
        Assert.True(Gun.Chamber.IsFull);
        Assert.False(Gun.IsHammerCocked);
    }

    [Fact]
    public void BurstFiresTheRestOneIntervalApart()
    {
        // The autoload leaves 4 rounds and the pull fires the first shot. The second shot arrives
        // on the eighth frame after the pull, and the third within the next 45. Each shot
        // rechambers, so the magazine ends at 1 with a round chambered.
        PullTriggerInBurst();
        Spawn.Frames(2);
        Assert.False(Gun.Chamber.IsFull); // the case is out before the next round is in
        Spawn.Frames(5);
        Assert.Equal(1, Gun.ShotsFired);
        Spawn.Frames(1);
        Assert.Equal(2, Gun.ShotsFired);
        Spawn.Frames(45);
        Assert.Equal(3, Gun.ShotsFired);
        Assert.Equal(1, Gun.Magazine.NumRounds);
        Assert.True(Gun.Chamber.IsFull);
    }

    [Theory]
    [InlineData(2, 3, 2)] // the magazine runs dry after the second shot
    [InlineData(5, 1, 1)] // a BurstAmount of 1 adds no shot
    public void BurstStopsEarlyOrAddsNothing(int magazine, int burstAmount, int shots)
    {
        // With 2 rounds loaded, the autoload leaves 1 in the magazine, so only two shots can fire.
        Gun.Magazine.NumRounds = magazine;
        Gun.FireSelectorModes[2].BurstAmount = burstAmount;
        PullTriggerInBurst();
        Spawn.Frames(45);
        Assert.Equal(shots, Gun.ShotsFired);
    }

    private void PullTriggerInBurst()
    {
        // The three frames let the autoload finish before the safety comes off, Burst (index 2) is
        // chosen and the hammer is dropped.
        Spawn.Frames(3);
        Gun.SetSafetyState(false);
        Gun.SetFireSelectorByIndex(2);
        Gun.DropHammer(false);
    }
}
