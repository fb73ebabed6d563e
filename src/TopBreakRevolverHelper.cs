/*
 * Adds top-break behaviour to a Revolver on the same object. The latch opens on the release button
 * or a sharp downward flick of the gripping hand. Once open, the barrel follows the hand or falls
 * under gravity, re-locks near zero, and drives an extractor star that rises with the break and
 * ejects rounds at a trip angle. The revolver is driven through reflection on three private fields
 * (arm locked, arm rotation, release pressed), with handles cached statically. Grip state comes
 * only from the public OnGripBegin, OnGripUpdate and OnGripEnd calls; without them, only the
 * button and gravity act.
 */
using UnityEngine;
using FistVR;

public class TopBreakRevolverHelper : MonoBehaviour
{
    /// <summary>
    /// Picks which local Euler component of the cylinder arm SetArmAngle writes and ReadNativeAngle
    /// reads.
    /// </summary>
    public enum HingeAxis
    {
        X = 0,
        Y = 1,
        Z = 2
    }

    [Header("Hinge Configuration")]
    [Tooltip("Local rotation axis used by the barrel hinge. Native H3 top-breaks typically use X.")]
    public HingeAxis HingeRotationAxis = HingeAxis.X;

    [Tooltip("Maximum angle in degrees the barrel can break open.")]
    public float MaxBreakAngle = 50f;

    /// <summary>
    /// A hand-driven close locks when the angle reaches this value or less, but only if the
    /// previous angle exceeded 1.5 times it: with 2.5, the barrel must have been open past 3.75°.
    /// </summary>
    [Tooltip("Angle threshold in degrees below which pushing the barrel shut snaps it locked.")]
    public float LockSnapThreshold = 2.5f;

    [Header("Yank to Break Configuration")]
    [Tooltip("Downward hand velocity in meters per second required to force the latch open without pressing the button.")]
    public float YankVelocityThreshold = 1.8f;

    [Tooltip("Downward angular wrist velocity in radians per second that can also force the latch open.")]
    public float YankAngularThreshold = 12f;

    [Header("Gravity Simulation")]
    [Tooltip("Torque multiplier applied to the hinge based on barrel alignment with real-world gravity when not gripped.")]
    public float GravityTorqueMultiplier = 220f;

    [Header("Extractor Star Animation")]
    [Tooltip("Optional Transform for the star extractor. Moves along local Z during break.")]
    public Transform ExtractorStar;

    [Tooltip("Start and peak extended local Z positions for the extractor star.")]
    public Vector2 ExtractorTravelRange = new Vector2(0f, 0.022f);

    [Tooltip("Break angle at which the extractor trips, ejects casings, and snaps back.")]
    public float CamTripAngle = 38f;

    /// <summary>
    /// Together with CamTripAngle this forms a hysteresis: with the defaults the star trips at 38°
    /// and only re-arms after closing to 10° or less.
    /// </summary>
    [Tooltip("Break angle below which the extractor cam re-engages for the next break.")]
    public float CamResetAngle = 10f;

    [Tooltip("Speed at which the extractor star returns flush after tripping.")]
    public float ExtractorSnapSpeed = 14f;

    [Header("Selective Ejection")]
    [Tooltip("Linear velocity applied to ejected spent casings.")]
    public float EjectionSpeed = 1.8f;

    [Tooltip("If true, live unfired cartridges will also eject if the revolver is tilted upward during ejection.")]
    public bool EjectUnfiredWhenTiltedUp = true;

    [Header("Audio Feedback")]
    [Tooltip("Audio clip played when the latch is smoothly disengaged.")]
    public AudioClip LatchOpenClip;

    [Tooltip("Audio clip played when the latch is forcefully yanked open.")]
    public AudioClip YankBreakClip;

    [Tooltip("Audio clip played when the barrel snaps shut and locks.")]
    public AudioClip LockupClip;

    [Tooltip("Audio clip played when the extractor star trips and snaps back.")]
    public AudioClip ExtractorSnapClip;

    // Reflection fields for private Revolver states
    private static System.Reflection.FieldInfo s_armLockedField;
    private static System.Reflection.FieldInfo s_armRotField;
    private static System.Reflection.FieldInfo s_releasePressedField;

