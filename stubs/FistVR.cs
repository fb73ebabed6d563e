// Stand-in for the game's firearm classes (namespace FistVR): a plain replacement with only the
// members that src/, the example and the tests use, written from those callers. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// A gun. The sounds asked of it are kept, so that a run can read them.
    /// </summary>
    public class FVRFireArm : MonoBehaviour
    {
        public readonly List<object> PlayedAudio = new List<object>();
    }

    /// <summary>
    /// A sound the game plays; a placeholder here.
    /// </summary>
    public class AudioEvent
    {
    }

    public enum FirearmAudioEventType
    {
        BreachClose
    }

    /// <summary>
    /// A cartridge: live until fired, then a spent case.
    /// </summary>
    public class FVRFireArmRound : Component
    {
        public bool IsSpent;
    }

    /// <summary>
    /// Holds at most one round.
    /// </summary>
    public class FVRFireArmChamber : Component
    {
        public FVRFireArmRound Round;

        public bool IsFull => Round != null;

        public bool IsSpent => Round != null && Round.IsSpent;

        /// <summary>
        /// Puts the round in; the flag is not used by the stand-in.
        /// </summary>
        public void SetRound(FVRFireArmRound round, bool flag)
        {
            Round = round;
        }

        /// <summary>
        /// Empties the chamber and hands back its round, moved to the given point. The stand-in has
        /// no physics, so the velocities and the spent flag are not used.
        /// </summary>
        public FVRFireArmRound EjectRound(Vector3 position, Vector3 velocity, Vector3 angularVelocity, bool spent)
        {
            FVRFireArmRound round = Round;
            Round = null;
            if (round != null)
            {
                round.transform.localPosition = position;
            }
            return round;
        }
    }

    /// <summary>
    /// A box magazine holding a count of live rounds.
    /// </summary>
    public class FVRFireArmMagazine : Component
    {
        public int NumRounds;

        public bool HasARound() => NumRounds > 0;

        /// <summary>
        /// Takes the top round and returns a new object carrying it, or null when empty. The flag is
        /// not used by the stand-in.
        /// </summary>
        public GameObject RemoveRound(bool flag)
        {
            if (!HasARound()) return null;
            NumRounds--;
            GameObject round = new GameObject("Round");
            round.AddComponent<FVRFireArmRound>();
            return round;
        }
    }

    public class HandgunSlide : Component
    {
        public enum SlidePos
        {
            Forward,
            Rear,
            LockedBack
        }

        public SlidePos CurPos = SlidePos.Forward;
    }

    /// <summary>
    /// A pistol whose action cycles over the three frames after it fires.
    /// </summary>
    public class Handgun : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single,
            Burst
        }

        public class FireSelectorMode
        {
            public FireSelectorModeType ModeType;
            public int BurstAmount;
        }

        public FVRFireArmChamber Chamber;
        public FVRFireArmMagazine Magazine;
        public HandgunSlide Slide;
        public bool HasFireSelector;
        public FireSelectorMode[] FireSelectorModes;
        public int FireSelectorModeIndex;

        /// <summary>
        /// Rounds fired since spawn.
        /// </summary>
        public int ShotsFired;

        private bool m_isHammerCocked;
        private bool m_isSeerReady = true;
        private bool m_isSafetyEngaged;
        private int m_cycleFrame;

        public bool IsHammerCocked => m_isHammerCocked;

        public bool IsSafetyEngaged => m_isSafetyEngaged;

        public void SetFireSelectorByIndex(int index)
        {
            FireSelectorModeIndex = index;
        }

        public void SetSafetyState(bool engaged)
        {
            m_isSafetyEngaged = engaged;
        }

        /// <summary>
        /// Cocks the hammer; the flag is not used by the stand-in.
        /// </summary>
        public void CockHammer(bool flag)
        {
            m_isHammerCocked = true;
        }

        /// <summary>
        /// The trigger's work: unless the safety is on, the hammer falls and, with the seer ready,
        /// fires a live chambered round. The flag is not used by the stand-in.
        /// </summary>
        public void DropHammer(bool flag)
        {
            if (m_isSafetyEngaged) return;
            m_isHammerCocked = false;
            if (!m_isSeerReady || Chamber == null || !Chamber.IsFull || Chamber.IsSpent) return;

            Chamber.Round.IsSpent = true;
            ShotsFired++;
            m_cycleFrame = 1;
            if (Slide != null) Slide.CurPos = HandgunSlide.SlidePos.Rear;
        }

        /// <summary>
        /// The action after a shot: the slide travels back for two frames, where it throws out the
        /// case and cocks the hammer, then on the third runs forward with the next round, or stays
        /// back on an empty magazine.
        /// </summary>
        private void Update()
        {
            if (m_cycleFrame == 0) return;
            m_cycleFrame++;
            if (m_cycleFrame == 3)
            {
                Chamber.EjectRound(Chamber.transform.position, Vector3.zero, Vector3.zero, true);
                m_isHammerCocked = true;
                return;
            }
            if (m_cycleFrame != 4) return;
            m_cycleFrame = 0;
            GameObject next = Magazine == null ? null : Magazine.RemoveRound(false);
            if (next != null)
            {
                Chamber.SetRound(next.GetComponent<FVRFireArmRound>(), false);
            }
            if (Slide != null)
            {
                Slide.CurPos = next != null ? HandgunSlide.SlidePos.Forward : HandgunSlide.SlidePos.LockedBack;
            }
        }

        public void PlayAudioAsHandling(AudioEvent audioEvent, Vector3 position)
        {
            PlayedAudio.Add(audioEvent);
        }
    }

    /// <summary>
    /// A revolver's cylinder; chamber i lies in line at i x 360/n degrees about its local z.
    /// </summary>
    public class RevolverCylinder : Component
    {
        public int NumChambers = 6;

        public int GetClosestChamberIndex()
        {
            float step = 360f / NumChambers;
            return (int)System.Math.Round(transform.localEulerAngles.z / step) % NumChambers;
        }

        public Quaternion GetLocalRotationFromCylinder(int chamber) => Quaternion.Euler(0f, 0f, chamber * 360f / NumChambers);
    }

    /// <summary>
    /// A revolver with a cylinder arm. The stand-in does not swing the arm: the closing velocity
    /// handed to it is summed, so that a run can read it.
    /// </summary>
    public class Revolver : FVRFireArm
    {
        public bool RequiresManualEject;
        public FVRViveHand m_hand;
        public Transform CylinderArm;
        public RevolverCylinder Cylinder;
        public int CurChamber;
        public FVRFireArmChamber[] Chambers;
        public float CylinderCloseVel;

        // The helper script reads and writes these by reflection.
#pragma warning disable CS0649
        private bool m_isCylinderArmLocked;
        private float CylinderArmRot;
#pragma warning restore CS0649
        private bool m_isCylinderReleasePressed;

        public bool isCylinderArmLocked => m_isCylinderArmLocked;

        public float ArmAngle => CylinderArmRot;

        /// <summary>
        /// The player presses or lets go of the cylinder release button.
        /// </summary>
        public void SetReleasePressed(bool pressed)
        {
            m_isCylinderReleasePressed = pressed;
        }

        public void AddCylinderCloseVel(float velocity)
        {
            CylinderCloseVel += velocity;
        }

        public void PlayAudioEvent(FirearmAudioEventType type, float volume)
        {
            PlayedAudio.Add(type);
        }
    }

    /// <summary>
    /// One of the player's hands: its tracked input (world frame) and its haptics, which keep the
    /// buzzes asked of them.
    /// </summary>
    public class FVRViveHand
    {
        public class HandInput
        {
            public Vector3 Pos;
            public Vector3 VelLinearWorld;
            public Vector3 VelAngularWorld;
        }

        public class HandBuzzer
        {
            public string Buzz_BeginInteraction = "BeginInteraction";
        }

        public HandInput Input = new HandInput();
        public HandBuzzer Buzzer = new HandBuzzer();
        public readonly List<string> Buzzes = new List<string>();

        public void Buzz(string buzz)
        {
            Buzzes.Add(buzz);
        }
    }
}
