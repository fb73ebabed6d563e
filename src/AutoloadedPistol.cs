/*
 * Loads a round from the handgun's magazine into its empty chamber one frame after spawn,
 * optionally cocking the hammer and setting the safety, and adds burst fire by watching the
 * hammer. Awake resolves the Handgun and caches reflection handles to its private hammer-cocked
 * and seer-ready flags. Start then waits a frame, autoloads and applies the safety. Each Update
 * compares the hammer with the previous frame: a cocked-to-uncocked change while the selector is
 * on a Burst mode queues the remaining shots. ProcessBurstSequencer fires those shots one per
 * interval by cocking, raising the seer flag and dropping the hammer.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using FistVR;

public class AutoloadedPistol : MonoBehaviour
{
    [Header("Core References")]
    [Tooltip("Reference to the Handgun component. Automatically resolved if left unassigned.")]
    public Handgun Handgun;

    [Header("Spawn State")]
    [Tooltip("If true, forces the handgun to start on Safe when first loaded or spawned.")]
    public bool StartOnSafe = true;

    [Header("Chambering Settings")]
    [Tooltip("Automatically cocks the hammer after chambering the round.")]
    public bool CockHammer = true;

    [Header("Burst Fire Settings")]
    [Tooltip("Enables automatic burst-fire sequencing when the handgun selector is in Burst mode.")]
    public bool EnableBurst = true;

    [Tooltip("Time interval in seconds between consecutive shots in burst mode.")]
    public float BurstFireInterval = 0.08f;

    [Header("Audio")]
    [Tooltip("Optional AudioEvent played when the round is chambered on spawn.")]
    public AudioEvent AudEvent_Chamber;

    // Reflection fields for private Handgun states
    private System.Reflection.FieldInfo m_hammerCockedField;
    /// <summary>
    /// If a lookup finds no such field the handle stays null, so GetIsHammerCocked reports false
    /// and SetIsSeerReady does nothing.
    /// </summary>
    private System.Reflection.FieldInfo m_isSeerReadyField;

    // Runtime State
    private bool m_hasExecuted = false;
    /// <summary>
    /// Shots still owed after the one the player fired; zero or less means no burst is running.
    /// </summary>
    private int m_burstShotsRemaining = 0;
    /// <summary>
    /// Seconds left until the next burst shot, counted down by frame time.
    /// </summary>
    private float m_burstTimer = 0f;
    private bool m_wasCockedLastFrame = false;
    /// <summary>
    /// Keeps the safety setup in Start from running more than once.
    /// </summary>
    private bool m_hasInitializedSafe = false;

    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }

        // Cache private fields via reflection
        m_hammerCockedField = typeof(Handgun).GetField("m_isHammerCocked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        m_isSeerReadyField = typeof(Handgun).GetField("m_isSeerReady", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }

    private IEnumerator Start()
    {
        // Delay one frame to ensure the magazine and chamber are fully initialized
        yield return null;
        ExecuteAutoload();

        // Initialize Safety
        if (StartOnSafe && !m_hasInitializedSafe)
        {
            if (Handgun != null)
            {
                Handgun.SetFireSelectorByIndex(0);
                Handgun.SetSafetyState(true);
                m_hasInitializedSafe = true;
            }
        }
    }

    public void ExecuteAutoload()
    {
        // Autoload runs once: a full or missing chamber marks it done, but an empty or missing
        // magazine returns without marking, so a later call can still load.
        if (m_hasExecuted) return;
        if (Handgun == null) return;
        if (Handgun.Chamber == null || Handgun.Chamber.IsFull) 
        {
            m_hasExecuted = true;
            return;
        }

        if (Handgun.Magazine == null || !Handgun.Magazine.HasARound()) 
        {
            return;
        }

        GameObject roundObj = Handgun.Magazine.RemoveRound(false);
        // A null round object, or one with no FVRFireArmRound, aborts without marking the autoload
        // done.
        if (roundObj == null) return;

        FVRFireArmRound round = roundObj.GetComponent<FVRFireArmRound>();
        if (round == null) return;

        Handgun.Chamber.SetRound(round, false);

        if (CockHammer)
        {
            Handgun.CockHammer(false);
        }

        if (AudEvent_Chamber != null)
        {
            Handgun.PlayAudioAsHandling(AudEvent_Chamber, transform.position);
        }

        m_hasExecuted = true;
    }

    private void Update()
    {
        if (Handgun == null) return;

        // Sampled before the burst logic so a trigger-pull hammer drop is compared against last
        // frame's state.
        bool isCockedNow = GetIsHammerCocked();

        if (EnableBurst)
        {
            // Detect if the hammer has been dropped (fired)
            if (m_wasCockedLastFrame && !isCockedNow)
            {
                CheckAndInitializeBurst();
            }

            ProcessBurstSequencer();
        }

        // Read after the sequencer, so that its own hammer drop is not taken for a trigger pull.
        m_wasCockedLastFrame = GetIsHammerCocked();
    }

    /// <summary>
    /// With BurstAmount 3, the player's shot counts as the first, so 2 shots are queued and the
    /// first follows after BurstFireInterval (0.08 s by default); amounts of 1 or less queue
    /// nothing.
    /// </summary>
    private void CheckAndInitializeBurst()
    {
        if (Handgun.HasFireSelector && Handgun.FireSelectorModes != null && Handgun.FireSelectorModes.Length > 0)
        {
            int currentIndex = Handgun.FireSelectorModeIndex;
            if (currentIndex >= 0 && currentIndex < Handgun.FireSelectorModes.Length)
            {
                Handgun.FireSelectorMode mode = Handgun.FireSelectorModes[currentIndex];
                if (mode.ModeType == Handgun.FireSelectorModeType.Burst)
                {
                    int total = mode.BurstAmount;
                    if (total > 1)
                    {
                        m_burstShotsRemaining = total - 1;
                        m_burstTimer = BurstFireInterval;
                    }
                }
            }
        }
    }

    private void ProcessBurstSequencer()
    {
        if (m_burstShotsRemaining <= 0) return;

        // If chamber is empty with the slide forward, interrupt burst
        if (Handgun.Chamber == null || (!Handgun.Chamber.IsFull && Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward))
        {
            m_burstShotsRemaining = 0;
            return;
        }

        // Counting down in seconds keeps spacing independent of frame rate; at 60 fps the default
        // 0.08 s reaches zero on the fifth frame.
        m_burstTimer -= Time.deltaTime;

        if (m_burstTimer <= 0f)
        {
            if (Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward)
            {
                // Ensure hammer is cocked
                if (!GetIsHammerCocked())
                {
                    Handgun.CockHammer(false);
                }

                // Raise internal Seer ready flag so DropHammer executes the firing pin
                SetIsSeerReady(true);
                Handgun.DropHammer(false);

                // Each fired shot reloads the full interval, so shots are spaced evenly until the
                // count reaches zero.
                m_burstShotsRemaining--;
                m_burstTimer = BurstFireInterval;
            }
            else
            {
                // Slide is locked/stovepipe, interrupt burst
                m_burstShotsRemaining = 0;
            }
        }
    }

    /// <summary>
    /// Without the reflected field this always returns false, so Update never sees a
    /// cocked-to-uncocked change and bursts never start.
    /// </summary>
    private bool GetIsHammerCocked()
    {
        if (m_hammerCockedField != null && Handgun != null)
        {
            return (bool)m_hammerCockedField.GetValue(Handgun);
        }
        return false;
    }

    private void SetIsSeerReady(bool val)
    {
        if (m_isSeerReadyField != null && Handgun != null)
        {
            m_isSeerReadyField.SetValue(Handgun, val);
        }
    }
}