    // Runtime State
    private Revolver m_revolver;
    private bool m_isGripHeld;
    private FVRViveHand m_grippingHand;
    /// <summary>
    /// Break angle in degrees, held at 0 while locked; Update, the lock checks and the extractor
    /// all read it.
    /// </summary>
    private float m_currentAngle;
    private bool m_isCamTripped;
    /// <summary>
    /// Runs from 1 down to 0 at ExtractorSnapSpeed per second after a trip, driving the star back
    /// flush.
    /// </summary>
    private float m_starReturnTimer;
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_revolver = GetComponent<Revolver>();

        // Cache private fields via reflection
        if (s_armLockedField == null)
        {
            s_armLockedField = typeof(Revolver).GetField("m_isCylinderArmLocked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }
        if (s_armRotField == null)
        {
            s_armRotField = typeof(Revolver).GetField("CylinderArmRot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }
        if (s_releasePressedField == null)
        {
            s_releasePressedField = typeof(Revolver).GetField("m_isCylinderReleasePressed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }

        if (m_revolver != null)
        {
            m_revolver.RequiresManualEject = true;
        }

        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null)
        {
            // An AudioSource is added when none exists, then set fully 3D and silent on awake so
            // only PlayAudio sounds it.
            m_audioSource = gameObject.AddComponent<AudioSource>();
        }
        m_audioSource.spatialBlend = 1f;
        m_audioSource.playOnAwake = false;
    }

    private void Start()
    {
        m_currentAngle = 0f;
        m_isCamTripped = false;
        m_starReturnTimer = 0f;
        // The barrel begins closed and latched, with the arm transform and the revolver's rotation
        // field both at zero.
        SetArmAngle(0f);
        SetCylinderArmLocked(true);
    }

    private void Update()
    {
        if (m_revolver == null) return;

        if (m_revolver.isCylinderArmLocked)
        {
            // Forcing zero here means the next unlatch starts the angle tracking and extractor
            // from a closed barrel.
            m_currentAngle = 0f;

            if (GetIsReleasePressed())
            {
                UnlockHinge();
                PlayAudio(LatchOpenClip, 0.8f);
                BuzzHand(m_revolver.m_hand, 0.2f);
            }
            else if (m_isGripHeld && m_grippingHand != null)
            {
                // Detect a sharp downward flick of the gripping hand
                Vector3 localVel = m_revolver.transform.InverseTransformDirection(m_grippingHand.Input.VelLinearWorld);
                Vector3 localAngVel = m_revolver.transform.InverseTransformDirection(m_grippingHand.Input.VelAngularWorld);

                // Both velocities are in the revolver's local frame, so the flick is measured
                // against the gun's own axes; either one alone unlatches, e.g. 1.8 m/s toward the
                // gun's local down with the defaults.
                if (-localVel.y >= YankVelocityThreshold || localAngVel.x >= YankAngularThreshold)
                {
                    UnlockHinge();
                    PlayAudio(YankBreakClip, 1f);
                    BuzzHand(m_grippingHand, 0.6f);
                    BuzzHand(m_revolver.m_hand, 0.5f);
                }
            }
            // While latched, no angle tracking or extractor update happens.
            return;
        }

        if (m_isGripHeld && m_grippingHand != null && m_revolver.CylinderArm != null)
        {
            // Follow the gripping hand around the hinge
            Vector3 toHand = m_grippingHand.Input.Pos - m_revolver.CylinderArm.position;
            // Projecting onto the plane normal to the gun's right drops sideways hand offset; the
            // signed angle from the gun's forward about its right is then clamped to
            // 0..MaxBreakAngle.
            Vector3 projected = Vector3.ProjectOnPlane(toHand, m_revolver.transform.right);
            float angle = CalculateSignedAngle(m_revolver.transform.forward, projected, m_revolver.transform.right);
            angle = Mathf.Clamp(angle, 0f, MaxBreakAngle);

            if (angle <= LockSnapThreshold && m_currentAngle > LockSnapThreshold * 1.5f)
            {
                LockHinge();
                return;
            }

            SetArmAngle(angle);
        }
        else
        {
            // Ungripped, the angle is read back from the arm transform. At 1° or less the barrel
            // locks, but only if it was open past 1° last frame, so a barrel just unlatched at 0° is
            // not relocked at once.
            float lastAngle = m_currentAngle;
            ReadNativeAngle();
            if (m_currentAngle <= 1f && lastAngle > 1f)
            {
                LockHinge();
                return;
            }
        }

        // Reached only while unlatched and not re-locked this frame.
        UpdateExtractorStar();
    }

    private void FixedUpdate()
    {
        if (m_revolver != null && !m_revolver.isCylinderArmLocked && !m_isGripHeld && m_revolver.CylinderArm != null)
        {
            // The dot product ranges from -1 to 1: an arm pointing straight down gives 1 and a
            // torque of 220 with the default multiplier, and a horizontal arm gives 0.
            float alignment = Vector3.Dot(m_revolver.CylinderArm.forward, Vector3.down);
            float torque = alignment * GravityTorqueMultiplier;
            m_revolver.AddCylinderCloseVel(torque);
        }
    }

    public void OnGripBegin(FVRViveHand hand)
    {
        m_isGripHeld = true;
        m_grippingHand = hand;
    }

    public void OnGripUpdate(FVRViveHand hand)
    {
        // Only refreshes the hand reference; grip state itself is set by OnGripBegin and cleared
        // by OnGripEnd.
        m_grippingHand = hand;
    }

    public void OnGripEnd(FVRViveHand hand)
    {
        m_isGripHeld = false;
        // Clearing the hand sends Update to the read-back branch and lets FixedUpdate apply
        // gravity torque.
        m_grippingHand = null;
    }

    private void UnlockHinge()
    {
        SetCylinderArmLocked(false);
    }

    /// <summary>
    /// After latching and zeroing the arm, it rotates the cylinder to its closest chamber index so
    /// CurChamber matches the visible chamber. The gripping hand may be null here; BuzzHand skips
    /// it.
    /// </summary>
    private void LockHinge()
    {
        SetCylinderArmLocked(true);
        SetArmAngle(0f);
        PlayAudio(LockupClip, 1f);
        BuzzHand(m_revolver.m_hand, 0.4f);
        BuzzHand(m_grippingHand, 0.4f);

        if (m_revolver.Cylinder != null)
        {
            m_revolver.CurChamber = m_revolver.Cylinder.GetClosestChamberIndex();
            m_revolver.Cylinder.transform.localRotation = m_revolver.Cylinder.GetLocalRotationFromCylinder(m_revolver.CurChamber);
        }

        m_revolver.PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
    }

    private void UpdateExtractorStar()
    {
        // The re-arm check runs before the null return, but the trip, and so ejection, only
        // happens when ExtractorStar is assigned.
        if (m_currentAngle <= CamResetAngle)
        {
            m_isCamTripped = false;
        }

        if (ExtractorStar == null) return;

        if (m_currentAngle >= CamTripAngle && !m_isCamTripped)
        {
            m_isCamTripped = true;
            // After a trip the star slides from its peak back to the start position over
            // 1/ExtractorSnapSpeed seconds, about 0.07 s at 14.
            m_starReturnTimer = 1f;
            TriggerSelectiveEjection();
            PlayAudio(ExtractorSnapClip, 0.9f);
            BuzzHand(m_revolver.m_hand, 0.35f);
            BuzzHand(m_grippingHand, 0.35f);
        }

        Vector3 localPos = ExtractorStar.localPosition;
        if (m_isCamTripped)
        {
            if (m_starReturnTimer > 0f)
            {
                m_starReturnTimer -= Time.deltaTime * ExtractorSnapSpeed;
                localPos.z = Mathf.Lerp(ExtractorTravelRange.x, ExtractorTravelRange.y, Mathf.Clamp01(m_starReturnTimer));
            }
            else
            {
                localPos.z = ExtractorTravelRange.x;
            }
        }
        else
        {
            // Before tripping, the star tracks the break linearly: at 19° with a 38° trip angle, t
            // is 0.5 and z is 0.011 with the default range.
            float t = Mathf.Clamp01(m_currentAngle / CamTripAngle);
            localPos.z = Mathf.Lerp(ExtractorTravelRange.x, ExtractorTravelRange.y, t);
        }
        ExtractorStar.localPosition = localPos;
    }

    private void TriggerSelectiveEjection()
    {
        if (m_revolver.Chambers == null) return;

        // A dot above 0.25 with world up means the gun's forward is more than about 14.5° above
        // horizontal.
        bool isTiltedUp = Vector3.Dot(m_revolver.transform.forward, Vector3.up) > 0.25f;

        for (int i = 0; i < m_revolver.Chambers.Length; i++)
        {
            FVRFireArmChamber chamber = m_revolver.Chambers[i];
            if (chamber != null && chamber.IsFull)
            {
                if (chamber.IsSpent || (EjectUnfiredWhenTiltedUp && isTiltedUp))
                {
                    // Each ejected round starts 3 cm behind its chamber and moves backward at
                    // EjectionSpeed, with up to 0.2 random velocity and a random spin added.
                    Vector3 ejectPos = chamber.transform.position - chamber.transform.forward * 0.03f;
                    Vector3 ejectVel = -chamber.transform.forward * EjectionSpeed + Random.onUnitSphere * 0.2f;
                    chamber.EjectRound(ejectPos, ejectVel, Random.onUnitSphere * 100f, chamber.IsSpent);
                }
            }
        }
    }

    /// <summary>
    /// Writes one angle to three places (the cached m_currentAngle, the revolver's private rotation
    /// field and the arm transform), zeroing the other two Euler components.
    /// </summary>
    private void SetArmAngle(float angle)
    {
        m_currentAngle = angle;

        if (s_armRotField != null && m_revolver != null)
        {
            s_armRotField.SetValue(m_revolver, angle);
        }

        if (m_revolver != null && m_revolver.CylinderArm != null)
        {
            Vector3 euler = Vector3.zero;
            switch (HingeRotationAxis)
            {
                case HingeAxis.X:
                    euler.x = angle;
                    break;
                case HingeAxis.Y:
                    euler.y = angle;
                    break;
                case HingeAxis.Z:
                    euler.z = angle;
                    break;
            }
            m_revolver.CylinderArm.localEulerAngles = euler;
        }
    }

    /// <summary>
    /// Euler values come back in 0..360, so values over 180 are shifted down before taking the
    /// magnitude: 350 becomes -10, then 10. With no arm, m_currentAngle is left unchanged.
    /// </summary>
    private void ReadNativeAngle()
    {
        if (m_revolver != null && m_revolver.CylinderArm != null)
        {
            Vector3 euler = m_revolver.CylinderArm.localEulerAngles;
            switch (HingeRotationAxis)
            {
                case HingeAxis.X:
                    m_currentAngle = euler.x > 180f ? euler.x - 360f : euler.x;
                    break;
                case HingeAxis.Y:
                    m_currentAngle = euler.y > 180f ? euler.y - 360f : euler.y;
                    break;
                case HingeAxis.Z:
                    m_currentAngle = euler.z > 180f ? euler.z - 360f : euler.z;
                    break;
            }
            m_currentAngle = Mathf.Abs(m_currentAngle);
        }
    }

    private void SetCylinderArmLocked(bool locked)
    {
        if (s_armLockedField != null && m_revolver != null)
        {
            s_armLockedField.SetValue(m_revolver, locked);
        }
    }

    /// <summary>
    /// Returns false when the field is missing, leaving the flick as the only way to unlatch.
    /// </summary>
    private bool GetIsReleasePressed()
    {
        if (s_releasePressedField != null && m_revolver != null)
        {
            return (bool)s_releasePressedField.GetValue(m_revolver);
        }
        return false;
    }

    /// <summary>
    /// The sign comes from whether the cross product points along the axis, turning Vector3.Angle's
    /// 0..180 result into -180..180.
    /// </summary>
    private float CalculateSignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float unsignedAngle = Vector3.Angle(from, to);
        Vector3 cross = Vector3.Cross(from, to);
        float sign = Vector3.Dot(axis, cross) < 0f ? -1f : 1f;
        return unsignedAngle * sign;
    }

    private void PlayAudio(AudioClip clip, float volume)
    {
        if (clip != null && m_audioSource != null)
        {
            // Pitch varies by up to 4% each play so repeated sounds differ slightly.
            m_audioSource.pitch = Random.Range(0.96f, 1.04f);
            m_audioSource.PlayOneShot(clip, volume);
        }
    }

    /// <summary>
    /// A null hand, or a hand without a Buzzer, is skipped; otherwise the begin-interaction pattern
    /// is played.
    /// </summary>
    private void BuzzHand(FVRViveHand hand, float intensity)
    {
        if (hand != null && hand.Buzzer != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }
}
