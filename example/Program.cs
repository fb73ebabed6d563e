using System;
using System.Linq;
using UnityEngine;
using FistVR;

/// <summary>
/// Does the game's part: puts each gun together as its prefab would be, runs frames and plays the
/// player's hands. The tests spawn their guns here too.
/// </summary>
public static class Spawn
{
    public const float FrameTime = 1f / 90f;

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            MonoBehaviour.RunFrame(FrameTime);
        }
    }

    /// <summary>
    /// A handgun with a chamber, a slide, a magazine of 5 and the modes Safe, Single and Burst of 3,
    /// then the AutoloadedPistol. No frame has run yet.
    /// </summary>
    public static AutoloadedPistol Pistol()
    {
        GameObject gun = new GameObject("Handgun");
        Handgun handgun = gun.AddComponent<Handgun>();
        handgun.Chamber = Child(gun, "Chamber").AddComponent<FVRFireArmChamber>();
        handgun.Slide = Child(gun, "Slide").AddComponent<HandgunSlide>();
        handgun.Magazine = Child(gun, "Magazine").AddComponent<FVRFireArmMagazine>();
        handgun.Magazine.NumRounds = 5;
        handgun.HasFireSelector = true;
        handgun.FireSelectorModes = new[]
        {
            new Handgun.FireSelectorMode { ModeType = Handgun.FireSelectorModeType.Safe },
            new Handgun.FireSelectorMode { ModeType = Handgun.FireSelectorModeType.Single, BurstAmount = 1 },
            new Handgun.FireSelectorMode { ModeType = Handgun.FireSelectorModeType.Burst, BurstAmount = 3 }
        };
        AutoloadedPistol pistol = gun.AddComponent<AutoloadedPistol>();
        pistol.AudEvent_Chamber = new AudioEvent();
        return pistol;
    }

    /// <summary>
    /// A revolver held in one hand: six chambers with spent cases in the even ones and live rounds in
    /// the odd ones, the hinge arm carrying the cylinder (turned 70 degrees, off every chamber's line)
    /// and the extractor star, then the helper with placeholder clips. No frame has run yet.
    /// </summary>
    public static TopBreakRevolverHelper Revolver()
    {
        GameObject gun = new GameObject("Revolver");
        Revolver revolver = gun.AddComponent<Revolver>();
        revolver.m_hand = new FVRViveHand();
        GameObject arm = Child(gun, "CylinderArm");
        arm.transform.localPosition = new Vector3(0f, 0.03f, 0.05f);
        revolver.CylinderArm = arm.transform;
        revolver.Cylinder = Child(arm, "Cylinder").AddComponent<RevolverCylinder>();
        revolver.Cylinder.transform.localEulerAngles = new Vector3(0f, 0f, 70f);
        revolver.Chambers = new FVRFireArmChamber[6];
        for (int i = 0; i < 6; i++)
        {
            revolver.Chambers[i] = Child(revolver.Cylinder.gameObject, "Chamber" + i).AddComponent<FVRFireArmChamber>();
            FVRFireArmRound round = new GameObject("Round").AddComponent<FVRFireArmRound>();
            round.IsSpent = i % 2 == 0;
            revolver.Chambers[i].SetRound(round, false);
        }

        TopBreakRevolverHelper helper = gun.AddComponent<TopBreakRevolverHelper>();
        helper.ExtractorStar = Child(arm, "ExtractorStar").transform;
        helper.LatchOpenClip = new AudioClip { name = "LatchOpen" };
        helper.YankBreakClip = new AudioClip { name = "YankBreak" };
        helper.LockupClip = new AudioClip { name = "Lockup" };
        helper.ExtractorSnapClip = new AudioClip { name = "ExtractorSnap" };
        return helper;
    }

    /// <summary>
    /// Puts the hand where the barrel would be at the given break angle, 15 cm from the hinge.
    /// </summary>
    public static void HandAt(Revolver revolver, FVRViveHand hand, float degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        Vector3 barrel = new Vector3(0f, -(float)Math.Sin(radians), (float)Math.Cos(radians)) * 0.15f;
        hand.Input.Pos = revolver.CylinderArm.position + revolver.transform.rotation * barrel;
    }

    /// <summary>
    /// The player presses the release button for one frame.
    /// </summary>
    public static void PressRelease(Revolver revolver)
    {
        revolver.SetReleasePressed(true);
        Frames(1);
        revolver.SetReleasePressed(false);
    }

    /// <summary>
    /// The gripping hand moves to the given break angle, and one frame runs.
    /// </summary>
    public static void MoveHand(TopBreakRevolverHelper helper, FVRViveHand hand, float degrees)
    {
        HandAt(helper.GetComponent<Revolver>(), hand, degrees);
        helper.OnGripUpdate(hand);
        Frames(1);
    }

    /// <summary>
    /// One letter a chamber: S a spent case, L a live round, - empty.
    /// </summary>
    public static string Chambers(Revolver revolver)
    {
        return string.Concat(revolver.Chambers.Select(c => !c.IsFull ? "-" : c.IsSpent ? "S" : "L"));
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}

