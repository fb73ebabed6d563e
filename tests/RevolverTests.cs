/*
 * Runs TopBreakRevolverHelper on a Revolver by gripping the barrel with a second hand, moving that
 * hand to a hinge angle in degrees and stepping frames. The assertions read the arm's latch state
 * and angle, the extractor star's offset, the chamber contents, the clip names the helper's
 * AudioSource played, and haptic buzzes on both hands. Each test gets a fresh revolver and barrel
 * hand from the readonly fields.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>
/// TopBreakRevolverHelper on the example's revolver: even chambers spent, odd ones live, cylinder at 70
/// degrees; defaults MaxBreakAngle 50, LockSnapThreshold 2.5, CamTripAngle 38, CamResetAngle 10.
/// </summary>
public class RevolverTests
{
    private readonly TopBreakRevolverHelper m_helper = Spawn.Revolver();
    private readonly FVRViveHand m_barrelHand = new FVRViveHand();

    private Revolver Gun => m_helper.GetComponent<Revolver>();

    private string[] Played => m_helper.GetComponent<AudioSource>().Played.Select(c => c.name).ToArray();

    /// <summary>
    /// Gives one letter per chamber, as the assertions read it: S for spent, L for live and - for
    /// empty. A fresh spawn reads SLSLSL.
    /// </summary>
    private string Chambers => Spawn.Chambers(Gun);

    [Fact]
    public void AwakeHandsEjectionToTheScriptAndAddsA3DSource()
    {
        Assert.True(Gun.RequiresManualEject);
        AudioSource source = m_helper.GetComponent<AudioSource>();
        Assert.Equal(1f, source.spatialBlend);
        Assert.False(source.playOnAwake);
    }

    [Fact]
    public void ReleaseButtonUnlatches()
    {
        // The arm reads latched after one frame. Pressing release unlatches it on the next frame
        // with no barrel hand, playing LatchOpen and buzzing the gun hand once.
        Spawn.Frames(1);
        Assert.True(Gun.isCylinderArmLocked);
        Spawn.PressRelease(Gun);
        Spawn.Frames(1); // not gripped, the arm still reads 0
        Assert.False(Gun.isCylinderArmLocked);
        Assert.Equal(new[] { "LatchOpen" }, Played);
        Assert.Single(Gun.m_hand.Buzzes);
    }

    /// <summary>
    /// Velocity is judged in the gun's own frame. Rolled 180 degrees, a world speed of +1.8 counts
    /// as downward and unlatches, while -1.8 does not. Unrolled, 1.7 is below the threshold.
    /// </summary>
    [Theory]
    [InlineData(180f, 0f, 1.8f, 0f, 0f, true)] // upside down, world up is the gun's down
    [InlineData(180f, 0f, -1.8f, 0f, 0f, false)]
    [InlineData(0f, 0f, -1.7f, 0f, 0f, false)] // too slow
    [InlineData(0f, 0f, 0f, 12f, 0f, true)] // flicked about the gun's x
    [InlineData(90f, 0f, 0f, 12f, 0f, false)] // rolled, world x is the gun's down
    public void YankUnlatchesInTheGunsFrame(float roll, float velocityX, float velocityY, float angularX, float angularY, bool unlatched)
    {
        Gun.transform.localEulerAngles = new Vector3(0f, 0f, roll);
        Spawn.Frames(1);
        m_helper.OnGripBegin(m_barrelHand);
        m_barrelHand.Input.VelLinearWorld = new Vector3(velocityX, velocityY, 0f);
        m_barrelHand.Input.VelAngularWorld = new Vector3(angularX, angularY, 0f);
        Spawn.Frames(1);
        Assert.Equal(!unlatched, Gun.isCylinderArmLocked);
        Assert.Equal(unlatched ? new[] { "YankBreak" } : new string[0], Played);
        Assert.Equal(unlatched ? 1 : 0, m_barrelHand.Buzzes.Count);
        Assert.Equal(unlatched ? 1 : 0, Gun.m_hand.Buzzes.Count);
    }

    [Fact]
    public void BarrelFollowsTheHandAndSnapsShut()
    {
        Open();
        Move(30f);
        Assert.Equal(30f, Gun.ArmAngle, 2);
        Assert.Equal(30f, Gun.CylinderArm.localEulerAngles.x, 2);
        Assert.False(Gun.isCylinderArmLocked);

        // Opening to 5 first lets the snap arm. Then 2 degrees, under LockSnapThreshold 2.5,
        // latches the arm and zeroes ArmAngle.
        Move(5f);
        Move(2f);
        Assert.True(Gun.isCylinderArmLocked);
        Assert.Equal(0f, Gun.ArmAngle);
    }

    [Fact]
    public void AngleIsHeldToMaxAndSnapNeedsTheBarrelWellOpen()
    {
        Open();
        // A 70-degree pull is held at MaxBreakAngle 50, and swinging back to -20 latches. After a
        // fresh release, opening only to 3.7 leaves the barrel unlatched at 2.
        Move(70f);
        Assert.Equal(50f, Gun.ArmAngle, 2);
        Move(-20f);
        Assert.True(Gun.isCylinderArmLocked);

        Spawn.PressRelease(Gun);
        Move(3.7f);
        Move(2f);
        Assert.False(Gun.isCylinderArmLocked);
        Assert.Equal(2f, Gun.ArmAngle, 2);
    }

    [Fact]
    public void OtherHingeAxisMovesThatAxisAlone()
    {
        m_helper.HingeRotationAxis = TopBreakRevolverHelper.HingeAxis.Y;
        Open();
        Move(30f);
        Vector3 euler = Gun.CylinderArm.localEulerAngles;
        Assert.Equal(0f, euler.x, 2);
        Assert.Equal(30f, euler.y, 2);
        Assert.Equal(0f, euler.z, 2);
    }

    [Fact]
    public void LetGoItHandsOverGravityAndLocksNearZero()
    {
        Open();
        Move(30f);
        m_helper.OnGripEnd(m_barrelHand);
        Spawn.Frames(1);
        // Letting go at 30 degrees sets CylinderCloseVel to 110. After that, an arm at -10 stays
        // unlatched while 0.5 latches.
        Assert.Equal(110f, Gun.CylinderCloseVel, 1);
        Assert.False(Gun.isCylinderArmLocked);

        Gun.CylinderArm.localEulerAngles = new Vector3(-10f, 0f, 0f);
        Spawn.Frames(1);
        Assert.False(Gun.isCylinderArmLocked);
        Gun.CylinderArm.localEulerAngles = new Vector3(0.5f, 0f, 0f);
        Spawn.Frames(1);
        Assert.True(Gun.isCylinderArmLocked);
    }

    [Fact]
    public void StarExtendsThenTripsEjectsSpentAndSnapsBack()
    {
        Open();
        Move(19f);
        // At 19 degrees the star is out by 0.011, but no chamber has changed yet.
        Assert.Equal(0.011f, m_helper.ExtractorStar.localPosition.z, 4);
        Assert.Equal("SLSLSL", Chambers);

        // Passing CamTripAngle 38 ejects the spent cases and plays ExtractorSnap. Seven frames
        // later the star is back at 0.
        Move(38f);
        Assert.Equal("-L-L-L", Chambers);
        Assert.Equal(new[] { "LatchOpen", "ExtractorSnap" }, Played);
        Spawn.Frames(7);
        Assert.Equal(0f, m_helper.ExtractorStar.localPosition.z);
    }

    [Fact]
    public void CamRearmsOnlyBelowResetAngle()
    {
        Open();
        Move(40f);
        FVRFireArmRound spent = new GameObject("Round").AddComponent<FVRFireArmRound>();
        spent.IsSpent = true;
        Gun.Chambers[0].SetRound(spent, false);
        // Closing only to 11, above CamResetAngle 10, keeps the cam tripped, so the new spent
        // round stays. Closing to 9 rearms the cam, and the next pass ejects it.
        Move(11f);
        Move(40f);
        Assert.Equal("SL-L-L", Chambers);
        Move(9f);
        Move(40f);
        Assert.Equal("-L-L-L", Chambers);
    }

    [Fact]
    public void TiltedUpItEjectsLiveRoundsToo()
    {
        // Pitched to -20, the trip ejects live rounds as well as spent ones.
        Gun.transform.localEulerAngles = new Vector3(-20f, 0f, 0f);
        Open();
        Move(40f);
        Assert.Equal("------", Chambers);
    }

    [Fact]
    public void ClosingLocksAndSeatsTheNearestChamber()
    {
        Open();
        Move(20f);
        // Starting from the cylinder's 70 degrees, closing seats chamber 1 at 60. The gun hand
        // gets one buzz from the unlatch and one from the lockup.
        Move(0f);
        Assert.True(Gun.isCylinderArmLocked);
        Assert.Equal(1, Gun.CurChamber);
        Assert.Equal(60f, Gun.Cylinder.transform.localEulerAngles.z, 2);
        Assert.Equal(new[] { "LatchOpen", "Lockup" }, Played);
        Assert.Equal(new object[] { FirearmAudioEventType.BreachClose }, Gun.PlayedAudio);
        Assert.Equal(2, Gun.m_hand.Buzzes.Count);
        Assert.Single(m_barrelHand.Buzzes);
    }

    /// <summary>
    /// Grips the barrel in line and presses the release button for one frame.
    /// </summary>
    private void Open()
    {
        Spawn.Frames(1);
        // Move takes absolute hinge angles, as Move(30) giving ArmAngle 30 shows.
        Spawn.HandAt(Gun, m_barrelHand, 0f);
        m_helper.OnGripBegin(m_barrelHand);
        Spawn.PressRelease(Gun);
    }

    private void Move(float degrees)
    {
        Spawn.MoveHand(m_helper, m_barrelHand, degrees);
    }
}