public static class Program
{
    public static void Main()
    {
        AutoloadedPistol pistol = Spawn.Pistol();
        Handgun handgun = pistol.Handgun;
        Spawn.Frames(3);
        Console.WriteLine("Pistol after spawn: " + Describe(handgun));

        handgun.SetSafetyState(false);
        handgun.SetFireSelectorByIndex(2);
        handgun.DropHammer(false);
        Spawn.Frames(45);
        Console.WriteLine($"Pistol after one trigger pull in Burst of 3: {handgun.ShotsFired} shots fired; " + Describe(handgun));

        TopBreakRevolverHelper helper = Spawn.Revolver();
        Revolver revolver = helper.GetComponent<Revolver>();
        FVRViveHand barrelHand = new FVRViveHand();
        Spawn.Frames(1);
        Console.WriteLine("Revolver (chambers: S spent case, L live round, - empty; buzzes: gun hand + barrel hand)");
        Show("Revolver after spawn", helper, barrelHand);

        Spawn.PressRelease(revolver);
        Spawn.Frames(1);
        Show("Release pressed", helper, barrelHand);

        Spawn.HandAt(revolver, barrelHand, 0f);
        helper.OnGripBegin(barrelHand);

        for (int angle = 10; angle <= 40; angle += 10)
        {
            Spawn.MoveHand(helper, barrelHand, angle);
            Show($"Hand moved to {angle} degrees", helper, barrelHand);
        }
        Spawn.Frames(10);
        Show("Star snapped back", helper, barrelHand);

        helper.OnGripEnd(barrelHand);
        // Here the game's physics would swing the arm; the example sets it.
        revolver.CylinderArm.localEulerAngles = new Vector3(45f, 0f, 0f);
        Spawn.Frames(1);
        Show("Let go, arm at 45 degrees", helper, barrelHand);

        helper.OnGripBegin(barrelHand);
        foreach (int angle in new[] { 30, 20, 10, 5, 0 })
        {
            Spawn.MoveHand(helper, barrelHand, angle);
        }
        helper.OnGripEnd(barrelHand);
        Show("Closed by hand", helper, barrelHand);
        Console.WriteLine($"CurChamber {revolver.CurChamber}, cylinder at {revolver.Cylinder.transform.localEulerAngles.z:0.#} degrees");
    }

    private static string Describe(Handgun handgun)
    {
        string chamber = !handgun.Chamber.IsFull ? "empty" : handgun.Chamber.IsSpent ? "spent case" : "live round";
        return $"chamber {chamber}, magazine {handgun.Magazine.NumRounds}, hammer {(handgun.IsHammerCocked ? "cocked" : "down")}, "
            + $"safety {(handgun.IsSafetyEngaged ? "on" : "off")}, selector {handgun.FireSelectorModeIndex}, sounds {handgun.PlayedAudio.Count}";
    }

    private static void Show(string step, TopBreakRevolverHelper helper, FVRViveHand barrelHand)
    {
        Revolver revolver = helper.GetComponent<Revolver>();
        string sounds = string.Join(",", helper.GetComponent<AudioSource>().Played.Select(c => c.name).Concat(revolver.PlayedAudio.Select(a => a.ToString())));
        Console.WriteLine($"{step + ":",-27} {(revolver.isCylinderArmLocked ? "locked  " : "unlocked")} arm {revolver.CylinderArm.localEulerAngles.x,4:0.#} deg, "
            + $"star z {helper.ExtractorStar.localPosition.z:0.0000}, chambers {Spawn.Chambers(revolver)}, torque {revolver.CylinderCloseVel:0.#}, "
            + $"buzzes {revolver.m_hand.Buzzes.Count}+{barrelHand.Buzzes.Count}, sounds [{sounds}]");
    }
}
